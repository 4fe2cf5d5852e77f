// Stand-in for the game's Inventory (what 002 calls): placing an amount at a cell, moving an item
// over from another inventory, and saving and loading the contents through a ZPackage.
using UnityEngine;

public partial class Inventory
{
    // Puts amount of the item at x,y, or onto the stack there when that is the same item.
    public bool AddItem(ItemDrop.ItemData item, int amount, int x, int y, bool notify)
    {
        if (x < 0 || y < 0 || x >= m_width || y >= m_height || amount <= 0) return false;
        ItemDrop.ItemData at = GetItemAt(x, y);
        if (at != null)
        {
            if (!at.IsSameType(item) || at.m_stack + amount > at.m_shared.m_maxStackSize) return false;
            at.m_stack += amount;
        }
        else
        {
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_gridPos = new Vector2i(x, y);
            m_inventory.Add(copy);
        }
        if (notify) Changed();
        return true;
    }

    public bool MoveItemToThis(Inventory fromInventory, ItemDrop.ItemData item)
    {
        if (!AddItem(item)) return false;
        fromInventory.RemoveItem(item);
        return true;
    }

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_inventory.Count);
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            pkg.Write(item.m_dropPrefab != null ? item.m_dropPrefab.name : "");
            pkg.Write(item.m_stack);
            pkg.Write(item.m_durability);
            pkg.Write(item.m_gridPos);
            pkg.Write(item.m_quality);
            pkg.Write(item.m_variant);
            pkg.Write(item.m_worldLevel);
            pkg.Write(item.m_crafterID);
            pkg.Write(item.m_crafterName);
            pkg.Write(item.m_customData.Count);
            foreach (var kv in item.m_customData)
            {
                pkg.Write(kv.Key);
                pkg.Write(kv.Value);
            }
        }
    }

    // Replaces the contents with the saved items; an item whose prefab is unknown is dropped.
    public void Load(ZPackage pkg)
    {
        m_inventory.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(pkg.ReadString()) : null;
            var item = prefab != null ? prefab.GetComponent<ItemDrop>().m_itemData.Clone() : new ItemDrop.ItemData();
            item.m_dropPrefab = prefab;
            item.m_stack = pkg.ReadInt();
            item.m_durability = pkg.ReadSingle();
            item.m_gridPos = pkg.ReadVector2i();
            item.m_quality = pkg.ReadInt();
            item.m_variant = pkg.ReadInt();
            item.m_worldLevel = pkg.ReadInt();
            item.m_crafterID = pkg.ReadLong();
            item.m_crafterName = pkg.ReadString();
            item.m_customData.Clear();
            int n = pkg.ReadInt();
            for (int j = 0; j < n; j++) item.m_customData[pkg.ReadString()] = pkg.ReadString();
            if (prefab != null) m_inventory.Add(item);
        }
        Changed();
    }
}
