/*
 * Removes the Wet status effect from a character's status manager while any of its active specs
 * has PreventWet set, and can log one notice of this.
 */
using HarmonyLib;
using UnityEngine;

namespace TrinketRebalance
{
    // Keeps the Wet status off while an active effect says so.
    internal static class NoWet
    {
        private static int s_wetHash;
        private static bool s_logged;

        internal static int WetHash
        {
            get
            {
                // Zero means the hash was not read yet, so it is fetched once by reflection from
                // the game's static field.
                if (s_wetHash == 0)
                    s_wetHash = (int)AccessTools.Field(typeof(SEMan), "s_statusEffectWet").GetValue(null);
                return s_wetHash;
            }
        }

        private static readonly AccessTools.FieldRef<SEMan, Character> s_character =
            AccessTools.FieldRefAccess<SEMan, Character>("m_character");

        internal static Character Owner(SEMan seman) => s_character(seman);

        internal static bool Blocks(SEMan seman) =>
            ActiveSpecs.Any(seman, s => s.PreventWet);

        internal static void DryOff(SEMan seman)
        {
            // Wet is removed only if the character has it and a blocking spec is active.
            if (seman != null && Blocks(seman) && seman.HaveStatusEffect(WetHash))
                seman.RemoveStatusEffect(WetHash, true);
        }

        internal static void LogOnce()
        {
            if (s_logged) return;
            s_logged = true;
            Plugin.Log.LogInfo("PreventWet: blocking the Wet status on the local player");
        }
    }
}
