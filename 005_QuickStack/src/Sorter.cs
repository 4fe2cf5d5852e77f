/*
 * Sorts the player's inventory or the open container's grid in place. Run and RunContainer check
 * the local player and any drag in progress, then pass the grid to SortInventory with a predicate
 * for items that must not move; RunHotkey chooses between the two. SortInventory merges partial
 * stacks through Logic.MergeStacks, orders the rest by Logic.Category, localized name, quality and
 * stack size, and assigns them to Logic.FreeCells in that order. Only grid positions and stack
 * counts change, and the inventory is then told through its non-public Changed method.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

// Sort the player inventory (hotkey). Grouping/order comes from Logic.
namespace QuickStack
{
    internal static class Sorter
    {
        /// <summary>
        /// Looked up once by reflection; if it is not found, SortInventory skips the change
        /// notification.
        /// </summary>
        private static readonly MethodInfo Changed =
            AccessTools.Method(typeof(Inventory), "Changed", new[] { typeof(bool), typeof(bool) });

        /// <summary>
        /// Read on each call to see whether the GUI is holding a dragged item.
        /// </summary>
        private static readonly FieldInfo DragItem =
            AccessTools.Field(typeof(InventoryGui), "m_dragItem");

        /// <summary>
        /// Makes the type lookup happen once, even when it finds nothing.
        /// </summary>
        private static bool _eaqsLooked;
        private static PropertyInfo _eaqsVisibleRows;

        // Equipment and Quick Slots mod: read its VisibleRows and leave the hidden rows alone,
        // or a sort hides the items at the very bottom.
        internal static int VisibleRows(Inventory inv)
        {
            const BindingFlags stat = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
            if (!_eaqsLooked)
            {
                _eaqsLooked = true;
                var t = AccessTools.TypeByName("EquipmentAndQuickSlots.Slots");
                if (t != null) _eaqsVisibleRows = t.GetProperty("VisibleRows", stat);
            }
            // Without that mod, or if reading the property throws, the full height is used.
            // Otherwise the value is clamped to 1..height, so 7 against a height of 4 gives 4.
            int rows = inv.GetHeight();
            if (_eaqsVisibleRows != null)
            {
                try { rows = Mathf.Clamp((int)_eaqsVisibleRows.GetValue(null, null), 1, rows); } catch { }
            }
            return rows;
        }

        // No sort while an item is being dragged.
        private static bool Dragging()
        {
            var gui = InventoryGui.instance;
            return gui != null && DragItem != null && DragItem.GetValue(gui) != null;
        }

        // Hotkey. With an open container the player holds the sort stays on the chest.
        internal static void RunHotkey()
        {
            // The config decides whether an open chest takes priority over the player's own
            // inventory.
            var c = Plugin.SortHotkeyOpenChest.Value ? Stacker.OpenContainer() : null;
            if (c != null) RunContainer(c);
            else Run();
        }

        // Chest sort button: sort the open container's grid.
        internal static void RunContainer()
        {
            var c = Stacker.OpenContainer();
            if (c != null) RunContainer(c);
        }

        /// <summary>
        /// Same guards as Run. Every row from 0 to the full height is sorted, and only locked items
        /// stay put.
        /// </summary>
        private static void RunContainer(Container c)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsTeleporting() || p.IsDead() || Dragging())
            {
                return;
            }
            var inv = c.GetInventory();
            if (inv == null)
            {
                return;
            }
            // No equip feature on a chest: nothing is excluded, the whole grid sorts.
            if (!SortInventory(inv, inv.GetWidth(), 0, inv.GetHeight(), it => false, out int kept))
            {
                return;
            }
            Notify(p, "Chest sorted", kept);
        }

        /// <summary>
        /// A kept count of 3 adds " (3 kept in place)" to the message; 0 adds nothing.
        /// </summary>
        private static void Notify(Player p, string text, int kept)
        {
            if (Plugin.ShowMessage.Value)
            {
                p.Message(MessageHud.MessageType.Center,
                    text + (kept > 0 ? " (" + kept + " kept in place)" : ""));
            }
        }

        internal static void Run()
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsTeleporting() || p.IsDead() || Dragging())
            {
                return;
            }
            var inv = p.GetInventory();
            int rows = VisibleRows(inv);
            // With SortHotbar off, row 0 lies outside the sorted area and is left untouched.
            int firstRow = Plugin.SortHotbar.Value ? 0 : 1;
            // Equipped items count as fixed and keep their cells.
            if (!SortInventory(inv, inv.GetWidth(), firstRow, rows, it => p.IsItemEquiped(it), out int kept))
            {
                return;
            }
            var gui = InventoryGui.instance;
            if (gui != null && gui.m_playerGrid != null)
            {
                // Lock markers on the player grid are redrawn because items have moved under them.
                LockMarkers.Refresh(gui.m_playerGrid);
            }
            Notify(p, "Inventory sorted", kept);
        }

        // Sort rows [firstRow, endRow): stack, regroup, and pack the sortable items into
        // the area's free cells. Rows outside the area do not exist for this call - items
        // parked there (hidden hotbar, EaQS second bar) stay where they are. Items left in
        // place are reported through `kept` (cells we did not touch).
        private static bool SortInventory(Inventory inv, int width, int firstRow, int endRow,
            System.Func<ItemDrop.ItemData, bool> isFixed, out int kept)
        {
            kept = 0;
            // An empty width or an empty row range sorts nothing and reports failure, so no
            // message is shown.
            if (width < 1 || firstRow >= endRow)
            {
                return false;
            }
            var loc = Localization.instance;
            var items = new System.Collections.Generic.List<ItemDrop.ItemData>();
            var fixedCells = new System.Collections.Generic.HashSet<int>();
            foreach (var it in new System.Collections.Generic.List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                int x = it.m_gridPos.x, y = it.m_gridPos.y;
                // Items outside the area are neither moved nor counted.
                if (x < 0 || x >= width || y < firstRow || y >= endRow) continue;
                if (isFixed(it) || (Plugin.LockEnabled.Value && Locks.IsLocked(it)))
                {
                    // Fixed or locked items reserve their cell by index y*width+x; with width 8,
                    // an item at (3,2) reserves cell 19.
                    fixedCells.Add(y * width + x);
                }
                else
                {
                    items.Add(it);
                }
            }
            kept = fixedCells.Count;
            // Only stackable items without custom data are merged, and only with items that share
            // name, quality and world level.
            foreach (var g in items.Where(i => i.m_shared.m_maxStackSize > 1
                                               && (i.m_customData == null || i.m_customData.Count == 0))
                                   .GroupBy(i => i.m_shared.m_name + "|" + i.m_quality + "|" + i.m_worldLevel))
            {
                // Largest stacks come first. The first merged.Count items take the merged counts,
                // and the rest are removed from both the inventory and the list of items to place.
                var bucket = g.OrderByDescending(i => i.m_stack).ToList();
                if (bucket.Count < 2) continue;
                var merged = Logic.MergeStacks(bucket.Select(i => i.m_stack).ToList(), bucket[0].m_shared.m_maxStackSize);
                for (int i = 0; i < bucket.Count; i++)
                {
                    if (i < merged.Count)
                    {
                        bucket[i].m_stack = merged[i];
                    }
                    else
                    {
                        inv.RemoveItem(bucket[i]);
                        items.Remove(bucket[i]);
                    }
                }
            }

            // Order: category, then localized name regardless of case, then higher quality, then
            // larger stack.
            var ordered = items.OrderBy(i => Logic.Category(i.m_shared.m_itemType.ToString()))
                .ThenBy(i => loc != null ? loc.Localize(i.m_shared.m_name) : i.m_shared.m_name,
                        System.StringComparer.CurrentCultureIgnoreCase)
                .ThenByDescending(i => i.m_quality)
                .ThenByDescending(i => i.m_stack).ToList();

            var cells = Logic.FreeCells(width, firstRow, endRow, fixedCells);
            // If the free cells cannot hold every item, it returns false before any position is
            // changed.
            if (cells.Count < ordered.Count)
            {
                Plugin.Log.LogWarning("Sort: not enough free cells, aborted.");
                return false;
            }

            for (int i = 0; i < ordered.Count; i++)
            {
                // Cell index back to coordinates: index 19 with width 8 gives (3,2).
                ordered[i].m_gridPos = new Vector2i(cells[i] % width, cells[i] / width);
            }
            if (Changed != null)
            {
                Changed.Invoke(inv, new object[] { false, false });
            }
            return true;
        }
    }
}
