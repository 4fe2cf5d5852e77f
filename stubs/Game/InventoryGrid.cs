// Stand-in for the game's InventoryGrid (what 005 calls): one element per cell of an inventory,
// laid out under the grid root, and the element under the pointer.
using System.Collections.Generic;
using UnityEngine;

public partial class InventoryGrid : MonoBehaviour
{
    public partial class Element
    {
        public Vector2i m_pos;
        public GameObject m_go;
    }

    public GameObject m_elementPrefab;
    public RectTransform m_gridRoot;
    public float m_elementSpace = 70f;

    private Inventory m_inventory;
    private readonly List<Element> m_elements = new List<Element>();

    public Inventory GetInventory() => m_inventory;

    // Shows the inventory: the elements are (re)made when the grid's size changes.
    public void UpdateInventory(Inventory inventory, Player player, ItemDrop.ItemData dragItem)
    {
        m_inventory = inventory;
        int width = inventory.GetWidth(), height = inventory.GetHeight();
        if (m_elements.Count == width * height) return;
        foreach (Element e in m_elements) Destroy(e.m_go);
        m_elements.Clear();
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                GameObject go = Instantiate(m_elementPrefab, m_gridRoot, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(x * m_elementSpace, -y * m_elementSpace);
                m_elements.Add(new Element { m_pos = new Vector2i(x, y), m_go = go });
            }
        }
    }

    private Element GetHoveredElement()
    {
        foreach (Element e in m_elements)
        {
            var rt = (RectTransform)e.m_go.transform;
            Vector2 p = rt.InverseTransformPoint(Input.mousePosition);
            if (rt.rect.Contains(p)) return e;
        }
        return null;
    }
}
