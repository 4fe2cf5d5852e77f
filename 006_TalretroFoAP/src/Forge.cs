/*
 * Replaces the outcome of a refine at an upgrader station: a Harmony transpiler rewrites
 * InventoryGui.DoCrafting so that its roll, success chance, break chance, break return, levels
 * lost, item re-adds and failure message come from Forge's static methods, and a prefix refuses
 * refines past the item's cap. Forge reads the GUI's selected item and recipes through reflection.
 * Its chance is a per-level curve plus pity for failures stored on the item plus a bonus for extra
 * idols. On the result it may add critical success, idol refunds and damage to the player, and it
 * rewrites the stored failure count that the next Chance call reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace Talretro.FoAP
{
    // The refining math.
    internal static class Forge
    {
        /// <summary>
        /// Custom-data key holding the item's count of failed refines as an invariant-culture
        /// integer string; SetFails removes the key instead of storing zero.
        /// </summary>
        private const string FailsKey = "foap_fails";
        // How many extra idols the player asked to put in.
        public static int ExtraWanted;
        /// <summary>
        /// Reflection handles resolved once when the class is first used. They let Forge read
        /// InventoryGui fields and call Localization.AddWord.
        /// </summary>
        private static readonly MethodInfo AddWordM = AccessTools.Method(typeof(Localization), "AddWord");
        private static readonly FieldInfo UpgradeItemF = AccessTools.Field(typeof(InventoryGui), "m_craftUpgradeItem");
        private static readonly FieldInfo RecipeF = AccessTools.Field(typeof(InventoryGui), "m_craftRecipe");
        private static readonly FieldInfo SelectedF = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");

        // The item in the refine slot, or null.
        public static ItemDrop.ItemData UpgradeItem()
        {
            InventoryGui g = InventoryGui.instance;
            return g != null ? UpgradeItemF.GetValue(g) as ItemDrop.ItemData : null;
        }

        // The list's cursor, read through its ItemData and Recipe properties.
        public static ItemDrop.ItemData SelectedItem()
        {
            InventoryGui g = InventoryGui.instance;
            if (g == null || SelectedF == null) return null;
            // The selected entry's type is only known at run time, so its ItemData property is
            // looked up by name on every call; a type without that property gives null.
            object sel = SelectedF.GetValue(g);
            if (sel == null) return null;
            PropertyInfo prop = sel.GetType().GetProperty("ItemData");
            return prop != null ? prop.GetValue(sel, null) as ItemDrop.ItemData : null;
        }

        /// <summary>
        /// Same lookup as SelectedItem, but through the Recipe property; IdolReq uses it while the
        /// panel is showing a chance before anything is paid.
        /// </summary>
        public static Recipe SelectedRecipe()
        {
            InventoryGui g = InventoryGui.instance;
            if (g == null || SelectedF == null) return null;
            object sel = SelectedF.GetValue(g);
            if (sel == null) return null;
            PropertyInfo prop = sel.GetType().GetProperty("Recipe");
            return prop != null ? prop.GetValue(sel, null) as Recipe : null;
        }

        // The recipe the craft button works on.
        public static Recipe CraftRecipe()
        {
            InventoryGui g = InventoryGui.instance;
            return g != null ? RecipeF.GetValue(g) as Recipe : null;
        }

        // The override for this level, else a curve that halves the gap to the floor every half levels past start.
        public static float Curve(float level, float top, float start, float floor, float half, float shape, string overrides)
        {
            // Overrides are checked first; a key matching the level truncated to an int wins, with
            // its value clamped to 0..100.
            foreach (KeyValuePair<string, string> ov in Parse.Pairs(overrides))
            {
                int key;
                if (int.TryParse(ov.Key, out key) && key == (int)level) return Mathf.Clamp(Parse.F(ov.Value, top), 0f, 100f);
            }
            // Capping floor at top keeps the curve from rising above its starting value.
            floor = Math.Min(floor, top);
            if (level <= start) return Mathf.Clamp(top, 0f, 100f);
            // Guards keep the division and the power finite when half or shape is zero or
            // negative.
            half = Math.Max(0.0001f, half);
            shape = Math.Max(0.05f, shape);
            // k is ((level - start) / half) ^ shape. For example, with top 100, floor 20, start 3,
            // half 2 and shape 1, level 5 gives k = 1 and 20 + 80 * 0.5 = 60, and level 7 gives k
            // = 2 and 40.
            double k = Math.Pow(level - start, shape) / Math.Pow(half, shape);
            return Mathf.Clamp((float)(floor + (top - floor) * Math.Exp(-Math.Log(2.0) * k)), 0f, 100f);
        }

        /// <summary>
        /// Kind 1 selects the armor settings; every other kind, including 0 when the item has no
        /// plan, uses the general ones.
        /// </summary>
        public static float BaseChance(int kind, int level)
        { return kind == 1 ? Curve(level, Cfg.ArmorTopChance.Value, Cfg.ArmorStartLevel.Value, Cfg.ArmorFloorChance.Value, Cfg.ArmorHalfwayLevels.Value, Cfg.ArmorShape.Value, Cfg.ArmorLevelOverrides.Value)
                         : Curve(level, Cfg.TopChance.Value, Cfg.StartLevel.Value, Cfg.FloorChance.Value, Cfg.HalfwayLevels.Value, Cfg.Shape.Value, Cfg.LevelOverrides.Value); }

        /// <summary>
        /// Gives 0 when the item is null, has no custom data, lacks the key or holds an unparsable
        /// value.
        /// </summary>
        public static int Fails(ItemDrop.ItemData it)
        { string s; int n; return it != null && it.m_customData != null && it.m_customData.TryGetValue(FailsKey, out s) && int.TryParse(s, out n) ? n : 0; }
        /// <summary>
        /// Does nothing when the item has no custom-data dictionary; zero or a negative count
        /// removes the key.
        /// </summary>
        private static void SetFails(ItemDrop.ItemData it, int n)
        { if (it.m_customData == null) return; if (n <= 0) it.m_customData.Remove(FailsKey); else it.m_customData[FailsKey] = n.ToString(CultureInfo.InvariantCulture); }

        public static float Chance(ItemDrop.ItemData it)
        {
            ItemPlan p = Plan.Get(it);
            // m_quality is the item's current level, so the curve is read at the level being
            // refined from.
            float c = BaseChance(p != null ? p.Kind : 0, it.m_quality);
            // Pity is added only when the per-failure amount is positive. For example, 5 per
            // failure with a cap of 20 and 6 stored failures adds min(20, 30) = 20.
            if (Cfg.PityPerFailure.Value > 0f) c += Math.Min(Cfg.PityCap.Value, Cfg.PityPerFailure.Value * Fails(it));
            return Mathf.Clamp(c, 0f, 100f);
        }

        /// <summary>
        /// Each idol adds the previous idol's bonus minus the drop, and the loop stops once a bonus
        /// would be zero or less. For example, first 10 and drop 3 with n = 5 adds 10 + 7 + 4 + 1 =
        /// 22.
        /// </summary>
        public static float ExtraBonus(int n)
        {
            float total = 0f, f = Cfg.XiFirstBonus.Value, d = Cfg.XiBonusDrop.Value;
            for (int i = 0; i < n && f > 0f; i++) { total += f; f -= d; }
            return total;
        }

        /// <summary>
        /// Counts idols until XiMax is reached or the next bonus would be zero or less. With first
        /// 10, drop 3 and XiMax 10 it returns 4. A zero or negative drop gives XiMax, and XiMax of
        /// zero or less gives 0.
        /// </summary>
        public static int ExtraLimit()
        {
            int n = 0;
            float f = Cfg.XiFirstBonus.Value, d = Cfg.XiBonusDrop.Value;
            while (n < Cfg.XiMax.Value && f > 0f) { n++; f -= d; if (d <= 0f && n >= Cfg.XiMax.Value) break; }
            return n;
        }

        // Only the resource marked as the upgrader resource counts, whatever item it is.
        private static Piece.Requirement IdolReq(ItemDrop.ItemData it, out int baseCost, bool panel)
        {
            // panel true reads the list's selected recipe, panel false reads the recipe the craft
            // button works on.
            baseCost = 0;
            Recipe r = panel ? SelectedRecipe() : CraftRecipe();
            if (r == null || it == null) return null;
            // Only the first resource flagged as the upgrader resource counts; baseCost is its
            // amount for the next level, m_quality + 1.
            foreach (Piece.Requirement q in r.m_resources)
                if (q != null && q.m_upgraderResource && q.m_resItem != null) { baseCost = q.GetAmount(it.m_quality + 1); return q; }
            return null;
        }
        /// <summary>
        /// This shared name is what the inventory count and removal match against.
        /// </summary>
        private static string IdolName(Piece.Requirement q) { return q.m_resItem.m_itemData.m_shared.m_name; }

        // How many extra idols in the inventory can go in on top of the base cost.
        public static int ExtraUsable(ItemDrop.ItemData it, bool baseAlreadyPaid)
        {
            // Any disabled switch, a null item or the absence of a local player yields 0 extra
            // idols.
            if (!Cfg.Enabled.Value || !Cfg.XiEnabled.Value || it == null || Player.m_localPlayer == null) return 0;
            int baseCost;
            Piece.Requirement req = IdolReq(it, out baseCost, !baseAlreadyPaid);
            if (req == null) return 0;
            int have = Player.m_localPlayer.GetInventory().CountItems(IdolName(req));
            // Before crafting, the base cost is still in the inventory, so it is subtracted. For
            // example, holding 12 with a base cost of 5, ExtraWanted 10 and a limit of 4 gives
            // min(4, 7) = 4.
            if (!baseAlreadyPaid) have -= baseCost;
            return Math.Max(0, Math.Min(Math.Min(ExtraWanted, ExtraLimit()), have));
        }

        /// <summary>
        /// Base chance with pity, plus the extra-idol bonus, clamped again to 0..100.
        /// </summary>
        public static float ChanceWith(ItemDrop.ItemData it, int extra)
        { return Mathf.Clamp(Chance(it) + ExtraBonus(extra), 0f, 100f); }

        private static void SpendExtra(ItemDrop.ItemData it, int n)
        {
            // Uses the craft recipe, as at this point the refine is underway; nothing is removed
            // for zero or negative n.
            int baseCost; Piece.Requirement req = IdolReq(it, out baseCost, false);
            if (req == null || n <= 0) return;
            Player.m_localPlayer.GetInventory().RemoveItem(IdolName(req), n);
        }

        // The game's seeded roll, or a fresh random one.
        public static float Roll(Player player, int hash)
        { return Cfg.Enabled.Value && !Cfg.KeepSeededRoll.Value ? UnityEngine.Random.value : player.GetItemUpgradeChance(hash); }

        // The extra idols are taken here.
        public static float SuccessThreshold(ItemDrop.ItemData.SharedData idol)
        {
            // Takes the place of DoCrafting's load of m_upgradeChance, so the SharedData reference
            // already on the stack becomes this argument.
            if (!Cfg.Enabled.Value) return idol.m_upgradeChance;
            ItemDrop.ItemData it = UpgradeItem();
            if (it == null) return idol.m_upgradeChance;
            // true because the base cost has been paid by now, so every idol left in the inventory
            // can serve as an extra.
            int extra = ExtraUsable(it, true);
            float c = ChanceWith(it, extra);
            if (extra > 0)
            {
                // The extras are removed here, inside the chance lookup, before the outcome is
                // known.
                SpendExtra(it, extra);
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, extra + " extra idol" + (extra == 1 ? "" : "s") + " used (+" + ExtraBonus(extra).ToString("0.#", CultureInfo.InvariantCulture) + "%)", 0, null);
            }
            if (Cfg.LogDetails.Value) Plugin.Log.LogInfo("refine " + it.m_shared.m_name + " level " + it.m_quality + " -> " + (it.m_quality + 1) + ": chance " + c.ToString("0.#", CultureInfo.InvariantCulture) + "%" + (extra > 0 ? " (with " + extra + " extra idols)" : ""));
            if (Cfg.ShowChanceMessage.Value && Player.m_localPlayer != null)
                Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, "Refining level " + it.m_quality + " item: " + c.ToString("0.#", CultureInfo.InvariantCulture) + "% chance", 0, null);
            // The percent becomes a fraction, so 37.5 returns 0.375; a zero or negative chance
            // returns -1.
            return c <= 0f ? -1f : c / 100f;
        }

        /// <summary>
        /// Decides the break with this method's own roll. A hit returns 2, and a miss or a
        /// non-positive setting returns -1, so the caller's roll value plays no part.
        /// </summary>
        public static float BreakThreshold(ItemDrop.ItemData.SharedData idol)
        {
            if (!Cfg.Enabled.Value) return idol.m_breakChance;
            float b = Cfg.BreakChanceOnFailure.Value;
            if (b <= 0f) return -1f;
            return UnityEngine.Random.value * 100f < b ? 2f : -1f;
        }

        /// <summary>
        /// A negative BreakRefund setting falls back to the item's own return amount.
        /// </summary>
        public static float BreakReturn(ItemDrop.ItemData.SharedData idol)
        { return Cfg.Enabled.Value && Cfg.BreakRefund.Value >= 0f ? Cfg.BreakRefund.Value : idol.m_breakReturnIngreientsAmount; }

        /// <summary>
        /// Replaces the constant 2 in DoCrafting's level subtraction. The result is 1 plus the
        /// levels lost, so 0 lost gives 1 and 2 lost gives 3, and negative settings count as 0.
        /// When disabled it returns the 2 it replaced.
        /// </summary>
        public static int FailSub()
        { return Cfg.Enabled.Value ? 1 + Math.Max(0, Cfg.LevelsLostOnFailure.Value) : 2; }

        // With no levels lost the stock message would be wrong, so a word of our own is registered and used.
        public static string FailKey()
        {
            // The stock key is kept when disabled or when levels are actually lost.
            if (!Cfg.Enabled.Value || Cfg.LevelsLostOnFailure.Value > 0) return "$msg_upgrader_failed";
            // The word is registered again on each call that needs it; $1 and $2 are filled in by
            // whatever formats the message.
            if (Localization.instance != null && AddWordM != null)
                AddWordM.Invoke(Localization.instance, new object[] { "msg_upgrader_failed_keep", "Refining $1 failed. It stays at level $2." });
            return "$msg_upgrader_failed_keep";
        }

        // Every Inventory.AddItem in DoCrafting passes name, stack, quality, variant, crafterID, crafterName, pos, then
        // three bools. One of these takes the place of that call with the same arguments on the stack.
        public static ItemDrop.ItemData AddSuccess(Inventory inv, string name, int stack, int quality, int variant, long crafterId, string crafterName, Vector2i pos, bool pickedUp, bool b1, bool b2)
        { return AddRefined(inv, name, stack, quality, variant, crafterId, crafterName, pos, pickedUp, b1, b2, false); }

        /// <summary>
        /// Same as AddSuccess, but takes the failure branch of AddRefined.
        /// </summary>
        public static ItemDrop.ItemData AddFail(Inventory inv, string name, int stack, int quality, int variant, long crafterId, string crafterName, Vector2i pos, bool pickedUp, bool b1, bool b2)
        { return AddRefined(inv, name, stack, quality, variant, crafterId, crafterName, pos, pickedUp, b1, b2, true); }

        private static ItemDrop.ItemData AddRefined(Inventory inv, string name, int stack, int quality, int variant, long crafterId, string crafterName, Vector2i pos, bool pickedUp, bool b1, bool b2, bool fail)
        {
            // Disabled: passes straight through to the AddItem call it replaced.
            if (!Cfg.Enabled.Value) return inv.AddItem(name, stack, quality, variant, crafterId, crafterName, pos, pickedUp, b1, b2);
            ItemDrop.ItemData it = UpgradeItem();
            // Quality is floored at 1, so a subtraction that goes to zero or below still yields a
            // level-1 item.
            quality = Math.Max(1, quality);
            // Critical success runs ahead of both branches, so either one gets the boosted quality.
            if (!fail)
            {
                // The normal-success flavour line appears only when critical success left the
                // quality unchanged.
                int beforeCs = quality;
                quality = CriticalSuccess(it, quality);
                if (quality == beforeCs && Cfg.CsFlavour.Value && Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, Say(SayNormalSuccess), 0, null);
            }
            // Refund and damage happen before the item goes back into the inventory.
            if (fail) { RefundIdols(inv); FailureDamage(); }
            // Without the refined item, or with KeepItemData off, a fresh item is created by name.
            // Fails(null) is 0, so a failure here stores 1.
            if (it == null || !Cfg.KeepItemData.Value)
            {
                ItemDrop.ItemData added = inv.AddItem(name, stack, quality, variant, crafterId, crafterName, pos, pickedUp, b1, b2);
                if (added != null) SetFails(added, fail ? Fails(it) + 1 : 0);
                return added;
            }
            // Otherwise the same ItemData instance is reused, keeping its other data, and only the
            // quality is overwritten.
            SetFails(it, fail ? Fails(it) + 1 : 0);
            it.m_quality = quality;
            if (Cfg.RepairOnRefine.Value) it.m_durability = it.GetMaxDurability();
            // Back into the given slot if there is one, else anywhere, else onto the ground.
            bool ok = pos.x >= 0 && pos.y >= 0 ? inv.AddItem(it, pos) : inv.AddItem(it);
            // A failed slot placement is retried anywhere in the inventory.
            if (!ok) ok = inv.AddItem(it);
            // If that also fails, the item is dropped just above the local player and the
            // full-inventory message is shown; the dropped item is still returned.
            if (!ok && Player.m_localPlayer != null)
            { ItemDrop.DropItem(it, it.m_stack, Player.m_localPlayer.transform.position + Vector3.up, Quaternion.identity); Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_inventoryfull"); }
            return it;
        }

        private static readonly string[] SayNormalSuccess = { "The forge hums with approval.", "Well struck!", "The runes glow brighter.", "The metal sings.", "The gods nod.", "A fine piece of work." };
        private static readonly string[] SayCritical = { "The gods are smiling upon you!", "Odin himself guides your hammer!", "A flawless strike, the forge sings!", "Freyja blesses your work!", "Thor's thunder rings in the steel!" };
        private static readonly string[] SayFail = { "Sparks fly!", "The anvil rings false.", "The metal resists you.", "The runes flicker and fade.", "A crack runs through the glow." };
        private static readonly string[] SayHigh = { "The forge lashes out!", "The gods are displeased!", "Fire bites back!", "Loki laughs at your hammer!", "The steel screams!" };
        private static readonly string[] SayExtreme = { "The gods are furious!", "The forge EXPLODES!", "Ragnarok comes early!", "Odin turns his eye from you!", "Surtr's fire answers!" };

        /// <summary>
        /// Range's integer upper bound is exclusive, so every index of the array can be picked.
        /// </summary>
        private static string Say(string[] a) { return a[UnityEngine.Random.Range(0, a.Length)]; }

        // Critical success: a chance, scaled by the player's crafting skill, to add bonus levels up to the item's cap.
        // Wrapped in try/catch so a problem never breaks the refine: the quality is then returned unchanged.
        public static int CriticalSuccess(ItemDrop.ItemData item, int quality)
        {
            try
            {
                Player p = Player.m_localPlayer;
                // quality here is the level already chosen for the refined item, so bonus levels
                // stack on top of it.
                if (!Cfg.CsEnabled.Value || p == null || item == null || Cfg.CsExtraLevels.Value <= 0) return quality;
                float skill = Mathf.Clamp(p.GetSkillLevel(Skills.SkillType.Crafting), 0f, 100f);
                // Chance scales linearly with crafting skill. For example, 2% at skill 0 and 12%
                // at skill 100 gives 7% at skill 50.
                float chance = Mathf.Lerp(Cfg.CsChance0.Value, Cfg.CsChance100.Value, skill / 100f);
                if (UnityEngine.Random.value * 100f >= chance) return quality;
                int cap = Plan.Cap(item);
                // Bonus levels stop at the plan's cap. For example, quality 3 with 2 extra levels
                // and cap 4 gives 4; if the item is already at its cap, nothing changes and no
                // message is shown.
                int newLevel = Math.Min(quality + Cfg.CsExtraLevels.Value, cap);
                if (newLevel <= quality) return quality;
                if (Cfg.CsMessage.Value) p.Message(MessageHud.MessageType.TopLeft, Say(SayCritical) + " Level " + quality + " → " + newLevel, 0, null);
                if (Cfg.LogDetails.Value) Plugin.Log.LogInfo("Critical success: level " + quality + " -> " + newLevel + " (chance " + chance.ToString("0.#", CultureInfo.InvariantCulture) + "% at crafting skill " + skill.ToString("0", CultureInfo.InvariantCulture) + ")");
                return newLevel;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Critical success failed: " + ex.Message); return quality; }
        }

        // Forge Damage: on a failed refine, hurt the player by a random percentage of max health, with occasional
        // high and extreme rolls, scaled up by the refined item's level. Wrapped in try/catch.
        public static void FailureDamage()
        {
            try
            {
                Player p = Player.m_localPlayer;
                if (!Cfg.FdEnabled.Value || p == null || p.IsDead()) return;
                float skill = Mathf.Clamp(p.GetSkillLevel(Skills.SkillType.Crafting), 0f, 100f);
                float highChance = Mathf.Lerp(Cfg.FdHighChanceSkill0.Value, Cfg.FdHighChanceSkill100.Value, skill / 100f);
                float extremeChance = Mathf.Lerp(Cfg.FdXChance0.Value, Cfg.FdXChance100.Value, skill / 100f);
                // The extreme roll goes first; high is only rolled when it misses.
                bool extreme = UnityEngine.Random.value * 100f < extremeChance;
                bool high = !extreme && UnityEngine.Random.value * 100f < highChance;
                // If min > max in the config, swap them.
                float lo = extreme ? Cfg.FdXMinPct.Value : (high ? Cfg.FdHighMinPct.Value : Cfg.FdMinPct.Value);
                float hi = extreme ? Cfg.FdXMaxPct.Value : (high ? Cfg.FdHighMaxPct.Value : Cfg.FdMaxPct.Value);
                if (hi < lo) { float t = lo; lo = hi; hi = t; }
                ItemDrop.ItemData refinedItem = UpgradeItem();
                // The level is read from the refine slot before AddRefined writes the new quality.
                int refinedLevel = refinedItem != null ? Math.Max(0, refinedItem.m_quality) : 0;
                // Damage scales by item level: x(1 + FdPerLevelPct/100 * level).
                float levelMult = 1f + Math.Max(0f, Cfg.FdPerLevelPct.Value) * refinedLevel / 100f;
                // For example, 100 max health, a 10% roll, item level 3 and 20% per level give 100
                // * 0.10 * 1.6 = 16.
                float dmg = p.GetMaxHealth() * UnityEngine.Random.Range(lo, hi) / 100f * levelMult;
                // Unless allowed to kill, the damage leaves the player at least 1 health.
                if (!Cfg.FdCanKill.Value) dmg = Mathf.Min(dmg, p.GetHealth() - 1f);
                // Damage under 1 is skipped, so a player at 2 health or less with FdCanKill off
                // takes nothing.
                if (dmg < 1f) return;
                HitData hit = new HitData();
                hit.m_damage.m_damage = dmg;
                hit.m_point = p.transform.position;
                hit.m_dir = Vector3.up;
                // The damage is applied through the player's own ApplyDamage with a Normal
                // modifier, hitting at the player's position.
                p.ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
                if (Cfg.LogDetails.Value) Plugin.Log.LogInfo("Failed refine hurt the player for " + dmg.ToString("0.#", CultureInfo.InvariantCulture) + (extreme ? " (EXTREME)" : (high ? " (high)" : "")) + ", item level " + refinedLevel + " (x" + levelMult.ToString("0.##", CultureInfo.InvariantCulture) + "), high chance " + highChance.ToString("0.#", CultureInfo.InvariantCulture) + "% at crafting skill " + skill.ToString("0", CultureInfo.InvariantCulture));
                if (Cfg.FdMessage.Value) p.Message(MessageHud.MessageType.TopLeft, Say(extreme ? SayExtreme : (high ? SayHigh : SayFail)) + " -" + Mathf.RoundToInt(dmg) + " health", 0, null);
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Failure damage failed: " + ex.Message); }
        }

        // On a failed refine, give back IdolRefundOnFailure percent of the idols the next level costs, rounded down.
        private static void RefundIdols(Inventory inv)
        {
            float pct = Cfg.IdolRefundOnFailure.Value;
            ItemDrop.ItemData it = UpgradeItem();
            Recipe recipe = CraftRecipe();
            // A non-positive percent, or a missing item or recipe, means no refund.
            if (pct <= 0f || it == null || recipe == null) return;
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                if (r == null || !r.m_upgraderResource || r.m_resItem == null) continue;
                int baseAmt = r.GetAmount(it.m_quality + 1);
                // Rounded down, so 40% of 6 refunds 2, and 50% of 6 refunds 3.
                int refund = Mathf.FloorToInt(baseAmt * pct / 100f);
                if (refund > 0) inv.AddItem(r.m_resItem.name, refund, 1, 0, 0L, "", false, false);
                // Only the first upgrader resource is refunded; the loop ends after it.
                return;
            }
        }
    }

    [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
    internal static class DoCraftingPatch
    {
        /// <summary>
        /// The exact members in DoCrafting that Rewrite looks for; AddItemM is the overload with
        /// ten parameters.
        /// </summary>
        private static readonly MethodInfo GetChance = AccessTools.Method(typeof(Player), "GetItemUpgradeChance", new[] { typeof(int) });
        private static readonly FieldInfo UpgradeChanceF = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_upgradeChance");
        private static readonly FieldInfo BreakChanceF = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_breakChance");
        private static readonly FieldInfo BreakReturnF = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_breakReturnIngreientsAmount");
        private static readonly MethodInfo AddItemM = AccessTools.Method(typeof(Inventory), "AddItem", new[] {
            typeof(string), typeof(int), typeof(int), typeof(int), typeof(long), typeof(string), typeof(Vector2i), typeof(bool), typeof(bool), typeof(bool) });

        /// <summary>
        /// Looks up a Forge method by name, public or private.
        /// </summary>
        private static MethodInfo M(string n) { return AccessTools.Method(typeof(Forge), n); }

        // Swaps the roll, chance, break, return, lost levels, added items and failure message in DoCrafting for Forge's.
        // If anything does not match, the original code comes back untouched.
        internal static List<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> code, out string problem)
        {
            // Each replacement swaps one instruction for a static call with the same stack effect.
            // An instance call or field load turns into a static method whose first parameter is
            // the former receiver, and a constant or string load turns into a call with no
            // arguments that pushes the same type.
            problem = null;
            List<CodeInstruction> o = new List<CodeInstruction>(code);
            // An untouched copy, returned if the counts do not match.
            List<CodeInstruction> back = new List<CodeInstruction>(o);
            int roll = 0, chance = 0, breakC = 0, ret = 0, sub = 0, add = 0, fail = 0;

            for (int i = 0; i < o.Count; i++)
            {
                CodeInstruction ins = o[i];
                if (ins.Calls(GetChance)) { o[i] = new CodeInstruction(OpCodes.Call, M("Roll")); roll++; }
                else if (ins.LoadsField(UpgradeChanceF)) { o[i] = new CodeInstruction(OpCodes.Call, M("SuccessThreshold")); chance++; }
                else if (ins.LoadsField(BreakChanceF)) { o[i] = new CodeInstruction(OpCodes.Call, M("BreakThreshold")); breakC++; }
                else if (ins.LoadsField(BreakReturnF)) { o[i] = new CodeInstruction(OpCodes.Call, M("BreakReturn")); ret++; }
                // ldloc.0, ldc.i4.2, sub: the levels taken off on a failed refine.
                else if (ins.opcode == OpCodes.Ldc_I4_2 && i > 0 && o[i - 1].opcode == OpCodes.Ldloc_0 && i + 1 < o.Count && o[i + 1].opcode == OpCodes.Sub)
                { o[i] = new CodeInstruction(OpCodes.Call, M("FailSub")); sub++; }
                else if (ins.Calls(AddItemM))
                {
                    // The first AddItem is the success, the third the failure.
                    if (add == 0) o[i] = new CodeInstruction(OpCodes.Call, M("AddSuccess"));
                    else if (add == 2) o[i] = new CodeInstruction(OpCodes.Call, M("AddFail"));
                    // The counter grows on every AddItem call, but only the first and third are
                    // replaced.
                    add++;
                }
                else if (ins.opcode == OpCodes.Ldstr && (string)ins.operand == "$msg_upgrader_failed")
                { o[i] = new CodeInstruction(OpCodes.Call, M("FailKey")); fail++; }
            }

            // The expected counts are 1 roll, 1 chance, 1 break, 2 returns, 2 level subtractions,
            // 4 AddItem calls and 1 message. Any other shape returns the untouched copy along with
            // a description of what was found.
            if (roll != 1 || chance != 1 || breakC != 1 || ret != 2 || sub != 2 || add != 4 || fail != 1)
            { problem = "DoCrafting did not look as expected (roll " + roll + ", chance " + chance + ", break " + breakC + ", return " + ret + ", level " + sub + ", add " + add + ", message " + fail + "); the game's own Forge stays active"; return back; }

            return o;
        }

        /// <summary>
        /// Logs an error and returns Rewrite's result unchanged when the shape did not match, so
        /// the game's own code runs.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> code)
        {
            string problem;
            List<CodeInstruction> o = Rewrite(code, out problem);
            if (problem != null) { Plugin.Log.LogError(problem); return o; }
            Plugin.Log.LogInfo("Forge refining patched (DoCrafting)");
            return o;
        }

        // Refuses a refine past the item's cap.
        private static bool Prefix(InventoryGui __instance, Player player)
        {
            // Returning true lets DoCrafting run. This happens when disabled, when nothing is in
            // the refine slot, and when the player is not at an upgrader station.
            if (!Cfg.Enabled.Value) return true;
            ItemDrop.ItemData it = Forge.UpgradeItem();
            if (it == null) return true;
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_upgrader) return true;
            // Returning false skips DoCrafting when the next level would exceed the plan's cap.
            if (it.m_quality + 1 > Plan.Cap(it))
            { player.Message(MessageHud.MessageType.Center, "This item can't be refined any further"); return false; }
            return true;
        }
    }
}
