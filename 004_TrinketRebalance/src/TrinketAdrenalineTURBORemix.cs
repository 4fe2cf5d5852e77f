/*
 * Rebalances adrenaline trinkets through Harmony patches, driven by a BepInEx plugin whose Update
 * loop reloads the config once file writes have paused for 500 ms, reruns Rebalance.ApplyAll
 * whenever something marked the state dirty, and ticks Runtime every frame. Around AddAdrenaline,
 * a prefix and finalizer open and close a nesting level in Procs. Status effects that start or
 * refresh inside that level add refunds, which are applied when the level closes. Most other
 * patches look up active status effects in Rebalance.SpecByHash and act only while
 * Rebalance.Active is set. They add food stats, block armor, forced weaknesses, poison, trimmed
 * tooltips and a wisp light.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace TrinketRebalance
{
    // Upgrade cost of this mod's trinket recipes: trophies can be waived, the rest
    // scales with each level.
    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    internal static class Requirement_GetAmount
    {
        // Requirements from this mod's recipes only.
        internal static readonly HashSet<Piece.Requirement> TrinketRequirements = new HashSet<Piece.Requirement>();

        /// <summary>
        /// Level 1 (crafting) and requirements not in TrinketRequirements keep the game's amount.
        /// Upgrades cost m_amount × multiplier × growth^(level−2). With amount 4, multiplier 1.5
        /// and growth 2, level 2 costs 6 and level 3 costs 12. Negative config values clamp to 0,
        /// which makes the cost 0.
        /// </summary>
        private static void Postfix(Piece.Requirement __instance, int qualityLevel, ref int __result)
        {
            // The empty-set check skips the hash lookup while no recipe has been registered.
            if (qualityLevel <= 1 || TrinketRequirements.Count == 0 || !Levels.Enabled || !TrinketRequirements.Contains(__instance))
                return;
            ItemDrop res = __instance.m_resItem;
            // The second test uses Unity's bool conversion, which is also false for a destroyed
            // object that is not yet null.
            if (Cfg.TrophyOnlyToCraft.Value && res != null && res && res.name.StartsWith("Trophy", StringComparison.Ordinal))
            {
                // Crafting at level 1 returns earlier, so a trophy is still charged there and
                // waived only for upgrades.
                __result = 0;
                return;
            }
            double mul = Math.Max(0, (double)Cfg.UpgradeCostMultiplier.Value);
            double growth = Math.Max(0, (double)Cfg.UpgradeCostGrowth.Value);
            // Rounds before the int cast, with halves going up: 3 × 0.5 = 1.5 becomes 2, and 2.5
            // becomes 3.
            __result = (int)Math.Round(__instance.m_amount * mul * Math.Pow(growth, qualityLevel - 2), MidpointRounding.AwayFromZero);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
    internal static class Player_Awake
    {
        /// <summary>
        /// Each awakened player goes to Players.OnAwake. Exceptions are logged rather than thrown
        /// into the game's Awake.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            try { Players.OnAwake(__instance); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(Game), nameof(Game.UpdateWorldRates))]
    internal static class Game_UpdateWorldRates
    {
        /// <summary>
        /// Runs after the game recomputes world rates, so WorldRate sees the updated values.
        /// </summary>
        private static void Postfix()
        {
            try { WorldRate.OnGameUpdated(); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class ZNetScene_Awake
    {
        /// <summary>
        /// Marks the state dirty so the next Plugin.Update reruns Rebalance.ApplyAll.
        /// </summary>
        private static void Postfix() { Plugin.MarkDirty(); }
    }

    // AddAdrenaline can nest. Refunds granted by procs that start while a gain is
    // running are collected per nesting level and applied once that gain finishes.
    internal static class Procs
    {
        /// <summary>
        /// Counts the AddAdrenaline calls currently running. Slot d of s_refund collects refunds
        /// for the call at depth d. Past 16 levels the depth still counts but refunds are dropped.
        /// </summary>
        private static int s_depth;
        private static readonly float[] s_refund = new float[16];
        /// <summary>
        /// Reads and writes the private m_adrenaline field by reference.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Player, float> Adrenaline = AccessTools.FieldRefAccess<Player, float>("m_adrenaline");
        private static readonly AccessTools.FieldRef<Player, float> DegenTimer = AccessTools.FieldRefAccess<Player, float>("m_adrenalineDegenTimer");

        /// <summary>
        /// Clears the slot before claiming it, so an earlier call at the same depth cannot leave
        /// refunds behind.
        /// </summary>
        public static void Enter()
        {
            if (s_depth < s_refund.Length) s_refund[s_depth] = 0f;
            s_depth++;
        }

        /// <summary>
        /// Used when AddAdrenaline threw: it pops the level and discards that level's collected
        /// refunds.
        /// </summary>
        public static void Abort()
        {
            if (s_depth > 0) s_depth--;
            if (s_depth < s_refund.Length) s_refund[s_depth] = 0f;
        }

        /// <summary>
        /// Pops the level, then raises adrenaline to min(refund, 99% of max) but never lowers it.
        /// With refund 50 and max 40, the target is 39.6: a player at 10 goes to 39.6, and one at
        /// 45 stays at 45. For a positive gain it then scales the drain delay timer: 2 s at
        /// multiplier 1.5 becomes 3 s.
        /// </summary>
        public static void Exit(Player p, float v)
        {
            if (s_depth > 0) s_depth--;
            // The depth is popped before this check, so the counter stays balanced even while the
            // rebalance is inactive.
            if (!Rebalance.Active) return;
            // After the pop, s_depth indexes the slot this call's Enter cleared, holding only
            // refunds from procs that started during this call.
            float refund = s_depth < s_refund.Length ? s_refund[s_depth] : 0f;
            if (refund > 0f)
            {
                float cap = p.GetMaxAdrenaline();
                float want = Mathf.Min(refund, cap * 0.99f);
                if (Adrenaline(p) < want) Adrenaline(p) = want;
            }
            float delayMultiplier = Cfg.DrainDelayMultiplier.Value;
            // Only positive gains on players with adrenaline capacity are scaled. A multiplier of
            // exactly 1 is skipped as a no-op, and negative multipliers clamp to 0.
            if (v > 0f && delayMultiplier != 1f && p.GetMaxAdrenaline() > 0f)
            {
                ref float degen = ref DegenTimer(p);
                degen *= Mathf.Max(0f, delayMultiplier);
            }
        }

        /// <summary>
        /// Outside any AddAdrenaline call nothing is recorded. Inside, the effect's configured
        /// refund goes to the innermost running call's slot (depth − 1), so a nested gain keeps its
        /// own refunds.
        /// </summary>
        public static void OnStatusEffectStarted(int hash)
        {
            if (s_depth <= 0) return;
            float pending;
            if (Rebalance.RefundByProcHash.TryGetValue(hash, out pending) && s_depth - 1 < s_refund.Length)
                s_refund[s_depth - 1] += pending;
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.AddAdrenaline))]
    internal static class Player_AddAdrenaline
    {
        /// <summary>
        /// __state hands the requested amount to the finalizer, which passes it to Procs.Exit.
        /// </summary>
        private static void Prefix(float v, out float __state)
        {
            __state = v;
            Procs.Enter();
        }

        /// <summary>
        /// Harmony runs the finalizer whether or not AddAdrenaline threw, so every Enter is matched
        /// by Exit or Abort. Returning __exception passes the original exception on unchanged.
        /// </summary>
        private static Exception Finalizer(Player __instance, float __state,
            Exception __exception)
        {
            try
            {
                if (__exception != null) Procs.Abort();
                else Procs.Exit(__instance, __state);
            }
            catch (Exception e) { Plugin.Log.LogError(e); }
            return __exception;
        }
    }

    [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
    internal static class SEMan_AddStatusEffect
    {
        /// <summary>
        /// Counts a start only when the call returned an effect.
        /// </summary>
        private static void Postfix(StatusEffect statusEffect, StatusEffect __result)
        {
            if (__result != null && statusEffect != null) Procs.OnStatusEffectStarted(statusEffect.NameHash());
        }
    }

    [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ResetTime))]
    internal static class SE_Stats_ResetTime
    {
        /// <summary>
        /// A refreshed effect counts as a start too, so re-triggering a proc that is already
        /// running still earns its refund.
        /// </summary>
        private static void Prefix(SE_Stats __instance)
        { Procs.OnStatusEffectStarted(__instance.NameHash()); }
    }

    // Optionally ends the full-adrenaline effect when the local player unequips the
    // trinket that grants it. The prefix runs before the unequip.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem), typeof(ItemDrop.ItemData), typeof(bool))]
    internal static class Humanoid_UnequipItem
    {
        /// <summary>
        /// Captures the full-adrenaline effect before the unequip, because IsItemEquiped is no
        /// longer true afterward. Only the local player's equipped items qualify.
        /// </summary>
        private static void Prefix(Humanoid __instance, ItemDrop.ItemData item, out StatusEffect __state)
        {
            __state = null;
            if (item == null || item.m_shared == null || item.m_shared.m_fullAdrenalineSE == null) return;
            if (__instance != Player.m_localPlayer || !__instance.IsItemEquiped(item)) return;
            __state = item.m_shared.m_fullAdrenalineSE;
        }

        /// <summary>
        /// Removal happens after the unequip and only when both the rebalance and UnequipEndsProc
        /// are on.
        /// </summary>
        private static void Postfix(Humanoid __instance, StatusEffect __state)
        {
            if (__state == null || !Rebalance.Active || !Cfg.UnequipEndsProc.Value) return;
            try { __instance.GetSEMan().RemoveStatusEffect(__state.NameHash(), true); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    internal static class Player_UpdateDodge
    {
        /// <summary>
        /// Accesses the private queued dodge timer by reference.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> Queued = AccessTools.FieldRefAccess<Player, float>("m_queuedDodgeTimer");

        // Fires Gain.AddFrom when a queued dodge commits into the dash.
        private static void Prefix(Player __instance, float dt, out bool __state) => __state = Queued(__instance) - dt > 0f;

        /// <summary>
        /// The prefix recorded that the queued timer would still be positive after dt. If the timer
        /// is exactly 0 after UpdateDodge, the queue was consumed. With timer 0.3 and dt 0.02, the
        /// prefix gives true, and a postfix value of 0 means a commit. With timer 0.01 the queue
        /// simply expires, the prefix gives false, and no gain follows.
        /// </summary>
        private static void Postfix(Player __instance, bool __state)
        {
            if (!__state || Queued(__instance) != 0f) return;
            if (!Rebalance.Active || __instance != Player.m_localPlayer) return;
            float norm = Cfg.NormalDodge.Value;
            // A NormalDodge value of 0 turns the dodge gain off.
            if (norm != 0f) Gain.AddFrom(__instance, norm, null, (int)Src.Dodge);
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.ActivateGuardianPower))]
    internal static class Player_ActivateGuardianPower
    {
        /// <summary>
        /// Accesses the private guardian status effect field.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Player, StatusEffect> GuardianSE = AccessTools.FieldRefAccess<Player, StatusEffect>("m_guardianSE");

        /// <summary>
        /// Evaluated before the call runs, so the postfix acts only if the power was ready at the
        /// moment of activation.
        /// </summary>
        private static void Prefix(Player __instance, out bool __state)
            => __state = __instance.m_guardianPowerCooldown <= 0f && GuardianSE(__instance) != null;

        private static void Postfix(Player __instance, bool __state)
        {
            if (!__state || !Rebalance.Active) return;
            try { Runtime.StartForsakenRush(__instance, GuardianSE(__instance)); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
    internal static class Player_GetTotalFoodValue
    {
        /// <summary>
        /// Adds MaxHealth, MaxStamina and MaxEitr from every active effect that has a spec to the
        /// food totals. Two effects giving +20 and −5 health add +15.
        /// </summary>
        private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
        {
            if (!Rebalance.Active || Rebalance.SpecByHash.Count == 0) return;
            foreach (StatusEffect se in __instance.GetSEMan().GetStatusEffects())
            {
                if (se == null) continue;
                EffectSpec s;
                if (!Rebalance.SpecByHash.TryGetValue(se.NameHash(), out s)) continue;
                hp += s.MaxHealth;
                stamina += s.MaxStamina;
                eitr += s.MaxEitr;
            }
            // An extreme negative could otherwise kill the player.
            if (hp < 1f) hp = 1f;
            // Stamina and eitr totals are floored at 0, as health is floored at 1 above.
            if (stamina < 0f) stamina = 0f;
            if (eitr < 0f) eitr = 0f;
        }
    }

    // Adds the effects' flat block armor to the currently active blocker item only.
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetBaseBlockPower), typeof(int))]
    internal static class ItemData_GetBaseBlockPower
    {
        /// <summary>
        /// Delegate to the private GetCurrentBlocker method, built once.
        /// </summary>
        private static readonly Func<Humanoid, ItemDrop.ItemData> CurrentBlocker =
            AccessTools.MethodDelegate<Func<Humanoid, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker"));

        /// <summary>
        /// Sums BlockArmor over the local player's active spec effects, whichever item is being
        /// asked. Effects giving 5 and 3 add 8, but only to the item that is the player's current
        /// blocker.
        /// </summary>
        private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
        {
            if (!Rebalance.Active || Rebalance.SpecByHash.Count == 0) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            float bonus = 0f;
            foreach (StatusEffect se in player.GetSEMan().GetStatusEffects())
            {
                if (se == null) continue;
                EffectSpec s;
                if (Rebalance.SpecByHash.TryGetValue(se.NameHash(), out s)) bonus += s.BlockArmor;
            }
            // Skips the blocker lookup when there is nothing to add.
            if (bonus == 0f) return;
            if (ReferenceEquals(CurrentBlocker(player), __instance)) __result += bonus;
        }
    }

    // Effects flagged IgnoreResistances force their weaknesses over the player's
    // own damage modifiers.
    [HarmonyPatch(typeof(Character), "GetDamageModifiers")]
    internal static class Character_GetDamageModifiers
    {
        /// <summary>
        /// Only weakness modifiers of flagged specs are forced; resistances and immunities in the
        /// spec are skipped here. A spec Fire Weak overrides armor that makes the player Fire
        /// Resistant, giving Fire Weak.
        /// </summary>
        private static void Postfix(Character __instance, ref HitData.DamageModifiers __result)
        {
            if (!Rebalance.Active || Rebalance.SpecByHash.Count == 0 || !(__instance is Player)) return;
            foreach (StatusEffect se in __instance.GetSEMan().GetStatusEffects())
            {
                if (se == null) continue;
                EffectSpec spec;
                if (!Rebalance.SpecByHash.TryGetValue(se.NameHash(), out spec) || !spec.IgnoreResistances) continue;
                foreach (HitData.DamageModPair m in spec.Mods)
                {
                    switch (m.m_modifier)
                    {
                        case HitData.DamageModifier.Weak:
                        case HitData.DamageModifier.VeryWeak:
                        case HitData.DamageModifier.SlightlyWeak: break;
                        default: continue;
                    }
                    Force(ref __result, m.m_type, m.m_modifier);
                }
            }
        }

        /// <summary>
        /// Overwrites the matching field. Damage types not listed in the switch leave the modifiers
        /// unchanged.
        /// </summary>
        private static void Force(ref HitData.DamageModifiers mods, HitData.DamageType type, HitData.DamageModifier m)
        {
            switch (type)
            {
                case HitData.DamageType.Blunt: mods.m_blunt = m; break;
                case HitData.DamageType.Slash: mods.m_slash = m; break;
                case HitData.DamageType.Pierce: mods.m_pierce = m; break;
                case HitData.DamageType.Chop: mods.m_chop = m; break;
                case HitData.DamageType.Pickaxe: mods.m_pickaxe = m; break;
                case HitData.DamageType.Fire: mods.m_fire = m; break;
                case HitData.DamageType.Frost: mods.m_frost = m; break;
                case HitData.DamageType.Lightning: mods.m_lightning = m; break;
                case HitData.DamageType.Poison: mods.m_poison = m; break;
                case HitData.DamageType.Spirit: mods.m_spirit = m; break;
            }
        }
    }

    // Queues the effect's poison when it starts on the local player.
    [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.Setup))]
    internal static class SE_Stats_Setup
    {
        /// <summary>
        /// Only the local player's effects queue poison, and only when InflictPoison is above zero.
        /// </summary>
        private static void Postfix(SE_Stats __instance, Character character)
        {
            if (!Rebalance.Active || character == null || character != Player.m_localPlayer) return;
            EffectSpec s;
            if (Rebalance.SpecByHash.TryGetValue(__instance.NameHash(), out s) && s.InflictPoison > 0f)
                Runtime.QueuePoison(s.InflictPoison);
        }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    internal static class Humanoid_BlockAttack
    {
        /// <summary>
        /// Counts BlockAttack calls in progress. The finalizer decrements even when the call
        /// throws, and never goes below zero.
        /// </summary>
        internal static int InBlock;

        private static void Prefix() { InBlock++; }

        private static void Finalizer()
        {
            if (InBlock > 0) InBlock--;
        }
    }

    // While blocking, block stamina reductions can't push the cost below zero.
    [HarmonyPatch(typeof(SEMan), "ModifyBlockStaminaUsage")]
    internal static class SEMan_ModifyBlockStaminaUsage
    {
        /// <summary>
        /// Forces the method's minZero argument only while BlockAttack is running, so reductions
        /// outside blocking are untouched.
        /// </summary>
        private static void Prefix(ref bool minZero)
        {
            if (Humanoid_BlockAttack.InBlock > 0 && Rebalance.Active && Cfg.CapStaminaReduction.Value)
                minZero = true;
        }
    }

    // Removes stamina lines from the tooltip that the effect's spec does not change.
    [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.GetTooltipString))]
    internal static class SE_Stats_GetTooltipString
    {
        /// <summary>
        /// Trims only effects whose spec has a nonzero AllStamina. Within those, a line is removed
        /// when its own spec value is zero.
        /// </summary>
        private static void Postfix(SE_Stats __instance, ref string __result)
        {
            if (!Rebalance.Active || __result == null) return;
            EffectSpec s;
            if (!Rebalance.SpecByHash.TryGetValue(__instance.NameHash(), out s) || s.AllStamina == 0f) return;
            __result = Drop(__result, "$se_runstamina", __instance.m_runStaminaDrainModifier, s.RunStamina);
            __result = Drop(__result, "$se_jumpstamina", __instance.m_jumpStaminaUseModifier, s.JumpStamina);
            __result = Drop(__result, "$se_attackstamina", __instance.m_attackStaminaUseModifier, s.AttackStamina);
            __result = Drop(__result, "$se_blockstamina", __instance.m_blockStaminaUseModifier, s.BlockStamina);
            __result = Drop(__result, "$se_dodgestamina", __instance.m_dodgeStaminaUseModifier, s.DodgeStamina);
            __result = Drop(__result, "$se_swimstamina", __instance.m_swimStaminaUseModifier, s.SwimStamina);
            __result = Drop(__result, "$se_sneakstamina", __instance.m_sneakStaminaUseModifier, s.SneakStamina);
        }

        /// <summary>
        /// Rebuilds the exact line the tooltip would contain and removes it; any difference in text
        /// leaves it in place. Value −0.25 gives "$se_runstamina:
        /// &lt;color=orange&gt;-25%&lt;/color&gt;\n", and 0.1 gives "+10%".
        /// </summary>
        private static string Drop(string text, string token, float value, float extra)
        {
            if (extra != 0f) return text;
            string line = string.Format("{0}: <color=orange>{1}%</color>\n", token, (value * 100f).ToString("+0;-0"));
            return text.Replace(line, "");
        }
    }

    // Keeps the wisp light (Demister) effect up while an active trinket effect asks
    // for it, and removes it again unless an equipped item carries it itself.
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UpdateEquipmentStatusEffects))]
    internal static class Humanoid_UpdateEquipmentStatusEffects_Wisp
    {
        private static void Postfix(Humanoid __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try { Wisp.Update(__instance); }
            catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    internal static class Wisp
    {
        /// <summary>
        /// s_demister caches the demister effect once found. s_added records that Update added it
        /// because a spec asked for it.
        /// </summary>
        private static StatusEffect s_demister;
        private static bool s_added;

        /// <summary>
        /// Scans ObjectDB items for the first equip effect of type SE_Demister and caches it. While
        /// none is found it returns null, and later calls repeat the scan and warning.
        /// </summary>
        private static StatusEffect Demister()
        {
            if (s_demister != null) return s_demister;
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null) return null;
            foreach (GameObject go in db.m_items)
            {
                if (go == null) continue;
                ItemDrop d = go.GetComponent<ItemDrop>();
                StatusEffect se = d != null && d.m_itemData != null && d.m_itemData.m_shared != null
                    ? d.m_itemData.m_shared.m_equipStatusEffect : null;
                if (se is SE_Demister) { s_demister = se; break; }
            }
            if (s_demister == null)
                Plugin.Log.LogWarning("Wisplight effect not found in the game data; Wisplight passives do nothing");
            return s_demister;
        }

        /// <summary>
        /// Sets keeping when an equipped item carries the same effect itself. If a spec wants the
        /// light, the effect is added when missing. Otherwise the flag is cleared and the effect is
        /// removed only if no equipped item provides it.
        /// </summary>
        internal static void Update(Humanoid h)
        {
            bool keeping = false;
            StatusEffect eff = null;
            int hash = 0;
            bool wanted = ActiveSpecs.Any(h.GetSEMan(), s => s.Wisplight);
            // Skips the lookup and inventory scan when the light is neither wanted nor was added
            // here.
            if (!wanted && !s_added) return;
            eff = Demister();
            if (eff == null) return;
            hash = eff.NameHash();
            foreach (ItemDrop.ItemData it in h.GetInventory().GetAllItems())
            {
                if (it == null || it.m_shared == null || !h.IsItemEquiped(it)) continue;
                StatusEffect own = it.m_shared.m_equipStatusEffect;
                if (own != null && own.NameHash() == hash) keeping = true;
            }
            SEMan sem = h.GetSEMan();
            if (wanted)
            {
                if (!sem.HaveStatusEffect(hash)) sem.AddStatusEffect(eff);
                s_added = true;
            }
            else
            {
                s_added = false;
                if (!keeping && sem.HaveStatusEffect(hash))
                    sem.RemoveStatusEffect(hash, true);
            }
        }
    }

    [BepInPlugin(GUID, NAME, VERSION)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID also names the Harmony instance and filters config sync events.
        /// </summary>
        public const string GUID = "talretro.trinketrebalance";
        public const string NAME = "Trinket-AdrenalineTURBORemix";
        public const string VERSION = "0.2.6";

        internal static ManualLogSource Log;
        private Harmony _harmony;
        private System.IO.FileSystemWatcher _watcher;
        private long _fileChangedTicks;
        /// <summary>
        /// Starts true so the first Update applies the rebalance.
        /// </summary>
        private static bool s_dirty = true;
        internal static void MarkDirty() { s_dirty = true; }

        private void Awake()
        {
            Log = Logger;
            Cfg.Bind(Config);
            // The patches read cached config values, so save once after binding
            // instead of on every changed setting.
            Config.SaveOnConfigSet = false;
            Config.Save();
            // Setting changes and reloads only mark the state dirty; Update applies them once per
            // frame batch.
            Config.SettingChanged += (s, e) => { s_dirty = true; };
            Config.ConfigReloaded += (s, e) => { s_dirty = true; };
            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                // Ignores sync events that did not update this plugin.
                if (e.UpdatedPluginGUIDs == null || !e.UpdatedPluginGUIDs.Contains(GUID)) return;
                Log.LogInfo(e.InitialSynchronization ? "Received the server's trinket settings" : "Server trinket settings updated");
                s_dirty = true;
                // On the server, persist an admin's synced changes to the config file.
                // Clients never write a pushed config back.
                try
                {
                    // Only later admin pushes are saved, and only on the server; the initial sync
                    // and clients never write.
                    if (!e.InitialSynchronization && ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        Config.Save();
                        Log.LogInfo("Saved the admin's changes to " + System.IO.Path.GetFileName(Config.ConfigFilePath));
                    }
                }
                catch (Exception ex) { Log.LogError("Saving synced settings failed: " + ex.Message); }
            };
            // Item registration marks dirty so ApplyAll runs again once the items exist.
            ItemManager.OnItemsRegistered += MarkDirty;
            ItemManager.OnItemsRegisteredFejd += MarkDirty;

            _harmony = new Harmony(GUID);
            // Applies every [HarmonyPatch] class in this assembly, then the patches Gain adds
            // itself.
            _harmony.PatchAll(typeof(Plugin).Assembly);
            Gain.Patch(_harmony);
            WatchConfigFile();
            Log.LogInfo($"{NAME} {VERSION} loaded");
        }

        private void WatchConfigFile()
        {
            try
            {
                // Watches only the config file's own name in its directory.
                _watcher = new System.IO.FileSystemWatcher(
                    System.IO.Path.GetDirectoryName(Config.ConfigFilePath),
                    System.IO.Path.GetFileName(Config.ConfigFilePath));
                _watcher.NotifyFilter = System.IO.NotifyFilters.LastWrite | System.IO.NotifyFilters.Size | System.IO.NotifyFilters.FileName;
                _watcher.IncludeSubdirectories = false;
                _watcher.Changed += OnFileEvent;
                _watcher.Created += OnFileEvent;
                _watcher.Renamed += OnFileEvent; // editors that save via temp file + rename
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Log.LogWarning("Config file watching is unavailable, changes need a restart: " + e.Message);
            }
        }

        /// <summary>
        /// Runs on the watcher's thread and only stamps the time atomically; the reload happens in
        /// Update. Each new event pushes the stamp forward.
        /// </summary>
        private void OnFileEvent(object sender, System.IO.FileSystemEventArgs e)
        {
            System.Threading.Interlocked.Exchange(ref _fileChangedTicks, System.DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Reloads once 500 ms pass without new file events. Events at 0 ms and 300 ms lead to a
        /// reload on the first frame after 800 ms.
        /// </summary>
        private void Update()
        {
            long t = System.Threading.Interlocked.Read(ref _fileChangedTicks);
            if (t != 0 && System.DateTime.UtcNow.Ticks - t > 500 * System.TimeSpan.TicksPerMillisecond)
            {
                // The stamp is cleared before reloading, so an event during the reload schedules
                // another one.
                System.Threading.Interlocked.Exchange(ref _fileChangedTicks, 0);
                try
                {
                    Config.Reload();
                    Log.LogInfo("Config file changed on disk, reloaded");
                }
                catch (Exception e) { Log.LogError("Config reload failed: " + e.Message); }
                // The state is marked dirty even when the reload failed.
                s_dirty = true;
            }
            if (s_dirty)
            {
                s_dirty = false;
                Rebalance.ApplyAll();
            }
            // Runtime is ticked every frame with the frame's delta time, after any pending
            // ApplyAll.
            Runtime.Update(Time.deltaTime);
        }

        /// <summary>
        /// Stops and releases the watcher when the plugin object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
            }
        }
    }
}
