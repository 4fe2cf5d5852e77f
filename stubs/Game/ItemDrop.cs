// Stand-in for the game's ItemDrop, ItemData and Inventory additions (what the parts call): the
// loose items in the world, their save to the ZDO, ground auto-stacking, same-type test, and the
// inventory add at a grid position.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour
{
    private static readonly List<ItemDrop> s_instances = new List<ItemDrop>();

    private ZNetView m_nview;

    public static List<ItemDrop> GetInstances()
    {
        return s_instances;
    }

    private void OnEnable()
    {
        s_instances.Add(this);
    }

    private void OnDisable()
    {
        s_instances.Remove(this);
    }

    private void Start()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || !m_nview.IsValid())
        {
            return;
        }
        Load();
        if (m_nview.IsOwner())
        {
            AutoStackItems();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save()
    {
        if (m_nview == null)
        {
            m_nview = GetComponent<ZNetView>();
        }
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
        {
            return;
        }
        SaveToZDO(m_itemData, m_nview.GetZDO());
    }

    public void Load()
    {
        LoadFromZDO(m_itemData, m_nview.GetZDO());
    }

    public static void SaveToZDO(ItemData itemData, ZDO zdo)
    {
        // Only stack, quality, world level and custom data are written here, and LoadFromZDO reads
        // back only those. The game's item also stores its durability, variant and crafter in the
        // ZDO.
        zdo.Set(ZDOVars.s_stack, itemData.m_stack);
        zdo.Set(ZDOVars.s_quality, itemData.m_quality);
        zdo.Set(ZDOVars.s_worldLevel, itemData.m_worldLevel);
        zdo.Set(ZDOVars.s_dataCount, itemData.m_customData.Count);
        int i = 0;
        foreach (KeyValuePair<string, string> kv in itemData.m_customData)
        {
            zdo.Set("data_" + i, kv.Key);
            zdo.Set("data__" + i, kv.Value);
            i++;
        }
    }

    public static void LoadFromZDO(ItemData itemData, ZDO zdo)
    {
        itemData.m_stack = zdo.GetInt(ZDOVars.s_stack, itemData.m_stack);
        itemData.m_quality = zdo.GetInt(ZDOVars.s_quality, itemData.m_quality);
        itemData.m_worldLevel = zdo.GetInt(ZDOVars.s_worldLevel, itemData.m_worldLevel);
        int n = zdo.GetInt(ZDOVars.s_dataCount, 0);
        if (n > 0)
        {
            itemData.m_customData = new Dictionary<string, string>();
            for (int i = 0; i < n; i++)
            {
                itemData.m_customData[zdo.GetString("data_" + i)] = zdo.GetString("data__" + i);
            }
        }
    }

    // Merges loose stacks of the same item lying within 4 m into this one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AutoStackItems()
    {
        if (m_nview == null || !m_nview.IsValid() || m_itemData.m_shared.m_maxStackSize <= 1 || !m_itemData.m_shared.m_autoStack
            || m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize)
        {
            return;
        }
        foreach (ItemDrop other in s_instances.ToArray())
        {
            ZNetView nview = other != null ? other.GetComponent<ZNetView>() : null;
            if (other == this || nview == null || !nview.IsValid() || !other.m_itemData.IsSameType(m_itemData)
                || Vector3.Distance(other.transform.position, transform.position) > 4f)
            {
                continue;
            }
            int n = Mathf.Min(m_itemData.m_shared.m_maxStackSize - m_itemData.m_stack, other.m_itemData.m_stack);
            m_itemData.m_stack += n;
            other.m_itemData.m_stack -= n;
            if (other.m_itemData.m_stack <= 0)
            {
                ZNetScene.instance.Destroy(other.gameObject);
            }
            if (m_itemData.m_stack >= m_itemData.m_shared.m_maxStackSize)
            {
                break;
            }
        }
        Save();
    }

    public partial class ItemData
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSameType(ItemData other)
        {
            return other != null && m_shared.m_name == other.m_shared.m_name && m_quality == other.m_quality
                && m_variant == other.m_variant && m_worldLevel == other.m_worldLevel;
        }
    }
}

public partial class Inventory
{
    // Puts the item at pos, or adds it onto the stack there when that is the same item.
    public bool AddItem(ItemDrop.ItemData item, Vector2i pos)
    {
        // Here pos is never checked against the grid's width and height. The game's inventory
        // refuses a position that lies outside the grid.
        ItemDrop.ItemData at = GetItemAt(pos.x, pos.y);
        if (at != null)
        {
            if (!at.IsSameType(item) || at.m_stack + item.m_stack > at.m_shared.m_maxStackSize)
            {
                return false;
            }
            at.m_stack += item.m_stack;
            Changed();
            return true;
        }
        item.m_gridPos = pos;
        m_inventory.Add(item);
        Changed();
        return true;
    }
}
