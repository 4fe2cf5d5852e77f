/*
 * Harmony patches that scale weapon action costs and the movement penalty of heavy armour using
 * the Forge plan. The stamina, eitr and draw drain getters multiply their result by
 * Plan.CostFactor, which is m^-(1-DmgShare), where m is the level's stat multiplier. For example,
 * m 1.5 with DmgShare 0.85 gives about 0.94. The reload patch applies the same factor to the drain
 * stored on the queued action. The tooltip patch swaps scaled values into the shared item data
 * only while the tooltip is built and restores them afterwards.
 */
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Talretro.FoAP
{
    /// <summary>
    /// The stamina, eitr and draw costs of a weapon, scaled by Plan.CostFactor.
    /// </summary>
    [HarmonyPatch(typeof(Attack), "GetAttackStamina")]
    internal static class AttackStaminaPatch
    {
        private static void Postfix(ItemDrop.ItemData ___m_weapon, ref float __result)
        {
            // Zero or negative costs are left as they are, so actions that cost nothing stay free.
            if (__result <= 0f) return;
            __result *= Plan.CostFactor(___m_weapon);
        }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackEitr", new System.Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    internal static class AttackEitrPatch
    {
        private static void Postfix(ItemDrop.ItemData weapon, ref float __result)
        {
            if (__result <= 0f) return;
            __result *= Plan.CostFactor(weapon);
        }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDrawStaminaDrain")]
    internal static class DrawDrainPatch
    {
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (__result <= 0f) return;
            __result *= Plan.CostFactor(__instance);
        }
    }

    // the reload action carries its own stamina drain - scale the one just queued by the same factor
    [HarmonyPatch(typeof(Player), "QueueReloadAction")]
    internal static class ReloadPatch
    {
        private static readonly FieldInfo Queue = AccessTools.Field(typeof(Player), "m_actionQueue");
        private static void Postfix(Player __instance)
        {
            float f = Plan.CostFactor(__instance.GetCurrentWeapon());
            // A factor of exactly 1 changes nothing. If the queue field cannot be found, the drain
            // is left untouched.
            if (f == 1f || Queue == null) return;
            IList q = Queue.GetValue(__instance) as IList;
            if (q == null || q.Count == 0) return;
            // The newest entry is taken to be the action this call just appended. Its
            // m_staminaDrain is looked up on its own runtime type and skipped if it is absent.
            object e = q[q.Count - 1];
            FieldInfo d = AccessTools.Field(e.GetType(), "m_staminaDrain");
            if (d != null) d.SetValue(e, (float)d.GetValue(e) * f);
        }
    }

    /// <summary>
    /// Same idea in the tooltip: put the scaled costs and movement penalty for the level shown in
    /// place while the tooltip is built, tidy its decimals, then put the real values back.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip",
        new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class TooltipCostPatch
    {
        private static void Prefix(ItemDrop.ItemData item, int qualityLevel, out float[] __state)
        {
            __state = null;
            // Leaving __state null tells Finalizer there is nothing to restore.
            if (!Cfg.Enabled.Value || item == null || item.m_shared == null) return;
            Attack a = item.m_shared.m_attack;
            // Items without an attack get a factor of 1 but can still have a speed cut, as armour
            // pieces do.
            float f = a == null ? 1f : Plan.CostFactorAt(item, qualityLevel);
            float spd = Plan.SpeedCut(item, qualityLevel);
            if (f == 1f && spd == 0f) return;
            // Saves stamina, eitr, draw drain and movement modifier in that order. Finalizer reads
            // them back by these indices.
            __state = new float[]
            {
                a == null ? 0f : a.m_attackStamina, a == null ? 0f : a.m_attackEitr,
                a == null ? 0f : a.m_drawStaminaDrain, item.m_shared.m_movementModifier
            };
            if (a != null && f != 1f)
            {
                a.m_attackStamina = Plan.Dec(a.m_attackStamina * f);
                a.m_attackEitr = Plan.Dec(a.m_attackEitr * f);
                a.m_drawStaminaDrain = Plan.Dec(a.m_drawStaminaDrain * f);
            }

            // This changes the shown modifier by -modifier*spd, the same amount HeavySpeedPatch
            // applies in play.
            if (spd > 0f) item.m_shared.m_movementModifier *= 1f - spd;
        }

        private static void Postfix(ref string __result)
        {
            if (!Cfg.Enabled.Value || !Cfg.TidyTooltips.Value || string.IsNullOrEmpty(__result)) return;
            __result = Plan.Tidy(__result, Cfg.TooltipDecimals.Value);
        }

        // As a Harmony finalizer, this runs even if GetTooltip throws, so the shared data is put
        // back either way.
        private static void Finalizer(ItemDrop.ItemData item, float[] __state)
        {
            if (__state == null) return;
            // A non-null __state means item and m_shared passed the prefix's null checks.
            Attack a = item.m_shared.m_attack;
            if (a != null)
            {
                a.m_attackStamina = __state[0];
                a.m_attackEitr = __state[1];
                a.m_drawStaminaDrain = __state[2];
            }
            item.m_shared.m_movementModifier = __state[3];
        }
    }

    /// <summary>
    /// The extra movement penalty of heavy head, chest and legs pieces raised past vanilla's max.
    /// </summary>
    [HarmonyPatch(typeof(Player), "GetEquipmentMovementModifier")]
    internal static class HeavySpeedPatch
    {
        private static void Postfix(Player __instance, ref float __result)
        {
            if (!Cfg.Enabled.Value || !Cfg.HeavySpeedEnabled.Value) return;
            // Each of the three slots adds its own share. An empty slot yields null and is
            // skipped.
            string[] slots = { "head", "chest", "legs" };
            foreach (string s in slots)
            {
                ItemDrop.ItemData it = ArmorBonus.Piece(__instance, s);
                if (it == null) continue;
                // Uses the equipped piece's own quality, where the tooltip uses the level it
                // shows.
                float spd = Plan.SpeedCut(it, it.m_quality);
                if (spd > 0f) __result -= it.m_shared.m_movementModifier * spd;
            }
        }
    }
}
