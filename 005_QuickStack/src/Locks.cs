using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace QuickStack
{
    // Item locks: a locked item keeps its cell through every sort. The lock lives in the item's
    // custom data, which the game saves with the item.
    internal static class Locks
    {
        private const string Key = "QuickStack_Locked";

        private static readonly MethodInfo HoveredElement =
            AccessTools.Method(typeof(InventoryGrid), "GetHoveredElement");

        internal static bool IsLocked(ItemDrop.ItemData item)
        {
            return item != null && item.m_customData != null && item.m_customData.ContainsKey(Key);
        }

        // Lock key: locks or unlocks the item under the pointer in the player grid.
        internal static void ToggleHovered()
        {
            var gui = InventoryGui.instance;
            if (gui == null || !InventoryGui.IsVisible() || gui.m_playerGrid == null || HoveredElement == null)
            {
                return;
            }
            var e = HoveredElement.Invoke(gui.m_playerGrid, null) as InventoryGrid.Element;
            var inv = gui.m_playerGrid.GetInventory();
            var item = e != null && inv != null ? inv.GetItemAt(e.m_pos.x, e.m_pos.y) : null;
            if (item == null)
            {
                return;
            }
            if (IsLocked(item))
            {
                // Unlocked items carry no key, so they merge again like any other stack.
                item.m_customData.Remove(Key);
            }
            else
            {
                if (item.m_customData == null)
                {
                    item.m_customData = new Dictionary<string, string>();
                }
                item.m_customData[Key] = "1";
            }
            LockMarkers.Refresh(gui.m_playerGrid);
        }
    }
}
