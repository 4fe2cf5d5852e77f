/*
 * Postfixes that replace damage, armour and block power for levels past an item's vanilla max.
 * Each one recomputes the getter at vanilla max and scales it by Plan.Mult. That inner call hits
 * the patch again but returns early because quality <= max, so there is no recursion. Weapons get
 * m^DmgShare on damage, armour gets m, shields follow the block curve, and weapons get a
 * configurable share of m on block.
 */
using HarmonyLib;
using UnityEngine;

namespace Talretro.FoAP
{
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new System.Type[] { typeof(int), typeof(float) })]
    internal static class DamagePatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref HitData.DamageTypes __result)
        {
            if (!Cfg.Enabled.Value) return;
            int max = __instance.m_shared.m_maxQuality;
            if (quality <= max) return;
            ItemPlan p = Plan.Get(__instance);
            if (p == null || p.Kind != 0) return; // weapons only
            float m = Plan.Mult(__instance, p, quality, false);
            if (m == 1f) return;
            // The base comes from vanilla max, so levels past it build only on the game's own top
            // stats.
            HitData.DamageTypes dmg = __instance.GetDamage(max, worldLevel);
            // For example, m 1.5 with DmgShare 0.85 gives about 1.41. The rest of m goes into
            // lower action costs.
            dmg.Modify(Mathf.Pow(m, Plan.DmgShare));
            if (Cfg.RoundStats.Value) Plan.RoundDamage(ref dmg);
            __result = dmg;
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new System.Type[] { typeof(int), typeof(float) })]
    internal static class ArmorPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, int quality, float worldLevel, ref float __result)
        {
            if (!Cfg.Enabled.Value) return;
            int max = __instance.m_shared.m_maxQuality;
            if (quality <= max) return;
            ItemPlan p = Plan.Get(__instance); // armour only
            if (p == null || p.Kind != 1) return;
            // Shields are skipped here. Their gain comes through BlockPatch instead.
            if (__instance.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) return;
            float m = Plan.Mult(__instance, p, quality, false);
            if (m == 1f) return;
            __result = Plan.Whole(__instance.GetArmor(max, worldLevel) * m);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetBaseBlockPower", new System.Type[] { typeof(int) })]
    internal static class BlockPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
        {
            if (!Cfg.Enabled.Value) return;
            int max = __instance.m_shared.m_maxQuality;
            if (quality <= max) return;
            ItemPlan p = Plan.Get(__instance);
            if (p != null && p.Kind == 0 && Cfg.WeaponBlockEnabled.Value && __instance.m_shared.m_blockPower > 0f)
            {
                // Two-handed weapons always; one-handed ones too unless WeaponBlockTwoHandedOnly is set.
                var wt = __instance.m_shared.m_itemType;
                bool th = wt == ItemDrop.ItemData.ItemType.TwoHandedWeapon ||
                          wt == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
                if (!Cfg.WeaponBlockTwoHandedOnly.Value && wt == ItemDrop.ItemData.ItemType.OneHandedWeapon) th = true;
                if (!th) return;
                float mult = Plan.Mult(__instance, p, quality, false);
                if (mult == 1f) return;
                // Only WeaponBlockShare percent of the gain is kept. For example, mult 1.4 at
                // share 50 gives 1.2, and a negative share counts as 0.
                float wm = 1f + (mult - 1f) * Mathf.Max(0f, Cfg.WeaponBlockShare.Value) / 100f;
                __result = Plan.Whole(__instance.GetBaseBlockPower(max) * wm);
                return;
            }
            // Reached for armour, for weapons that failed the block checks above, and for
            // unplanned items. Only shields continue from here.
            if (p == null || p.Kind != 1 || __instance.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Shield) return;
            // block=true selects the block column BK instead of the armour one.
            float m = Plan.Mult(__instance, p, quality, true);
            if (m == 1f) return;
            __result = Plan.Whole(__instance.GetBaseBlockPower(max) * m);
        }
    }
}
