/*
 * Harmony postfixes that make the game's own item code reflect the hook upgrade: extra tooltip
 * lines, refine costs for requirement lines, and the hook's reload time. Each relies on Hook for
 * the level share, the cost table and the reload formula. Each leaves the original result alone
 * for other items; the tooltip and reload patches also do so while the mod is disabled.
 */
using System;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Talretro.GHR
{
    // Upgraded hook tooltips: the bonus for the level (minus the base level) out
    // of MaxLevel, and the reload time with both bonuses, in orange.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip),
        new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class HookTooltipPatch
    {
        // Uses the tooltip's qualityLevel argument rather than item.m_quality. With MaxLevel 5,
        // level 2 and a range of 100%, the share is 0.25 and the tooltip shows +25%.
        private static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
        {
            if (!Cfg.Enabled.Value || !Hook.IsHook(item) || item.m_shared == null)
            {
                return;
            }
            int maxLevel = Math.Max(2, Cfg.HookMaxLevel.Value);
            float share = Hook.Share(qualityLevel, 1, maxLevel);
            float range = share * Cfg.HookRangePercent.Value;
            float pull = share * Cfg.HookPullPercent.Value;
            // Format "0" rounds to a whole percent.
            const string wholePercent = "0";
            __result += $"\nRange: <color=orange>+{range.ToString(wholePercent, CultureInfo.InvariantCulture)}%</color>" +
                $"\nPull speed: <color=orange>+{pull.ToString(wholePercent, CultureInfo.InvariantCulture)}%</color>";
            // The reload line appears only when the hook's attack has a positive reload time.
            float baseReload = item.m_shared.m_attack != null ? item.m_shared.m_attack.m_reloadTime : 0f;
            if (baseReload > 0f)
            {
                float reload = Hook.ReloadTime(baseReload, share, Hook.CrossbowSkill());
                __result += $"\nReload: <color=orange>{reload.ToString("0.##", CultureInfo.InvariantCulture)} s</color>";
            }
        }
    }

    // Refines: every amount read for quality 2 and up of the hook's recipe comes
    // from the config.
    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount), new[] { typeof(int) })]
    internal static class HookAmountPatch
    {
        // Requirement lines that are not in the cost table, and quality 1, pass through unchanged.
        // Lines in the table take the configured refine cost only while the recipe is patched.
        private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            => __result = Hook.AmountFor(__instance, qualityLevel, __result);
    }

    // Reload: the hook's loading time gets the level and skill cuts.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetWeaponLoadingTime))]
    internal static class HookReloadPatch
    {
        /// <summary>
        /// Applies only to a hook whose attack requires a reload.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (!Cfg.Enabled.Value || !Hook.IsHook(__instance) || __instance.m_shared == null
                || __instance.m_shared.m_attack == null || !__instance.m_shared.m_attack.m_requiresReload)
            {
                return;
            }
            // Replaces the game's value with one computed from the attack's base reload time.
            float reload = Hook.ReloadTime(__instance.m_shared.m_attack.m_reloadTime, Hook.ShareOf(__instance), Hook.CrossbowSkill());
            if (Cfg.LogDetails.Value)
            {
                Plugin.Log.LogInfo($"Grappling hook level {__instance.m_quality}: reload {reload.ToString("0.##", CultureInfo.InvariantCulture)} s");
            }
            __result = reload;
        }
    }
}
