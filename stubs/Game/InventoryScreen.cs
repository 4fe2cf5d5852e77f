// Stand-in for the game's InventoryGui (what 005 calls): the inventory screen with the player's
// grid and panel, the armor and weight labels, the open container and its place-stacks button.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class InventoryGui : MonoBehaviour
{
    private static InventoryGui m_instance;
    public static InventoryGui instance => m_instance;

    public RectTransform m_player;
    public RectTransform m_container;
    public TMP_Text m_armor;
    public TMP_Text m_weight;
    public InventoryGrid m_playerGrid;
    public Button m_stackAllButton;

    private ItemDrop.ItemData m_dragItem;
    private Container m_currentContainer;
    private bool m_visible;

    private void Awake() => m_instance = this;

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }

    public static bool IsVisible() => m_instance != null && m_instance.m_visible;

    // Opens the inventory, with the container's panel when one is given.
    public void Show(Container container, int activeGroup = 1)
    {
        m_visible = true;
        m_currentContainer = container;
        if (container != null) container.SetInUse(true);
    }

    public void Hide()
    {
        if (m_currentContainer != null) m_currentContainer.SetInUse(false);
        m_currentContainer = null;
        m_visible = false;
    }

    // The place-stacks button's call.
    private void OnStackAll()
    {
        if (m_currentContainer != null) m_currentContainer.StackAll();
    }
}
