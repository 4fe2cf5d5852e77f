/*
 * Gives the local player a stat bonus and a borrowed set effect while helmet, chest and legs are
 * all at a configured quality level. Reload turns the config into per-class stat lists, a slot
 * priority order and class overrides. Update runs every quarter second: it sums a third of each
 * worn piece's class list, scales the sum by an adrenaline-based strength, and writes the result
 * into one SE_Stats effect that it creates when needed. The flat max-stat totals sit in static
 * fields that the GetTotalFoodValue postfix adds, and the HaveSetEffect postfix reports true for
 * the piece Donor picks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Talretro.FoAP
{
    // Max Level Armor: level matters for armor classes too, in two parts.
    //
    // CONFIG: an SE_Stats bonus while helmet, chest and legs are all at the required level. Its strength
    // follows the adrenaline meter. The armor class of each piece decides which stat list it adds, and each
    // piece adds a third of that list.
    //
    // MECHANIC: while the player qualifies, one worn piece with a set effect (the donor) counts as a
    // complete set, unless a worn set is already complete.
    internal static class ArmorBonus
    {
        // Table fallback. Keep these names in step with the prefabs; getting one wrong is harmless because
        // the classification heuristic below still covers whatever the table does not name.
        private static readonly string[] Table =
        {
            "HelmetLeather|head|light|0|",
            "ArmorLeatherChest|chest|light|0|",
            "ArmorLeatherLegs|legs|light|0|",

            "ArmorBerserkerChest|chest|light|1|BerserkerArmor",
            "ArmorBerserkerLegs|legs|light|1|BerserkerArmor",
            "HelmetTrollLeather|head|light|1|TrollArmor",
            "ArmorTrollLeatherChest|chest|light|1|TrollArmor",
            "ArmorTrollLeatherLegs|legs|light|1|TrollArmor",
            "HelmetBronze|head|heavy|1|",
            "ArmorBronzeChest|chest|heavy|1|",
            "ArmorBronzeLegs|legs|heavy|1|",

            "HelmetRoot|head|light|2|RootArmor",
            "ArmorRootChest|chest|light|2|RootArmor",
            "ArmorRootLegs|legs|light|2|RootArmor",
            "HelmetIron|head|heavy|2|",
            "ArmorIronChest|chest|heavy|2|",
            "ArmorIronLegs|legs|heavy|2|",

            "HelmetFenring|head|light|3|FenringArmor",
            "ArmorFenringChest|chest|light|3|FenringArmor",
            "ArmorFenringLegs|legs|light|3|FenringArmor",
            "HelmetDrake|head|heavy|3|",
            "ArmorWolfChest|chest|heavy|3|",
            "ArmorWolfLegs|legs|heavy|3|",

            "HelmetBerserkerUndead|head|light|4|BerserkerUndeadArmor",
            "ArmorBerserkerUndeadChest|chest|light|4|BerserkerUndeadArmor",
            "ArmorBerserkerUndeadLegs|legs|light|4|BerserkerUndeadArmor",
            "HelmetLox|head|light|4|LoxArmor",
            "ArmorLoxChest|chest|light|4|LoxArmor",
            "ArmorLoxLegs|legs|light|4|LoxArmor",
            "HelmetPadded|head|heavy|4|",
            "ArmorPaddedCuirass|chest|heavy|4|",
            "ArmorPaddedGreaves|legs|heavy|4|",

            "HelmetBerserkerHood|head|light|1|BerserkerArmor",

            "HelmetCarapace|head|heavy|5|",
            "HelmetMage|head|mage|5|",
            "ArmorCarapaceChest|chest|heavy|5|",
            "ArmorMageChest|chest|mage|5|",
            "ArmorCarapaceLegs|legs|heavy|5|",
            "ArmorMageLegs|legs|mage|5|",

            "HelmetAshlandsMediumHood|head|light|6|AshlandsMediumArmor",
            "ArmorAshlandsMediumChest|chest|light|6|AshlandsMediumArmor",
            "ArmorAshlandsMediumlegs|legs|light|6|AshlandsMediumArmor",
            "HelmetFlametal|head|heavy|6|",
            "HelmetMage_Ashlands|head|mage|6|",
            "ArmorFlametalChest|chest|heavy|6|",
            "ArmorMageChest_Ashlands|chest|mage|6|",
            "ArmorFlametalLegs|legs|heavy|6|",
            "ArmorMageLegs_Ashlands|legs|mage|6|",

            "HelmetDNMediumHood|head|light|7|DeepNorthMediumArmor",
            "ArmorDeepNorthMediumChest|chest|light|7|DeepNorthMediumArmor",
            "ArmorDeepNorthMediumlegs|legs|light|7|DeepNorthMediumArmor",
            "HelmetDNHeavy|head|heavy|7|",
            "HelmetDNMage|head|mage|7|",
            "ArmorDeepNorthHeavyChest|chest|heavy|7|",
            "ArmorDeepNorthMageChest|chest|mage|7|",
            "ArmorDeepNorthHeavylegs|legs|heavy|7|",
            "ArmorDeepNorthMagelegs|legs|mage|7|",
        };
        /// <summary>
        /// Maps prefab name to the class column (field 2) of Table. It is filled once by the static
        /// constructor, and the level and set-name columns are not read anywhere here.
        /// </summary>
        private static readonly Dictionary<string, string> BuiltIn = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// User class overrides keyed by exact prefab name (ordinal, so case matters), with
        /// lowercased values; Reload rebuilds it and ClassOf checks it before BuiltIn.
        /// </summary>
        private static readonly Dictionary<string, string> ClassOv = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Per-class lists of normalized stat key and configured value, built by Stats; they stay
        /// empty until Reload runs, so no bonus applies before that.
        /// </summary>
        private static List<KeyValuePair<string, float>> Heavy = new List<KeyValuePair<string, float>>();
        private static List<KeyValuePair<string, float>> Light = new List<KeyValuePair<string, float>>();
        private static List<KeyValuePair<string, float>> Mage = new List<KeyValuePair<string, float>>();
        /// <summary>
        /// Slot priority used only by Donor; Reload always leaves all three slots in it, with the
        /// configured ones first.
        /// </summary>
        private static string[] Order = { "chest", "head", "legs" };
        private const string SeName = "FoAP_ArmorClass";
        /// <summary>
        /// Used to find, add and remove the effect, which works because the created effect is named
        /// SeName.
        /// </summary>
        private static readonly int SeHash = SeName.GetStableHashCode();
        /// <summary>
        /// Collects frame time for Update's 0.25 s throttle; Reload sets it to 99 so the next
        /// Update recomputes at once.
        /// </summary>
        private static float _timer;

        // BonusMaxHealth, BonusMaxStamina and BonusMaxEitr are added where the game already adds its maximum bonuses.
        private static float _bonusMaxHealth;
        private static float _bonusMaxStamina;
        private static float _bonusMaxEitr;

        // Last computed tooltip.
        public static string LastSummary = "";

        /// <summary>
        /// Reflection handles on Humanoid's equipped-slot fields, read by Piece; UpdateEquip is
        /// invoked by Reload only when it was found.
        /// </summary>
        private static readonly FieldInfo HelmetF = AccessTools.Field(typeof(Humanoid), "m_helmetItem");
        private static readonly FieldInfo ChestF = AccessTools.Field(typeof(Humanoid), "m_chestItem");
        private static readonly FieldInfo LegsF = AccessTools.Field(typeof(Humanoid), "m_legItem");
        private static readonly MethodInfo UpdateEquip = AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects");
        /// <summary>
        /// Accepted normalized stat keys; each one has a case in Apply and a label in Label.
        /// </summary>
        private static readonly HashSet<string> Known = new HashSet<string>
        {
            "healthregen", "staminaregen", "eitrregen", "movespeed", "adrenalinegain", "attackstamina",
            "runstamina", "armor", "physicaldamage", "elementaldamage", "spiritdamage", "alldamage",
            "maxhealth", "maxstamina", "maxeitr",
        };

        static ArmorBonus()
        {
            foreach (var row in Table)
            {
                // Field 0 is the prefab name and field 2 the class; a repeated prefab name keeps
                // the last row's class.
                var f = row.Split('|');
                BuiltIn[f[0]] = f[2];
            }
        }

        // --- config ---------------------------------------------------------------------------

        public static void Reload()
        {
            // Re-parses every config-derived list, so calling it after a config change replaces
            // all earlier values.
            Heavy = Stats(Cfg.AbHeavy.Value);
            Light = Stats(Cfg.AbLight.Value);
            Mage = Stats(Cfg.AbMage.Value);

            var order = new List<string>();
            // A null setting counts as empty. Example: "Legs, head, foo" keeps legs and head,
            // drops foo, then appends chest, giving legs, head, chest.
            foreach (var raw in (Cfg.AbOrder.Value ?? "").Split(','))
            {
                var k = raw.Trim().ToLowerInvariant();
                if (k == "chest" || k == "head" || k == "legs") order.Add(k);
            }
            foreach (var slot in new[] { "chest", "head", "legs" })
                if (!order.Contains(slot)) order.Add(slot);
            Order = order.ToArray();

            ClassOv.Clear();
            // Keys must match prefab names exactly, because the dictionary compares ordinally and
            // keys are not lowercased.
            foreach (var kv in Parse.Pairs(Cfg.AbClassOverrides.Value))
                ClassOv[kv.Key] = kv.Value.ToLowerInvariant();

            var p = Player.m_localPlayer;
            // Makes the game re-run its equipment effect update so set effects reflect the new
            // settings; any exception from the call is discarded.
            if (p != null && UpdateEquip != null) { try { UpdateEquip.Invoke(p, null); } catch (Exception) { } }
            _timer = 99f;
        }

        private static List<KeyValuePair<string, float>> Stats(string text)
        {
            var list = new List<KeyValuePair<string, float>>();
            foreach (var kv in Parse.Pairs(text))
            {
                // "Max Health" becomes "maxhealth". Unknown keys are logged and skipped, and a
                // value that fails to parse becomes 0.
                var k = kv.Key.Replace(" ", "").ToLowerInvariant();
                if (!Known.Contains(k)) { Plugin.Log.LogWarning("Max-level armor: unknown stat '" + kv.Key + "' ignored"); continue; }
                list.Add(new KeyValuePair<string, float>(k, Parse.F(kv.Value, 0f)));
            }
            return list;
        }

        public static ItemDrop.ItemData Piece(Humanoid h, string slot)
        {
            // Any slot name other than head or chest reads the legs field.
            var f = slot == "head" ? HelmetF : slot == "chest" ? ChestF : LegsF;
            return f.GetValue(h) as ItemDrop.ItemData;
        }

        // Armor class by the user override, then the prefab name table, then a guess from the numbers the prefab
        // already carries (movement and eitr regen), so a new armor line works without any code at all.
        public static string ClassOf(ItemDrop.ItemData it)
        {
            // An item without a drop prefab gets an empty name and, unless an override or table
            // entry uses that, falls through to the heuristic.
            var pn = it.m_dropPrefab != null ? it.m_dropPrefab.name : "";
            if (ClassOv.TryGetValue(pn, out var c)) return c;
            if (BuiltIn.TryGetValue(pn, out c)) return c;
            // Eitr regen is tested first, so a positive value means mage whatever the movement
            // penalty; otherwise a movement modifier of -0.05 gives heavy and -0.02 gives light.
            if (it.m_shared.m_eitrRegenModifier > 0f) return "mage";
            return it.m_shared.m_movementModifier <= -0.04f ? "heavy" : "light";
        }

        public static bool Qualifies(Humanoid h)
        {
            // Needs the global and armor switches on and all three slots filled at or above the
            // required quality; one empty slot fails it.
            if (!Cfg.Enabled.Value || !Cfg.AbEnabled.Value || h == null) return false;
            foreach (var slot in new[] { "head", "chest", "legs" })
            {
                var it = Piece(h, slot);
                if (it == null || it.m_quality < Cfg.AbRequiredLevel.Value) return false;
            }
            return true;
        }

        // The piece whose set effect is borrowed: the first worn piece in the configured order that carries
        // a set effect. Null when a worn set is already complete or no worn piece has a set effect.
        public static ItemDrop.ItemData Donor(Humanoid h)
        {
            // The list is dereferenced without null checks, so it relies on all three slots being
            // filled, which both callers ensure by checking Qualifies first.
            var worn = new List<ItemDrop.ItemData>();
            foreach (var slot in new[] { "head", "chest", "legs" }) worn.Add(Piece(h, slot));
            var have = new Dictionary<string, int>();
            foreach (var it in worn)
            {
                var sn = it.m_shared.m_setName;
                if (string.IsNullOrEmpty(sn)) continue;
                have.TryGetValue(sn, out var n);
                have[sn] = n + 1;
                // Counts worn pieces per set name: with three troll pieces and set size 3, the
                // third makes the count 3 and no donor is given; with set size 2, two matching
                // pieces already end it.
                if (have[sn] >= it.m_shared.m_setSize) return null; // a worn set is already complete
            }
            // Walks the configured order, so with legs, head, chest a legs piece carrying a set
            // effect wins over the helmet.
            foreach (var slot in Order)
            {
                var it = Piece(h, slot);
                if (it != null && it.m_shared.m_setStatusEffect != null && !string.IsNullOrEmpty(it.m_shared.m_setName)) return it;
            }
            return null;
        }

        private static float Strength(Player p)
        {
            // The configured floor is a percent clamped to 0..1. Example: floor 40 and adrenaline
            // 50 of 100 give 0.4 + 0.6 * 0.5 = 0.7.
            var floor = Mathf.Clamp01(Cfg.AbFloor.Value / 100f);
            if (Cfg.AbTrinketFull.Value)
            {
                // With the trinket option on, any equipped item whose full-adrenaline effect is
                // active gives full strength 1 without reading the meter.
                var sem = p.GetSEMan();
                foreach (var it in p.GetInventory().GetEquippedItems())
                {
                    var fse = it.m_shared.m_fullAdrenalineSE;
                    if (fse != null && sem.HaveStatusEffect(fse.NameHash())) return 1f;
                }
            }
            var max = p.GetMaxAdrenaline();
            // A maximum of 0.001 or less counts as an empty meter, so strength then equals the
            // floor.
            var frac = max > 0.001f ? Mathf.Clamp01(p.GetAdrenaline() / max) : 0f;
            return floor + (1f - floor) * frac;
        }

        // --- update ---------------------------------------------------------------------------

        public static void Update(float dt)
        {
            _timer += dt;
            if (_timer < 0.25f) return;
            _timer = 0f;

            var p = Player.m_localPlayer;
            if (p == null || p.IsDead()) return;
            var sem = p.GetSEMan();
            if (sem == null) return;

            // When not qualifying, the effect is removed and the max bonuses are zeroed so the
            // food-value patch adds nothing, and the summary is cleared.
            if (!Qualifies(p))
            {
                if (sem.HaveStatusEffect(SeHash)) sem.RemoveStatusEffect(SeHash, true);
                _bonusMaxHealth = _bonusMaxStamina = _bonusMaxEitr = 0f;
                LastSummary = "";
                return;
            }

            var total = new Dictionary<string, float>();
            var classes = new List<string>();
            // Each piece adds a third of its class list. Example: heavy armor 9 and light armor 6
            // with heavy helmet, heavy chest and light legs give 3 + 3 + 2 = 8.
            foreach (var slot in new[] { "head", "chest", "legs" })
            {
                var c = ClassOf(Piece(p, slot));
                classes.Add(c);
                var list = c == "heavy" ? Heavy : c == "mage" ? Mage : Light;
                foreach (var kv in list)
                {
                    total.TryGetValue(kv.Key, out var v);
                    total[kv.Key] = v + kv.Value / 3f;
                }
            }
            var s = Strength(p);

            // The existing effect is reused each tick; if missing, one is created and then fetched
            // again so Apply writes to the instance the manager holds.
            var se = sem.GetStatusEffect(SeHash) as SE_Stats;
            if (se == null)
            {
                var x = ScriptableObject.CreateInstance<SE_Stats>();
                x.name = SeName;
                x.m_name = "Armor mastery";
                // A ttl of 0 keeps the effect active until Update removes it.
                x.m_ttl = 0f;
                // Reuse a vanilla icon.
                var d = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect("Rested".GetStableHashCode()) : null;
                // The icon is copied only when the Rested effect is found in ObjectDB.
                if (d != null) x.m_icon = d.m_icon;
                sem.AddStatusEffect(x);
                se = sem.GetStatusEffect(SeHash) as SE_Stats;
                if (se == null) return;
            }
            Apply(se, total, s, classes);
        }

        private static void Apply(SE_Stats se, Dictionary<string, float> total, float s, List<string> classes)
        {
            var hp = 0f; var stam = 0f; var eitr = 0f; var adr = 0f; var armor = 0f;
            var move = 0f; var attackStamina = 0f; var runC = 0f; var eitrMax = 0f; var staminaMax = 0f;
            var hpMax = 0f;
            var dt = new HitData.DamageTypes();
            float v;
            var sb = new StringBuilder();
            foreach (var kv in total)
            {
                // Config values are percents scaled by strength. Example: movespeed 6 at strength
                // 0.5 gives v = 3 and f = 0.03.
                v = kv.Value * s; var f = v / 100f;
                switch (kv.Key)
                {
                    case "healthregen": hp += f; break;
                    case "staminaregen": stam += f; break;
                    case "eitrregen": eitr += f; break;
                    case "adrenalinegain": adr += f; break;
                    case "armor": armor += kv.Value * s; break; // flat, not a percent
                    case "movespeed": move += f; break;
                    case "physicaldamage": dt.m_blunt += f; dt.m_slash += f; dt.m_pierce += f; break;
                    case "elementaldamage": dt.m_fire += f; dt.m_frost += f; dt.m_lightning += f; dt.m_poison += f; break;
                    case "spiritdamage": dt.m_spirit += f; break;
                    case "alldamage": dt.m_blunt += f; dt.m_slash += f; dt.m_pierce += f; dt.m_fire += f; dt.m_frost += f; dt.m_lightning += f; dt.m_poison += f; dt.m_spirit += f; break;
                    // Subtracted so a positive config value lowers the cost: attackstamina 10 at
                    // full strength sets -0.1.
                    case "attackstamina": attackStamina -= f; break;
                    case "runstamina": runC -= f; break;
                    // Max stats keep the scaled value as flat points, not a fraction, for AddMax
                    // to add.
                    case "maxhealth": hpMax += v; break;
                    case "maxstamina": staminaMax += v; break;
                    case "maxeitr": eitrMax += v; break;
                }
                // The format shows one decimal and a sign, so 2.5 prints as "+2.5" and -3 as "-3";
                // flat stats get no percent sign.
                sb.Append(Label(kv.Key)).Append(": <color=orange>").Append(v.ToString("+0.#;-0.#", CultureInfo.InvariantCulture))
                  .Append(IsFlat(kv.Key) ? "" : "%").Append("</color>\n");
            }
            // Every field is overwritten on each tick, so a stat dropped from the config goes back
            // to its neutral value; regen stats are multipliers of 1 plus the sum.
            se.m_healthRegenMultiplier = 1f + hp;
            se.m_staminaRegenMultiplier = 1f + stam;
            se.m_eitrRegenMultiplier = 1f + eitr;
            se.m_speedModifier = move;
            se.m_adrenalineModifier = adr;
            se.m_attackStaminaUseModifier = attackStamina;
            se.m_runStaminaDrainModifier = runC;
            se.m_addArmor = armor;
            // A fresh damage struct is built per call, so damage bonuses never pile up across
            // ticks.
            se.m_percentigeDamageModifiers = dt;
            se.m_tooltip = "Helmet, chest and legs all at level " + Cfg.AbRequiredLevel.Value +
                " or higher (" + string.Join("/", classes.ToArray()) + ").\n" +
                "Strength " + Mathf.RoundToInt(s * 100f) + "% (adrenaline meter; full while a trinket buff runs).\n" +
                sb.ToString().TrimEnd('\n');
            // Kept equal to the effect's tooltip, and empty while the player does not qualify.
            LastSummary = se.m_tooltip;
            // These only take effect when the game next calls GetTotalFoodValue, where the postfix
            // adds them.
            _bonusMaxHealth = hpMax;
            _bonusMaxStamina = staminaMax;
            _bonusMaxEitr = eitrMax;
        }

        private static bool IsFlat(string k)
        {
            // These stats are shown without a percent sign in the tooltip.
            return k == "maxhealth" || k == "maxstamina" || k == "maxeitr" || k == "armor";
        }

        private static string Label(string k)
        {
            switch (k)
            {
                case "healthregen": return "Health regen";
                case "staminaregen": return "Stamina regen";
                case "eitrregen": return "Eitr regen";
                case "movespeed": return "Move speed";
                case "physicaldamage": return "Physical damage";
                case "elementaldamage": return "Elemental damage";
                case "spiritdamage": return "Spirit damage";
                case "alldamage": return "All damage";
                case "attackstamina": return "Cheaper attacks";
                case "runstamina": return "Cheaper running";
                case "armor": return "Armor";
                case "adrenalinegain": return "Adrenaline gain";
                case "maxhealth": return "Max health";
                case "maxstamina": return "Max stamina";
                case "maxeitr": return "Max eitr";
                // An unlabelled key is shown as the key itself.
                default: return k;
            }
        }

        public static void AddMax(ref float hp, ref float stamina, ref float eitr)
        {
            // Adds the values from the last Update, which are zero while the player does not
            // qualify.
            hp += _bonusMaxHealth; stamina += _bonusMaxStamina; eitr += _bonusMaxEitr;
        }
    }

    // Lets the donor piece count as having its set effect while the local player qualifies.
    [HarmonyPatch(typeof(Humanoid), "HaveSetEffect")]
    internal static class BorrowSetPatch
    {
        private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Does nothing when the game already found the set effect, the item is null, borrowing
            // is off, or the humanoid is not the local player.
            if (__result || item == null || !Cfg.AbBorrow.Value || __instance != Player.m_localPlayer) return;
            if (!ArmorBonus.Qualifies(__instance)) return;
            var donor = ArmorBonus.Donor(__instance);
            // Compared by reference, so only the exact donor item instance is reported as having
            // its set effect.
            if (donor != null && ReferenceEquals(donor, item)) __result = true;
        }
    }

    // Adds the flat maximum bonuses to the local player's total food values.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class MaxStatsPatch
    {
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            // Other players' food totals are left unchanged.
            if (__instance == Player.m_localPlayer) ArmorBonus.AddMax(ref hp, ref stamina, ref eitr);
        }
    }
}
