/*
 * Turns a trinket item's quality into a power level and shows the matching effect numbers.
 * Effective builds and caches one EffectSpec per trinket, passive or proc, and level, and drops
 * the cache when Rebalance.Version changes. Refresh and OnSetup write those specs onto the
 * player's live status effects, and also into Rebalance's lookup tables by effect hash. For item
 * tooltips, TooltipBegin applies the hovered level to the shared effect templates and appends a
 * level line to the item description. TooltipEnd puts the templates back at Max and restores the
 * description. The two Harmony patches at the end call into these methods.
 */
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TrinketRebalance
{
    internal static class Levels
    {
        /// <summary>
        /// The null check lets this run before the config entry is bound.
        /// </summary>
        internal static bool Enabled => Rebalance.Active && Cfg.UpgradesEnabled != null && Cfg.UpgradesEnabled.Value;

        /// <summary>
        /// Max never drops below 1, so the divisions below always have a positive divisor.
        /// </summary>
        internal static int Max => Mathf.Max(1, Cfg.MaxLevel.Value);

        internal static int LevelOf(ItemDrop.ItemData item)
        {
            // With upgrades off, or with no item, this reports full level. For example, quality 7
            // with Max 5 gives level 5.
            return Enabled && item != null ? Mathf.Clamp(item.m_quality, 1, Max) : Max;
        }

        internal static float Fraction(int level)
        {
            // For example, level 3 of 5 gives 0.6.
            return Mathf.Clamp01(level / (float)Max);
        }

        internal static float AffinityFraction(int level)
        {
            return AffinityFraction(null, level);
        }

        internal static float AffinityFraction(TrinketDef t, int level)
        {
            // A negative per-trinket spread falls back to the global one. For example, with Max 5
            // and a spread of 40, level 1 gives 0.6, level 3 gives 0.8 and level 5 gives 1.
            if (Max <= 1 || level >= Max) return 1f;
            float want = t != null && t.AffinitySpread != null ? t.AffinitySpread.Value : -1f;
            float reduction = Mathf.Clamp(want >= 0f ? want : Cfg.AffinityLevelSpread.Value, 0f, 100f) / 100f;
            return 1f - reduction * (Max - level) / (float)(Max - 1);
        }

        // How much of the proc's duration a level keeps. Either the same
        // shortfall as the trinket's power, or a smaller loss down to its
        // floor, and then a ramp up to full at the top level.
        internal static float DurationFraction(TrinketDef t, int level)
        {
            // For example, with a floor of 50 and Max 5, level 1 keeps 0.5, level 3 keeps 0.75 and
            // level 5 keeps 1. A negative floor uses the power fraction instead.
            float floor = t != null && t.DurationFloor != null ? t.DurationFloor.Value : -1f;
            if (floor < 0f || Max <= 1) return Fraction(level);
            floor = Mathf.Clamp01(floor / 100f);
            return floor + (1f - floor) * Mathf.Clamp01((level - 1) / (float)(Max - 1));
        }

        internal static bool Unlocked(TrinketDef t, int level)
        {
            return level >= t.UnlockLevel.Value;
        }

        /// <summary>
        /// Cached specs are shared instances: every caller of Effective with the same key gets the
        /// same object.
        /// </summary>
        private static readonly Dictionary<string, EffectSpec> s_cache = new Dictionary<string, EffectSpec>();
        private static int s_cacheVersion = -1;

        private static string Key(TrinketDef t, bool proc, int level)
        {
            return t.Prefab + (proc ? "|proc|" : "|passive|") + level;
        }

        // What a level does: only the parts of the effect that level has
        // unlocked, and everything toned down when it has not.
        internal static EffectSpec Effective(TrinketDef t, bool proc, int level)
        {
            // Any change to Rebalance.Version empties the whole cache, so stale specs are never
            // returned.
            if (s_cacheVersion != Rebalance.Version) { s_cache.Clear(); s_cacheVersion = Rebalance.Version; }
            string key = Key(t, proc, level);
            EffectSpec spec;
            if (s_cache.TryGetValue(key, out spec)) return spec;
            var full = proc ? t.Proc : t.Passive;
            if (full == null) full = new EffectSpec();
            // A missing spec or a vanilla one becomes an empty EffectSpec.
            if (full.Vanilla) full = new EffectSpec();
            // When a proc's duration scales with level, its effect counts as fully unlocked at
            // every level.
            bool unlocked = Unlocked(t, level) || (proc && t.ScaleProcDuration.Value);
            spec = EffectSpec.ForLevel(full, Fraction(level), unlocked);
            s_cache[key] = spec;
            return spec;
        }

        internal static string Percent(int level)
        {
            return Mathf.RoundToInt(Fraction(level) * 100f).ToString(CultureInfo.InvariantCulture);
        }

        internal static string UnlockList(TrinketDef t)
        {
            var parts = new List<string>();
            if (t.Passive != null && !t.Passive.Vanilla) parts.AddRange(t.Passive.UnlockNames());
            if (t.Proc != null && !t.Proc.Vanilla) parts.AddRange(t.Proc.UnlockNames());
            return string.Join(", ", parts.ToArray());
        }

        internal static string LevelLine(TrinketDef t, int level, EffectSpec fullSpec)
        {
            var line = "Trinket level <color=orange>" + level + "/" + Max + "</color>: <color=orange>" + Percent(level) + "%</color> of full power";
            // The unlock hint wins over the duration hint. The duration line appears only when
            // nothing is still locked and the level is below Max.
            if (fullSpec != null && fullSpec.HasUnlockables && !Unlocked(t, level))
            {
                var list = UnlockList(t);
                line += "\nUnlocks at level <color=orange>" + t.UnlockLevel.Value + "</color>" + (list.Length > 0 ? ": " + list : "");
            }
            else if (t.ScaleProcDuration.Value && t.Proc != null && !t.Proc.Vanilla && level < Max)
            {
                line += "\nThe proc lasts longer with each level";
            }
            return line;
        }

        /// <summary>
        /// Inputs from the last Refresh. A call whose inputs all match returns early, unless it is
        /// forced.
        /// </summary>
        private static TrinketDef s_lastDef;
        private static SE_Stats s_lastClone;
        private static int s_lastLevel = -1;
        private static int s_lastStep = -1;
        private static int s_lastVersion = -1;

        // Update the real effects on the live status effect.
        internal static void Refresh(Player p, TrinketDef t, bool force)
        {
            // Clearing s_lastDef makes the next call do the full update.
            if (t == null || !Rebalance.Active || t.Passive == null) { s_lastDef = null; return; }
            int level = LevelOf(Gain.TrinketItem(p));
            var passive = Rebalance.PassiveOf(t);
            var live = passive != null ? p.GetSEMan().GetStatusEffect(passive.NameHash()) as SE_Stats : null;

            float fill = 1f;
            int step = 100;
            // The adrenaline fill is rounded to whole percent, so the spec is rebuilt only when
            // the bar crosses a 1% step. For example, 37.4 of 100 gives step 37 and fill 0.37.
            if (t.IsScaling)
            {
                float max = p.GetMaxAdrenaline();
                fill = max > 0f ? Mathf.Clamp01(p.GetAdrenaline() / max) : 0f;
                step = Mathf.RoundToInt(fill * 100f);
                fill = step / 100f;
            }
            // Comparing the live instance by reference means a freshly created status effect is
            // always updated.
            if (!force && s_lastDef == t && s_lastLevel == level && s_lastStep == step && s_lastVersion == Rebalance.Version && ReferenceEquals(s_lastClone, live)) return;
            s_lastDef = t; s_lastLevel = level; s_lastStep = step; s_lastVersion = Rebalance.Version; s_lastClone = live;

            var spec = Effective(t, false, level);
            // The blend weight is the level fraction times the fill. For example, level 3 of 5 at
            // a half-full bar gives 0.3.
            if (t.IsScaling) spec = EffectSpec.Blend(spec, t.Scaling, Fraction(level) * fill);
            if (t.PassiveHash != 0) Rebalance.SpecByHash[t.PassiveHash] = spec;
            if (t.ProcHash != 0 && t.Proc != null)
            {
                var procSpec = Effective(t, true, level);
                Rebalance.SpecByHash[t.ProcHash] = procSpec;
                // A refund entry exists only while the proc spec's refund is positive.
                if (procSpec.AdrenalineRefund > 0f) Rebalance.RefundByProcHash[t.ProcHash] = procSpec.AdrenalineRefund;
                else Rebalance.RefundByProcHash.Remove(t.ProcHash);
            }

            if (live != null)
            {
                spec.ApplyTo(live);
                var line = LevelLine(t, level, t.Passive);
                if (t.IsScaling) line += "\nAdrenaline bar: <color=orange>" + step + "%</color>";
                var extra = spec.CustomTooltip();
                live.m_tooltip = extra.Length > 0 ? line + "\n" + extra : line;
            }
        }

        // A status effect coming on may be this mod's own: change the fresh
        // instance before it copies stats into the player.
        internal static void OnSetup(SE_Stats se, TrinketDef t)
        {
            var local = Player.m_localPlayer;
            if (local == null || t == null) return;
            int hash = se.NameHash();
            // The passive takes the forced Refresh path, which also sets its tooltip.
            if (hash == t.PassiveHash && t.PassiveHash != 0) { Refresh(local, t, true); return; }
            if (hash != t.ProcHash || t.Proc == null || t.Proc.Vanilla) return;

            int level = LevelOf(Gain.TrinketItem(local));
            var spec = Effective(t, true, level);
            spec.ApplyTo(se);
            var extra = spec.CustomTooltip();
            var line = LevelLine(t, level, t.Proc);
            se.m_tooltip = extra.Length > 0 ? line + "\n" + extra : line;
            float dur = Mathf.Max(0f, t.ProcDuration.Value);
            // Duration only shrinks with level when ScaleProcDuration is on. A negative configured
            // duration becomes 0.
            se.m_ttl = t.ScaleProcDuration.Value ? dur * DurationFraction(t, level) : dur;
            Rebalance.SpecByHash[hash] = spec;
            if (spec.AdrenalineRefund > 0f) Rebalance.RefundByProcHash[hash] = spec.AdrenalineRefund;
            else Rebalance.RefundByProcHash.Remove(hash);
        }

        // Tooltip peeks: show the other level's numbers (and its part of the
        // description, and any ttl change).
        internal static void TooltipBegin(ItemDrop.ItemData item, int quality)
        {
            // Clears any description left over from an earlier call before the hovered level is
            // applied.
            RestoreDescription();
            var t = Rebalance.TrinketOf(item);
            if (t == null || !Enabled) return;
            int level = Mathf.Clamp(quality, 1, Max);
            // This writes the chosen level onto the shared effect templates. TooltipEnd must
            // follow to put them back at Max.
            Show(t, level);

            // Append the shown level's line to the description.
            RestoreDescription();
            var line = TooltipLine(item, quality);
            if (line != null && item.m_shared != null)
            {
                s_descShared = item.m_shared;
                s_descOriginal = item.m_shared.m_description;
                // The orange tag colour is replaced in the appended line.
                item.m_shared.m_description = s_descOriginal + "\n\n<color=#9FD3FF>" + line.Replace("<color=orange>", "<color=#ffcc66>") + "</color>";
            }
        }

        /// <summary>
        /// Only one swapped description is held at a time. Each new swap restores the previous one
        /// first.
        /// </summary>
        private static ItemDrop.ItemData.SharedData s_descShared;
        private static string s_descOriginal;

        private static void RestoreDescription()
        {
            if (s_descShared != null) s_descShared.m_description = s_descOriginal;
            s_descShared = null;
            s_descOriginal = null;
        }

        internal static void TooltipEnd(ItemDrop.ItemData item)
        {
            RestoreDescription();
            var t = Rebalance.TrinketOf(item);
            if (t == null || !Enabled) return;
            // Puts the templates back at full level, so outside a tooltip they hold Max values.
            Show(t, Max);
        }

        private static void Show(TrinketDef t, int level)
        {
            var passive = Rebalance.PassiveOf(t);
            if (passive != null && !t.Passive.Vanilla)
            {
                var spec = Effective(t, false, level);
                spec.ApplyTo(passive);
                passive.m_tooltip = spec.CustomTooltip();
            }
            // The proc template is left alone for scaling trinkets.
            if (t.ProcSE != null && !t.IsScaling && t.Proc != null && !t.Proc.Vanilla)
            {
                var spec = Effective(t, true, level);
                spec.ApplyTo(t.ProcSE);
                t.ProcSE.m_tooltip = spec.CustomTooltip();
                t.ProcSE.m_ttl = t.ScaleProcDuration.Value ? Mathf.Max(0f, t.ProcDuration.Value) * DurationFraction(t, level) : Mathf.Max(0f, t.ProcDuration.Value);
            }
        }

        // The level line shown for an item at the given quality.
        internal static string TooltipLine(ItemDrop.ItemData item, int quality)
        {
            var t = Rebalance.TrinketOf(item);
            if (t == null || !Enabled) return null;
            int level = Mathf.Clamp(quality, 1, Max);
            // The unlock hint follows the passive if it has unlockable parts, otherwise the proc,
            // or the passive again if there is no proc.
            return LevelLine(t, level, t.Passive.HasUnlockables ? t.Passive : (t.Proc ?? t.Passive));
        }
    }

    // Re-applies this mod's effect numbers whenever the trinket's own
    // effect instance comes on for the local player.
    [HarmonyPatch(typeof(SE_Stats), "Setup")]
    internal static class SE_Stats_Setup_Levels
    {
        /// <summary>
        /// Runs as a prefix, so the new numbers are in place before Setup. Only the local player is
        /// affected, and errors are logged rather than thrown.
        /// </summary>
        private static void Prefix(SE_Stats __instance, Character character)
        {
            if (!Rebalance.Active || character == null || character != Player.m_localPlayer) return;
            try
            {
                TrinketDef t;
                if (Rebalance.DefByEffectHash.TryGetValue(__instance.NameHash(), out t)) Levels.OnSetup(__instance, t);
            }
            catch (System.Exception e) { Plugin.Log.LogError(e); }
        }
    }

    /// <summary>
    /// Brackets tooltip building. The prefix swaps in the hovered level's numbers and description,
    /// and the postfix restores them and passes trinket tooltips through TooltipLayout.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class ItemData_GetTooltip_Levels
    {
        private static void Prefix(ItemDrop.ItemData item, int qualityLevel)
        {
            try { Levels.TooltipBegin(item, qualityLevel); }
            catch (System.Exception e) { Plugin.Log.LogError(e); }
        }

        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
        {
            try
            {
                // Restore the real effect instances.
                Levels.TooltipEnd(item);
                if (__result != null && Rebalance.TrinketOf(item) != null)
                {
                    var laid = TooltipLayout.Apply(__result);
                    // When Apply returns the text unchanged, it is reported to
                    // TooltipLayout.NoteUnchanged.
                    if (ReferenceEquals(laid, __result) || laid == __result) TooltipLayout.NoteUnchanged(__result);
                    __result = laid;
                }
            }
            catch (System.Exception e) { Plugin.Log.LogError(e); }
        }
    }
}
