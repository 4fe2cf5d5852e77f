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
}
