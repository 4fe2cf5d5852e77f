/*
 * Applies the config to the game. It parses each trinket's and mead's effect strings, pushes the
 * player and world adrenaline settings, then rewrites each configured item's shared data and
 * status effects in the ObjectDB. The game's values are recorded the first time an item or effect
 * is seen, as ItemVanilla records and SE_Stats clones, so turning the rebalance off copies them
 * back. Each apply clears and rebuilds the lookup tables that other code reads, then pushes the
 * new values onto inventory copies and onto effects already running on the local player.
 * Exceptions during an apply are logged rather than thrown.
 */
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace TrinketRebalance
{
    internal static class Rebalance
    {
        // Bumped on every apply.
        internal static int Version;

        /// <summary>
        /// False while the Enabled entry is still null, so anything read before the config is bound
        /// acts as off.
        /// </summary>
        internal static bool Active { get { return Cfg.Enabled != null && Cfg.Enabled.Value; } }

        public static void ApplyAll()
        {
            try
            {
                Version++;
                // Parsing comes first because ApplyItems reads the parsed specs. Items are skipped
                // until the ObjectDB holds any.
                ParseConfig();
                Players.ApplyAll();
                WorldRate.Apply();
                ObjectDB db = ObjectDB.instance;
                if (db != null && db.m_items != null && db.m_items.Count > 0) ApplyItems(db);
                Dump.TryRun();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Applying config failed: " + ex);
            }
        }

        /// <summary>
        /// Reparses every string on each apply. The result is stored whether or not parsing
        /// reported errors, and those errors are logged as warnings.
        /// </summary>
        private static void ParseConfig()
        {
            foreach (TrinketDef t in Cfg.Trinkets)
            {
                t.Proc = EffectSpec.Parse(t.ProcEffects.Value, t.Name + " ProcEffects");
                t.Passive = EffectSpec.Parse(t.PassiveEffects.Value, t.Name + " PassiveEffects");
                t.Scaling = EffectSpec.Parse(t.ScalingEffects.Value, t.Name + " ScalingEffects");
                t.Aff = AffinitySpec.Parse(t.Affinity.Value, t.Name + " Affinity");
                Report(t.Proc.Errors);
                Report(t.Passive.Errors);
                Report(t.Scaling.Errors);
                Report(t.Aff.Errors);
                // Resistances and on/off flags in the scaling string trigger a warning.
                if (t.Scaling.Mods.Count > 0 || t.Scaling.IgnoreResistances || t.Scaling.Wisplight || t.Scaling.PreventWet)
                    WarnOnce(t.Name + " ScalingEffects: resistances and on/off effects (PreventWet, Wisplight, IgnoreResistances) don't scale; put them in PassiveEffects");
            }
            foreach (MeadDef m in Cfg.Meads)
            {
                m.Spec = EffectSpec.Parse(m.Effects.Value, m.Name + " Effects");
                Report(m.Spec.Errors);
            }
        }

        private static void Report(List<string> errors)
        {
            foreach (string e in errors) Plugin.Log.LogWarning("Config: " + e);
        }

        private static void WarnOnce(string msg)
        {
            // HashSet.Add returns false for a text already present, and the set is never cleared
            // here, so each distinct message is logged once.
            if (s_warned.Add(msg)) Plugin.Log.LogWarning(msg);
        }

        // Vanilla values, captured once for the "turn it off" path.
        private class ItemVanilla
        {
            public float MaxAdrenaline;
            public StatusEffect EquipSE;
            public StatusEffect ProcSE;
            public int MaxQuality;
            public string Description;
        }
        /// <summary>
        /// Keyed by the shared data object. The first values seen are kept for good, so later edits
        /// never replace the game baseline.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.SharedData, ItemVanilla> s_items = new Dictionary<ItemDrop.ItemData.SharedData, ItemVanilla>();

        // Untouched copies of the original effects, copied back before each apply.
        private static readonly Dictionary<SE_Stats, SE_Stats> s_snapshots = new Dictionary<SE_Stats, SE_Stats>();

        // One passive effect per trinket prefab, reused across applies.
        private static readonly Dictionary<string, SE_Stats> s_passives = new Dictionary<string, SE_Stats>();

        // Managed trinkets by shared data, prefab name and name token.
        internal static readonly Dictionary<ItemDrop.ItemData.SharedData, TrinketDef> TrinketByShared = new Dictionary<ItemDrop.ItemData.SharedData, TrinketDef>();
        internal static readonly Dictionary<string, TrinketDef> TrinketByPrefab = new Dictionary<string, TrinketDef>();
        internal static readonly Dictionary<string, TrinketDef> TrinketByToken = new Dictionary<string, TrinketDef>();
        // Our parsed spec for each managed effect, by name hash.
        internal static readonly Dictionary<int, EffectSpec> SpecByHash = new Dictionary<int, EffectSpec>();
        // The trinket behind each proc and passive effect, by name hash.
        internal static readonly Dictionary<int, TrinketDef> DefByEffectHash = new Dictionary<int, TrinketDef>();
        // Proc effects that refund adrenaline, keyed by hash.
        internal static readonly Dictionary<int, float> RefundByProcHash = new Dictionary<int, float>();
        private static readonly HashSet<string> s_warned = new HashSet<string>();

        // Finds the trinket definition for an item by shared data, prefab name or name token.
        internal static TrinketDef TrinketOf(ItemDrop.ItemData item)
        {
            // Tries the shared data first, then the drop prefab name, then the name token. This
            // lets item copies with their own shared data still resolve.
            if (item == null || item.m_shared == null) return null;
            TrinketDef d;
            if (TrinketByShared.TryGetValue(item.m_shared, out d)) return d;
            GameObject drp = item.m_dropPrefab;
            // The Unity bool test also rejects a destroyed prefab whose reference is not null.
            if (drp != null && drp && TrinketByPrefab.TryGetValue(drp.name, out d)) return d;
            if (!string.IsNullOrEmpty(item.m_shared.m_name) && TrinketByToken.TryGetValue(item.m_shared.m_name, out d)) return d;
            return null;
        }

        // Everything changed on the items lives on their shared data.
        private static ItemDrop.ItemData.SharedData SharedOf(ObjectDB db, string prefab)
        {
            // Returns null after a one-time warning when the prefab or its ItemDrop is missing, so
            // callers skip that entry.
            GameObject go = db.GetItemPrefab(prefab);
            if (go == null) { WarnOnce("Item prefab not found: " + prefab); return null; }
            ItemDrop drop = go.GetComponent<ItemDrop>();
            if (drop == null) { WarnOnce("Prefab has no ItemDrop: " + prefab); return null; }
            return drop.m_itemData.m_shared;
        }

        private static void ApplyItems(ObjectDB db)
        {
            // Tables are cleared before rebuilding, so trinkets that are now off or whose prefab
            // is missing drop out of every lookup.
            TrinketByShared.Clear();
            TrinketByPrefab.Clear();
            TrinketByToken.Clear();
            SpecByHash.Clear();
            RefundByProcHash.Clear();
            DefByEffectHash.Clear();
            // Rebuilt below from the trinket recipes.
            Requirement_GetAmount.TrinketRequirements.Clear();
            bool on = Active;
            // Upgrades only apply with the rebalance on.
            bool upgrades = on && Cfg.UpgradesEnabled.Value;

            foreach (TrinketDef def in Cfg.Trinkets)
            {
                ItemDrop.ItemData.SharedData shared = SharedOf(db, def.Prefab);
                if (shared == null) continue;

                ItemVanilla v;
                // Captures the game values the first time this shared data is seen.
                if (!s_items.TryGetValue(shared, out v))
                {
                    v = new ItemVanilla { MaxAdrenaline = shared.m_maxAdrenaline, EquipSE = shared.m_equipStatusEffect, ProcSE = shared.m_fullAdrenalineSE, MaxQuality = shared.m_maxQuality, Description = shared.m_description };
                    s_items[shared] = v;
                }

                SE_Stats proc = v.ProcSE as SE_Stats;
                // A proc effect of another type keeps the game's effect, but gets no snapshot and
                // no settings.
                if (v.ProcSE != null && proc == null) WarnOnce(def.Name + ": proc effect is " + v.ProcSE.GetType().Name + ", not SE_Stats; proc settings skipped");
                // The snapshot is taken before anything below changes the effect. Snapshot keeps
                // only the first clone.
                if (proc != null) Snapshot(proc);

                // Off path: restores every recorded value and adds no table entries, so TrinketOf
                // returns null for this item.
                if (!on)
                {
                    shared.m_maxAdrenaline = v.MaxAdrenaline;
                    shared.m_equipStatusEffect = v.EquipSE;
                    shared.m_fullAdrenalineSE = v.ProcSE;
                    shared.m_maxQuality = v.MaxQuality;
                    shared.m_description = v.Description;
                    if (proc != null) { Restore(proc); UpdateActiveClones(proc); }
                    SyncInventory(def, shared);
                    continue;
                }

                bool scaling = def.IsScaling;
                TrinketByShared[shared] = def;
                TrinketByPrefab[def.Prefab] = def;
                if (!string.IsNullOrEmpty(shared.m_name)) TrinketByToken[shared.m_name] = def;
                // A negative cost is clamped, for example -5 becomes 0.
                shared.m_maxAdrenaline = Mathf.Max(0f, def.Cost.Value);
                // Levels.Max replaces the quality limit only while upgrades are on.
                shared.m_maxQuality = upgrades ? Levels.Max : v.MaxQuality;

                def.ProcSE = proc;
                def.ProcHash = proc != null ? proc.NameHash() : 0;
                def.PassiveHash = 0;
                // Scaling trinkets get no proc effect.
                shared.m_fullAdrenalineSE = scaling ? null : v.ProcSE;

                if (proc != null)
                {
                    // Restoring first makes each apply start from game values, so repeated applies
                    // do not stack changes onto the same effect.
                    Restore(proc);
                    if (!def.Proc.Vanilla) { def.Proc.ApplyTo(proc); proc.m_tooltip = def.Proc.CustomTooltip(); }
                    // A negative duration becomes 0.
                    proc.m_ttl = Mathf.Max(0f, def.ProcDuration.Value);
                    SpecByHash[proc.NameHash()] = def.Proc;
                    if (def.Proc.AdrenalineRefund > 0f) RefundByProcHash[proc.NameHash()] = def.Proc.AdrenalineRefund;
                    DefByEffectHash[proc.NameHash()] = def;
                    // Pushes the new values onto proc effects that are already running.
                    UpdateActiveClones(proc);
                }

                // A non-vanilla passive whose text is blank after trimming counts as empty. A null
                // value is treated as "".
                bool emptyPassive = !def.Passive.Vanilla && string.IsNullOrEmpty((def.PassiveEffects.Value ?? "").Trim());
                // Non-scaling trinkets with nothing to add keep the game's equip effect. Scaling
                // trinkets always get their own passive, even when the passive spec is vanilla.
                if (!scaling && (def.Passive.Vanilla || emptyPassive))
                {
                    // Nothing to add, so nothing to show.
                    shared.m_equipStatusEffect = v.EquipSE;
                }
                else
                {
                    SE_Stats passive = Passive(def, shared);
                    // When the passive spec is vanilla, a new default EffectSpec is applied in its
                    // place.
                    EffectSpec applied = def.Passive.Vanilla ? new EffectSpec() : def.Passive;
                    applied.ApplyTo(passive);
                    // A zero ttl gives the passive no expiry timer.
                    passive.m_ttl = 0f;
                    passive.m_tooltip = applied.CustomTooltip();
                    shared.m_equipStatusEffect = passive;

                    // Registers the passive's hash so the spec and trinket can be found from the
                    // running effect.
                    SpecByHash[passive.NameHash()] = applied;
                    def.PassiveHash = passive.NameHash();
                    DefByEffectHash[def.PassiveHash] = def;
                    UpdateActiveClones(passive);
                }

                string note = def.Aff.Description();
                // With OnlyOwnSources set, the affinity wording is changed from "fastest" to
                // "only".
                if (def.OnlyOwnSources.Value && note.Length > 0) note = note.Replace("Fills fastest from", "Fills only from");
                // The description is always rebuilt from the game text, so notes are not appended
                // again on each apply.
                string desc = v.Description;
                if (note.Length > 0) desc += "\n\n" + "<color=#9FD3FF>" + note + "</color>";
                if (scaling) desc += "\n\n" + "<color=#9FD3FF>Grows in strength with adrenaline, up to " + EffectSpec.Readable(def.ScalingEffects.Value) + " at a full bar.</color>";
                // With upgrades off, Requirement_GetAmount.TrinketRequirements stays empty, since it was
                // cleared above.
                if (upgrades) CollectRequirements(db, def);
                shared.m_description = desc;
                SyncInventory(def, shared);
            }

            // For each mead, the snapshot is taken once and restored on every pass. When off, the
            // restore alone returns the game values.
            foreach (MeadDef m in Cfg.Meads)
            {
                ItemDrop.ItemData.SharedData shared = SharedOf(db, m.Prefab);
                if (shared == null) continue;
                SE_Stats se = shared.m_consumeStatusEffect as SE_Stats;
                if (se == null) { WarnOnce(m.Name + ": no SE_Stats consume effect; skipped"); continue; }
                Snapshot(se);
                Restore(se);
                if (on)
                {
                    // A duration of 0 or less keeps the game's duration.
                    if (m.Duration.Value > 0f) se.m_ttl = m.Duration.Value;
                    if (!m.Spec.Vanilla)
                    {
                        m.Spec.ApplyTo(se);
                        se.m_tooltip = m.Spec.CustomTooltip();
                        // Only non-vanilla specs are registered by hash.
                        SpecByHash[se.NameHash()] = m.Spec;
                    }
                    // Set again after ApplyTo, which may have changed it.
                    if (m.Duration.Value > 0f) se.m_ttl = m.Duration.Value;
                }
                // Runs on both paths, so active mead effects follow the on state as well as the
                // off state.
                UpdateActiveClones(se);
            }

            // Makes the local player's equipped items pick up the new equip effects.
            Runtime.RefreshLocalEquipment();
        }

        // Collects the requirements of the trinket's recipes for Requirement_GetAmount.
        private static void CollectRequirements(ObjectDB db, TrinketDef def)
        {
            // Matches recipes by the name of the prefab they produce. Every matching recipe's
            // requirements are added.
            if (db.m_recipes == null) return;
            foreach (Recipe r in db.m_recipes)
            {
                if (r == null || r.m_item == null || !r.m_item || r.m_item.name != def.Prefab || r.m_resources == null) continue;
                foreach (Piece.Requirement req in r.m_resources)
                    if (req != null) Requirement_GetAmount.TrinketRequirements.Add(req);
            }
        }

        /// <summary>
        /// Returns null until Passive has created an effect for this prefab.
        /// </summary>
        internal static SE_Stats PassiveOf(TrinketDef def)
        {
            SE_Stats p;
            return s_passives.TryGetValue(def.Prefab, out p) ? p : null;
        }

        // Gives copies already in the inventory the current item values, so they match the prefab.
        private static void SyncInventory(TrinketDef def, ItemDrop.ItemData.SharedData prefabShared)
        {
            // Only the local player's inventory is updated. Copies that share the prefab's own
            // shared data already have the new values and are skipped.
            Player p = Player.m_localPlayer;
            if (p == null || prefabShared == null) return;
            try
            {
                Inventory inv = p.GetInventory();
                if (inv == null) return;
                foreach (ItemDrop.ItemData item in inv.GetAllItems())
                {
                    if (item == null || item.m_shared == null || item.m_shared == prefabShared) continue;
                    // TrinketOfDef searches the config list rather than the cleared tables, so
                    // copies are still matched on the off path.
                    if (TrinketOfDef(item) != def) continue;
                    ItemDrop.ItemData.SharedData s = item.m_shared;
                    s.m_maxAdrenaline = prefabShared.m_maxAdrenaline;
                    s.m_maxQuality = prefabShared.m_maxQuality;
                    s.m_fullAdrenalineSE = prefabShared.m_fullAdrenalineSE;
                    s.m_equipStatusEffect = prefabShared.m_equipStatusEffect;
                    s.m_description = prefabShared.m_description;
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not update trinkets in the inventory: " + e.Message); }
        }

        private static TrinketDef TrinketOfDef(ItemDrop.ItemData item)
        {
            GameObject drp = item.m_dropPrefab;
            TrinketDef d;
            if (drp != null && drp && Lookup(drp.name, out d)) return d;
            if (!string.IsNullOrEmpty(item.m_shared.m_name) && TrinketByToken.TryGetValue(item.m_shared.m_name, out d)) return d;
            return null;
        }

        private static bool Lookup(string prefab, out TrinketDef def)
        {
            // Linear search that returns the first definition whose prefab name matches.
            foreach (TrinketDef d in Cfg.Trinkets) if (d.Prefab == prefab) { def = d; return true; }
            def = null; return false;
        }

        // Creates the trinket's passive effect once and refreshes its name and icon on every call.
        private static SE_Stats Passive(TrinketDef def, ItemDrop.ItemData.SharedData shared)
        {
            // Recreated if the stored effect was destroyed, which the Unity null check detects.
            SE_Stats se;
            if (!s_passives.TryGetValue(def.Prefab, out se) || se == null)
            {
                se = ScriptableObject.CreateInstance<SE_Stats>();
                se.name = "TR_Passive_" + def.Prefab;
                // HideAndDontSave keeps Unity from saving the effect, showing it in the hierarchy,
                // or unloading it as an unused asset.
                se.hideFlags = HideFlags.HideAndDontSave;
                s_passives[def.Prefab] = se;
            }
            // Named after the item's name token when it has one, otherwise after the definition
            // name, with " (passive)" appended.
            se.m_name = (shared != null && !string.IsNullOrEmpty(shared.m_name) ? shared.m_name : def.Name) + " (passive)";
            se.m_icon = shared != null && shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null;
            se.m_healthOverTimeInterval = 5f;
            se.m_hidden = false;
            return se;
        }

        // Every field declared from SE_Stats up to ScriptableObject, used to restore snapshots.
        private static FieldInfo[] s_allSeFields;
        /// <summary>
        /// Walks from SE_Stats up through its base types, stopping before ScriptableObject. Each
        /// level adds only its declared instance fields, so every field appears once. The result is
        /// cached after the first call.
        /// </summary>
        private static FieldInfo[] AllSeFields()
        {
            if (s_allSeFields == null)
            {
                List<FieldInfo> fs = new List<FieldInfo>();
                for (Type t = typeof(SE_Stats); t != null && t != typeof(ScriptableObject); t = t.BaseType)
                    fs.AddRange(t.GetFields(BindingFlags.DeclaredOnly | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance));
                s_allSeFields = fs.ToArray();
            }
            return s_allSeFields;
        }

        private static void Snapshot(SE_Stats se)
        {
            if (!s_snapshots.ContainsKey(se)) s_snapshots[se] = (SE_Stats)se.Clone();
        }

        internal static SE_Stats VanillaOf(SE_Stats se)
        {
            SE_Stats v;
            // Returns the same effect when it has no snapshot.
            return se != null && s_snapshots.TryGetValue(se, out v) ? v : se;
        }

        private static void Restore(SE_Stats se)
        {
            SE_Stats v;
            if (!s_snapshots.TryGetValue(se, out v)) return;
            // Copies every field from the snapshot back onto the live effect.
            foreach (FieldInfo f in AllSeFields()) f.SetValue(se, f.GetValue(v));
        }

        // Fields copied from a template onto its active clones on the local player.
        private static FieldInfo[] s_managedFields;
        private static readonly string[] ManagedFieldNames = {
            "m_healthUpFront", "m_staminaUpFront", "m_eitrUpFront",
            "m_healthOverTime", "m_healthOverTimeInterval",
            "m_healthRegenMultiplier", "m_staminaRegenMultiplier", "m_eitrRegenMultiplier", "m_adrenalineModifier",
            "m_speedModifier", "m_swimSpeedModifier",
            "m_attackStaminaUseModifier", "m_blockStaminaUseModifier", "m_dodgeStaminaUseModifier",
            "m_runStaminaDrainModifier", "m_runStaminaUseModifier", "m_jumpStaminaUseModifier",
            "m_swimStaminaUseModifier", "m_sneakStaminaUseModifier",
            "m_addArmor", "m_timedBlockBonus", "m_addMaxCarryWeight", "m_percentigeDamageModifiers",
            "m_skillLevel", "m_skillLevelModifier", "m_skillLevel2", "m_skillLevelModifier2",
            "m_mods", "m_ttl", "m_tooltip"
        };

        private static FieldInfo[] ManagedFields()
        {
            if (s_managedFields == null)
            {
                List<FieldInfo> fs = new List<FieldInfo>();
                foreach (string n in ManagedFieldNames)
                {
                    FieldInfo f = AccessTools.Field(typeof(SE_Stats), n);
                    // A name missing from SE_Stats is logged and left out, and the remaining
                    // fields are still copied.
                    if (f != null) fs.Add(f); else Plugin.Log.LogWarning("SE_Stats field missing: " + n);
                }
                s_managedFields = fs.ToArray();
            }
            return s_managedFields;
        }

        /// <summary>
        /// Running effects on the player are matched to the template by name hash, and the template
        /// itself is skipped. Only the listed fields are copied, so runtime state such as elapsed
        /// time is kept.
        /// </summary>
        private static void UpdateActiveClones(SE_Stats template)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            int hash = template.NameHash();
            foreach (StatusEffect s in p.GetSEMan().GetStatusEffects())
            {
                SE_Stats clone = s as SE_Stats;
                if (clone == null || clone == template || clone.NameHash() != hash) continue;
                foreach (FieldInfo f in ManagedFields()) f.SetValue(clone, f.GetValue(template));
            }
        }

        internal class ItemVanillaInfo { public float MaxAdrenaline; public StatusEffect EquipSE; }
        /// <summary>
        /// Returns the recorded game values if the item was seen, otherwise its current values.
        /// Returns null for null shared data.
        /// </summary>
        internal static ItemVanillaInfo VanillaItem(ItemDrop.ItemData.SharedData shared)
        {
            ItemVanilla v;
            return shared != null && s_items.TryGetValue(shared, out v) ? new ItemVanillaInfo { MaxAdrenaline = v.MaxAdrenaline, EquipSE = v.EquipSE } : (shared != null ? new ItemVanillaInfo { MaxAdrenaline = shared.m_maxAdrenaline, EquipSE = shared.m_equipStatusEffect } : null);
        }

        internal static string VanillaDescription(ItemDrop.ItemData.SharedData shared)
        {
            ItemVanilla v;
            // Returns an empty string for null shared data.
            return shared != null && s_items.TryGetValue(shared, out v) ? v.Description : (shared != null ? shared.m_description : "");
        }
    }
}
