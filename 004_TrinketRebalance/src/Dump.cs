/*
 * Collects the game's adrenaline-related values and writes them once as a text report to the log
 * and to a file in the BepInEx root folder. TryRun is the entry point and can be called
 * repeatedly: it waits until the item database and the prefab scene are loaded, then runs Build a
 * single time. Build walks the player prefab, the configured trinkets and meads, poison, every
 * combat item and every creature prefab. Describe and Str turn status effects and their field
 * values into text by reflection. F, Loc and Curve are shared formatters for numbers, localized
 * strings and animation curves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using UnityEngine;

namespace TrinketRebalance
{
    /// Writes what the unmodified game provides - the base amount of every adrenaline effect - to
    /// BepInEx/Trinket-AdrenalineTURBORemix-GameValues.txt and the log once the item database and the
    /// prefabs are ready. Needs the dump option enabled.
    /// Every number goes through here so 'what does the vanilla game do' never has to be guessed or
    /// copied by hand. Covers what the mod overwrites or reads at runtime: the player adrenaline
    /// fields, every status effect reachable from the trinkets, meads and poison, the weapon and
    /// shield adrenaline values that differ from the code defaults, and the creature multipliers
    /// that differ from the default 1.
    internal static class Dump
    {
        /// <summary>
        /// Set once a dump has been attempted, so later TryRun calls return at once for the rest of
        /// the process.
        /// </summary>
        private static bool s_done;

        /// Runtime state fields that are left out of the comparison because they only produce noise.
        private static readonly HashSet<string> SkipFields = new HashSet<string>
        {
            "m_character", "m_time", "m_startEffectInstances", "m_nameHash", "m_isNew", "m_msgTimer",
            "m_tickTimer", "m_healthOverTimeTimer", "m_healthOverTimeTicks", "m_healthOverTimeTickHP",
            "m_hitVariant", "m_timer", "m_damageLeft", "m_damagePerHit",
        };

        /// <summary>
        /// Safe to call on every opportunity: it returns without work when the option is off or
        /// unbound, when the dump already ran, or while ObjectDB has no items or ZNetScene does not
        /// exist yet.
        /// </summary>
        public static void TryRun()
        {
            if (s_done || Cfg.DumpGameValues == null || !Cfg.DumpGameValues.Value) { return; }

            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_items == null || db.m_items.Count == 0 || ZNetScene.instance == null) { return; }
            // Marked done before building, so a failure inside Build is reported once and not
            // retried on every later call.
            s_done = true;

            StringBuilder sb = new StringBuilder();
            // An exception from Build is appended to the text instead of aborting, so the part
            // built so far is still logged and written.
            try { Build(sb, db); }
            catch (Exception ex) { sb.AppendLine("Dump failed part-way: " + ex); }

            string text = sb.ToString();
            Plugin.Log.LogInfo("Game value dump (unmodified values):\n" + text);
            try
            {
                string path = Path.Combine(Paths.BepInExRootPath, "Trinket-AdrenalineTURBORemix-GameValues.txt");
                // Overwrites the file from any earlier run; a write failure only logs a warning
                // because the text is already in the log.
                File.WriteAllText(path, text);
                Plugin.Log.LogInfo("Game value dump written to " + path);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Could not write dump file: " + ex.Message); }
        }

        /// <summary>
        /// Builds the report in five sections: player prefab, trinkets, meads and poison, weapons
        /// and shields, and creatures. Each section reports a missing prefab as a text line and
        /// carries on.
        /// </summary>
        private static void Build(StringBuilder sb, ObjectDB db)
        {
            sb.AppendLine(Plugin.NAME + " " + Plugin.VERSION + " - game values before the mod changes them");
            sb.AppendLine("Written " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine();

            // 1. the player prefab
            sb.AppendLine("== Player prefab (adrenaline) ==");
            GameObject playerObj = ZNetScene.instance.GetPrefab("Player");
            Player player = playerObj != null ? playerObj.GetComponent<Player>() : null;
            if (player == null) { sb.AppendLine("Player prefab not found"); }
            else
            {
                Line(sb, "m_maxAdrenaline (added to the trinket cost)", player.m_maxAdrenaline);
                Line(sb, "m_perfectDodgeAdrenaline", player.m_perfectDodgeAdrenaline);
                Line(sb, "m_dodgeAdrenaline (unused by the game)", player.m_dodgeAdrenaline);
                Line(sb, "m_attackMissAdrenaline", player.m_attackMissAdrenaline);
                Line(sb, "m_nonBlockDamageAdrenaline", player.m_nonBlockDamageAdrenaline);
                Line(sb, "m_staggerEnemyAdrenaline", player.m_staggerEnemyAdrenaline);
                // Read through Players.GuardianPower rather than a direct field access.
                Line(sb, "m_adrenalineGuardianPower", Players.GuardianPower(player));
                Line(sb, "m_perfectDodgeStaminaReturnMultiplier", player.m_perfectDodgeStaminaReturnMultiplier);
                sb.AppendLine("m_adrenalineGainMultiplier curve (bar fill 0-1 -> gain x): " + Curve(player.m_adrenalineGainMultiplier));
                sb.AppendLine("m_adrenalineDegenDelay curve (bar fill -> seconds before drain): " + Curve(player.m_adrenalineDegenDelay));
                sb.AppendLine("m_adrenalineDegen curve (bar fill -> drain per second): " + Curve(player.m_adrenalineDegen));
                sb.AppendLine("m_adrenalineEffects (bar level -> buff):");
                if (player.m_adrenalineEffects == null || player.m_adrenalineEffects.Count == 0) { sb.AppendLine("  none"); }
                else
                {
                    foreach (Player.StatusEffectLevel le in player.m_adrenalineEffects)
                    {
                        // The same effect is passed as both name source and value source, so its
                        // live fields are compared against a freshly created instance of its type.
                        sb.AppendLine("  at " + F(le.m_rate) + ": " + Describe(le.m_se, le.m_se));
                    }
                }
            }
            // GameRate is a fraction shown as a whole percent, for example 1.5 becomes "150%".
            // Before the world rate is known, a placeholder sentence is printed instead.
            sb.AppendLine("World AdrenalineRate: " + (WorldRate.Known ? (WorldRate.GameRate * 100f).ToString("0") + "%" : "not loaded yet (logged separately when the world starts)"));
            sb.AppendLine();

            // 2. the trinkets
            sb.AppendLine("== Trinkets ==");
            foreach (TrinketDef t in Cfg.Trinkets)
            {
                GameObject prefab = db.GetItemPrefab(t.Prefab);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) { sb.AppendLine(t.Prefab + ": NOT FOUND"); continue; }
                ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
                // Cost, equip effect and description come from Rebalance.VanillaItem and
                // Rebalance.VanillaDescription rather than straight from the live shared data.
                Rebalance.ItemVanillaInfo vi = Rebalance.VanillaItem(shared);
                sb.AppendLine(t.Prefab + " = \"" + Loc(shared.m_name) + "\" (expected " + t.Name + ")");
                sb.AppendLine("  cost (m_maxAdrenaline): " + F(vi.MaxAdrenaline));
                StatusEffect procRaw = shared.m_fullAdrenalineSE;
                // The name comes from the live proc effect. When it is an SE_Stats, the values
                // come from Rebalance.VanillaOf; any other effect type is described with its own
                // fields.
                sb.AppendLine("  proc: " + Describe(procRaw, procRaw is SE_Stats ? Rebalance.VanillaOf((SE_Stats)procRaw) : procRaw));
                sb.AppendLine("  equip effect: " + Describe(vi.EquipSE, vi.EquipSE));
                sb.AppendLine("  description: " + Loc(Rebalance.VanillaDescription(shared)).Replace("\n", " / "));
            }

            // 3. the meads
            sb.AppendLine();
            sb.AppendLine("== Meads ==");
            // Each category stays null when its mead is not configured, not found, or has no
            // consume effect; the stacking verdict below is then skipped.
            string tastyCat = null;
            string bzerkCat = null;
            foreach (MeadDef md in Cfg.Meads)
            {
                GameObject prefab = db.GetItemPrefab(md.Prefab);
                ItemDrop item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (item == null) { sb.AppendLine(md.Prefab + ": NOT FOUND"); continue; }
                StatusEffect seRaw = item.m_itemData.m_shared.m_consumeStatusEffect;
                StatusEffect se = seRaw is SE_Stats ? Rebalance.VanillaOf((SE_Stats)seRaw) : seRaw;
                sb.AppendLine(md.Prefab + " = \"" + Loc(item.m_itemData.m_shared.m_name) + "\": " + Describe(seRaw, se));
                if (se != null)
                {
                    if (md.Prefab == "MeadTasty") { tastyCat = se.m_category; }
                    if (md.Prefab == "MeadBzerker") { bzerkCat = se.m_category; }
                }
            }
            if (tastyCat != null && bzerkCat != null)
            {
                // An empty category is reported as stacking even when both are empty. Only a
                // shared non-empty category gives the "cannot be active together" line.
                sb.AppendLine(string.IsNullOrEmpty(tastyCat) || tastyCat != bzerkCat
                    ? "Tasty Mead and Berserkir Mead have different categories ('" + tastyCat + "' / '" + bzerkCat + "'): they can stack."
                    : "Tasty Mead and Berserkir Mead SHARE category '" + tastyCat + "': they cannot be active together.");
            }
            StatusEffect poison = db.GetStatusEffect(SEMan.s_statusEffectPoison);
            sb.AppendLine("Poison effect: " + Describe(poison, poison));

            // 4. weapons and shields
            sb.AppendLine();
            sb.AppendLine("== Weapon / shield / projectile adrenaline (only values that differ from the code defaults) ==");
            // This header text is fixed, while the checks below compare against Cfg.CodeMeleeHit,
            // Cfg.CodeBlock and Cfg.CodeParry, and against a literal 2 for projectiles.
            sb.AppendLine("Code defaults: hit 1, use 0, block 2, parry 5, projectile 2");
            int itemsChecked = 0, itemsListed = 0;
            foreach (GameObject o in db.m_items)
            {
                ItemDrop item = o != null ? o.GetComponent<ItemDrop>() : null;
                if (item == null) { continue; }
                ItemDrop.ItemData.SharedData sh = item.m_itemData.m_shared;
                // Non-combat items are skipped before counting, so itemsChecked counts only the
                // types IsCombatItem accepts.
                if (!IsCombatItem(sh.m_itemType)) { continue; }
                itemsChecked++;
                List<string> parts = new List<string>();
                AttackParts(parts, "primary", sh.m_attack);
                AttackParts(parts, "secondary", sh.m_secondaryAttack);
                // Block values only matter for items that can block, meaning a positive block
                // power or any shield.
                if (sh.m_blockPower > 0f || sh.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                {
                    if (sh.m_blockAdrenaline != Cfg.CodeBlock) { parts.Add("block " + F(sh.m_blockAdrenaline)); }
                    if (sh.m_perfectBlockAdrenaline != Cfg.CodeParry) { parts.Add("parry " + F(sh.m_perfectBlockAdrenaline)); }
                }
                // Items whose every value matches the defaults are counted as checked but not
                // listed.
                if (parts.Count == 0) { continue; }
                itemsListed++;
                sb.AppendLine("  " + o.name + " (" + Loc(sh.m_name) + "): " + string.Join(", ", parts.ToArray()));
            }
            sb.AppendLine("  (" + itemsChecked + " combat items checked, " + itemsListed + " listed; the rest use the defaults)");

            // 5. creatures
            sb.AppendLine();
            sb.AppendLine("== Creatures with an adrenaline multiplier other than 1 ==");
            int creatures = 0, creaturesListed = 0;
            foreach (GameObject o in ZNetScene.instance.m_prefabs)
            {
                Character c = o != null ? o.GetComponent<Character>() : null;
                if (c == null) { continue; }
                creatures++;
                // A tolerance of 0.0001 keeps float noise around 1 from listing a creature; for
                // example 1.00005 is skipped and 1.5 is listed as "x1.5".
                if (Math.Abs(c.m_enemyAdrenalineMultiplier - 1f) <= 0.0001f) { continue; }
                creaturesListed++;
                sb.AppendLine("  " + o.name + ": x" + F(c.m_enemyAdrenalineMultiplier));
            }
            sb.AppendLine("  (" + creatures + " creatures checked, " + creaturesListed + " listed)");
        }

        /// <summary>
        /// Treats weapons, bows, shields, both ammo types, tools and torches as combat items;
        /// anything else is left out of the weapon section.
        /// </summary>
        private static bool IsCombatItem(ItemDrop.ItemData.ItemType t)
        {
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                   || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                   || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.Shield
                   || t == ItemDrop.ItemData.ItemType.Ammo || t == ItemDrop.ItemData.ItemType.AmmoNonEquipable
                   || t == ItemDrop.ItemData.ItemType.Tool || t == ItemDrop.ItemData.ItemType.Torch;
        }

        /// <summary>
        /// Appends a "label hit/use/projectile value" entry to parts for each value that differs
        /// from its default. It adds nothing for a missing attack or one of type None.
        /// </summary>
        private static void AttackParts(List<string> parts, string label, Attack a)
        {
            if (a == null || a.m_attackType == Attack.AttackType.None) { return; }
            if (a.m_attackAdrenaline != Cfg.CodeMeleeHit) { parts.Add(label + " hit " + F(a.m_attackAdrenaline)); }
            if (a.m_attackUseAdrenaline != 0f) { parts.Add(label + " use " + F(a.m_attackUseAdrenaline)); }
            if (a.m_attackProjectile != null)
            {
                Projectile pr = a.m_attackProjectile.GetComponent<Projectile>();
                // Only projectile prefabs that carry a Projectile component are checked; without
                // one the projectile is silently ignored.
                if (pr != null && pr.m_adrenaline != 2f) { parts.Add(label + " projectile " + F(pr.m_adrenaline)); }
            }
        }

        private static void Line(StringBuilder sb, string name, float v)
        {
            sb.AppendLine(name + ": " + F(v));
        }

        /// <summary>
        /// Invariant culture with at most three decimals and no trailing zeros: 2 prints "2", 0.5
        /// prints "0.5" and 1.23456 prints "1.235".
        /// </summary>
        private static string F(float v)
        {
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns "" for null or empty input, and the raw key when localization is not ready or
        /// throws, so report building never fails here.
        /// </summary>
        private static string Loc(string s)
        {
            if (string.IsNullOrEmpty(s)) { return ""; }
            try { return Localization.instance != null ? Localization.instance.Localize(s) : s; }
            catch { return s; }
        }

        /// <summary>
        /// Lists the raw keyframes and then samples the curve at 0, 0.25, 0.5, 0.75 and 1. A
        /// two-key curve 0-&gt;1 and 1-&gt;3 with linear tangents would sample as 0:1, 0.25:1.5 …
        /// 1:3.
        /// </summary>
        private static string Curve(AnimationCurve c)
        {
            if (c == null || c.keys == null || c.keys.Length == 0) { return "(empty)"; }
            List<string> keys = new List<string>();
            foreach (Keyframe k in c.keys) { keys.Add(F(k.time) + "->" + F(k.value)); }
            List<string> samples = new List<string>();
            for (int i = 0; i <= 4; i++) { samples.Add(F(i * 0.25f) + ":" + F(c.Evaluate(i * 0.25f))); }
            return "keys [" + string.Join(", ", keys.ToArray()) + "]; sampled [" + string.Join(", ", samples.ToArray()) + "]";
        }

        // ---------------------------------------------------------------------------------
        // status effect introspection
        // ---------------------------------------------------------------------------------

        /// Name and type plus every field on the type that differs from a fresh instance.
        internal static string Describe(StatusEffect se, StatusEffect values)
        {
            // Returns "none" when either argument is null. Otherwise it prints the name and type
            // and then, for each field, "name=value" only where the string form differs from a
            // fresh instance.
            if (se == null || values == null) { return "none"; }
            StringBuilder sb = new StringBuilder();
            sb.Append(se.name).Append(" [").Append(se.GetType().Name).Append("]");
            ScriptableObject defaults = null;
            try
            {
                // A fresh instance of the exact runtime type supplies the default values; it is
                // destroyed in the finally block even when reflection throws.
                defaults = ScriptableObject.CreateInstance(se.GetType());
                // DeclaredOnly together with walking BaseType up to ScriptableObject visits each
                // declared field once, including private fields of base classes, which plain
                // inherited lookup would not return.
                for (Type t = se.GetType(); t != null && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        if (SkipFields.Contains(f.Name)) { continue; }
                        Type ft = f.FieldType;
                        // Object references and effect lists are skipped because their text would
                        // not be comparable; sprites are kept because Str reduces them to "set" or
                        // "null".
                        if (typeof(UnityEngine.Object).IsAssignableFrom(ft) && ft != typeof(Sprite)) { continue; }
                        if (ft == typeof(EffectList)) { continue; }
                        string v = Str(f.GetValue(values));
                        string dv = Str(f.GetValue(defaults));
                        // Comparison is on the formatted strings, so values that differ only
                        // beyond three decimals count as equal.
                        if (v != dv) { sb.Append(" ").Append(f.Name).Append("=").Append(v); }
                    }
                }
            }
            catch (Exception ex) { sb.Append(" (error: ").Append(ex.Message).Append(")"); }
            finally { if (defaults != null) { UnityEngine.Object.Destroy(defaults); } }
            return sb.ToString();
        }

        /// <summary>
        /// Formats a field value so that equal values give equal text. Lists are formatted element
        /// by element through this same method, so nested damage types and curves keep their
        /// compact form.
        /// </summary>
        private static string Str(object o)
        {
            if (o == null) { return "null"; }
            if (o is float) { return F((float)o); }
            if (o is string) { return "\"" + Loc((string)o).Replace("\n", " / ") + "\""; }
            // Uses Unity's overloaded null check, so a destroyed sprite prints "null" even though
            // the reference itself is not null.
            if (o is Sprite) { return ((Sprite)o) != null ? "set" : "null"; }
            if (o is HitData.DamageTypes)
            {
                HitData.DamageTypes d = (HitData.DamageTypes)o;
                List<string> parts = new List<string>();
                foreach (FieldInfo f in typeof(HitData.DamageTypes).GetFields(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (f.FieldType != typeof(float)) { continue; }
                    float fv = (float)f.GetValue(d);
                    if (fv == 0f) { continue; }
                    // Drops the first two characters of the field name, so a field named m_blunt
                    // prints as "blunt"; zero damage types are left out entirely.
                    string dn = f.Name.Substring(2);
                    parts.Add(dn + ":" + F(fv));
                }
                return "{" + string.Join(" ", parts.ToArray()) + "}";
            }
            if (o is HitData.DamageModPair)
            {
                HitData.DamageModPair dm = (HitData.DamageModPair)o;
                return dm.m_type.ToString() + ":" + dm.m_modifier.ToString();
            }
            if (o is AnimationCurve) { return Curve((AnimationCurve)o); }
            System.Collections.IList list = o as System.Collections.IList;
            if (list != null)
            {
                List<string> parts = new List<string>();
                foreach (object p in list) { parts.Add(Str(p)); }
                return "[" + string.Join(", ", parts.ToArray()) + "]";
            }
            // Everything else, such as enums, ints and bools, falls back to invariant-culture
            // conversion.
            return Convert.ToString(o, CultureInfo.InvariantCulture);
        }
    }
}
