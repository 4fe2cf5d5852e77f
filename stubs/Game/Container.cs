// Stand-in for the game's Container (what 005 calls): its inventory, the in-use state, the
// privacy check, and the stack request that the owner answers through the container's RPC.
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public Sprite m_bkg;
    public int m_width = 3;
    public int m_height = 2;
    public PrivacySetting m_privacy = PrivacySetting.Public;
    public bool m_checkGuardStone;
    public Vagon m_wagon;

    private ZNetView m_nview;
    private Inventory m_inventory;
    private Piece m_piece;
    private bool m_inUse;

    private void Awake()
    {
        // A cart's container sits below the cart's net view.
        m_nview = GetComponentInParent<ZNetView>();
        m_piece = GetComponent<Piece>();
        // The inventory starts empty and is never filled from the ZDO in this stub, and only the
        // stack RPC pair is registered. The game's container loads its saved items from the ZDO
        // and also registers its open and take-all RPCs.
        m_inventory = new Inventory(m_name, m_bkg, m_width, m_height);
        if (m_nview == null || m_nview.GetZDO() == null) return;
        m_nview.Register<long>("RequestStack", RPC_RequestStack);
        m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
    }

    public Inventory GetInventory() => m_inventory;

    public bool IsInUse() => m_inUse;

    public void SetInUse(bool inUse)
    {
        if (m_nview == null || !m_nview.IsOwner()) return;
        m_inUse = inUse;
    }

    public bool CheckAccess(long playerID)
    {
        switch (m_privacy)
        {
            case PrivacySetting.Private: return m_piece != null && m_piece.GetCreator() == playerID;
            case PrivacySetting.Group: return false;
            default: return true;
        }
    }

    // Place stacks: asks the owner for the container; the answer moves the items.
    public void StackAll()
    {
        m_nview.InvokeRPC("RequestStack", Game.instance.GetPlayerProfile().GetPlayerID());
    }

    private void RPC_RequestStack(long uid, long playerID)
    {
        if (!m_nview.IsOwner()) return;
        if ((IsInUse() || (m_wagon != null && m_wagon.InUse())) && uid != ZNet.instance.GetUID())
        {
            m_nview.InvokeRPC(uid, "RPC_StackResponse", false);
            return;
        }
        if (!CheckAccess(playerID))
        {
            m_nview.InvokeRPC(uid, "RPC_StackResponse", false);
            return;
        }
        ZDOMan.instance.ForceSendZDO(m_nview.GetZDO().m_uid);
        m_nview.GetZDO().SetOwner(uid);
        m_nview.InvokeRPC(uid, "RPC_StackResponse", true);
    }

    private void RPC_StackResponse(long uid, bool granted)
    {
        Player player = Player.m_localPlayer;
        if (player == null) return;
        if (!granted)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return;
        }
        int moved = m_inventory.StackAll(player.GetInventory(), true);
        if (moved > 0) player.Message(MessageHud.MessageType.TopLeft, "$msg_stackall", moved);
    }
}
