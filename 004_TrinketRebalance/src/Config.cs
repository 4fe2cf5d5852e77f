/*
 * Declares the mod's settings and the per-item records built from them. Cfg.Bind binds every
 * setting on a BepInEx ConfigFile: the general switches, adrenaline gains, bar behaviour and
 * upgrade rules. It then calls the Trinket and Mead helpers once per item, and each call binds its
 * own section and appends a TrinketDef or MeadDef to a static list in call order. Every bind goes
 * through four typed helpers that attach an admin-only attribute. The parsed specs, hashes and
 * status effect on the records are left empty here, and every static entry stays null until Bind
 * has run.
 */
using System.Collections.Generic;
using BepInEx.Configuration;

namespace TrinketRebalance
{
    // One trinket: its effect strings, adrenaline cost and proc duration. Loaded in config order.
    internal class TrinketDef
    {
        /// <summary>
        /// Plain strings rather than config entries. Trinket sets them once from its arguments, so
        /// editing the config file never changes them, and Name is also used to build the section
        /// title.
        /// </summary>
        public string Prefab;                 // internal prefab name (stable)
        public string Name;                   // display name (stable)
        public ConfigEntry<float> Cost, ProcDuration;
        /// <summary>
        /// Each holds an effect list in the format given by EffectHelp, or the word "vanilla", or
        /// an empty string.
        /// </summary>
        public ConfigEntry<string> ProcEffects, PassiveEffects, Affinity, ScalingEffects;
        public ConfigEntry<bool> OnlyOwnSources;          // bar fills only from own Affinity gains, nothing else
        public ConfigEntry<float> DrainMultiplier;        // per-trinket extra drain multiplier
        public ConfigEntry<int> UnlockLevel;              // level at which the on/off effects switch on
        public ConfigEntry<bool> ScaleProcDuration;       // proc duration scales with level instead of on/off effects
        public ConfigEntry<float> AffinitySpread, DurationFloor;  // per-trinket overrides (-1 = default)
        /// <summary>
        /// Never set in this file, so they keep their default of 0 until assigned elsewhere.
        /// </summary>
        public int ProcHash, PassiveHash;     // hashes of the parsed effect strings
        public SE_Stats ProcSE;

        // Scaling mode only when ScalingEffects is filled in and not "vanilla".
        public bool IsScaling { get { return Scaling != null && !Scaling.Vanilla && (ScalingEffects.Value ?? "").Trim() != ""; } }
        /// <summary>
        /// Bind does not fill these. Scaling stays null until it is assigned, so IsScaling reads
        /// false until then even when ScalingEffects has text.
        /// </summary>
        public EffectSpec Proc, Passive, Scaling; public AffinitySpec Aff;
    }

    // One mead: its power values (effect string) and duration (which is also its cooldown).
    internal class MeadDef
    {
        /// <summary>
        /// As with TrinketDef, these are fixed strings set by Mead. Only Duration and Effects can
        /// be changed through the config file.
        /// </summary>
        public string Prefab, Name;
        public ConfigEntry<float> Duration;
        public ConfigEntry<string> Effects;
        public EffectSpec Spec;
    }

    // All config entries.
    internal static class Cfg
    {
        /// <summary>
        /// All of these stay null until Bind runs, so any .Value read before that throws a
        /// NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled, DumpGameValues, UnequipEndsProc, CapStaminaReduction,
            MeadPoisonIgnoresArmor;
        public static ConfigEntry<float> MeleeHit, ProjectileHitMultiplier, StaffUseMultiplier, MeleeMiss, UnblockedHit;
        public static ConfigEntry<float> Block, Parry, PerfectDodge, NormalDodge, Stagger;
        public static ConfigEntry<float> ForsakenPowerFlat, ForsakenPowerPerSecond, ForsakenPowerDuration;
        public static ConfigEntry<float> WorldAdrenalineRate, OneStarMultiplier, TwoStarMultiplier;
        public static ConfigEntry<float> DrainSpeedMultiplier, DrainDelayMultiplier;
        public static ConfigEntry<bool> UpgradesEnabled;
        public static ConfigEntry<int> MaxLevel;
        public static ConfigEntry<float> UpgradeCostMultiplier, UpgradeCostGrowth, AffinityLevelSpread;
        public static ConfigEntry<bool> TrophyOnlyToCraft;
        /// <summary>
        /// Filled only by Trinket and Mead, in call order, so after one Bind Trinkets[0] is
        /// "TrinketBronzeHealth" and Meads[5] is "MeadStaminaLingering". The lists are only
        /// appended to, so each further call of Bind adds another full set of 15 and 6.
        /// </summary>
        public static readonly List<TrinketDef> Trinkets = new List<TrinketDef>();
        public static readonly List<MeadDef> Meads = new List<MeadDef>();

        /// <summary>
        /// Appended to the description of every effect-string entry, so players see the syntax next
        /// to each setting.
        /// </summary>
        private const string EffectHelp =
            "Comma-separated effects, for example: Heal=50, HealthRegen=+40%, BlockStamina=-50%, Skill=Bows:15, " +
            "Resist=Fire:Resistant, MaxHealth=+50. Full key list in BepInEx/plugins/Trinket-AdrenalineTURBORemix/README.md. " +
            "'vanilla' = the game's own values; empty = no effect.";

        /// <summary>
        /// Separates multiplier keys, which scale an existing gain, from flat keys, which add their
        /// own amount, and from the NoMissPenalty flag.
        /// </summary>
        private const string AffinityHelp =
            "Actions that fill this trinket's bar faster. Multipliers: MeleeHit, ProjectileHit, StaffAttack, " +
            "Block, Parry, PerfectDodge, Dodge, Stagger, All (for example Block=2). Flat gains: HitTaken=3 (per " +
            "unblocked creature hit), Swimming=3 (per second, before the world adrenaline rate). Flag: " +
            "NoMissPenalty. Empty = none.";

        // game code default adrenaline values
        public const float CodeMeleeHit = 1f, CodeBlock = 2f, CodeParry = 5f;

        /// <summary>
        /// Binds every entry in section order, from "1 General" up to "6 Upgrades". The numeric
        /// prefixes keep the sections in that order wherever they are sorted by name. BepInEx uses
        /// the defaults given here only for keys missing from the file; a value already in the file
        /// wins. The trinket and mead calls come last in their groups, so their list order matches
        /// the numbers in their section titles.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            // General
            Enabled = B(c, "1 General", "Enabled", true,
                "Master switch. Off puts every trinket, mead and adrenaline value back to the game's own " +
                "values (handy for comparing in playtests).");
            DumpGameValues = B(c, "1 General", "DumpGameValues", false,
                "On world start, write the game's real adrenaline, trinket, mead and weapon values to the " +
                "BepInEx log and to BepInEx/Trinket-AdrenalineTURBORemix-GameValues.txt.");
            UnequipEndsProc = B(c, "1 General", "UnequipEndsProc", true,
                "Taking off or swapping a trinket ends its active proc (no trinket stacking).");
            // Defaults to off, which keeps the game's behaviour where stacked reductions past
            // -100% give stamina back.
            CapStaminaReduction = B(c, "1 General", "CapStaminaReductionAt100", false,
                "Stacked block/parry stamina reductions past -100% give stamina back (game behaviour). Turn this " +
                "on to stop at zero instead. Attacks, dodges, runs, jumps and swims already stop at zero in the game.");
            // The help text's 25 poison matches the InflictPoison=25 default of Tasty Mead bound
            // further down.
            MeadPoisonIgnoresArmor = B(c, "1 General", "MeadPoisonIgnoresArmor", true,
                "Poison from InflictPoison (Tasty Mead) is reduced by poison resistance but not by body armor. " +
                "Off = it goes through armor like a poison hit from a creature (60 armor turns 25 poison into about 3).");

            // Adrenaline gain
            MeleeHit = F(c, "2 Adrenaline gain", "MeleeHit", 2f,
                "Adrenaline per melee or area hit (game code default 1). Weapons with their own value are " +
                "scaled by the same ratio (value x MeleeHit / 1). Multiplied by the enemy's adrenaline multiplier.");
            // This is a multiplier on each projectile's own value, not a flat amount like
            // MeleeHit.
            ProjectileHitMultiplier = F(c, "2 Adrenaline gain", "ProjectileHitMultiplier", 1f,
                "Multiplier on each projectile's own adrenaline value (bows, crossbows, thrown spears, staff projectiles).");
            StaffUseMultiplier = F(c, "2 Adrenaline gain", "StaffUseMultiplier", 1f,
                "Multiplier on the adrenaline some weapons give just for attacking, hit or miss (for example the Trollstav).");
            MeleeMiss = F(c, "2 Adrenaline gain", "MeleeMiss", 0f,
                "Adrenaline change when a melee swing hits nothing. Negative = penalty. Game value -5.");
            UnblockedHit = F(c, "2 Adrenaline gain", "UnblockedHit", 0f,
                "Adrenaline change when you take a hit without blocking. Negative = penalty. Game value -5.");
            // Default 2 equals CodeBlock, so shields with their own block value keep it unchanged:
            // x 2 / 2 = 1.
            Block = F(c, "2 Adrenaline gain", "Block", 2f,
                "Adrenaline per block (game code default 2). Shields with their own value are scaled by the " +
                "same ratio (value x Block / 2).");
            // Default 10 is twice CodeParry, so every shield-specific parry value doubles by
            // default.
            Parry = F(c, "2 Adrenaline gain", "Parry", 10f,
                "Adrenaline per parry / perfect block (game code default 5). Shields with their own value are " +
                "scaled by the same ratio (value x Parry / 5).");
            PerfectDodge = F(c, "2 Adrenaline gain", "PerfectDodge", 15f,
                "Adrenaline for dodging through an incoming attack. Game value 10.");
            NormalDodge = F(c, "2 Adrenaline gain", "NormalDodge", 2f,
                "Adrenaline per dodge roll. The game gives nothing for this.");
            Stagger = F(c, "2 Adrenaline gain", "Stagger", 10f,
                "Adrenaline for staggering an enemy, times the enemy's adrenaline multiplier. Game code value 5 (the real value is logged on start).");
            ForsakenPowerFlat = F(c, "2 Adrenaline gain", "ForsakenPowerFlat", 0f,
                "Instant adrenaline when you activate your Forsaken power. Game value 10.");
            ForsakenPowerPerSecond = F(c, "2 Adrenaline gain", "ForsakenPowerPerSecond", 3f,
                "Adrenaline per second from the Forsaken Rush buff you get when you activate your Forsaken power. 0 turns the buff off.");
            ForsakenPowerDuration = F(c, "2 Adrenaline gain", "ForsakenPowerDuration", 10f,
                "Length of the Forsaken Rush buff in seconds.");

            // Adrenaline bar
            WorldAdrenalineRate = F(c, "3 Adrenaline bar", "WorldAdrenalineRate", 150f,
                "Percent scaling on every adrenaline gain. 0 = use the world's own AdrenalineRate setting (default 100).");
            // This and TwoStarMultiplier split enemies at exactly 1 star and at 2 or more stars. A
            // zero-star enemy gets neither multiplier.
            OneStarMultiplier = F(c, "3 Adrenaline bar", "OneStarEnemyMultiplier", 1f,
                "Extra multiplier on adrenaline from 1-star enemies (hits and staggers).");
            TwoStarMultiplier = F(c, "3 Adrenaline bar", "TwoStarEnemyMultiplier", 1f,
                "Extra multiplier on adrenaline from enemies with 2 or more stars.");
            DrainSpeedMultiplier = F(c, "3 Adrenaline bar", "DrainSpeedMultiplier", 1f,
                "Multiplier on how fast the bar drains. 1 = game curve.");
            DrainDelayMultiplier = F(c, "3 Adrenaline bar", "DrainDelayMultiplier", 1f,
                "Multiplier on how long the bar waits before draining. 1 = game curve.");

            // Upgrades
            UpgradesEnabled = B(c, "6 Upgrades", "Enabled", true,
                "Trinkets can be upgraded at their crafting station. Level n of N gives n/N of every numeric " +
                "effect. Off = every trinket works at full power and can't be upgraded.");
            // Per the help text, the default of 4 gives the levels 25%, 50%, 75% and 100% of each
            // numeric effect, with 3 upgrade steps between them.
            MaxLevel = I(c, "6 Upgrades", "Levels", 4,
                "Number of levels (the trinket's max quality). A trinket crafted at level 1 has 1/Levels of its " +
                "power. Changing it moves the upgrade steps; items already in inventories follow when the config reloads.");
            // This and UpgradeCostGrowth combine per step. With 2 and a growth of 2, the three
            // steps of a 4-level trinket cost 2x, 4x and 8x the craft amounts, trophies excluded
            // while TrophyOnlyToCraft is on.
            UpgradeCostMultiplier = F(c, "6 Upgrades", "UpgradeCostMultiplier", 2f,
                "Cost of the first upgrade (level 1 to 2) as a multiple of the trinket's craft amounts: 2 = " +
                "twice the craft amount of every material except trophies.");
            UpgradeCostGrowth = F(c, "6 Upgrades", "UpgradeCostGrowth", 1f,
                "How much each further upgrade step costs relative to the one before. 1 = every step costs the " +
                "same as the first (default), 2 = each step doubles (x2, x4, x8).");
            TrophyOnlyToCraft = B(c, "6 Upgrades", "TrophyOnlyToCraft", true,
                "Trophies in a trinket's recipe are only needed to craft it, not to upgrade it.");
            // Worked from the help text: an affinity of Block=2 has a bonus part of 1 on top of
            // the base gain. At a spread of 20, level 1 gets 0.8 of that bonus, so 1.8x, and max
            // level gets the full 2x.
            AffinityLevelSpread = F(c, "6 Upgrades", "AffinityLevelSpread", 20f,
                "How much weaker a level 1 trinket's affinity bonus is than a max level one, in percent. 20 = " +
                "level 1 gets 80% of the bonus (the part on top of the base gain), max level 100%. 0 = the same at every level.");

            // Trinkets 1-15
            Trinket(c, 1, "TrinketBronzeHealth", "Heart of the Forest", 50, 30,
                "HealthRegen=+40%", "HealthRegen=+10%, Resist=Poison:Resistant", "Block=2");
            // Like most trinkets, this one leaves the optional arguments at their defaults: no
            // scaling effects, gains from all sources, a drain multiplier of 1, a fixed proc
            // duration, and the global affinity spread.
            Trinket(c, 2, "TrinketBronzeStamina", "Bronze Pendant", 50, 30,
                "StaminaRegen=+40%", "StaminaRegen=+10%", "MeleeHit=1.5");
            Trinket(c, 3, "TrinketIronHealth", "Iron Brooch", 65, 20,
                "Heal=50, BlockArmor=+15, BlockStamina=-50%", "ParryBonus=+20%, BlockArmor=+10", "Block=2, Parry=2");
            Trinket(c, 4, "TrinketIronStamina", "Nimble Anklet", 50, 10,
                "RestoreStamina=50, MoveSpeed=+10%", "RunStamina=-20%, JumpStamina=-20%, MoveSpeed=+5%", "Dodge=2, PerfectDodge=2");
            // The only trinket with scaling effects. Its empty proc and duration of 0 go unused in
            // that mode. It also fills only from its own Swimming gain and drains twice as fast.
            Trinket(c, 5, "TrinketChitinSwim", "Fins of Destiny", 100, 0,
                "", "SwimStamina=-10%, SwimSpeed=+10%, PreventWet", "Swimming=3",
                "SwimSpeed=+40%, SwimStamina=-15%", true, 2, false, -1, -1);
            Trinket(c, 6, "TrinketSilverDamage", "Wolf Sight", 55, 30,
                "Skill=Bows:15, Skill=Spears:15, PierceDamage=+20%", "Skill=Bows:10, Skill=Spears:10", "ProjectileHit=2");
            // The only trinket with ScaleProcDuration on. Per the help text, its DurationFloor of
            // 50 on a 30 s proc gives 15, 20, 25 and 30 s across the default 4 levels. Its
            // AffinitySpread of 50 replaces the global 20.
            Trinket(c, 7, "TrinketSilverResist", "Crystal Heart", 75, 30,
                "Resist=Physical:SlightlyResistant", "MaxHealth=+50", "HitTaken=6",
                "", false, 1, true, 50, 50);
            Trinket(c, 8, "TrinketBlackDamageHealth", "Bracelets of the Brave", 70, 30,
                "Heal=100, PhysicalDamage=+20%, StaminaUse=-20%", "CarryWeight=+50", "Stagger=2");
            Trinket(c, 9, "TrinketBlackStamina", "Evasion Mantle", 75, 45,
                "DodgeStamina=-40%, ParryBonus=+50%, Skill=Dodge:20", "DodgeStamina=-10%, Skill=Dodge:5", "Parry=2, PerfectDodge=2");
            Trinket(c, 10, "TrinketCarapaceEitr", "Pulsating Earrings", 75, 45,
                "EitrRegen=+40%", "EitrRegen=+10%", "StaffAttack=1.5");
            Trinket(c, 11, "TrinketScaleStaminaDamage", "Resounding Shackle", 75, 6,
                "RestoreStamina=100, PhysicalDamage=+100%", "AttackStamina=-20%", "MeleeHit=2, NoMissPenalty");
            Trinket(c, 12, "TrinketFlametalEitr", "Jormundling", 70, 30,
                "RestoreEitr=100, Skill=ElementalMagic:20, Skill=BloodMagic:20", "Skill=ElementalMagic:5, Skill=BloodMagic:5", "StaffAttack=2");
            Trinket(c, 13, "TrinketFlametalStaminaHealth", "Brimstone", 100, 30,
                "Heal=100, RestoreStamina=100, FireDamage=+30%", "Resist=Fire:Resistant", "All=1.25");
            // An empty affinity string means this trinket gets no affinity bonus at all.
            Trinket(c, 14, "TrinketBloodGoldStamina", "Witch Crown", 75, 20,
                "RestoreStamina=50, RestoreEitr=50, HealthRegen=+20%, StaminaRegen=+20%, EitrRegen=+20%, AdrenalineGain=+20%",
                "HealthRegen=+10%, StaminaRegen=+10%, EitrRegen=+10%, AdrenalineGain=+10%", "");
            Trinket(c, 15, "TrinketBloodGoldHealth", "Neckstabber", 75, 20,
                "PhysicalDamage=+30%, RestoreStamina=50, RunStamina=-20%, AttackStamina=-20%, Adrenaline=25",
                "MoveSpeed=+5%, RunStamina=-10%, AttackStamina=-10%", "MeleeHit=1.5");

            // Meads
            Mead(c, 1, "MeadBzerker", "Berserkir Mead", 15,
                "AttackStamina=-80%, BlockStamina=-80%, DodgeStamina=-80%, Resist=Physical:VeryWeak, IgnoreResistances, AdrenalineGain=+100%");
            // InflictPoison here is the effect governed by MeadPoisonIgnoresArmor in section 1.
            Mead(c, 2, "MeadTasty", "Tasty Mead", 60,
                "StaminaRegen=+80%, HealthRegen=-50%, AdrenalineGain=+20%, InflictPoison=25");
            // A duration of 0 keeps the game's duration and cooldown while still overriding the
            // effects.
            Mead(c, 3, "MeadSwimmer", "Draught of Vananidir", 0,
                "SwimStamina=-50%, SwimSpeed=+20%");
            // Meads 4 to 6 pass both "vanilla" and a duration of 0, so both their effects and
            // their timing stay at the game's values.
            Mead(c, 4, "MeadLightfoot", "Lightfoot Mead", 0, "vanilla");
            Mead(c, 5, "MeadHasty", "Tonic of Ratatosk", 0, "vanilla");
            Mead(c, 6, "MeadStaminaLingering", "Lingering Stamina Mead", 0, "vanilla");
        }

        /// <summary>
        /// The optional parameters carry the defaults used by most trinkets. Passing -1 for
        /// affSpread or durFloor binds the "use the default" marker described in the help texts.
        /// </summary>
        private static void Trinket(ConfigFile c, int n, string prefab, string name, float cost, float dur,
            string proc, string passive, string aff, string scaling = "", bool onlyOwn = false, float drain = 1f,
            bool scaleDuration = false, float affSpread = -1f, float durFloor = -1f)
        {
            // ToString("00") pads single digits, giving "4 Trinket 01 Heart of the Forest". This
            // keeps 10 to 15 after 09 when sections are sorted by name.
            string section = "4 Trinket " + n.ToString("00") + " " + name;
            var d = new TrinketDef { Prefab = prefab, Name = name };
            // The prefab name goes into the description here, because the section title only
            // carries the display name.
            d.Cost = F(c, section, "Cost", cost,
                name + " (" + prefab + "): adrenaline needed to fill the bar.");
            d.ProcDuration = F(c, section, "ProcDuration", dur,
                "Seconds the proc buff lasts. 0 = instant (no lasting buff).");
            d.ProcEffects = S(c, section, "ProcEffects", proc, "What happens when the bar is full. " + EffectHelp);
            d.PassiveEffects = S(c, section, "PassiveEffects", passive, "Always active while the trinket is equipped. " + EffectHelp);
            d.Affinity = S(c, section, "Affinity", aff, AffinityHelp);
            // Bound for every trinket, even when empty. A user can turn any trinket into a scaling
            // one by filling this in the file.
            d.ScalingEffects = S(c, section, "ScalingEffects", scaling,
                "Scaling mode. When this is filled in the trinket has NO proc (ProcEffects and ProcDuration are " +
                "ignored, the bar just stays full at max) and these effects are added on top of the passive in " +
                "proportion to how full the bar is: 0% empty, full effect at a full bar. Only numeric effects " +
                "scale (SwimSpeed, SwimStamina, MoveSpeed, regen, stamina use, armor, damage %, skills...). Empty " +
                "= normal proc trinket. " + EffectHelp);
            d.OnlyOwnSources = B(c, section, "OnlyOwnSources", onlyOwn,
                "On = the bar fills only from this trinket's own Affinity gains (Swimming, HitTaken). Hits, " +
                "blocks, dodges and other sources give it nothing. Penalties and draining still apply.");
            d.DrainMultiplier = F(c, section, "DrainMultiplier", drain,
                "Extra multiplier on how fast this trinket's bar drains, on top of DrainSpeedMultiplier in " +
                "section 3. 2 = twice as fast.");
            // Not a parameter of this helper, so every trinket's default is 2 and can only be
            // changed in the config file.
            d.UnlockLevel = I(c, section, "UnlockLevel", 2,
                "Upgrade level at which this trinket's on/off effects switch on (stay dry, Wisplight, " +
                "resistances, ignore-resistances, no miss penalty). Numeric effects scale with the level " +
                "instead. 1 = always on.");
            d.ScaleProcDuration = B(c, section, "ScaleProcDuration", scaleDuration,
                "On = the proc's on/off effects (resistances) work at every level and the proc's duration is " +
                "scaled by the level instead (level 1 of 4 = 25% of ProcDuration).");
            d.AffinitySpread = F(c, section, "AffinitySpread", affSpread,
                "Overrides AffinityLevelSpread (section 6) for this trinket, in percent. -1 = use the global value.");
            d.DurationFloor = F(c, section, "DurationFloor", durFloor,
                "Only with ScaleProcDuration: the proc duration at level 1 as a percent of ProcDuration, " +
                "rising evenly to 100% at max level. -1 = the level's share of its power (25% at level 1 of 4).");
            // Added only after all of its entries are bound, so every ConfigEntry field on a
            // listed TrinketDef is non-null.
            Trinkets.Add(d);
        }

        private static void Mead(ConfigFile c, int n, string prefab, string name, float dur, string effects)
        {
            // No zero padding here, giving "5 Mead 1 Berserkir Mead". Sort order holds only while
            // there are fewer than ten meads.
            string section = "5 Mead " + n + " " + name;
            var d = new MeadDef { Prefab = prefab, Name = name };
            d.Duration = F(c, section, "Duration", dur,
                name + " (" + prefab + "): buff length in seconds, which is also its cooldown. 0 = keep the game's value.");
            d.Effects = S(c, section, "Effects", effects, EffectHelp);
            Meads.Add(d);
        }

        // Every entry is admin-only in the Config Manager; everything is bound with these helpers.
        private static ConfigurationManagerAttributes Admin()
        {
            // Creates a new attributes object on each call, so no two entries share one instance.
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }
        /// <summary>
        /// Every helper passes null for the acceptable-value range, so nothing is clamped at bind
        /// time. A negative Cost or a Levels of 0 is stored exactly as written.
        /// </summary>
        private static ConfigEntry<bool> B(ConfigFile c, string s, string k, bool v, string d)
        {
            return c.Bind(s, k, v, new ConfigDescription(d, null, Admin()));
        }
        private static ConfigEntry<int> I(ConfigFile c, string s, string k, int v, string d)
        {
            return c.Bind(s, k, v, new ConfigDescription(d, null, Admin()));
        }
        /// <summary>
        /// Floats carry every gain, multiplier, cost and duration, so this is the helper used most.
        /// </summary>
        private static ConfigEntry<float> F(ConfigFile c, string s, string k, float v, string d)
        {
            return c.Bind(s, k, v, new ConfigDescription(d, null, Admin()));
        }
        private static ConfigEntry<string> S(ConfigFile c, string s, string k, string v, string d)
        {
            return c.Bind(s, k, v, new ConfigDescription(d, null, Admin()));
        }
    }
}
