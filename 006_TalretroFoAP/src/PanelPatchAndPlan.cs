using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Talretro.FoAP
{
    /// <summary>
    /// The Forge screen: the upgrade duration is scaled by ForgeTimeMultiplier, and a line with the
    /// chance to succeed and the extra idols is added under the selected item.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateRecipe")]
    internal static class PanelPatch
    {
        /// <summary>
        /// The zero-width space ends our line in the description, so the next call can find the
        /// line and replace it instead of adding another.
        /// </summary>
        private const string Marker = "\u200B";
        private static readonly FieldInfo DurF = AccessTools.Field(typeof(InventoryGui), "m_upgraderDuration");
        private static readonly FieldInfo DurLvlF = AccessTools.Field(typeof(InventoryGui), "m_upgraderDurationPerLevel");
        /// <summary>
        /// -1 means the game's durations have not been read yet; lastLogged keeps the log to one
        /// line per change of multiplier.
        /// </summary>
        private static float origDur = -1f, origLvl = -1f, lastLogged = -1f;

        private static void Prefix(InventoryGui __instance)
        {
            if (DurF == null || DurLvlF == null) return;
            // Read only once, because after the first call the fields hold the already-scaled
            // values.
            if (origDur < 0f) { origDur = (float)DurF.GetValue(__instance); origLvl = (float)DurLvlF.GetValue(__instance); }
            // The floor of 0.01 keeps the duration above zero; while the mod is disabled the
            // multiplier is 1, which puts the game's values back.
            float m = Cfg.Enabled.Value ? Math.Max(0.01f, Cfg.ForgeTimeMultiplier.Value) : 1f;
            if (m != lastLogged)
            {
                lastLogged = m;
                Plugin.Log.LogInfo("Forge time multiplier " + m.ToString("0.##", CultureInfo.InvariantCulture) +
                    " (game: " + origDur + " s + " + origLvl + " s per level)");
            }
            // Always scaled from the stored originals, so repeated calls never compound: 3 s at
            // 0.5 stays 1.5 s rather than falling to 0.75 s.
            DurF.SetValue(__instance, origDur * m);
            DurLvlF.SetValue(__instance, origLvl * m);
        }

        private static readonly FieldInfo CraftTypeF = AccessTools.Field(typeof(InventoryGui), "m_itemCraftType");

        private static void Postfix(InventoryGui __instance, Player player)
        {
            if (!Cfg.Enabled.Value || player == null) return;
            // With no break chance the warning line at the upgrader has nothing to say - blank it.
            if (Cfg.HideBreakWarning.Value && Cfg.BreakChanceOnFailure.Value <= 0f && CraftTypeF != null)
            {
                CraftingStation st = player.GetCurrentCraftingStation();
                if (st != null && st.m_upgrader)
                {
                    object o = CraftTypeF.GetValue(__instance);
                    TMP_Text c = o as TMP_Text;
                    if (c != null && !string.IsNullOrEmpty(c.text)) c.text = "";
                }
            }
            if (!Cfg.ShowChanceInForge.Value) return;
            ItemDrop.ItemData item = Forge.SelectedItem();
            if (item == null) return;
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_upgrader) return;

            int cap = Plan.Cap(item);
            // Items without a plan have the cap int.MaxValue, so they are never full.
            bool full = item.m_quality + 1 > cap;
            // take the button away once the item is at its cap
            if (full && __instance.m_craftButton != null) __instance.m_craftButton.interactable = false;
            TMP_Text desc = __instance.m_recipeDecription;
            if (desc == null || desc.text == null) return;

            string line;
            if (full)
            {
                line = "<color=#ff8a65>Fully refined (level " + cap + ")</color>";
            }
            else
            {
                // the keys change how many extra idols are wanted for the next upgrade
                if (Cfg.XiEnabled.Value)
                {
                    bool more = Input.GetKeyDown(Cfg.XiMoreKey.Value) || ZInput.GetKeyDown(Cfg.XiMoreKey.Value, true);
                    bool less = Input.GetKeyDown(Cfg.XiLessKey.Value) || ZInput.GetKeyDown(Cfg.XiLessKey.Value, true);
                    // Wanted stays within 0..ExtraLimit however often the keys are pressed.
                    if (more) Forge.ExtraWanted = Math.Min(Forge.ExtraLimit(), Forge.ExtraWanted + 1);
                    if (less) Forge.ExtraWanted = Math.Max(0, Forge.ExtraWanted - 1);
                    if ((more || less) && Cfg.LogDetails.Value) Plugin.Log.LogInfo("extra idols key: wanted " + Forge.ExtraWanted);
                }
                // This can be lower than ExtraWanted; the gap is reported below as idols still
                // needed.
                int extra = Forge.ExtraUsable(item, false);
                float chance = Forge.Chance(item);
                float with = Forge.ChanceWith(item, extra);
                // The colour follows the chance with the extra idols counted: 60% and up is green,
                // 30% up to 60% is yellow, and anything lower is orange.
                string tone = with >= 60f ? "#9ccc65" : (with >= 30f ? "#ffd54f" : "#ff8a65");
                line = "Chance to succeed: <color=" + tone + ">" + with.ToString("0.#", CultureInfo.InvariantCulture) + "%</color>  (level " +
                    item.m_quality + " → " + (item.m_quality + 1) + ", max " + (cap == int.MaxValue ? "-" : cap.ToString()) + ")";
                if (Cfg.XiEnabled.Value)
                {
                    // This is the gain from one more idol: bonuses of 10% at two idols and 14% at
                    // three give "next +4%".
                    float step = Forge.ExtraBonus(extra + 1) - Forge.ExtraBonus(extra);
                    line += "\nExtra idols: <color=#ffd54f>" + extra + "</color>" +
                        (extra > 0 ? " (+" + Forge.ExtraBonus(extra).ToString("0.#", CultureInfo.InvariantCulture) + "%)" : "") +
                        (extra < Forge.ExtraLimit() && step > 0f ? ", next +" + step.ToString("0.#", CultureInfo.InvariantCulture) + "%" : "") +
                        (Forge.ExtraWanted > extra
                            ? ", <color=#ff8a65>" + Forge.ExtraWanted + " wanted, but you need " + (Forge.ExtraWanted - extra) + " more idol" + (Forge.ExtraWanted - extra == 1 ? "" : "s") + " in your inventory</color>"
                            : "") +
                        "  [" + Cfg.XiMoreKey.Value + " / " + Cfg.XiLessKey.Value + "]";
                }
            }

            string s = desc.text;
            int m = s.IndexOf(Marker, StringComparison.Ordinal);
            if (m >= 0)
            {
                // The search goes backward from the marker to the blank line we put before our
                // text, so the game's own text above it is kept.
                int cut = s.LastIndexOf("\n\n", m, StringComparison.Ordinal);
                s = cut >= 0 ? s.Substring(0, cut) : s.Substring(0, m);
            }
            // zero-width space marks the line as ours
            string next = s + "\n\n" + line + Marker;
            // The text is assigned only when it differs, so an unchanged line does not rebuild the
            // text on every call.
            if (next != desc.text) desc.text = next;
        }
    }

    /// <summary>Per-item upgrade plans, built from config and the Forge recipes' idol requirements.</summary>
    internal static class Plan
    {
        // ---- tables ----
        public static float[] WMax = new float[8], WK = new float[8], WExp = new float[8],
            AMax = new float[8], AK = new float[8], BK = new float[8], AExp = new float[8];
        /// <summary>
        /// These tables are indexed by tier 0 to 7, and TierOverrides accepts only that range.
        /// </summary>
        public static string[] WShape = new string[8], AShape = new string[8];
        /// <summary>
        /// Damage gets m^DmgShare and costs get m^-(1-DmgShare). With m = 2 and a share of 0.85,
        /// damage is about ×1.80 and costs about ×0.90.
        /// </summary>
        public static float DmgShare = 0.85f;
        public static Dictionary<string, int> TierOv = new Dictionary<string, int>();
        public static Dictionary<string, string[]> ItemOv = new Dictionary<string, string[]>();

        public static readonly Dictionary<string, ItemPlan> Items =
            new Dictionary<string, ItemPlan>(StringComparer.Ordinal);

        /// <summary>
        /// This is never cleared, so every Apply sees the idol each requirement had when it was
        /// first seen.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, ItemDrop> OriginalIdol = new Dictionary<Piece.Requirement, ItemDrop>();

        // Forge idols: Upgrader<tier>Weapon or Upgrader<tier>Armor.
        private static readonly Regex IdolName = new Regex(@"^Upgrader(\d)(Weapon|Armor)$", RegexOptions.Compiled);

        /// <summary>
        /// Matches digits, '.' or ',', then at least two digits, so numbers with one decimal are
        /// left as they are.
        /// </summary>
        private static readonly Regex LongDecimal = new Regex(@"(\d+)([.,])(\d{2,})", RegexOptions.Compiled);

        // ---- maths ----

        /// <summary>
        /// What the numbers the game displays should be: rounded to whole numbers when
        /// RoundStats is on, untouched otherwise.
        /// </summary>
        public static float Whole(float v)
        {
            return Cfg.RoundStats.Value ? Round(v) : v;
        }

        private static float Round(float v)
        {
            // AwayFromZero makes 2.5 round to 3 and -2.5 to -3, where the default rounding would
            // give 2.
            return (float)Math.Round(v, MidpointRounding.AwayFromZero);
        }

        /// <summary>The tooltip tidy, factored out so the patches do not disagree about it.</summary>
        public static float Dec(float v)
        {
            if (!Cfg.TidyTooltips.Value) return v;
            // The number of places is clamped to 0..3, the same range Tidy uses.
            return (float)Math.Round(v, Math.Max(0, Math.Min(3, Cfg.TooltipDecimals.Value)), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Round every damage type of a DamageTypes in place.
        /// </summary>
        public static void RoundDamage(ref HitData.DamageTypes d)
        {
            d.m_damage = Round(d.m_damage);
            d.m_blunt = Round(d.m_blunt);
            d.m_slash = Round(d.m_slash);
            d.m_pierce = Round(d.m_pierce);
            d.m_chop = Round(d.m_chop);
            d.m_pickaxe = Round(d.m_pickaxe);
            d.m_fire = Round(d.m_fire);
            d.m_frost = Round(d.m_frost);
            d.m_lightning = Round(d.m_lightning);
            d.m_poison = Round(d.m_poison);
            d.m_spirit = Round(d.m_spirit);
        }

        /// <summary>
        /// Shorten any decimal of two or more places in a tooltip to the configured places. '.' and
        /// ',' are both handled, and the separator found is written back.
        /// </summary>
        public static string Tidy(string text, int places)
        {
            places = Math.Max(0, Math.Min(3, places));
            return LongDecimal.Replace(text, m =>
            {
                double v;
                // The number is rebuilt with '.' so that parsing does not depend on the current
                // culture, whichever separator was matched.
                if (!double.TryParse(m.Groups[1].Value + "." + m.Groups[3].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                    return m.Value;
                double r = Math.Round(v, places, MidpointRounding.AwayFromZero);
                // '#' drops trailing zeros. For example, "12,345" at one place becomes 12.3, which
                // is written back as "12,3".
                string s = r.ToString(places == 0 ? "0" : "0." + new string('#', places), CultureInfo.InvariantCulture);
                return places > 0 ? s.Replace(".", m.Groups[2].Value) : s;
            });
        }

        /// <summary>Where value i sits between the vanilla top and an item's top, by its level's share.</summary>
        public static float Growth(string shape, float e, float x)
        {
            // Level shares outside 0..1 are clamped, so the curve never extrapolates.
            x = Mathf.Clamp01(x);
            if (e <= 0.0001f) e = 1f; // a zero exponent held everything flat and read as vanilla in play
            switch ((shape ?? "Power").ToLowerInvariant())
            {
                case "s": return S(x, e);
                // The inverse exponent flattens the middle instead of steepening it. At x = 0.25,
                // e = 2 gives 0.1, while 1/e = 0.5 gives about 0.366.
                case "reverses": return S(x, 1f / e);
                default: return Mathf.Pow(x, e); // "power" and anything unrecognised
            }
        }

        /// <summary>An S from 0 to 1 with its middle at the middle whatever the exponent -
        /// x^e/(x^e + (1-x)^e) crosses 0.5 at 0.5.</summary>
        private static float S(float x, float e)
        {
            float a = Mathf.Pow(x, e), b = Mathf.Pow(1f - x, e);
            // Both powers can underflow to zero for a very large exponent; the division is skipped
            // in that case.
            return a + b <= 0f ? 0f : a / (a + b);
        }

        public static void ReadConfig()
        {
            WMax = Parse.Tiers(Cfg.MaxLevel.Value, 0f);
            WK = Parse.Tiers(Cfg.PowerAtMaxLevel.Value, 1f);
            WShape = Parse.TierWords(Cfg.GrowthShape.Value, "Power");
            WExp = Parse.Tiers(Cfg.GrowthExponent.Value, 1f);
            AMax = Parse.Tiers(Cfg.ArmorMaxLevel.Value, 0f);
            AK = Parse.Tiers(Cfg.ArmorAtMaxLevel.Value, 1f);
            BK = Parse.Tiers(Cfg.BlockAtMaxLevel.Value, 1f);
            AShape = Parse.TierWords(Cfg.ArmorGrowthShape.Value, "Power");
            AExp = Parse.Tiers(Cfg.ArmorGrowthExponent.Value, 1f);
            // DamageShare is a percent: 85 becomes 0.85.
            DmgShare = Mathf.Clamp(Cfg.DamageShare.Value, 0f, 100f) / 100f;

            TierOv.Clear();
            foreach (KeyValuePair<string, string> kv in Parse.Pairs(Cfg.TierOverrides.Value))
            {
                // Values that are not numbers, or tiers outside 0..7, are dropped silently.
                int t; if (int.TryParse(kv.Value, out t) && t >= 0 && t < 8) TierOv[kv.Key] = t;
            }

            ItemOv.Clear();
            foreach (string raw in (Cfg.ItemOverrides.Value ?? "").Split(','))
            {
                string s = raw.Trim();
                if (s.Length == 0) continue;
                string[] p = s.Split(':');
                // The whole field array is kept, with the item name at index 0; a later entry for
                // the same item replaces an earlier one.
                if (p.Length >= 2) ItemOv[p[0].Trim()] = p;
            }
        }

        /// <summary>
        /// Build a plan for each Forge recipe from its idol requirement and config, swapping the
        /// idol where ItemOverrides names one.
        /// </summary>
        public static void Apply()
        {
            ReadConfig();
            Plan.Items.Clear();
            var db = ObjectDB.instance;
            // With no recipes loaded the plans stay empty, so every item has no cap and a
            // multiplier of 1.
            if (db == null || db.m_recipes == null || db.m_recipes.Count == 0) return;
            int gated = 0, idolChanged = 0;
            foreach (var r in db.m_recipes)
            {
                if (r == null || r.m_item == null || r.m_resources == null) continue;
                Piece.Requirement upgrader = null;
                foreach (var res in r.m_resources)
                    if (res != null && res.m_upgraderResource && res.m_resItem != null) { upgrader = res; break; }
                if (upgrader == null) continue;

                // Remembered once per requirement so a second Apply does not swap off the new idol.
                ItemDrop first;
                if (!OriginalIdol.TryGetValue(upgrader, out first))
                {
                    first = upgrader.m_resItem;
                    OriginalIdol[upgrader] = first;
                }
                var im = IdolName.Match(first.name);
                // Recipes whose original idol does not fit the Upgrader<digit><Weapon|Armor>
                // pattern get no plan.
                if (!im.Success) continue;

                string prefab = r.m_item.name;
                // The first recipe for a prefab wins; later recipes for the same item are skipped,
                // and their idols are left alone.
                if (Plan.Items.ContainsKey(prefab)) continue;
                int tier = int.Parse(im.Groups[1].Value), kind = im.Groups[2].Value == "Weapon" ? 0 : 1;
                int usedTier;
                if (!TierOv.TryGetValue(prefab, out usedTier)) usedTier = tier;
                // The level tables hold floats; the fraction is cut off here.
                var p = new ItemPlan { Prefab = prefab, Tier = usedTier, Kind = kind, MaxLevel = (int)(kind == 0 ? WMax[usedTier] : AMax[usedTier]) };

                ItemDrop idol = first;
                string[] ov;
                if (ItemOv.TryGetValue(prefab, out ov))
                {
                    p.HasOv = true;
                    // fields after the name: idol, max level, boost, then shape and exponent together
                    if (ov.Length > 1 && ov[1].Trim() != "-" && ov[1].Trim().Length > 0)
                    {
                        var prefabIdol = db.GetItemPrefab(ov[1].Trim());
                        ItemDrop nextIdol = prefabIdol != null ? prefabIdol.GetComponent<ItemDrop>() : null;
                        if (nextIdol != null) idol = nextIdol;
                        else Plugin.Log.LogWarning(prefab + ": ItemOverrides idol '" + ov[1] + "' not found, keeping " + first.name);
                    }
                    // "-" or an unparsable value keeps the tier's max level; negative values
                    // become 0.
                    int maxLevel; if (ov.Length > 2 && ov[2].Trim() != "-" && int.TryParse(ov[2].Trim(), out maxLevel)) p.MaxLevel = Math.Max(0, maxLevel);
                    if (ov.Length > 3 && ov[3].Trim() != "-") p.OvBoost = Parse.F(ov[3], 0f);
                    // A shape is only used when an exponent follows it; a shape on its own is
                    // ignored.
                    if (ov.Length > 5 && ov[4].Trim() != "-")
                    {
                        p.OvShape = ov[4].Trim();
                        p.OvExp = Parse.F(ov[5], 1f);
                    }
                }

                // The count only includes real changes, so a second Apply with the same config
                // reports 0 swaps. With the master switch off the original idol goes back.
                if (!Cfg.Enabled.Value) idol = first;
                if (upgrader.m_resItem != idol) { upgrader.m_resItem = idol; idolChanged++; }
                Plan.Items[prefab] = p;
                gated++;
                if (Cfg.LogDetails.Value)
                    Plugin.Log.LogInfo("plan: " + prefab + " tier " + usedTier + (kind == 0 ? " weapon" : " armor") +
                        ", max level " + p.MaxLevel + (p.HasOv ? ", overridden" : ""));
            }
            Plugin.Log.LogInfo("Power plan applied to " + gated + " Forge items (" + idolChanged + " idol swaps)");
        }
        
        public static ItemPlan Get(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            // The lookup uses the drop prefab's name; items without a drop prefab never have a
            // plan.
            string p = it.m_dropPrefab != null ? it.m_dropPrefab.name : null;
            ItemPlan plan;
            return p != null && Plan.Items.TryGetValue(p, out plan) ? plan : null;
        }

        /// <summary>
        /// The share of a heavy helmet, chest or legs piece's own movement penalty added on top of it
        /// past vanilla's max level, rising in a straight line to HeavySpeedCutAtMax percent at
        /// HeavySpeedFullLevel. Zero for pieces without a penalty, outside the Forge plans, or not heavy.
        /// </summary>
        public static float SpeedCut(ItemDrop.ItemData it, int L)
        {
            if (!Cfg.Enabled.Value || !Cfg.HeavySpeedEnabled.Value || it == null || it.m_shared == null) return 0f;
            if (it.m_shared.m_movementModifier >= 0f) return 0f;
            var t = it.m_shared.m_itemType;
            if (t != ItemDrop.ItemData.ItemType.Chest && t != ItemDrop.ItemData.ItemType.Legs &&
                t != ItemDrop.ItemData.ItemType.Helmet) return 0f;
            if (Plan.Get(it) == null) return 0f;
            // full is at least max+1, so the division below never divides by zero.
            int max = it.m_shared.m_maxQuality, full = Math.Max(max + 1, Cfg.HeavySpeedFullLevel.Value);
            if (L <= max) return 0f;
            if (ArmorBonus.ClassOf(it) != "heavy") return 0f;
            // linear from the last vanilla level to HeavySpeedCutAtMax percent at HeavySpeedFullLevel
            float frac = Math.Min(1f, (L - max) / (float)(full - max));
            // For example, with max 4, full 10 and L 7, frac is 3/6; at a HeavySpeedCutAtMax of 20
            // the share is 0.5 × 0.2 = 0.1.
            return Math.Max(0f, Math.Min(1f, Cfg.HeavySpeedCutAtMax.Value / 100f)) * frac;
        }

        /// <summary>Top level for an item: int.MaxValue where the Forge plans do not handle it,
        /// otherwise its plan's maximum; MaxRefineLevel then cuts that, though never below vanilla's.</summary>
        public static int Cap(ItemDrop.ItemData it)
        {
            var p = Get(it);
            if (p == null) return int.MaxValue;
            int vanilla = it.m_shared.m_maxQuality;
            if (p.MaxLevel <= vanilla) return vanilla; // nothing here goes past its own data, so there is nothing higher to climb to
            int raw = Cfg.MaxRefineLevel.Value;
            // A value of 0 or less means no limit. With a plan max of 10 and vanilla 4: raw 2
            // gives 4, raw 7 gives 7 and raw 15 gives 10.
            return raw <= 0 ? p.MaxLevel : Math.Min(p.MaxLevel, Math.Max(raw, vanilla));
        }

        /// <summary>The stat multiplier at level L: 1 up to vanilla's max, then along the tier's curve
        /// to its value at the plan's max. For armour, ItemOverrides can give its own boost and curve.</summary>
        public static float Mult(ItemDrop.ItemData it, ItemPlan p, int L, bool block)
        {
            int max = it.m_shared.m_maxQuality;
            if (p == null || L <= max) return 1f;
            int cap = p.MaxLevel;
            if (cap <= max) return 1f;
            // Levels above the plan's max keep the value at the max.
            L = Math.Min(L, cap);
            int t = p.Tier;
            if (p.Kind == 0)
            {
                // per weapon
                return 1f + (WK[t] - 1f) * Growth(WShape[t], WExp[t], (L - max) / (float)(cap - max));
            }
            // mid is the tier's own armour max level; it becomes the breakpoint when an override
            // raises the item's cap beyond it.
            float v = block ? BK[t] : AK[t], mid = AMax[t];
            int mi = (int)mid;
            if (p.HasOv && !block)
            {
                // With both a boost and a shape, the override's own curve runs from 1 to the boost
                // over the whole range.
                if (p.OvShape != null && p.OvBoost > 0f)
                    return 1f + (p.OvBoost - 1f) * Growth(p.OvShape, p.OvExp, (L - max) / (float)(cap - max));
                // With a boost and no shape, the tier curve runs to the tier's value at its max,
                // then a straight line runs to the boost. For example, max 4, AMax 10, cap 14, AK
                // 1.5, boost 2 and L 12 give 1.75.
                if (p.OvBoost > 0f && mi > max && cap > mi)
                {
                    if (L <= mi) return 1f + (v - 1f) * Growth(AShape[t], AExp[t], (L - max) / (float)(mi - max));
                    return v + (p.OvBoost - v) * (L - mi) / (float)(cap - mi);
                }
            }
            // Block always lands here, using BK and ignoring any item override.
            return 1f + (v - 1f) * Growth(AShape[t], AExp[t], (L - max) / (float)(cap - max));
        }

        // the cost of a weapon action scaled by the part of the multiplier that does not go into damage
        public static float CostFactor(ItemDrop.ItemData w)
        {
            if (!Cfg.Enabled.Value || w == null || w.m_shared == null) return 1f;
            ItemPlan p = Get(w);
            if (p == null || p.Kind != 0) return 1f;
            float m = Mult(w, p, w.m_quality, false);
            // A multiplier of exactly 1 means the item's level is at or below vanilla's max, or
            // there is no growth, so costs are untouched.
            return m != 1f ? Mathf.Pow(m, -(1f - DmgShare)) : 1f;
        }

        // the same factor at a level other than the item's own, for the tooltip
        public static float CostFactorAt(ItemDrop.ItemData w, int quality)
        {
            if (!Cfg.Enabled.Value || w == null || w.m_shared == null) return 1f;
            ItemPlan p = Get(w);
            if (p == null || p.Kind != 0) return 1f;
            float m = Mult(w, p, quality, false);
            return m != 1f ? Mathf.Pow(m, -(1f - DmgShare)) : 1f;
        }
    }
}
