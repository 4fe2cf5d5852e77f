/*
 * Turns a trinket's effect text into an EffectSpec, scales specs by level, writes them onto an
 * SE_Stats and describes them for tooltips. Parse splits the text into key=value tokens and hands
 * each to ApplyToken, which adds to the matching field through the Num, Pct and Bool helpers and
 * collects any failure in Errors instead of throwing. ForLevel and Blend then build a scaled copy,
 * ApplyTo assigns the vanilla-backed values, and ExtraSkills is read by the
 * SE_Stats_ModifySkillLevel_Extra patch. CustomTooltip and UnlockNames cover what the game's own
 * tooltip does not show. AffinitySpec parses a second text the same way into per-action
 * multipliers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SkillType = Skills.SkillType;

namespace TrinketRebalance
{
    // What one trinket does. Kept as ready-made values so applying it is just assignment,
    // and so the tooltip can be written from the same numbers.
    internal class EffectSpec
    {
        // passive
        public bool Vanilla;
        /// <summary>
        /// Plain amounts read with Num, so "Heal=25" stores 25 and repeated keys add up.
        /// </summary>
        public float Heal, RestoreStamina, RestoreEitr, HealOverTime, StaminaPerSecond;
        /// <summary>
        /// Fractions read with Pct: "HealthRegen=20%" stores 0.2, which ApplyTo turns into a
        /// multiplier of 1.2.
        /// </summary>
        public float HealthRegen, StaminaRegen, EitrRegen, AdrenalineGain;
        public float MoveSpeed, SwimSpeed;
        /// <summary>
        /// Stamina use fractions; AllStamina is added onto every specific one in ApplyTo, so a
        /// negative value means less stamina used.
        /// </summary>
        public float AllStamina, AttackStamina, BlockStamina, DodgeStamina, RunStamina, JumpStamina, SwimStamina, SneakStamina;
        /// <summary>
        /// Armor and CarryWeight are plain amounts, ParryBonus is a fraction.
        /// </summary>
        public float Armor, ParryBonus, CarryWeight;
        /// <summary>
        /// Per-damage-type fractions summed from the "...damage=" tokens; this is a struct, so
        /// assigning it copies the values.
        /// </summary>
        public HitData.DamageTypes DamagePct;
        /// <summary>
        /// One message per token that failed, each prefixed with the caller's context; Parse keeps
        /// going after a failure, so the rest of the text still applies.
        /// </summary>
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// Skill bonuses in the order given; after Parse at most two remain here, matching the two
        /// slots ApplyTo fills.
        /// </summary>
        public readonly List<KeyValuePair<SkillType, float>> SkillBonuses = new List<KeyValuePair<SkillType, float>>();
        // more than two skills at once; SE_Stats only has two slots, the extras are added next to it
        // (see SE_Stats_ModifySkillLevel_Extra)
        public readonly List<KeyValuePair<SkillType, float>> ExtraSkills = new List<KeyValuePair<SkillType, float>>();

        // none of these has a field on SE_Stats
        public float BlockArmor;            // block armor handed to the item you block with
        // ---- custom stats ----
        public float MaxHealth, MaxStamina, MaxEitr;
        /// <summary>
        /// Adrenaline left over after the proc; the amount is only stored and shown in
        /// CustomTooltip here.
        /// </summary>
        public float AdrenalineRefund;
        public float InflictPoison;        // amount of poison to inflict on your character when you get drunk
        public bool IgnoreResistances;
        public bool Wisplight;
        public bool PreventWet;
        // seconds between heal over time ticks
        public float HealInterval;

        /// <summary>
        /// True when anything is set that SE_Stats has no field for; HealInterval and Mods are not
        /// counted because ApplyTo writes both.
        /// </summary>
        public bool HasCustom { get {
            return BlockArmor != 0 || MaxHealth != 0 || MaxStamina != 0 || MaxEitr != 0 ||
                AdrenalineRefund != 0 || InflictPoison != 0 || IgnoreResistances || Wisplight || PreventWet || ExtraSkills.Count > 0;
        } }

        // ---- parsing ----

        public static EffectSpec Parse(string text, string context)
        {
            // Null, blank and "vanilla" text all yield a spec with every amount at zero; only the
            // last one sets Vanilla.
            EffectSpec s = new EffectSpec();
            if (text == null) return s;
            string t = Norm(text);
            if (t.Length == 0) return s;
            // "vanilla" is recognised only as the whole text, so "vanilla, Armor=5" reports
            // vanilla as an unknown effect.
            if (t.Equals("vanilla", StringComparison.OrdinalIgnoreCase)) { s.Vanilla = true; return s; }

            // Commas and semicolons both separate tokens, and empty pieces from ",," are dropped.
            string[] parts = t.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
            {
                string tok = p.Trim();
                if (tok.Length == 0) continue;

                string key = tok;
                string value = "";
                // A token without '=' keeps the whole token as key and an empty value, which the
                // on/off effects read as "on".
                int eq = tok.IndexOf('=');
                if (eq >= 0)
                {
                    key = tok.Substring(0, eq).Trim();
                    value = tok.Substring(eq + 1).Trim();
                }

                // Keys are compared lower-case with spaces and underscores removed, so "Move
                // Speed" and "move_speed" both become "movespeed".
                string k = key.ToLowerInvariant().Replace(" ", "").Replace("_", "");

                try
                {
                    // A false return means the key matched no case; an exception, such as a bad
                    // number, is caught and recorded as a read error, and the failing token leaves
                    // its field unchanged.
                    if (!s.ApplyToken(k, value))
                        s.Errors.Add(context + ": unknown effect '" + tok + "'");
                }
                catch (Exception ex)
                {
                    s.Errors.Add(context + ": could not read '" + tok + "' (" + ex.Message + ")");
                }
            }

            // more than two skills alongside stamina use etc.: the extras are added next to SE_Stats
            // instead of silently clobbering the two slots it has
            if (s.SkillBonuses.Count > 2)
            {
                // Example: Skill=Bows:10, Skill=Swords:5, Skill=Axes:3 keeps Bows and Swords in
                // the two slots and moves Axes to ExtraSkills.
                s.ExtraSkills.AddRange(s.SkillBonuses.GetRange(2, s.SkillBonuses.Count - 2));
                s.SkillBonuses.RemoveRange(2, s.SkillBonuses.Count - 2);
            }
            return s;
        }

        private bool ApplyToken(string k, string v)
        {
            // The amount cases add, so "Heal=10, Heal=5" gives 15; the on/off cases and the tick
            // interval assign instead, so the last token wins.
            switch (k)
            {
                // ---- passive: applied directly ----
                case "heal": case "heals": case "healupfront": Heal += Num(v); return true;
                case "restorestamina": case "staminaupfront": case "stamina": RestoreStamina += Num(v); return true;
                case "eitr": case "restoreeitr": case "eitrupfront": RestoreEitr += Num(v); return true;
                case "healovertime": case "hot":
                    HealOverTime += Num(v);
                    return true;

                case "staminapersecond": case "staminaovertime": case "staminapersec":
                    StaminaPerSecond += Num(v);
                    return true;

                // Zero or negative seconds throws, which Parse records as an error, leaving
                // HealInterval unset; zero elsewhere means "keep the status effect's own
                // interval".
                case "hotinterval": case "healinterval": case "healovertimeinterval":
                    // how long between heal over time ticks
                    float secs = Num(v);
                    if (secs <= 0f) throw new FormatException("must be above 0 seconds");
                    HealInterval = secs;
                    return true;

                case "wisp": case "wisplight": case "demister":
                    // An empty value turns the effect on; any value Bool does not recognise turns
                    // it off without an error.
                    Wisplight = v.Length == 0 || Bool(v);
                    return true;
                case "nowet": case "staydry": case "preventwet": case "waterproof":
                    PreventWet = v.Length == 0 || Bool(v);
                    return true;
                // Every case from here to parrybonus divides by 100 through Pct, while armor,
                // blockarmor and carryweight take the number as it is.
                case "healthregen": HealthRegen += Pct(v); return true;
                case "staminaregen": StaminaRegen += Pct(v); return true;
                case "eitrregen": EitrRegen += Pct(v); return true;
                case "adrenalinegain": case "adrenalinemodifier": AdrenalineGain += Pct(v); return true;
                case "speed": case "movementspeed": case "movespeed": MoveSpeed += Pct(v); return true;
                case "swimspeed": SwimSpeed += Pct(v); return true;
                case "staminauseall": case "staminause": case "allstamina": AllStamina += Pct(v); return true;
                case "attackstamina": AttackStamina += Pct(v); return true;
                case "blockstamina": case "parrystamina": BlockStamina += Pct(v); return true;
                case "dodgestamina": DodgeStamina += Pct(v); return true;
                case "runstamina": RunStamina += Pct(v); return true;
                case "jumpstamina": JumpStamina += Pct(v); return true;
                case "swimstamina": SwimStamina += Pct(v); return true;
                case "sneakstamina": SneakStamina += Pct(v); return true;
                case "armor": Armor += Num(v); return true;
                // SE_Stats has no block armor field, so this value only reaches the game through
                // the mod's own handling and CustomTooltip.
                case "blockarmor": case "blockpower":
                    BlockArmor += Num(v);
                    return true;
                case "parrybonus": ParryBonus += Pct(v); return true;
                case "carryweight": CarryWeight += Num(v); return true;

                // ---- custom effects: the tooltip says the item does them, so they have to happen
                // (SEMan_InternalAddStatusEffect_NoWet, Humanoid_UpdateEquipmentStatusEffects_NoWet).
                case "maxhealth": case "health":
                    MaxHealth += Num(v);
                    return true;
                case "maxstamina":
                    MaxStamina += Num(v);
                    return true;
                case "maxeitr":
                    MaxEitr += Num(v);
                    return true;
                case "adrenalinerefund": case "adrenaline":
                    AdrenalineRefund += Num(v);
                    return true;
                case "inflictpoison":
                    // Poison amounts from repeated tokens add up like the other amounts.
                    PoisonOnStart(v);
                    return true;
                case "ignoreresistances":
                    IgnoreResistances = v.Length == 0 || Bool(v);
                    return true;

                // The value is "Name:amount"; see AddSkill.
                case "skill":
                    AddSkill(v);
                    return true;

                // The value is "Type:Level"; see AddResist.
                case "modifier": case "resistance": case "resist":
                    AddResist(v);
                    return true;
            }

            // damage type shortcuts: physicaldamage=, bluntdamage=, elementaldamage=, firedamage=, alldamage=...
            if (k.EndsWith("damage"))
            {
                // The key minus its "damage" suffix names the type, so "firedamage" gives "fire"
                // and a bare "damage" gives an empty type that matches nothing.
                string type = k.Substring(0, k.Length - "damage".Length);
                // The number is read before the type is checked, so a bad number under an unknown
                // type is recorded as a read error rather than as unknown.
                float frac = Pct(v);
                switch (type)
                {
                    // "all" adds to the eight combat types but not to chop or pickaxe:
                    // AllDamage=10% adds 0.1 to each of the eight.
                    case "all": case "every":
                        DamagePct.m_blunt += frac; DamagePct.m_slash += frac; DamagePct.m_pierce += frac;
                        DamagePct.m_fire += frac; DamagePct.m_frost += frac; DamagePct.m_lightning += frac;
                        DamagePct.m_poison += frac; DamagePct.m_spirit += frac;
                        return true;
                    case "physical":
                        DamagePct.m_blunt += frac; DamagePct.m_slash += frac; DamagePct.m_pierce += frac;
                        return true;
                    case "elemental":
                        DamagePct.m_fire += frac; DamagePct.m_frost += frac; DamagePct.m_lightning += frac;
                        return true;
                    case "blunt": DamagePct.m_blunt += frac; return true;
                    case "slash": DamagePct.m_slash += frac; return true;
                    case "pierce": DamagePct.m_pierce += frac; return true;
                    case "chop": DamagePct.m_chop += frac; return true;
                    case "pickaxe": DamagePct.m_pickaxe += frac; return true;
                    case "fire": DamagePct.m_fire += frac; return true;
                    case "frost": DamagePct.m_frost += frac; return true;
                    case "lightning": DamagePct.m_lightning += frac; return true;
                    case "poison": DamagePct.m_poison += frac; return true;
                    case "spirit": DamagePct.m_spirit += frac; return true;
                }
            }

            // Reached for every key not listed above, including "...damage" keys with an unknown
            // type.
            return false;
        }

        private void PoisonOnStart(string v)
        {
            InflictPoison += Num(v);
        }

        private void AddSkill(string v)
        {
            // "Name:15"
            int colon = v.IndexOf(':');
            // A missing colon throws, and Parse turns that into a read error for the token.
            if (colon < 0) throw new FormatException("use Skill=Name:amount");
            string name = v.Substring(0, colon).Trim();
            // The amount goes through Num, so "+15" and "15%" both give 15, not a fraction.
            float amt = Num(v.Substring(colon + 1));
            // Naming the same skill twice here gives two separate entries; merging only happens in
            // AddScaledSkill.
            SkillBonuses.Add(new KeyValuePair<SkillType, float>(SkillByName(name), amt));
        }

        private static SkillType SkillByName(string name)
        {
            // accept the display names the game uses plus the enum names
            string n = name.ToLowerInvariant().Replace(" ", "");
            // Maps singular forms and aliases to the lower-cased enum name that the loop below
            // compares against; unlisted names pass through unchanged.
            switch (n)
            {
                case "bow": n = "bows"; break;
                case "spear": n = "spears"; break;
                case "sword": n = "swords"; break;
                case "knife": n = "knives"; break;
                case "clubs": case "maces": case "club": case "mace": n = "clubs"; break;
                case "axe": n = "axes"; break;
                case "polearm": case "atgeir": n = "polearms"; break;
                case "crossbow": n = "crossbows"; break;
                case "elemental": case "elementalmagic": n = "elementalmagic"; break;
                case "blood": case "bloodmagic": n = "bloodmagic"; break;
                case "block": n = "blocking"; break;
                case "fists": case "fist": n = "unarmed"; break;
                case "swimming": n = "swim"; break;
                case "running": n = "run"; break;
            }

            // Compares against the lower-cased name of every enum value, so "Bow" becomes "bows"
            // and matches whichever value has that name in any casing.
            SkillType[] all = (SkillType[])Enum.GetValues(typeof(SkillType));
            for (int i = 0; i < all.Length; i++)
                if (all[i].ToString().ToLowerInvariant() == n)
                    return all[i];
            // Reported by Parse as a read error naming the skill as typed.
            throw new FormatException("unknown skill '" + name + "'");
        }

        private void AddResist(string v)
        {
            // "blunt:very resistant"  or  "fire:weak"  or  "physical:immune"
            int colon = v.IndexOf(':');
            if (colon < 0) throw new FormatException("use Resist=Type:Level");
            string typeName = v.Substring(0, colon).Trim().ToLowerInvariant();
            // Spaces are removed from the level only, so "very resistant" matches the
            // "veryresistant" case.
            string levelName = v.Substring(colon + 1).Trim().ToLowerInvariant().Replace(" ", "");

            HitData.DamageModifier mod;
            switch (levelName)
            {
                case "normal": mod = HitData.DamageModifier.Normal; break;
                case "resistant": mod = HitData.DamageModifier.Resistant; break;
                case "veryresistant": mod = HitData.DamageModifier.VeryResistant; break;
                case "slightlyresistant": mod = HitData.DamageModifier.SlightlyResistant; break;
                case "weak": mod = HitData.DamageModifier.Weak; break;
                case "veryweak": mod = HitData.DamageModifier.VeryWeak; break;
                case "slightlyweak": mod = HitData.DamageModifier.SlightlyWeak; break;
                case "immune": mod = HitData.DamageModifier.Immune; break;
                case "ignore": mod = HitData.DamageModifier.Ignore; break;
                default: throw new FormatException("unknown level '" + levelName + "'");
            }

            // one entry can name a whole family of damage types; applying a group
            // is the same as applying its members
            HitData.DamageType[] types;
            // Group names expand to the same members as the "...damage" shortcuts: "physical" to
            // blunt, slash and pierce.
            switch (typeName)
            {
                case "all": case "every":
                    types = new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce,
                        HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning,
                        HitData.DamageType.Poison, HitData.DamageType.Spirit };
                    break;
                case "physical":
                    types = new[] { HitData.DamageType.Blunt, HitData.DamageType.Slash, HitData.DamageType.Pierce };
                    break;
                case "elemental":
                    types = new[] { HitData.DamageType.Fire, HitData.DamageType.Frost, HitData.DamageType.Lightning };
                    break;
                case "blunt": types = new[] { HitData.DamageType.Blunt }; break;
                case "slash": types = new[] { HitData.DamageType.Slash }; break;
                case "pierce": types = new[] { HitData.DamageType.Pierce }; break;
                case "chop": types = new[] { HitData.DamageType.Chop }; break;
                case "pickaxe": types = new[] { HitData.DamageType.Pickaxe }; break;
                case "fire": types = new[] { HitData.DamageType.Fire }; break;
                case "frost": types = new[] { HitData.DamageType.Frost }; break;
                case "lightning": types = new[] { HitData.DamageType.Lightning }; break;
                case "poison": types = new[] { HitData.DamageType.Poison }; break;
                case "spirit": types = new[] { HitData.DamageType.Spirit }; break;
                default: throw new FormatException("unknown damage type '" + typeName + "'");
            }

            // One pair per member type, and pairs from earlier tokens are kept, so
            // "Resist=physical:immune" adds three entries.
            for (int i = 0; i < types.Length; i++)
                Mods.Add(new HitData.DamageModPair { m_type = types[i], m_modifier = mod });
        }

        // ---- number helpers ----

        // normalise the typed dashes/crosses so "−5%", "–5%" and "-5%" all read the same
        internal static string Norm(string s)
        {
            // Replaces the minus sign and en dash with a hyphen and the multiplication sign with
            // "x", then trims.
            return s.Replace('−', '-').Replace('–', '-').Replace('×', 'x').Trim();
        }

        internal static float Num(string v)
        {
            // Strips percent signs, spaces, a leading "+", one trailing "s" and a leading "x":
            // "+20%" gives 20, "2s" gives 2, "x1.5" gives 1.5.
            string t = Norm(v).Replace("%", "").Replace(" ", "");
            if (t.StartsWith("+")) t = t.Substring(1);
            if (t.EndsWith("s")) t = t.Substring(0, t.Length - 1); // "2s"
            if (t.StartsWith("x") || t.StartsWith("X")) t = t.Substring(1); // "x2"
            // Parsed with the invariant culture, so "1.5" means one and a half under any locale;
            // leftover text throws a FormatException that Parse records.
            return float.Parse(t, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        // percentages: "20" or "20%" -> 0.2 ; "-25%" -> -0.25
        private static float Pct(string v)
        {
            // "20%" gives 0.2 and "-25%" gives -0.25; the percent sign is optional because Num
            // strips it.
            return Num(v) / 100f;
        }

        /// <summary>
        /// Damage modifier pairs added by AddResist; ApplyTo copies them, and ForLevel passes them
        /// on only once unlocked.
        /// </summary>
        public readonly List<HitData.DamageModPair> Mods = new List<HitData.DamageModPair>();

        private static bool Bool(string v)
        {
            string t = v.Trim().ToLowerInvariant();
            // Only "true", "yes", "1" and "on" count as on; everything else, "off" or a typo
            // alike, is off.
            return t == "true" || t == "yes" || t == "1" || t == "on";
        }

        // ---- writing the status effect ----

        public void ApplyTo(SE_Stats se)
        {
            // Every field below is assigned, so anything the spec leaves at zero resets that value
            // on the status effect; only the tick interval is left alone when unset.
            se.m_healthUpFront = Heal;
            se.m_staminaUpFront = RestoreStamina;
            se.m_eitrUpFront = RestoreEitr;
            se.m_healthOverTime = HealOverTime;
            // SE_Stats has no stamina-per-second field: StaminaPerSecond becomes a total over the effect's length.
            se.m_staminaOverTime = StaminaPerSecond > 0f ? StaminaPerSecond * se.m_ttl : 0f;
            se.m_staminaOverTimeDuration = 0f;
            se.m_staminaOverTimeIsFraction = false;
            // Without an interval in the spec, the status effect keeps its own tick interval.
            if (HealInterval > 0f)
                se.m_healthOverTimeInterval = HealInterval;
            // Fractions become multipliers around 1: HealthRegen 0.2 gives 1.2, and -0.5 gives
            // 0.5.
            se.m_healthRegenMultiplier = 1f + HealthRegen;
            se.m_staminaRegenMultiplier = 1f + StaminaRegen;
            se.m_eitrRegenMultiplier = 1f + EitrRegen;
            se.m_adrenalineModifier = AdrenalineGain;
            se.m_speedModifier = MoveSpeed;
            se.m_swimSpeedModifier = SwimSpeed;

            // AllStamina goes on top of every specific stamina use modifier
            se.m_attackStaminaUseModifier = AllStamina + AttackStamina;
            se.m_blockStaminaUseModifier = AllStamina + BlockStamina;
            se.m_dodgeStaminaUseModifier = AllStamina + DodgeStamina;
            se.m_runStaminaDrainModifier = AllStamina + RunStamina;
            // Run stamina only goes through the drain modifier above; this one is always zeroed.
            se.m_runStaminaUseModifier = 0f;
            se.m_jumpStaminaUseModifier = AllStamina + JumpStamina;
            se.m_swimStaminaUseModifier = AllStamina + SwimStamina;
            se.m_sneakStaminaUseModifier = AllStamina + SneakStamina;

            se.m_addArmor = Armor;
            se.m_timedBlockBonus = ParryBonus;
            se.m_addMaxCarryWeight = CarryWeight;
            // Struct assignment, so later changes to DamagePct do not reach the status effect.
            se.m_percentigeDamageModifiers = DamagePct;
            // Unused slots get SkillType.None and a zero modifier, so leftover values on the
            // status effect are cleared.
            se.m_skillLevel = SkillBonuses.Count > 0 ? SkillBonuses[0].Key : SkillType.None;
            se.m_skillLevelModifier = SkillBonuses.Count > 0 ? SkillBonuses[0].Value : 0f;
            se.m_skillLevel2 = SkillBonuses.Count > 1 ? SkillBonuses[1].Key : SkillType.None;
            se.m_skillLevelModifier2 = SkillBonuses.Count > 1 ? SkillBonuses[1].Value : 0f;
            // A new list, so the status effect does not share Mods with this spec.
            se.m_mods = new List<HitData.DamageModPair>(Mods);
        }

        // ---- tooltip ----

        /// <summary>
        /// The description of the effects the mod handles itself, since the game's own
        /// status effect tooltip doesn't cover them.
        /// </summary>
        public string CustomTooltip()
        {
            // One line per effect that is set; a spec with none of them gives an empty string.
            StringBuilder b = new StringBuilder();
            // Stored as a fraction, shown as a percent: -0.15 prints as "-15%".
            if (AllStamina != 0) b.AppendFormat("All stamina use: <color=orange>{0}%</color>\n", Signed(AllStamina * 100));
            if (MaxHealth != 0) b.AppendFormat("Max health: <color=orange>{0}</color>\n", Signed(MaxHealth));
            if (MaxStamina != 0) b.AppendFormat("Max stamina: <color=orange>{0}</color>\n", Signed(MaxStamina));
            if (MaxEitr != 0) b.AppendFormat("Max eitr: <color=orange>{0}</color>\n", Signed(MaxEitr));
            if (BlockArmor != 0)
                b.AppendFormat("$item_blockarmor: <color=orange>{0}</color> (on the item you block with)\n", Signed(BlockArmor));
            if (AdrenalineRefund != 0) b.AppendFormat("Adrenaline kept after the proc: <color=orange>{0}</color>\n", Fmt(AdrenalineRefund));
            if (InflictPoison != 0) b.AppendFormat("Poisons you when drunk: <color=orange>{0}</color>\n", Fmt(InflictPoison));
            if (IgnoreResistances) b.Append("<color=orange>Weakness ignores resistances</color>\n");
            // Heal over time is listed only together with an explicit tick interval.
            if (HealOverTime > 0f && HealInterval > 0f)
                b.AppendFormat("Heal over time: <color=orange>{0}</color> in total, a tick every <color=orange>{1}s</color>\n",
                    Fmt(HealOverTime), Fmt(HealInterval));
            if (Wisplight) b.Append("Summons a <color=orange>Wisplight</color> (clears Mistlands mist)\n");
            if (PreventWet) b.Append("You <color=orange>don't get wet</color>\n");
            // Extra skills print rounded to whole numbers with a sign: 15 prints as "+15".
            foreach (KeyValuePair<SkillType, float> ex in ExtraSkills)
                b.AppendFormat("$skill_{0} <color=orange>{1}</color>\n", ex.Key.ToString().ToLower(),
                    ex.Value.ToString("+0;-0", CultureInfo.InvariantCulture));
            // Only the final newline is removed, so the lines stay separated.
            return b.ToString().TrimEnd('\n');
        }

        // The plain float fields of EffectSpec and of HitData.DamageTypes, cached for Blend.
        private static System.Reflection.FieldInfo[] s_floatFields;
        /// <summary>
        /// Both caches are filled on first use and reused by every Blend call.
        /// </summary>
        private static System.Reflection.FieldInfo[] s_damageFields;

        /// <summary>
        /// Public instance float fields only: this includes HealInterval and the custom amounts,
        /// but not Vanilla, the on/off flags, the lists or the DamagePct struct.
        /// </summary>
        private static System.Reflection.FieldInfo[] FloatFields()
        {
            if (s_floatFields == null)
            {
                List<System.Reflection.FieldInfo> l = new List<System.Reflection.FieldInfo>();
                foreach (System.Reflection.FieldInfo f in typeof(EffectSpec).GetFields(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    if (f.FieldType == typeof(float)) l.Add(f);
                s_floatFields = l.ToArray();
            }
            return s_floatFields;
        }

        /// <summary>
        /// The float members of HitData.DamageTypes, such as m_fire and m_chop, found the same way.
        /// </summary>
        private static System.Reflection.FieldInfo[] DamageFields()
        {
            if (s_damageFields == null)
            {
                List<System.Reflection.FieldInfo> l = new List<System.Reflection.FieldInfo>();
                foreach (System.Reflection.FieldInfo f in typeof(HitData.DamageTypes).GetFields(
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
                    if (f.FieldType == typeof(float)) l.Add(f);
                s_damageFields = l.ToArray();
            }
            return s_damageFields;
        }

        /// <summary>
        /// Every float and damage percentage becomes base + f * extra. The on/off effects and the
        /// resistances are taken from the base as they are; the extra's skills are added scaled by f.
        /// </summary>
        internal static EffectSpec Blend(EffectSpec baseSpec, EffectSpec extra, float f)
        {
            EffectSpec spec = new EffectSpec();

            // A null base acts as an empty spec, so the result is just the extra scaled by f.
            baseSpec = baseSpec ?? new EffectSpec();

            // categories, not amounts: taken from the base as-is
            spec.IgnoreResistances = baseSpec.IgnoreResistances;
            spec.Wisplight = baseSpec.Wisplight;
            spec.PreventWet = baseSpec.PreventWet;
            // The base's lists are copied first, so skills from the extra below merge into
            // matching base entries instead of duplicating them.
            spec.SkillBonuses.AddRange(baseSpec.SkillBonuses);
            spec.ExtraSkills.AddRange(baseSpec.ExtraSkills);
            spec.Mods.AddRange(baseSpec.Mods);

            // Example: base MoveSpeed 0.1, extra 0.2, f 0.5 gives 0.2. HealInterval is blended
            // here too, then overwritten on the next line, so intervals are never scaled.
            foreach (System.Reflection.FieldInfo fi in FloatFields())
                fi.SetValue(spec, (float)fi.GetValue(baseSpec) + f * (extra != null ? (float)fi.GetValue(extra) : 0f));

            // the base's tick interval wins, else the extra's
            spec.HealInterval = baseSpec.HealInterval > 0f ? baseSpec.HealInterval : extra != null ? extra.HealInterval : 0f;

            // the damage percentages blend the same way as the floats
            object b1 = baseSpec.DamagePct;
            // Boxing copies the base's struct, so the reflection writes below change only the
            // boxed copy, never baseSpec; an extra of null blends against all zeros.
            object b2 = extra != null ? (object)extra.DamagePct : default(HitData.DamageTypes);
            foreach (System.Reflection.FieldInfo fi in DamageFields())
                fi.SetValue(b1, (float)fi.GetValue(b1) + f * (float)fi.GetValue(b2));
            // Unboxes the blended copy into the new spec.
            spec.DamagePct = (HitData.DamageTypes)b1;

            if (extra != null)
            {
                // Skill amounts are scaled by f and merged by skill through AddScaledSkill: base
                // Bows 10 plus extra Bows 20 at f 0.5 gives Bows 20.
                foreach (KeyValuePair<SkillType, float> b in extra.SkillBonuses) spec.AddScaledSkill(b.Key, b.Value * f);
                foreach (KeyValuePair<SkillType, float> b in extra.ExtraSkills) spec.AddScaledSkill(b.Key, b.Value * f);
            }
            return spec;
        }

        // the spec scaled by f; its on/off effects and resistances only come along once unlocked
        internal static EffectSpec ForLevel(EffectSpec spec, float f, bool unlocked)
        {
            // An empty base makes every amount f times the spec's: MoveSpeed 0.2 at f 0.25 gives
            // 0.05. The tick interval comes through unscaled because the base has none.
            EffectSpec blended = Blend(new EffectSpec(), spec, f);
            // Vanilla is a bool, so Blend does not carry it; it is copied by hand.
            blended.Vanilla = spec.Vanilla;
            // categories, not amounts: unlocked means unlocked, nothing fades out halfway
            if (unlocked)
            {
                blended.IgnoreResistances = spec.IgnoreResistances;
                blended.Wisplight = spec.Wisplight;
                blended.PreventWet = spec.PreventWet;
                // Before unlocking the result has no flags and no resistances at all; once
                // unlocked it has every one of the spec's, at full strength.
                blended.Mods.AddRange(spec.Mods);
            }
            return blended;
        }

        // readable names of the effects that only come with unlocking
        internal List<string> UnlockNames()
        {
            // Each name matches one thing ForLevel holds back until unlock, in the same order:
            // flags first, then one entry per resistance pair.
            List<string> names = new List<string>();
            if (IgnoreResistances) names.Add("weakness ignores resistances");
            if (Wisplight) names.Add("a Wisplight");
            if (PreventWet) names.Add("you don't get wet");
            foreach (HitData.DamageModPair m in Mods)
            {
                // Example: VeryResistant against Fire gives "very resistant to $inventory_fire".
                string level = m.m_modifier.ToString().Replace("VeryResistant", "very resistant").Replace("Resistant", "resistant").ToLowerInvariant();
                names.Add(level + " to $inventory_" + m.m_type.ToString().ToLowerInvariant());
            }
            return names;
        }

        /// <summary>
        /// Covers the same fields that ForLevel copies only when unlocked.
        /// </summary>
        internal bool HasUnlockables { get {
            return IgnoreResistances || Wisplight || PreventWet || Mods.Count > 0;
        } }

        // adds a skill, combining with one already being given rather than overwriting it
        private void AddScaledSkill(SkillType key, float amount)
        {
            // An existing entry for the skill in either list takes the added amount, so a skill
            // never appears twice.
            for (int i = 0; i < SkillBonuses.Count; i++)
                if (SkillBonuses[i].Key == key)
                {
                    SkillBonuses[i] = new KeyValuePair<SkillType, float>(key, SkillBonuses[i].Value + amount);
                    return;
                }
            for (int i = 0; i < ExtraSkills.Count; i++)
                if (ExtraSkills[i].Key == key)
                {
                    ExtraSkills[i] = new KeyValuePair<SkillType, float>(key, ExtraSkills[i].Value + amount);
                    return;
                }
            KeyValuePair<SkillType, float> entry = new KeyValuePair<SkillType, float>(key, amount);
            // New skills fill the two SE_Stats slots first and only then go to ExtraSkills,
            // keeping the same split Parse makes.
            if (SkillBonuses.Count < 2) { SkillBonuses.Add(entry); }
            else { ExtraSkills.Add(entry); }
        }

        // the raw effect text as plain words: "MoveSpeed=10%, Skill=Bows:15" -> "move speed 10%, skill bows 15"
        internal static string Readable(string text)
        {
            // Tokens are reworded without checking them against the known keys, so unknown effects
            // still appear.
            if (string.IsNullOrEmpty(text)) return "";
            List<string> words = new List<string>();
            foreach (string p in Norm(text).Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string tok = p.Trim();
                if (tok.Length == 0) continue;
                int eq = tok.IndexOf('=');
                string key = eq >= 0 ? tok.Substring(0, eq).Trim() : tok;
                string value = eq >= 0 ? tok.Substring(eq + 1).Trim() : "";
                // A space goes between a lower-case letter and the upper-case one after it, so
                // "MoveSpeed" becomes "move speed"; keys already lower-case stay as one word.
                key = Regex.Replace(key, "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
                // Colons in the value become spaces: "Bows:15" reads "bows 15".
                words.Add(value.Length > 0 ? key + " " + value.Replace(":", " ").ToLowerInvariant() : key);
            }
            return string.Join(", ", words.ToArray());
        }

        internal static string Signed(float v)
        {
            // Always signed with at most one decimal: 15 gives "+15", -12.5 gives "-12.5".
            return v.ToString("+0.#;-0.#", CultureInfo.InvariantCulture);
        }

        internal static string Fmt(float v)
        {
            // Up to two decimals, no trailing zeros: 2.5 gives "2.5" and 3 gives "3".
            return v.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }

    #region Affinity


    // How much each kind of action counts towards a trinket's affinity.
    // The keys in the affinity text are these, in this order.
    internal class AffinitySpec
    {
        /// <summary>
        /// One multiplier per Act value, indexed by its int value; nine slots, all starting at 1.
        /// </summary>
        public readonly float[] Mult = { 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f, 1f };

        /// <summary>
        /// The per-action multiplier times the shared All factor: melee 2 with All 1.5 gives 3.
        /// </summary>
        public float Get(Act a) { return Mult[(int)a] * All; }
        /// <summary>
        /// Multiplied by every "All=" token, so two "All=2" tokens give 4.
        /// </summary>
        public float All = 1f;

        public bool NoMissPenalty;

        /// <summary>
        /// Added per hit taken; repeated tokens add up.
        /// </summary>
        public float HitTaken;
        public float SwimPerSecond;
        public readonly List<string> Errors = new List<string>();
        /// <summary>
        /// One readable phrase per accepted token, in text order, used only by Description.
        /// </summary>
        private readonly List<string> _desc = new List<string>();

        public static AffinitySpec Parse(string text, string context)
        {
            AffinitySpec a = new AffinitySpec();
            string t = EffectSpec.Norm(text ?? "");
            // Null, blank and "none" all leave every multiplier at 1 and no extras.
            if (t.Length == 0 || t.Equals("none", StringComparison.OrdinalIgnoreCase)) return a;

            string[] parts = t.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string p in parts)
            {
                string tok = p.Trim();
                if (tok.Length == 0) continue;
                string key = tok, value = "";
                int eq = tok.IndexOf('=');
                if (eq >= 0)
                {
                    key = tok.Substring(0, eq).Trim();
                    value = tok.Substring(eq + 1).Trim();
                }
                string k = key.ToLowerInvariant().Replace(" ", "").Replace("_", "");
                try
                {
                    // As in EffectSpec.Parse, an unknown key and an unreadable value each add one
                    // error and parsing continues.
                    if (!a.Token(k, value)) a.Errors.Add(context + ": unknown affinity '" + tok + "'");
                }
                catch (Exception ex)
                {
                    a.Errors.Add(context + ": could not read '" + tok + "' (" + ex.Message + ")");
                }
            }
            return a;
        }

        private bool Token(string k, string v)
        {
            // The named actions only pick a slot and its phrase here; the shared code after the
            // switch applies the multiplier.
            Act act; string words;
            switch (k)
            {
                case "meleehit": case "melee": case "meleehits":
                    act = Act.MeleeHit; words = "melee hits"; break;
                case "projectilehit": case "projectile": case "projectilehits": case "bow": case "bows":
                    act = Act.ProjectileHit; words = "bow and projectile hits"; break;
                case "staff": case "magic": case "staffattack": case "staffs":
                    act = Act.StaffAttack; words = "staff attacks"; break;
                case "blocking": case "block":
                    act = Act.Block; words = "blocking"; break;
                case "parrying": case "parry": case "parries":
                    act = Act.Parry; words = "parrying"; break;
                case "perfectdodge":
                    act = Act.PerfectDodge; words = "perfect dodges"; break;
                case "dodge": case "normaldodge": case "dodging":
                    act = Act.Dodge; words = "dodging"; break;
                case "staggering": case "stagger":
                    act = Act.Stagger; words = "staggering enemies"; break;
                case "all":
                    // Multiplies instead of adding, so it combines with the per-action
                    // multipliers.
                    float m = EffectSpec.Num(v); All *= m;
                    _desc.Add("all actions (x" + EffectSpec.Fmt(m) + ")");
                    return true;
                case "hittaken": case "takinghits":
                    // Adds instead of multiplying, unlike the action keys.
                    HitTaken += EffectSpec.Num(v);
                    _desc.Add("taking hits (+" + EffectSpec.Fmt(EffectSpec.Num(v)) + " each)"); return true;
                case "swimming": case "swim":
                    SwimPerSecond += EffectSpec.Num(v);
                    _desc.Add("time spent swimming (+" + EffectSpec.Fmt(EffectSpec.Num(v)) + " per second)");
                    return true;
                case "nomisspenalty":
                    NoMissPenalty = true;
                    _desc.Add("no penalty for missed swings");
                    return true;
                default: return false;
            }
            // A bare action name with no value doubles it, so "melee" alone gives x2.
            float x = v.Length == 0 ? 2f : EffectSpec.Num(v);
            // Multiplied, so "melee=2, melee=3" gives 6 for melee hits.
            Mult[(int)act] *= x;
            _desc.Add(words + " (x" + EffectSpec.Fmt(x) + ")");
            return true;
        }

        public string Description()
        {
            // Empty when no token was accepted, so callers can skip the line entirely.
            if (_desc.Count == 0) return "";
            return "Fills fastest from " + string.Join(", ", _desc.ToArray()) + ".";
        }
    }
    #endregion
}
