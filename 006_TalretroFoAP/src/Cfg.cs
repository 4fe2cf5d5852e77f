/*
 * Declares every setting of the mod as a static BepInEx config entry and registers them all in one
 * pass through Bind against a single ConfigFile. Each entry is created through one of two small
 * helpers: one attaches a ConfigurationManagerAttributes with IsAdminOnly set, the other binds the
 * entry as it is. Bind must run before any field is read, because every field is a static
 * reference that stays null until it is assigned there. Other code only reads the returned
 * entries; what a value does is defined by the code that reads it, and the descriptions here only
 * state it.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Talretro.FoAP
{
    /// <summary>
    /// Holds no state of its own beyond the entry references, so the values live in the ConfigFile
    /// and follow whatever that file loads or a config manager changes at run time.
    /// </summary>
    internal static class Cfg
    {
        /// <summary>
        /// Enabled is bound as admin-only, while LogDetails is bound without the admin tag.
        /// </summary>
        public static ConfigEntry<bool> Enabled, LogDetails;

        // Forge success chances
        public static ConfigEntry<float> TopChance, StartLevel, FloorChance, HalfwayLevels, Shape;
        /// <summary>
        /// These are the armor and shield counterparts of the weapon curve fields above. Their
        /// bound descriptions are empty strings and lean on the weapon entry for meaning.
        /// </summary>
        public static ConfigEntry<float> ArmorTopChance, ArmorStartLevel, ArmorFloorChance, ArmorHalfwayLevels, ArmorShape;
        /// <summary>
        /// These hold free text in the level:percent form. Bind only stores the text and does not
        /// parse or check it, so a malformed list is only met by whatever code reads it later.
        /// </summary>
        public static ConfigEntry<string> LevelOverrides, ArmorLevelOverrides;

        // Failure handling and pity
        public static ConfigEntry<int> MaxRefineLevel, LevelsLostOnFailure;
        /// <summary>
        /// BreakRefund defaults to -1, which its description gives as a special value. Any code
        /// reading it has to test for that case before treating it as a 0 to 1 share.
        /// </summary>
        public static ConfigEntry<float> BreakChanceOnFailure, BreakRefund, IdolRefundOnFailure;
        /// <summary>
        /// With the defaults of 2 points per failure and a cap of 20, pity stops growing after the
        /// tenth failure in a row.
        /// </summary>
        public static ConfigEntry<float> PityPerFailure, PityCap;

        // Forge handling
        public static ConfigEntry<bool> KeepSeededRoll, ShowChanceInForge, ShowChanceMessage, RepairOnRefine, KeepItemData;
        /// <summary>
        /// The default of 0.1 cuts an upgrade the game times at 60 seconds to 6.
        /// </summary>
        public static ConfigEntry<float> ForgeTimeMultiplier;
        public static ConfigEntry<float> HeavySpeedCutAtMax;
        /// <summary>
        /// This is an integer level, while the matching cut in HeavySpeedCutAtMax is a float
        /// percentage.
        /// </summary>
        public static ConfigEntry<int> HeavySpeedFullLevel;
        /// <summary>
        /// The field WeaponBlockEnabled is stored under the key "WeaponBlockPower", so the file and
        /// config manager show that name and not the field's.
        /// </summary>
        public static ConfigEntry<bool> WeaponBlockEnabled, WeaponBlockTwoHandedOnly, HideBreakWarning;
        public static ConfigEntry<float> WeaponBlockShare;
        public static ConfigEntry<bool> HeavySpeedEnabled;

        // Tooltips
        public static ConfigEntry<bool> RoundStats, TidyTooltips;

        // Critical success
        public static ConfigEntry<bool> CsEnabled, CsMessage, CsFlavour;
        /// <summary>
        /// These are the two ends of a skill range. At Crafting skill 50 the defaults of 5 and 15
        /// give 10 percent if the chance moves evenly between them, as the description says.
        /// </summary>
        public static ConfigEntry<float> CsChance0, CsChance100;
        public static ConfigEntry<int> CsExtraLevels;

        // Tooltips
        public static ConfigEntry<int> TooltipDecimals;

        // Extra idols per refine
        public static ConfigEntry<bool> XiEnabled;
        /// <summary>
        /// The first bonus and the step down together limit how many idols can still add anything.
        /// The defaults of 10 and 2 give five useful idols, under the cap of 10 set in XiMax.
        /// </summary>
        public static ConfigEntry<float> XiFirstBonus, XiBonusDrop;
        public static ConfigEntry<int> XiMax;
        /// <summary>
        /// KeyCode values are stored in the file by enum name and come back as KeyCode.
        /// </summary>
        public static ConfigEntry<KeyCode> XiMoreKey, XiLessKey;

        // Failure damage
        public static ConfigEntry<bool> FdEnabled, FdCanKill, FdMessage;
        /// <summary>
        /// These four bounds form two separate damage bands, a normal one and a high one.
        /// </summary>
        public static ConfigEntry<float> FdMinPct, FdMaxPct, FdHighMinPct, FdHighMaxPct;
        /// <summary>
        /// FdPerLevelPct grows the damage in a straight line with item level. At the default 3, a
        /// level 10 item hits 1 + 10 × 0.03 = 1.3 times as hard, in line with the 1.54 the
        /// description gives for level 18.
        /// </summary>
        public static ConfigEntry<float> FdHighChanceSkill0, FdHighChanceSkill100, FdPerLevelPct;
        /// <summary>
        /// The extreme band has its own pair of skill-scaled chances, which the description says
        /// are checked before the high band. With the defaults 8 and 1, skill 50 gives 4.5 percent.
        /// </summary>
        public static ConfigEntry<float> FdXChance0, FdXChance100, FdXMinPct, FdXMaxPct;

        // Weapon power plan
        public static ConfigEntry<string> MaxLevel;
        /// <summary>
        /// These per-tier plan values are kept as strings in the tier:value form, so one entry
        /// holds all eight tiers.
        /// </summary>
        public static ConfigEntry<string> PowerAtMaxLevel, Growth, GrowthShape, GrowthExponent;
        public static ConfigEntry<float> DamageShare;
        public static ConfigEntry<string> ArmorMaxLevel, ArmorAtMaxLevel, BlockAtMaxLevel;
        public static ConfigEntry<string> ArmorGrowth, ArmorGrowthShape, ArmorGrowthExponent;
        /// <summary>
        /// TierOverrides here is bound in "13 - Power plan". DropTierOverrides uses the same key
        /// name in "22 - Creatures", and the two stay apart only because BepInEx tells entries
        /// apart by section and key together.
        /// </summary>
        public static ConfigEntry<string> TierOverrides, ItemOverrides;

        // Max-level armor
        public static ConfigEntry<bool> AbEnabled, AbBorrow, AbTrinketFull;
        public static ConfigEntry<int> AbRequiredLevel, AbFloor;
        /// <summary>
        /// The three bonus lists share the stat:amount syntax documented on the BonusHeavy entry.
        /// AbClassOverrides maps prefab names onto those three class names.
        /// </summary>
        public static ConfigEntry<string> AbOrder, AbHeavy, AbLight, AbMage, AbClassOverrides;

        // Drops
        public static ConfigEntry<bool> DropsEnabled, RequirePlayerKill, SummonsDrop, DropAnnouncement, LogDrops;
        /// <summary>
        /// GlobalMultiplier, ChancePerStar and EventMultiplier are factors on the drop chance,
        /// while WeaponShare is a percentage split between the two idol kinds.
        /// </summary>
        public static ConfigEntry<float> GlobalMultiplier, ChancePerStar, EventMultiplier, WeaponShare;
        public static ConfigEntry<float> BaseChance, StrengthExponent, MinFactor, MaxFactor, CrowdRate, CrowdExponent;
        public static ConfigEntry<int> MaxStars, BossIdolsMin, BossIdolsMax;
        /// <summary>
        /// All four are comma-separated name lists, and the form after each name differs per entry:
        /// average, percent, tier, or nothing for Excluded.
        /// </summary>
        public static ConfigEntry<string> BossAverageIdols, ChanceOverrides, DropTierOverrides, Excluded;

        /// <summary>
        /// Marks an entry as admin-only for the configuration manager.
        /// </summary>
        private static ConfigurationManagerAttributes AdminTag()
        {
            // A new attributes object is made per call, so each admin entry gets its own tag
            // instance instead of sharing one.
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }

        /// <summary>
        /// Binds section, key and default, and wraps the plain text into a ConfigDescription with
        /// no value range and the admin tag.
        /// </summary>
        private static ConfigEntry<T> Adm<T>(ConfigFile c, string s, string k, T v, string d) { return c.Bind(s, k, v, new ConfigDescription(d, null, AdminTag())); }

        /// <summary>
        /// Rebuilds the given description, keeping its text and AcceptableValues. It passes only
        /// the admin tag as the tags, so any tags on the incoming description are dropped; the
        /// range is kept, which is how the 0 to 5 and 0 to 3 limits below survive.
        /// </summary>
        private static ConfigEntry<T> Adm<T>(ConfigFile c, string s, string k, T v, ConfigDescription d) { return c.Bind(s, k, v, new ConfigDescription(d.Description, d.AcceptableValues, AdminTag())); }

        /// <summary>
        /// Binds without the admin tag, for settings meant to stay per player such as message
        /// toggles, log switches and keys.
        /// </summary>
        private static ConfigEntry<T> Loc<T>(ConfigFile c, string s, string k, T v, string d) { return c.Bind(s, k, v, d); }

        /// <summary>
        /// Binds the description unchanged, range and tags included.
        /// </summary>
        private static ConfigEntry<T> Loc<T>(ConfigFile c, string s, string k, T v, ConfigDescription d) { return c.Bind(s, k, v, d); }

        /// <summary>
        /// Each Bind call either reads the value already saved under that section and key or writes
        /// the default. Renaming a section, with its number prefix, or a key therefore starts a new
        /// entry, and a value saved under the old name is not read into it. The order of calls only
        /// decides the order of assignment, since entries are looked up by name.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // General
            Enabled = Adm(c, "1 - General", "Enabled", true, "Master switch for the whole mod (Forge refining, power plan, drops and armor bonus). Off = the game's own behaviour.");
            // Among the general settings, only Enabled carries the admin tag, which is the tag
            // shared by most entries that change game rules.
            LogDetails = Loc(c, "1 - General", "LogDetails", false, "Write extra lines to the log: every refine roll, every plan applied to an item.");

            // Forge success chances
            TopChance = Adm(c, "10 - Success curve", "TopChance", 80f, "Weapons. Chance at and below StartLevel, in percent.");
            // Stored as a float even though it is described as an item level.
            StartLevel = Adm(c, "10 - Success curve", "StartLevel", 7f, "Item level (before refining) after which the chance starts to fall.");
            FloorChance = Adm(c, "10 - Success curve", "FloorChance", 20f, "The chance never falls below this.");
            HalfwayLevels = Adm(c, "10 - Success curve", "HalfwayLevels", 4f, "Levels past StartLevel until the chance is halfway between top and floor.");
            Shape = Adm(c, "10 - Success curve", "Shape", 1f, "1 = exponential; above 1 holds high longer, below 1 drops fast then flattens.");
            // An empty string is the default, meaning no hand-set levels.
            LevelOverrides = Adm(c, "10 - Success curve", "LevelOverrides", "", "Hand-set chances as level:percent. These win over the curve.");
            ArmorTopChance = Adm(c, "10 - Success curve", "ArmorTopChance", 75f, "Armor and shields use their own curve (same meaning as above).");
            // The armor curve defaults start falling at level 3 instead of 7 and use shape 1.45
            // against the weapons' 1.
            ArmorStartLevel = Adm(c, "10 - Success curve", "ArmorStartLevel", 3f, "");
            ArmorFloorChance = Adm(c, "10 - Success curve", "ArmorFloorChance", 18f, "");
            ArmorHalfwayLevels = Adm(c, "10 - Success curve", "ArmorHalfwayLevels", 3f, "");
            ArmorShape = Adm(c, "10 - Success curve", "ArmorShape", 1.45f, "");
            ArmorLevelOverrides = Adm(c, "10 - Success curve", "ArmorLevelOverrides", "", "");

            // Failure handling and pity
            MaxRefineLevel = Adm(c, "11 - Failure", "MaxRefineLevel", 20, "Highest level the Forge ever refines to (0 = no limit besides the tier's MaxLevel).");
            LevelsLostOnFailure = Adm(c, "11 - Failure", "LevelsLostOnFailure", 0, "Levels lost when a refine fails. 0 = the item keeps its level (the idols are still spent).");
            BreakChanceOnFailure = Adm(c, "11 - Failure", "BreakChanceOnFailure", 0f, "Percent chance that a failed refine destroys the item.");
            // A negative default is kept apart from the 0 to 1 range it otherwise covers, and no
            // range limit is set on the entry.
            BreakRefund = Adm(c, "11 - Failure", "BreakRefund", -1f, "Share (0 to 1) of the item's materials returned when it breaks. -1 = the idol's own game value.");
            IdolRefundOnFailure = Adm(c, "11 - Failure", "IdolRefundOnFailure", 0f, "Percent of the idols given back when a refine fails.");
            // With a 20 percent floor and the defaults, ten failures in a row raise a floor-level
            // attempt to 40 percent.
            PityPerFailure = Adm(c, "11 - Failure", "PityPerFailure", 2f, "Percentage points added to the next attempt's chance for every failure in a row (stored on the item, reset on success).");
            PityCap = Adm(c, "11 - Failure", "PityCap", 20f, "The most percentage points pity can add.");

            // Forge handling
            KeepSeededRoll = Adm(c, "12 - Forge", "KeepSeededRoll", false, "true = the game's own saved roll (reloading does not reroll). false = a fresh roll every attempt.");
            ShowChanceInForge = Loc(c, "12 - Forge", "ShowChanceInForge", true, "Show the success chance and the level cap in the Forge panel.");
            ShowChanceMessage = Loc(c, "12 - Forge", "ShowChanceMessage", false, "Show the chance as a message when you refine.");
            RepairOnRefine = Adm(c, "12 - Forge", "RepairOnRefine", true, "A refined item comes back fully repaired.");
            KeepItemData = Adm(c, "12 - Forge", "KeepItemData", true, "Keep the very same item (crafter name, custom data, inventory slot) instead of the game creating a new one.");
            // No AcceptableValueRange is set, so 0 or negative values reach the code that reads
            // this entry unchecked.
            ForgeTimeMultiplier = Adm(c, "12 - Forge", "ForgeTimeMultiplier", 0.1f, "Multiplies the time an upgrade takes at the Forge (and any other upgrade station): 1 = the game's time, 0.5 = half, 0.1 = a tenth. Applies to the base time and the extra time per level.");
            HideBreakWarning = Loc(c, "12 - Forge", "HideBreakWarning", true, "Hide the game's \"Maximum safe quality. Refinement may break your item.\" line in the Forge panel while BreakChanceOnFailure is 0.");
            WeaponBlockEnabled = Adm(c, "12 - Forge", "WeaponBlockPower", true, "Weapons that can block get more block power as they are refined (parry and block armor), by WeaponBlockShare of their power boost.");
            WeaponBlockTwoHandedOnly = Adm(c, "12 - Forge", "WeaponBlockTwoHandedOnly", true, "Only two-handed weapons gain block power. Off: one-handed weapons that block gain it too.");
            // The value is a percentage and has to be divided by 100 to serve as the 0.25 factor
            // in the description's formula.
            WeaponBlockShare = Adm(c, "12 - Forge", "WeaponBlockShare", 25f, "Share of a weapon's power boost applied to its block power, in %. A weapon at 3x power with 25 gets 1 + (3 - 1) x 0.25 = 1.5x block power. 100 = the same multiplier as its damage, 0 = none.");

            // Heavy armor
            HeavySpeedEnabled = Adm(c, "15 - Heavy armor", "Enabled", true, "Heavy helmets, chests and legs lose part of their movement speed penalty as they are refined.");
            // Default 50 with FullLevel 10. A piece at level 7 sits (7 - 4) / (10 - 4) = 0.5 of
            // the way along, so a 25 percent cut if the description's even growth holds.
            HeavySpeedCutAtMax = Adm(c, "15 - Heavy armor", "PenaltyCutAtMaxLevelPercent", 50f,
                "How much of the movement speed penalty is gone at FullLevel, in %. It grows evenly from 0 at the item's normal max quality (4) to this value at FullLevel, the same for every piece. 50 = the penalty is halved at FullLevel, 100 = gone.");
            // Heavy armor uses section 15, so its "Enabled" key does not clash with the "Enabled"
            // keys of the other sections.
            HeavySpeedFullLevel = Adm(c, "15 - Heavy armor", "FullLevel", 10, "The level where the full cut is reached. Pieces that stop below it (Meadows and Black Forest armor stops at 7) get the share they would have at their level on this scale: with 10, a level 7 piece gets half of the full cut.");


            // Failure damage
            FdEnabled = Adm(c, "16 - Failure damage", "Enabled", true, "A failed refine hurts you. The damage ignores armor and resistances.");
            FdMinPct = Adm(c, "16 - Failure damage", "MinPercent", 5f, "Normal failure: least damage, as % of your max health.");
            FdMaxPct = Adm(c, "16 - Failure damage", "MaxPercent", 15f, "Normal failure: most damage, as % of your max health. The damage is a random amount between Min and Max.");
            FdHighChanceSkill0 = Adm(c, "16 - Failure damage", "HighDamageChanceAtSkill0", 25f, "Chance in % that a failure is a HIGH damage failure, at Crafting skill 0.");
            // The two ends may be swapped on purpose, as the description allows, so code that
            // blends them cannot assume the skill 0 value is the larger one.
            FdHighChanceSkill100 = Adm(c, "16 - Failure damage", "HighDamageChanceAtSkill100", 5f, "Chance in % of a high damage failure at Crafting skill 100. Between 0 and 100 the chance moves evenly from one value to the other. Put the larger number here to make skill make it worse.");
            FdHighMinPct = Adm(c, "16 - Failure damage", "HighMinPercent", 40f, "High damage failure: least damage, as % of your max health.");
            FdHighMaxPct = Adm(c, "16 - Failure damage", "HighMaxPercent", 70f, "High damage failure: most damage, as % of your max health.");
            // A 0 at both ends turns extreme failures off, according to the description of the
            // skill 100 end.
            FdXChance0 = Adm(c, "16 - Failure damage", "ExtremeChanceAtSkill0", 8f, "Chance in % that a failure is an EXTREME failure (checked before the high one), at Crafting skill 0.");
            FdXChance100 = Adm(c, "16 - Failure damage", "ExtremeChanceAtSkill100", 1f, "Chance in % of an extreme failure at Crafting skill 100. Between 0 and 100 the chance moves evenly. 0 turns extreme failures off.");
            FdXMinPct = Adm(c, "16 - Failure damage", "ExtremeMinPercent", 60f, "Extreme failure: least damage, as % of your max health (before the item level bonus).");
            FdXMaxPct = Adm(c, "16 - Failure damage", "ExtremeMaxPercent", 100f, "Extreme failure: most damage, as % of your max health (before the item level bonus).");
            // This factor is applied to every band, after the band's own min and max.
            FdPerLevelPct = Adm(c, "16 - Failure damage", "PercentMorePerItemLevel", 3f, "Failures hurt more at higher item levels: the damage grows by this many % for every level the item has (3 = a level 18 item hits 1.54 times as hard as a level 0 item).");
            // Bound as admin-only, since it decides whether the rule can be lethal.
            FdCanKill = Adm(c, "16 - Failure damage", "CanKill", true, "On: a failure can kill you. Off: the damage never takes you below 1 health.");
            FdMessage = Loc(c, "16 - Failure damage", "ShowMessage", true, "Show a message with the damage you took.");

            // Critical success
            CsEnabled = Adm(c, "19 - Critical success", "Enabled", true, "A successful refine can be a critical success that gives extra levels at once.");
            CsChance0 = Adm(c, "19 - Critical success", "ChanceAtSkill0", 5f, "Chance in % that a successful refine is critical, at Crafting skill 0.");
            CsChance100 = Adm(c, "19 - Critical success", "ChanceAtSkill100", 15f, "Chance in % of a critical success at Crafting skill 100. Between 0 and 100 the chance moves evenly from one value to the other.");
            // Uses the ConfigDescription overload so the 0 to 5 range is kept, and a config
            // manager shows it as a bounded value.
            CsExtraLevels = Adm(c, "19 - Critical success", "ExtraLevels", 1, new ConfigDescription("Extra levels a critical success gives on top of the normal one (1 = two levels in all). Never goes above the item's highest level.", new AcceptableValueRange<int>(0, 5)));
            CsFlavour = Loc(c, "19 - Critical success", "FlavourMessages", true, "Short sayings from the forge and the gods on normal successes too (critical and failure messages always use them).");
            CsMessage = Loc(c, "19 - Critical success", "ShowMessage", true, "Show a message on a critical success.");

            // Extra idols per refine
            XiEnabled = Adm(c, "17 - Extra idols", "Enabled", true, "Spend extra idols on a refine to raise its chance. Pick how many with the two keys while the Forge panel is open. The extra idols are used up whether the refine succeeds or fails.");
            XiFirstBonus = Adm(c, "17 - Extra idols", "FirstIdolBonus", 10f, "Percentage points the first extra idol adds to the chance.");
            // With FirstIdolBonus 10 and a drop of 3, the bonuses run 10, 7, 4, 1, so a fifth idol
            // would add nothing.
            XiBonusDrop = Adm(c, "17 - Extra idols", "BonusDropPerIdol", 2f, "Each further extra idol adds this many points less than the one before (10, 8, 6, 4, 2 with the defaults). When the bonus reaches 0 no more idols can be added.");
            XiMax = Adm(c, "17 - Extra idols", "MaxExtraIdols", 10, "Upper limit on extra idols per refine (the bonus running out can stop it sooner). The chance never goes above 100%.");
            XiMoreKey = Loc(c, "17 - Extra idols", "MoreKey", KeyCode.PageUp, "Key that adds one extra idol while the Forge panel is open.");
            XiLessKey = Loc(c, "17 - Extra idols", "LessKey", KeyCode.PageDown, "Key that removes one extra idol.");

            // Tooltips
            RoundStats = Adm(c, "18 - Tooltips", "RoundStats", true, "Refined armor, shield and weapon block values and weapon damage are rounded to whole numbers, like the game's own items, so tooltips are clean and show exactly what you get.");
            TidyTooltips = Loc(c, "18 - Tooltips", "TidyTooltips", true, "Round long decimals in item tooltips (attack stamina, eitr use, movement speed and so on) to TooltipDecimals places.");
            // Limited to 0 to 3 through AcceptableValueRange, and bound as a local setting with no
            // admin tag.
            TooltipDecimals = Loc(c, "18 - Tooltips", "TooltipDecimals", 1, new ConfigDescription("How many decimals tooltips show.", new AcceptableValueRange<int>(0, 3)));

            // Max-level armor
            AbEnabled = Adm(c, "14 - Max-level armor", "Enabled", true, "Wear a helmet, chest and legs all at RequiredLevel or higher: you get the bonus of each piece's class (each piece adds a third), times strength = floor + (1 - floor) x adrenaline fill. While a trinket's buff runs, strength is 1 for that buff's duration. Pieces from different sets borrow one set bonus; a full matching set keeps its own and also gets the class bonus.");
            AbRequiredLevel = Adm(c, "14 - Max-level armor", "RequiredLevel", 12, "Every worn helmet, chest and legs piece must be at least this level.");
            AbBorrow = Adm(c, "14 - Max-level armor", "BorrowSetBonus", true, "Mixed pieces borrow one set bonus (first piece with one, in SetBonusOrder).");
            AbOrder = Adm(c, "14 - Max-level armor", "SetBonusOrder", "Chest, Head, Legs", "Which slot is checked first for the borrowed set bonus.");
            // A whole-number percent, unlike most percentages in this file, which are floats.
            AbFloor = Adm(c, "14 - Max-level armor", "MeterFloorPercent", 20, "Bonus with an empty adrenaline meter, or no meter (no trinket), as % of the full bonus.");
            AbTrinketFull = Adm(c, "14 - Max-level armor", "TrinketGivesFullBonus", true, "While a trinket's full-adrenaline buff is active, the bonus stays at 100% for the buff's duration.");
            // Holds the stat list and units that BonusLight and BonusMage, with empty
            // descriptions, also rely on.
            AbHeavy = Adm(c, "14 - Max-level armor", "BonusHeavy", "HealthRegen:50, PhysicalDamage:20", "Stat:amount at a full meter with three pieces of the class. Stats: HealthRegen, StaminaRegen, EitrRegen, MoveSpeed, PhysicalDamage, ElementalDamage, SpiritDamage, AllDamage, AttackStamina, RunStamina, Armor, AdrenalineGain, MaxHealth, MaxStamina, MaxEitr. Regen, damage, speed and adrenaline are %, cheaper costs are % less; armor and max health/stamina/eitr are flat.");
            AbLight = Adm(c, "14 - Max-level armor", "BonusLight", "StaminaRegen:50, MoveSpeed:10", "");
            AbMage = Adm(c, "14 - Max-level armor", "BonusMage", "EitrRegen:50, ElementalDamage:20, SpiritDamage:20", "");
            AbClassOverrides = Adm(c, "14 - Max-level armor", "ArmorClassOverrides", "", "prefab:Heavy|Light|Mage for pieces whose built-in class you want to change.");

            // Power plan
            MaxLevel = Adm(c, "13 - Power plan", "MaxLevel", "0:10, 1:10, 2:10, 3:10, 4:10, 5:20, 6:20, 7:20", "Highest level per tier (0 Meadows … 7 Deep North). 0 = no Forge refining.");
            PowerAtMaxLevel = Adm(c, "13 - Power plan", "PowerAtMaxLevel", "0:2.746, 1:2.353, 2:2.468, 3:2.112, 4:2.051, 5:3.856, 6:3.314, 7:2.25", "Multiplier on each weapon's own power (damage per full stamina bar) at its normal max quality.");
            Growth = Adm(c, "13 - Power plan", "Growth", "0:A bit early, 1:A bit early, 2:A bit late, 3:A bit early, 4:Steady, 5:Custom, 6:Fast-slow-fast, 7:Custom", "Name of the growth (informational; GrowthShape and GrowthExponent decide).");
            // Under Power with exponent 0.75, halfway through the levels (x = 0.5) gives 0.5^0.75
            // ≈ 0.59 of the boost, so growth comes early. Exponents above 1 push it late.
            GrowthShape = Adm(c, "13 - Power plan", "GrowthShape", "0:Power, 1:Power, 2:Power, 3:Power, 4:Power, 5:Power, 6:ReverseS, 7:Power", "Power: share of boost = x^exponent. S: x^e / (x^e + (1-x)^e). ReverseS: the same with 1/e. x = levels done / levels possible.");
            GrowthExponent = Adm(c, "13 - Power plan", "GrowthExponent", "0:0.75, 1:0.75, 2:1.35, 3:0.75, 4:1, 5:0.9, 6:1.1, 7:1.35", "Exponent (Power) or steepness (S, ReverseS).");
            DamageShare = Adm(c, "13 - Power plan", "DamageShare", 80f, "Percent of the extra power delivered as damage; the rest as cheaper attacks (stamina, draw, reload, eitr).");
            ArmorMaxLevel = Adm(c, "13 - Power plan", "ArmorMaxLevel", "0:8, 1:8, 2:8, 3:8, 4:8, 5:12, 6:12, 7:12", "Highest level per tier for armor and shields. 0 = no Forge refining.");
            ArmorAtMaxLevel = Adm(c, "13 - Power plan", "ArmorAtMaxLevel", "0:3.441, 1:2.723, 2:2.661, 3:2.435, 4:2.174, 5:2.622, 6:2.291, 7:2", "Multiplier on each armor piece's own armor at its normal max quality.");
            BlockAtMaxLevel = Adm(c, "13 - Power plan", "BlockAtMaxLevel", "0:3.873, 1:2.837, 2:2.434, 3:2.119, 4:1.657, 5:2.341, 6:1.739, 7:1.75", "Multiplier on each shield's own block power at its normal max quality.");
            ArmorGrowth = Adm(c, "13 - Power plan", "ArmorGrowth", "0:Steady, 1:Steady, 2:Steady, 3:Steady, 4:Custom, 5:Custom, 6:Fast-slow-fast, 7:Custom", "Name of the armor growth (informational).");
            ArmorGrowthShape = Adm(c, "13 - Power plan", "ArmorGrowthShape", "0:Power, 1:Power, 2:Power, 3:Power, 4:Power, 5:Power, 6:ReverseS, 7:Power", "As GrowthShape, for armor and shields.");
            ArmorGrowthExponent = Adm(c, "13 - Power plan", "ArmorGrowthExponent", "0:1, 1:1, 2:1, 3:1, 4:0.8, 5:0.9, 6:1.1, 7:1.25", "As GrowthExponent, for armor and shields.");
            TierOverrides = Adm(c, "13 - Power plan", "TierOverrides", "AtgeirGold:7, HelmetBerserkerHood:1", "prefab:tier for items whose own Forge idol puts them in the wrong tier for the power plan.");
            // Each entry is colon-separated with an optional tail of shape and exponent. The
            // defaults all name Upgrader5Armor, level 12 and Power 1.8, and differ only in the
            // boost.
            ItemOverrides = Adm(c, "13 - Power plan", "ItemOverrides", "HelmetBerserkerHood:Upgrader5Armor:12:6.051:Power:1.8, HelmetBerserkerUndead:Upgrader5Armor:12:4.37:Power:1.8, HelmetFenring:Upgrader5Armor:12:4.916:Power:1.8, HelmetLox:Upgrader5Armor:12:3.575:Power:1.8, HelmetRoot:Upgrader5Armor:12:5.619:Power:1.8, HelmetTrollLeather:Upgrader5Armor:12:6.555:Power:1.8", "prefab:ForgeIdol:MaxLevel:BoostAtMaxLevel[:GrowthShape:GrowthExponent], - keeps the normal value. Swaps the Forge idol; with a growth shape the item ignores its tier's curve (1 to Boost along that shape), without one it follows its tier's curve to the tier's MaxLevel, then rises evenly to Boost.");

            // Drops
            DropsEnabled = Adm(c, "20 - Drops", "Enabled", true, "Enemies drop Forge idols. The tier is the highest biome the enemy spawns in; the chance comes from its health and how often it spawns (see 21 - Drop chance). The file BepInEx/FoAP-DropTable.txt lists the result for every enemy.");
            GlobalMultiplier = Adm(c, "20 - Drops", "GlobalMultiplier", 1f, "Multiplies every drop chance. Bosses are not affected.");
            ChancePerStar = Adm(c, "20 - Drops", "ChancePerStar", 2f, "Chance factor per star. 2 doubles the chance at 1 star and quadruples it at 2 stars.");
            MaxStars = Adm(c, "20 - Drops", "MaxStars", 2, "Stars above this count no more for the chance.");
            EventMultiplier = Adm(c, "20 - Drops", "EventMultiplier", 1f, "Chance factor for raid creatures and creatures killed during a world event.");
            WeaponShare = Adm(c, "20 - Drops", "WeaponShare", 70f, "Percent of drops that are Battle idols. The rest are Protection idols.");
            BossIdolsMin = Adm(c, "20 - Drops", "BossIdolsMin", 1, "Fewest idols a boss drops.");
            BossIdolsMax = Adm(c, "20 - Drops", "BossIdolsMax", 5, "Most idols a boss drops.");
            RequirePlayerKill = Adm(c, "20 - Drops", "RequirePlayerKill", true, "Only creatures killed by a player drop idols (a kill finished by damage over time counts when a player hit the creature). Bosses always drop.");
            SummonsDrop = Adm(c, "20 - Drops", "SummonsDrop", false, "Creatures that only exist because another creature or a trigger spawns them can drop idols too.");
            DropAnnouncement = Loc(c, "20 - Drops", "DropAnnouncement", false, "Tell the nearest player when an idol drops.");
            LogDrops = Loc(c, "20 - Drops", "LogDrops", false, "Write one line to the log for every idol roll. Only affects your own game.");
            // For Dragon with the defaults, p = (3.6 - 1) / (5 - 1) = 0.65, and the mean drop is 1
            // + 4 × 0.65 = 3.6. An average outside min to max would put p outside 0 to 1.
            BossAverageIdols = Adm(c, "20 - Drops", "BossAverageIdols", "Eikthyr:3, gd_king:3, Bonemass:3, Dragon:3.6, GoblinKing:3.9, SeekerQueen:4.2, Fader:4.2, FrozenKing_p3:4.2, Skeleton_Hildir:3, Fenring_Cultist_Hildir:3, GoblinBrute_Hildir:2, GoblinShaman_Hildir:2, GoblinBruteBros:2", "Average idols per boss kill, prefab:average. Each kill drops BossIdolsMin + Binomial(BossIdolsMax - BossIdolsMin, p) with p = (average - min) / (max - min). Bosses always drop; their tier is the biome they die in.");

            // Drop chance
            BaseChance = Adm(c, "21 - Drop chance", "BaseChance", 2.5f, "Drop chance in percent for a typical enemy of its tier (one with the middle health of the enemies that spawn in that tier).");
            // An enemy with twice the tier's typical health gets 2^0.8 ≈ 1.74 times BaseChance,
            // before MinFactor and MaxFactor clamp it.
            StrengthExponent = Adm(c, "21 - Drop chance", "StrengthExponent", 0.8f, "How fast the chance grows with health. The chance is multiplied by (health / typical health of the tier) to this power. 0 = every enemy the same.");
            MinFactor = Adm(c, "21 - Drop chance", "MinFactor", 0.25f, "Weakest enemies drop at least BaseChance x this.");
            MaxFactor = Adm(c, "21 - Drop chance", "MaxFactor", 4f, "Strongest enemies drop at most BaseChance x this.");
            // At the default 60 with CrowdExponent 0.5, an enemy spawning 240 times an hour gets
            // (60 / 240)^0.5 = 0.5 of its chance.
            CrowdRate = Adm(c, "21 - Drop chance", "CrowdRate", 60f, "Enemies that spawn more often than this many per hour (summed over their spawners) get a lower chance, so swarms do not flood the world with idols. 0 = off.");
            CrowdExponent = Adm(c, "21 - Drop chance", "CrowdExponent", 0.5f, "How strongly the crowd rule lowers the chance: factor = (CrowdRate / spawns per hour) to this power.");

            // Creatures
            ChanceOverrides = Adm(c, "22 - Creatures", "ChanceOverrides", "Tick:0.2, SeekerBrood:0.2", "Own base chance in percent for single enemies, PrefabName:percent. Replaces the health formula and also makes an enemy eligible that would otherwise be skipped.");
            // The default is an empty list, so enemies keep their computed tier.
            DropTierOverrides = Adm(c, "22 - Creatures", "TierOverrides", "", "Own idol tier (0 Meadows, 1 Black Forest, 2 Swamp, 3 Mountains, 4 Plains, 5 Mistlands, 6 Ashlands, 7 Deep North) for single enemies, PrefabName:tier.");
            Excluded = Adm(c, "22 - Creatures", "Excluded", "TrainingDummy, Hive", "Enemies that never drop idols, PrefabName separated by commas. Enemies without attacks, young animals and tamed ones are skipped automatically.");
        }
    }
}
