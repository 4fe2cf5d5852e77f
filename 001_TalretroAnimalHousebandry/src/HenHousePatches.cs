/*
 * Harmony hooks that hand hen and egg behaviour to Hens. Idle movement can be replaced by steering
 * toward straw, and the due check can be held back. Growth is blocked for eggs marked infertile.
 * Straw eggs get a shorter grow time when they start. Hover text and item tooltips show the marks.
 */
using System;
using HarmonyLib;

namespace Talretro.AnimalHousebandry
{
    [HarmonyPatch(typeof(BaseAI), "IdleMovement")]
    internal static class HenIdle_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(BaseAI __instance, float dt)
        {
            // A false return skips vanilla IdleMovement while the hen is being steered.
            return Hens.SteerToStraw(__instance, dt);
        }
    }

    [HarmonyPatch(typeof(Procreation), "IsDue")]
    internal static class HenIsDue_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(Procreation __instance, ref bool __result)
        {
            // HoldForStraw can turn true into false but never false into true.
            __result = Hens.HoldForStraw(__instance, __result);
        }
    }

    [HarmonyPatch(typeof(EggGrow), "CanGrow")]
    internal static class EggCanGrow_Patch
    {
        [HarmonyPrefix]
        private static bool Prefix(EggGrow __instance, ref bool __result)
        {
            // Returning false skips vanilla CanGrow, and __result false means an infertile egg
            // never grows.
            if (Hens.Has(Hens.EggItem(__instance), Hens.KeyInfertile))
            {
                __result = false;
                return false;
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EggGrow), "Start")]
    internal static class EggStart_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(EggGrow __instance)
        {
            try
            {
                // Only eggs marked straw and not marked infertile are sped up.
                if (!Plugin.HenEnabled.Value || !Hens.Has(Hens.EggItem(__instance), Hens.KeyStraw) || Hens.Has(Hens.EggItem(__instance), Hens.KeyInfertile))
                {
                    return;
                }
                // Clamped to at least 1, so growth is never slowed. With multiplier 2, a grow time
                // of 1800 becomes 900. A multiplier of 0.5 is raised to 1 and leaves the time
                // unchanged.
                float f = Math.Max(1f, Plugin.HenHatchMult.Value);
                __instance.m_growTime = __instance.m_growTime / f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("EggStart: " + e);
            }
        }
    }

    [HarmonyPatch(typeof(EggGrow), "GetHoverText")]
    internal static class EggHover_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(EggGrow __instance, ref string __result)
        {
            if (Hens.Has(Hens.EggItem(__instance), Hens.KeyInfertile))
            {
                __result = __result + "\n<color=#a0a0a0>infertile - will never hatch</color>";
            }
        }
    }

    /// <summary>
    /// __0 is the item argument of this GetTooltip overload.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new System.Type[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    internal static class Tooltip_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(ItemDrop.ItemData __0, ref string __result)
        {
            // Infertile takes priority, so an egg with both marks shows only the infertile line.
            if (Hens.Has(__0, Hens.KeyInfertile))
            {
                __result = __result + "\n<color=#a0a0a0>Infertile: will never hatch</color>";
            }
            else if (Hens.Has(__0, Hens.KeyStraw))
            {
                __result = __result + "\n<color=#c8b060>Laid on straw: hatches faster</color>";
            }
        }
    }
}
