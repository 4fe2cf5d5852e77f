// Stand-in for the game's Inventory (what 005 calls): place stacks, and the change notice that
// a sort sends.
using System;
using System.Linq;

public partial class Inventory
{
    // Moves the stackable, unequipped items of fromInventory that this inventory already holds:
    // into the free room of its stacks first, then into empty cells. Returns the count moved.
    public int StackAll(Inventory fromInventory, bool message = false)
    {
        int moved = 0;
        foreach (ItemDrop.ItemData item in fromInventory.GetAllItems().ToArray())
        {
            if (item.m_shared.m_maxStackSize <= 1 || item.m_equipped || !HaveItem(item.m_shared.m_name)) continue;
            int left = item.m_stack;
            foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name
                         && i.m_quality == item.m_quality && i.m_worldLevel == item.m_worldLevel).ToArray())
            {
                int n = Math.Min(stack.m_shared.m_maxStackSize - stack.m_stack, left);
                if (n <= 0) continue;
                stack.m_stack += n;
                left -= n;
            }
            while (left > 0)
            {
                Vector2i pos = FindEmptySlot(true);
                if (pos.x < 0) break;
                ItemDrop.ItemData rest = item.Clone();
                rest.m_stack = Math.Min(left, item.m_shared.m_maxStackSize);
                rest.m_gridPos = pos;
                m_inventory.Add(rest);
                left -= rest.m_stack;
            }
            moved += item.m_stack - left;
            if (left == 0) fromInventory.m_inventory.Remove(item);
            else item.m_stack = left;
        }
        if (moved > 0)
        {
            Changed();
            fromInventory.Changed();
        }
        return moved;
    }

    private void Changed(bool sendChangeEvent, bool updateWeight) => Changed();
}
