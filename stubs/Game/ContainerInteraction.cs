// Stand-in for the game's Container (what 002 calls): hover text, opening, take-all, and the lid
// that shows while the container is in use.
using System.Linq;
using UnityEngine;

public partial class Container : MonoBehaviour, Hoverable, Interactable
{
    public GameObject m_open;
    public GameObject m_closed;

    private void Update() => UpdateUseVisual();

    private void UpdateUseVisual()
    {
        if (m_open != null) m_open.SetActive(m_inUse);
        if (m_closed != null) m_closed.SetActive(!m_inUse);
    }

    public string GetHoverName() => m_name;

    public string GetHoverText()
        => Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $piece_container_open");

    // Opens the inventory screen on this container, unless someone has it open.
    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold) return false;
        if (m_inUse)
        {
            character.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return true;
        }
        InventoryGui.instance.Show(this, 1);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    // Moves every item that fits into the character's inventory; true when any moved.
    public bool TakeAll(Humanoid character)
    {
        Inventory target = character.GetInventory();
        bool moved = false;
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToList())
        {
            if (target.CanAddItem(item, item.m_stack) && target.MoveItemToThis(m_inventory, item)) moved = true;
        }
        return moved;
    }
}
