/*
 * Does per-frame work for the local player. It deals queued mead poison, pays swim adrenaline from
 * the equipped trinket, refreshes levels, and pays the ticks of the Forsaken Rush effect.
 * StartForsakenRush adds a lazily created SE_Stats template, and Update counts ticks on the
 * running copy it finds by name hash. Reflection delegates reach two non-public game methods.
 * While there is no local player or the rebalance is off, nothing runs and queued poison is
 * dropped.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace TrinketRebalance
{
    internal static class Runtime
    {
        // Our own status effect that grants adrenaline once per second after the Forsaken Power.
        private static SE_Stats s_rush;
        private static int s_rushHash;
        // The clone ticks were counted for; a new clone or a timer going backwards restarts the count.
        private static StatusEffect s_rushClone;
        private static int s_ticksGiven;
        private static float s_lastT;

        private static SE_Stats Rush()
        {
            if (s_rush == null)
            {
                s_rush = ScriptableObject.CreateInstance<SE_Stats>();
                s_rush.name = "TR_ForsakenRush";
                s_rush.m_name = "Forsaken Rush";
                s_rush.hideFlags = HideFlags.HideAndDontSave;
                s_rushHash = s_rush.NameHash();
            }
            return s_rush;
        }

        public static void StartForsakenRush(Player p, StatusEffect guardian)
        {
            float perSecond = Cfg.ForsakenPowerPerSecond.Value, duration = Cfg.ForsakenPowerDuration.Value;
            // A zero rate or a duration of 0 or less starts nothing. A negative rate still starts
            // the effect.
            if (perSecond == 0f || duration <= 0f) return;

            SE_Stats se = Rush();
            // Borrows the guardian power's icon, or has none when no guardian effect is passed.
            se.m_icon = guardian != null ? guardian.m_icon : null;
            se.m_ttl = duration;
            se.m_tooltip = "Adrenaline: <color=orange>" + EffectSpec.Signed(perSecond) + " per second</color>";
            p.GetSEMan().AddStatusEffect(se, true);
        }

        private static readonly Action<Character, float, short> AddPoisonDamage = AccessTools.MethodDelegate<Action<Character, float, short>>(
            AccessTools.Method(typeof(Character), "AddPoisonDamage"));
        private static readonly Action<Humanoid> UpdateEquipmentStatusEffects = AccessTools.MethodDelegate<Action<Humanoid>>(
            AccessTools.Method(typeof(Humanoid), "UpdateEquipmentStatusEffects"));

        // Poison is queued and dealt on the next Update.
        private static float s_pendingPoison;
        public static void QueuePoison(float amount) { s_pendingPoison += amount; }

        public static void Update(float dt)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Rebalance.Active) { s_pendingPoison = 0f; return; }
            try
            {
                if (s_pendingPoison > 0f)
                {
                    float amount = s_pendingPoison;
                    // Cleared before dealing damage, so an exception cannot deal the same amount
                    // again next frame.
                    s_pendingPoison = 0f;
                    if (!player.IsDead())
                    {
                        HitData hit = new HitData();
                        hit.m_damage.m_poison = amount;
                        hit.m_point = player.GetCenterPoint();
                        hit.m_hitType = HitData.HitType.Poisoned;
                        hit.m_blockable = false;
                        hit.m_dodgeable = false;
                        // Applies only resistances and then adds the poison directly. A resisted
                        // amount of 0 adds nothing.
                        if (Cfg.MeadPoisonIgnoresArmor.Value)
                        {
                            HitData.DamageModifier diff;
                            hit.ApplyResistance(player.GetDamageModifiers(), out diff);
                            if (hit.m_damage.m_poison > 0f) AddPoisonDamage(player, hit.m_damage.m_poison, -1);
                        }
                        else player.Damage(hit);
                    }
                }

                TrinketDef def = Gain.Trinket(player);
                bool swimming = player.IsSwimming();
                if (def != null && def.Aff.SwimPerSecond > 0f && swimming && !player.IsDead() && dt > 0f)
                    Gain.AddFrom(player, def.Aff.SwimPerSecond * Levels.AffinityFraction(def, Levels.LevelOf(Gain.TrinketItem(player))) * dt, null, (int)Src.Swimming);

                Levels.Refresh(player, def, false);

                // Pays one tick per started second of the rush effect, capped at its duration.
                if (s_rush != null)
                {
                    StatusEffect rush = player.GetSEMan().GetStatusEffect(s_rushHash);
                    if (rush != null)
                    {
                        float t = rush.GetDuration();
                        if (!ReferenceEquals(rush, s_rushClone) || t < s_lastT) { s_rushClone = rush; s_ticksGiven = 0; }
                        s_lastT = t;
                        // Ticks due are one per started second, capped at the rounded ttl but
                        // never below 1. For example, ttl 10 and t 3.4 give min(10, 4) = 4. The
                        // loop pays all missed ticks at once after a long frame.
                        int due = Mathf.Min(Mathf.Max(1, Mathf.RoundToInt(rush.m_ttl)), Mathf.FloorToInt(t) + 1);
                        // Reads the rate on each tick pass, so a config change mid-effect applies
                        // to the remaining ticks.
                        float perTick = Cfg.ForsakenPowerPerSecond.Value;
                        while (s_ticksGiven < due) { s_ticksGiven++; Gain.AddFrom(player, perTick, null, (int)Src.ForsakenTick); }
                    }
                    else s_rushClone = null;
                }
            }
            catch (Exception e) { Plugin.Log.LogError("Runtime update failed: " + e); }
        }

        /// <summary>
        /// Logs a warning instead of throwing if the game method fails.
        /// </summary>
        public static void RefreshLocalEquipment()
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            try { UpdateEquipmentStatusEffects(p); }
            catch (Exception e) { Plugin.Log.LogWarning("Could not refresh equipment effects: " + e.Message); }
        }
    }
}
