/*
 * Makes the grappling hook upgradable and scales its behaviour by upgrade level. SyncRecipe edits
 * the hook's recipe in the live ObjectDB: it raises the max quality, appends refine-only
 * requirement lines and maps each line to a refine cost. It records what it changed in static
 * fields, so that Undo can revert exactly those edits before each reapply. The patches read this
 * state through AmountFor and the level share. Flight speed is scaled when a projectile is set up,
 * and rope length and pull force when a grappling point activates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Talretro.GHR
{
    internal static class Hook
    {
        /// <summary>
        /// Prefab names looked up in ObjectDB and compared against item and recipe names.
        /// </summary>
        public const string Prefab = "GrapplingHook";
        public const string ChainPrefab = "Chain";
        public const string SpringPrefab = "MechanicalSpring";
        public const string EitrPrefab = "Eitr"; // Refined Eitr

        /// <summary>
        /// The hook's max quality from before SyncRecipe raised it, put back by Undo.
        /// </summary>
        private static int s_origMaxQuality = 1;
        private static Recipe s_recipe;
        /// <summary>
        /// True only between a completed SyncRecipe and the next Undo. While it is false, AmountFor
        /// returns vanilla amounts.
        /// </summary>
        private static bool s_active;

        private static ItemDrop.ItemData.SharedData s_shared;
        private static Piece.Requirement s_chain, s_spring;
        /// <summary>
        /// Refine cost per requirement line, keyed by object reference rather than by item. A line
        /// mapped to 0 makes refines free of that material.
        /// </summary>
        private static readonly Dictionary<Piece.Requirement, int> s_refine = new Dictionary<Piece.Requirement, int>();

        // Makes the recipe match Cfg. Called by the plugin whenever the config changed
        // or items are registered.
        public static void SyncRecipe(ObjectDB db)
        {
            try
            {
                // Reverting first keeps repeated syncs from stacking extra lines. It also keeps
                // s_origMaxQuality from capturing an already-raised value.
                if (s_recipe != null)
                {
                    Undo(); // restore the old recipe before applying the new settings
                }

                // Returning after Undo leaves the recipe as the game defines it.
                if (!Cfg.Enabled.Value)
                {
                    return;
                }

                ItemDrop chain  = Item(db, ChainPrefab);
                ItemDrop eitr   = Item(db, EitrPrefab);
                // Both materials are required. Without them, refines would cost nothing.
                if (chain == null || eitr == null)
                {
                    Plugin.Log.LogWarning("Grappling hook: Chain or Refined Eitr not found, the hook stays unrefinable");
                    return;
                }

                foreach (Recipe r in db.m_recipes)
                {
                    // Skips foreign recipes and broken entries. Only the first usable hook recipe
                    // is changed, because of the break below.
                    if (r == null || r.m_item == null || r.m_item.name != Prefab || r.m_resources == null)
                    {
                        continue;
                    }
                    // A line marked as an upgrader resource means the recipe was already made
                    // upgradable elsewhere. It is left untouched, and s_active stays false.
                    if (r.m_resources.Any(q => q != null && q.m_upgraderResource))
                    {
                        Plugin.Log.LogWarning("Grappling hook: the recipe already has a Forge idol requirement (another mod?), left alone");
                        return;
                    }
                    ItemDrop.ItemData.SharedData shared = r.m_item.m_itemData?.m_shared;
                    if (shared == null)
                    {
                        return;
                    }
                    s_recipe = r;
                    s_shared = shared;
                    // Captured before the next line overwrites it.
                    s_origMaxQuality = shared.m_maxQuality;
                    s_active = true;

                    // MaxLevel 5 gives 5. A value below 2 still gives 2, so at least one refine
                    // exists.
                    shared.m_maxQuality = Math.Max(2, Cfg.HookMaxLevel.Value); // enables upgrading
                    int eitrAmount  = Cfg.HookEitrAmount.Value;
                    int chainAmount = Cfg.HookChainAmount.Value;

                    // Refines cost Refined Eitr (added below if missing), chains (s_chain)
                    // and springs (s_spring), each on its own line. The rest of the
                    // recipe is free for refines.
                    bool eitrFound = false;
                    foreach (var q in r.m_resources)
                    {
                        if (q == null || q.m_resItem == null)
                        {
                            continue;
                        }
                        if (q.m_resItem == eitr)
                        {
                            s_refine[q] = eitrAmount;
                            eitrFound = true;
                        }
                        else
                        {
                            // The recipe's other lines, such as its base materials, cost nothing
                            // for refines. They keep their vanilla amounts for quality 1 because
                            // AmountFor only applies from quality 2.
                            s_refine[q] = 0;
                        }
                    }

                    var list = new List<Piece.Requirement>(r.m_resources);
                    if (!eitrFound)
                    {
                        // Zero base and per-level amounts make this line's vanilla cost 0. Only
                        // the cost stored in s_refine makes it count, so crafting a new hook needs
                        // no eitr.
                        var rq = new Piece.Requirement { m_resItem = eitr, m_amount = 0, m_amountPerLevel = 0, m_recover = false };
                        list.Add(rq);
                        s_refine[rq] = eitrAmount;
                    }
                    s_chain = new Piece.Requirement { m_resItem = chain, m_amount = 0, m_amountPerLevel = 0, m_recover = false };
                    list.Add(s_chain);
                    s_refine[s_chain] = chainAmount;

                    // Mechanical Springs last, on their own line: 0 = no springs.
                    ItemDrop spring = Item(db, SpringPrefab);
                    int springAmount = Cfg.HookSpringAmount.Value;
                    if (spring == null)
                    {
                        Plugin.Log.LogWarning("Grappling hook: Mechanical Spring not found, refines do not cost it");
                    }
                    else
                    {
                        // Even with springAmount 0 the line is added, mapped to a refine cost of
                        // 0.
                        s_spring = new Piece.Requirement { m_resItem = spring, m_amount = 0, m_amountPerLevel = 0, m_recover = false };
                        list.Add(s_spring);
                        s_refine[s_spring] = springAmount;
                    }
                    // A new array replaces the old one, so Undo must find the added lines by
                    // reference.
                    r.m_resources = list.ToArray();

                    Plugin.Log.LogInfo($"Grappling hook: refine at the Black Forge up to level {shared.m_maxQuality}, " +
                        $"{chainAmount} Chain + {eitrAmount} Refined Eitr + {(s_spring != null ? springAmount : 0)} Mechanical Spring per refine");
                    break;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Grappling hook recipe: " + e);
            }
        }

        /// <summary>
        /// Returns null when the prefab is missing or has no ItemDrop.
        /// </summary>
        private static ItemDrop Item(ObjectDB db, string name)
        {
            GameObject go = db.GetItemPrefab(name);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// The finally block clears all state even if restoring throws, so the next SyncRecipe
        /// always starts fresh.
        /// </summary>
        private static void Undo()
        {
            try
            {
                if (s_shared != null)
                {
                    s_shared.m_maxQuality = s_origMaxQuality;
                }
                if (s_recipe != null && s_chain != null && s_recipe.m_resources != null)
                {
                    // Removes the chain and spring lines, and any eitr line with base amount 0
                    // found in s_refine, which is the one SyncRecipe appended. An eitr line
                    // already in the recipe with a non-zero amount stays.
                    s_recipe.m_resources = s_recipe.m_resources
                        .Where(q => q != s_chain && q != s_spring &&
                            !(q != null && q.m_amount == 0 && s_refine.ContainsKey(q) && q.m_resItem != null && q.m_resItem.name == EitrPrefab))
                        .ToArray();
                }
            }
            finally
            {
                s_active = false;
                s_recipe = null;
                s_shared = null;
                s_chain = null;
                s_spring = null;
                s_refine.Clear();
            }
        }

        // What a recipe line costs for an item of this quality: our own for the
        // hook's refines, vanilla for everything else.
        public static int AmountFor(Piece.Requirement r, int quality, int vanilla)
            => quality >= 2 && s_active && s_refine.TryGetValue(r, out int cost) ? cost : vanilla;

        /// <summary>
        /// Matches by the name of the drop prefab, so the result does not depend on the item's
        /// display name.
        /// </summary>
        public static bool IsHook(ItemDrop.ItemData it) =>
            it != null && it.m_dropPrefab != null && it.m_dropPrefab.name == Prefab;

        // 0 at level 1, 1 at MaxLevel: the part of the upgrade done so far.
        public static float Share(int quality, int baseQuality, int maxLevel)
            => maxLevel <= baseQuality ? 0f : Mathf.Clamp01((float)(quality - baseQuality) / (maxLevel - baseQuality));

        /// <summary>
        /// With the mod disabled or a non-hook item the share is 0, which makes every multiplier 1.
        /// For example, with MaxLevel 5 a level-3 hook gives (3 − 1) / (5 − 1) = 0.5.
        /// </summary>
        public static float ShareOf(ItemDrop.ItemData it)
            => Cfg.Enabled.Value && IsHook(it) ? Share(it.m_quality, 1, Math.Max(2, Cfg.HookMaxLevel.Value)) : 0f;

        // Multipliers for range (flight speed and rope length) and pull speed.
        public static float RangeMult(ItemDrop.ItemData it)
            => 1f + ShareOf(it) * Mathf.Max(0f, Cfg.HookRangePercent.Value) / 100f;
        /// <summary>
        /// With PullPercent 50 and a share of 0.5 this gives 1 + 0.5 × 50 / 100 = 1.25. Negative
        /// config values are treated as 0.
        /// </summary>
        public static float PullMult(ItemDrop.ItemData it)
            => 1f + ShareOf(it) * Mathf.Max(0f, Cfg.HookPullPercent.Value) / 100f;

        // Reload: shorter by HookReloadLevelCut at MaxLevel and by HookReloadSkillCut
        // at Crossbows skill 100. The two cuts multiply; never under 0.1 s.
        public static float ReloadTime(float baseTime, float levelShare, float skillFactor)
        {
            // With a 2 s base, a full level share at a 50% cut, and a skill factor of 0.5 at a 50%
            // cut: 2 × 0.5 × 0.75 = 0.75 s.
            float time = baseTime
                * (1f - Mathf.Clamp01(levelShare) * Mathf.Clamp(Cfg.HookReloadLevelCut.Value, 0f, 90f) / 100f)
                * (1f - Mathf.Clamp01(skillFactor) * Mathf.Clamp(Cfg.HookReloadSkillCut.Value, 0f, 90f) / 100f);
            return Mathf.Max(0.1f, time);
        }

        // 0..1 over the local player's Crossbows skill (type id 14).
        public static float CrossbowSkill()
        {
            // Only the local player's skill counts. Without one, for example in the main menu, the
            // skill cut is 0.
            Player p = Player.m_localPlayer;
            return p != null ? p.GetSkillFactor(Skills.SkillType.Crossbows) : 0f;
        }

        // The hook the character has equipped, if any.
        public static ItemDrop.ItemData Equipped(Humanoid h)
        {
            if (h == null)
            {
                return null;
            }
            Inventory inv = h.GetInventory();
            if (inv == null)
            {
                return null;
            }
            // Returns the first equipped item that is a hook.
            foreach (ItemDrop.ItemData it in inv.GetEquippedItems())
            {
                if (IsHook(it))
                {
                    return it;
                }
            }
            return null;
        }
    }

    // Longer range while flying: the launch speed is raised before Projectile.Setup.
    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    internal static class HookFlightPatch
    {
        /// <summary>
        /// A null item, a non-hook item or a level-1 hook gives m == 1, so other projectiles keep
        /// their speed.
        /// </summary>
        private static void Prefix(ref Vector3 velocity, ItemDrop.ItemData item)
        {
            float m = Hook.RangeMult(item);
            if (m != 1f)
            {
                velocity *= m;
            }
        }
    }

    // Longer rope and faster pull while held: the hook equipped by the activating
    // character scales the point's maximum length and pull force, once per point.
    [HarmonyPatch(typeof(GrapplingPoint), nameof(GrapplingPoint.Activate))]
    internal static class HookPointPatch
    {
        /// <summary>
        /// The weak table does not keep grappling points alive. An entry disappears together with
        /// its point.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GrapplingPoint, object> Done = new System.Runtime.CompilerServices.ConditionalWeakTable<GrapplingPoint, object>();

        private static void Postfix(GrapplingPoint __instance, Character character)
        {
            // A character that is not a Humanoid gives null here, so the point stays unchanged.
            ItemDrop.ItemData it = Hook.Equipped(character as Humanoid);
            if (it == null)
            {
                return; // not the hook
            }
            float rangeMult = Hook.RangeMult(it);
            float pullMult = Hook.PullMult(it);
            // Returning before the point is marked in Done lets a later activation with an
            // upgraded hook still scale it.
            if (rangeMult == 1f && pullMult == 1f)
            {
                return;
            }
            if (Done.TryGetValue(__instance, out _))
            {
                return; // this point is already scaled
            }
            // Marked before scaling. The multipliers of the first scaling activation stay on this
            // point for good, whatever hook activates it later.
            Done.Add(__instance, null);
            __instance.m_maxLength *= rangeMult;
            __instance.m_pullForce *= pullMult;
            if (Cfg.LogDetails.Value)
            {
                // Invariant formatting keeps a dot as the decimal separator in the log regardless
                // of system locale.
                System.Globalization.CultureInfo invariant = System.Globalization.CultureInfo.InvariantCulture;
                Plugin.Log.LogInfo($"Grappling hook level {it.m_quality}: rope length {__instance.m_maxLength.ToString("0.#", invariant)}, pull speed {__instance.m_pullForce.ToString("0.#", invariant)}");
            }
        }
    }
}
