// Stand-in for the game's Inventory as 006 calls it: adding a new item by prefab name, made from
// the item database's prefab with its quality, variant and crafter.
using UnityEngine;

public partial class Inventory
{
    /// <summary>Makes the item from its prefab and puts it at position when that cell is free, else
    /// in the first free cell; null when there is no such prefab or no room. The last two flags
    /// are not used by the stand-in.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool b1, bool b2)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Max(1, stack);
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_crafterID = crafterID;
        item.m_crafterName = crafterName ?? "";
        item.m_pickedUp = pickedUp;
        item.m_durability = item.GetMaxDurability();
        bool free = position.x >= 0 && position.y >= 0 && position.x < m_width && position.y < m_height && GetItemAt(position.x, position.y) == null;
        bool added = free ? AddItem(item, position) : AddItem(item);
        return added ? item : null;
    }

    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp = false, bool b1 = false)
        => AddItem(name, stack, quality, variant, crafterID, crafterName, new Vector2i(-1, -1), pickedUp, b1, false);
}
