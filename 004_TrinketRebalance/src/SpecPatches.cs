using System;
using System.Collections.Generic;
using HarmonyLib;

namespace TrinketRebalance
{
    /// <summary>
    /// SE_Stats has exactly two skill slots (m_skillLevel/m_skillLevel2). The skills of a spec beyond
    /// those two (EffectSpec.ExtraSkills) are added here whenever the skill being read matches.
    /// </summary>
    [HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.ModifySkillLevel))]
    internal static class SE_Stats_ModifySkillLevel_Extra
    {
        // SkillType.All counts for every skill
        private static void Postfix(SE_Stats __instance, Skills.SkillType skill, ref float value)
        {
            // While inactive, the game's value is left as it is.
            if (!Rebalance.Active) return;
            EffectSpec s;
            // The spec is found by the status effect's name hash; a spec without extras adds
            // nothing.
            if (!Rebalance.SpecByHash.TryGetValue(__instance.NameHash(), out s) || s.ExtraSkills.Count == 0) return;

            // An extra skill of SkillType.All is added to every skill asked about.
            for (int i = 0; i < s.ExtraSkills.Count; i++)
                if (s.ExtraSkills[i].Key == skill || s.ExtraSkills[i].Key == Skills.SkillType.All)
                    value += s.ExtraSkills[i].Value;
        }
    }

    /// <summary>Looks up the specs behind the status effects a character currently has.</summary>
    internal static class ActiveSpecs
    {
        /// <summary>Whether any of the owner's status effects has a spec that passes the test.</summary>
        internal static bool Any(SEMan seman, Func<EffectSpec, bool> test)
        {
            // An empty spec map returns at once, without walking the effect list.
            if (seman == null || !Rebalance.Active || Rebalance.SpecByHash.Count == 0) return false;
            List<StatusEffect> effects = seman.GetStatusEffects();
            if (effects == null) return false;
            for (int i = 0; i < effects.Count; i++)
            {
                StatusEffect se = effects[i];
                EffectSpec spec;
                // This returns on the first matching effect.
                if (se != null && Rebalance.SpecByHash.TryGetValue(se.NameHash(), out spec) && test(spec)) return true;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(SEMan), "Internal_AddStatusEffect")]
    internal static class SEMan_InternalAddStatusEffect_NoWet
    {
        // the wet effect is never added to the local player while a trinket keeps them dry
        private static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
        {
            // The cheap hash check comes first, and every other status effect goes through to the
            // game untouched.
            if (nameHash != NoWet.WetHash) return true;
            // Only the local player is affected; other characters still get wet.
            if (Player.m_localPlayer == null || NoWet.Owner(__instance) != Player.m_localPlayer) return true;
            if (!NoWet.Blocks(__instance)) return true;

            NoWet.LogOnce();
            // Skipping the original with a null result means no wet effect is added at all.
            __result = null;
            return false;
        }
    }

    [HarmonyPatch(typeof(Humanoid), "UpdateEquipmentStatusEffects")]
    internal static class Humanoid_UpdateEquipmentStatusEffects_NoWet
    {
        // equipping such a trinket while already wet dries the local player off
        private static void Postfix(Humanoid __instance)
        {
            if (__instance != Player.m_localPlayer) return;
            try
            {
                // Any exception is logged here, so it doesn't escape the game's equipment update.
                NoWet.DryOff(__instance.GetSEMan());
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(ex);
            }
        }
    }
}
