// Stand-in for the game's object streaming in ZNetScene (what 003 uses): each frame the objects
// of the ZDOs around the reference position are created (10 a frame, 100 on a loading screen) and
// those whose ZDO left the area are destroyed; the active-area rule and the area-ready check.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    private readonly List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    private readonly List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    private readonly List<ZNetView> m_tempRemoved = new List<ZNetView>();

    public void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        CreateDestroyObjects();
    }

    /// <summary>No local player yet, or the player is being moved (spawn, portal): the loading screen is up.</summary>
    public bool InLoadingScreen() => Player.m_localPlayer == null || Player.m_localPlayer.IsTeleporting();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateDestroyObjects()
    {
        Vector2s zone = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        m_tempCurrentObjects.Clear();
        m_tempCurrentDistantObjects.Clear();
        ZDOMan.instance.FindSectorObjects(zone, ZNet.instance.GetSyncedSimulationDistance(), m_tempCurrentObjects, m_tempCurrentDistantObjects);
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }

    private void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        int maxCreatedPerFrame = InLoadingScreen() ? 100 : 10;
        int created = 0;
        foreach (ZDO zdo in currentNearObjects)
        {
            if (created >= maxCreatedPerFrame) return;
            if (m_instances.ContainsKey(zdo)) continue;
            if (CreateObject(zdo) != null) created++;
        }
        foreach (ZDO zdo in currentDistantObjects)
        {
            if (created >= maxCreatedPerFrame) return;
            if (m_instances.ContainsKey(zdo)) continue;
            if (CreateObject(zdo) != null) created++;
        }
    }

    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var current = new HashSet<ZDO>(currentNearObjects);
        current.UnionWith(currentDistantObjects);
        m_tempRemoved.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
            if (!current.Contains(pair.Key)) m_tempRemoved.Add(pair.Value);
        foreach (ZNetView view in m_tempRemoved)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            view.ResetZDO();
            Object.Destroy(view.gameObject);
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
    }

    /// <summary>Every object of the 3x3 zones around the point exists.</summary>
    public bool IsAreaReady(Vector3 point)
    {
        var objects = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), new SimulationDistance(1, 0, false), objects, null);
        foreach (ZDO zdo in objects)
            if (GetPrefab(zdo.GetPrefab()) != null && !m_instances.ContainsKey(zdo)) return false;
        return true;
    }

    /// <summary>
    /// Inside the area a client at refPoint simulates: a square around its zone's centre, 1 zone
    /// wide each way at near distance 1 and 1.5 otherwise, cut to a circle at near distance 2.
    /// </summary>
    public static bool InActiveArea(Vector3 point, Vector3 refPoint, SimulationDistance distance)
    {
        float zoneSize = ZoneSystem.instance.m_zoneSize;
        Vector3 centre = ZoneSystem.GetZonePos(ZoneSystem.GetZone(refPoint));
        point.y = 0f;
        float half = (distance.NearSimulationDistance == 1 ? 1f : 1.5f) * zoneSize;
        if (Utils.ChebyshevDistance(centre, point) > half) return false;
        if (distance.NearSimulationDistance != 2 || distance.IsClassic) return true;
        float radius = zoneSize * 1.75f;
        return (centre - point).sqrMagnitude < radius * radius;
    }
}
