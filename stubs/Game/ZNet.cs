// Stand-in for the game's ZNet and ZNetPeer (what 003 uses): the reference position objects load
// around, the simulation distance the server sets, and the connected peers with their positions.
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetPeer
{
    public long m_uid;
    public Vector3 m_refPos;

    public ZNetPeer(long uid, Vector3 refPos)
    {
        m_uid = uid;
        m_refPos = refPos;
    }

    public Vector3 GetRefPos() => m_refPos;
}

public partial class ZNet : MonoBehaviour
{
    private Vector3 m_referencePosition = Vector3.zero;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    /// <summary>The distance the server sets for every client.</summary>
    public SimulationDistance m_syncedSimulationDistance = new SimulationDistance(2, 2, false);

    public SimulationDistance GetSyncedSimulationDistance() => m_syncedSimulationDistance;

    /// <summary>The local player's position, or the last position set when there is none.</summary>
    public Vector3 GetReferencePosition() => Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : m_referencePosition;


    public List<ZNetPeer> GetPeers() => m_peers;

    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);

    /// <summary>A client connects (the host or a test stands in for the socket).</summary>
    public void AddPeer(ZNetPeer peer) => m_peers.Add(peer);

}
