// Stand-in for the game's ZDOMan (what 003 uses): the ZDOs of the zones around a point, and the
// game's release of the objects near a client (ReleaseNearbyZDOS), with its Chebyshev distance.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    /// <summary>Loaded from the far ring too (big objects seen from afar).</summary>
    public bool Distant { get; set; }
}

public partial class ZDOMan
{
    public List<ZDO> m_tempNearObjects = new List<ZDO>();

    /// <summary>
    /// The ZDOs of the zones within the near distance of the sector, and (when the list is given)
    /// the distant ZDOs of the ring of far zones around them.
    /// </summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = distance.NearSimulationDistance;
        int far = near + distance.FarSimulationDistance;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2i s = zdo.GetSector();
            int ring = Mathf.Max(Mathf.Abs(s.x - sector.x), Mathf.Abs(s.y - sector.y));
            if (ring <= near) sectorObjects.Add(zdo);
            else if (ring <= far && distantSectorObjects != null && zdo.Distant) distantSectorObjects.Add(zdo);
        }
    }

    /// <summary>
    /// The game's rule: a persistent ZDO of this client that left its active area is released;
    /// one with no owner, or whose owner is out of range, inside this client's area is taken.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2s zone = ZoneSystem.GetZone(refPosition);
        SimulationDistance distance = ZNet.instance.GetSyncedSimulationDistance();
        m_tempNearObjects.Clear();
        FindSectorObjects(zone, distance, m_tempNearObjects, null);
        foreach (ZDO zdo in m_tempNearObjects)
        {
            if (!zdo.Persistent) continue;
            if (zdo.GetOwner() == uid)
            {
                if (!ZNetScene.InActiveArea(zdo.GetPosition(), refPosition, distance)) zdo.SetOwner(0L);
            }
            else if ((!zdo.HasOwner() || !IsInPeerActiveArea(zdo.GetPosition(), zdo.GetOwner(), distance))
                     && ZNetScene.InActiveArea(zdo.GetPosition(), refPosition, distance))
            {
                zdo.SetOwner(uid);
            }
        }
    }

    private bool IsInPeerActiveArea(Vector3 point, long uid, SimulationDistance distance)
    {
        if (uid == GetSessionID()) return ZNetScene.InActiveArea(point, ZNet.instance.GetReferencePosition(), distance);
        ZNetPeer peer = ZNet.instance.GetPeer(uid);
        return peer != null && ZNetScene.InActiveArea(point, peer.GetRefPos(), distance);
    }
}

public static partial class Utils
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float ChebyshevDistance(Vector3 a, Vector3 b)
        => Mathf.Max(Mathf.Abs(a.x - b.x), Mathf.Abs(a.y - b.y), Mathf.Abs(a.z - b.z));
}
