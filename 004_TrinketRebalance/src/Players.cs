/*
 * Switches each player's adrenaline gain fields, and the non-public guardian power adrenaline
 * value, between configured values and the game's own. The first player to awaken supplies the
 * game values, which are stored once in the static fields. After that, every apply writes either
 * the config values or those stored values, depending on Rebalance.Active. Apply does nothing
 * until OnAwake has captured the game values.
 */
using HarmonyLib;
using UnityEngine;

namespace TrinketRebalance
{
    internal static class Players
    {
        internal static float VPerfectDodge, VMiss, VNonBlock, VStagger, VGuardian;
        private static bool s_haveVanilla;
        /// <summary>
        /// Reflection accessor for a non-public field, which can be read and assigned like a
        /// variable.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Player, float> GuardianPower = AccessTools.FieldRefAccess<Player, float>("m_adrenalineGuardianPower");

        public static void OnAwake(Player p)
        {
            // Only the first player is read, so fields that an apply already overwrote never
            // become the baseline.
            if (!s_haveVanilla)
            {
                VPerfectDodge = p.m_perfectDodgeAdrenaline;
                VMiss = p.m_attackMissAdrenaline;
                VNonBlock = p.m_nonBlockDamageAdrenaline;
                VStagger = p.m_staggerEnemyAdrenaline;
                VGuardian = GuardianPower(p);
                s_haveVanilla = true;
            }
            Apply(p);
        }

        public static void ApplyAll()
        {
            // Skips null entries in the game's player list.
            foreach (Player p in Player.GetAllPlayers()) if (p != null) Apply(p);
        }

        private static void Apply(Player p)
        {
            if (!s_haveVanilla) return;
            bool on = Rebalance.Active;
            p.m_perfectDodgeAdrenaline = on ? Cfg.PerfectDodge.Value : VPerfectDodge;
            p.m_attackMissAdrenaline = on ? Cfg.MeleeMiss.Value : VMiss;
            p.m_nonBlockDamageAdrenaline = on ? Cfg.UnblockedHit.Value : VNonBlock;
            p.m_staggerEnemyAdrenaline = on ? Cfg.Stagger.Value : VStagger;
            GuardianPower(p) = on ? Cfg.ForsakenPowerFlat.Value : VGuardian;
        }
    }
}
