// Stand-in for the other mod's zone cache (PerfMod.ZoneUnload): the network objects it has seen,
// filed by 64 m zone; Forget drops an object from its zone.
using System.Collections.Generic;
using UnityEngine;

namespace PerfMod
{
    public static partial class ZoneUnload
    {
        private const float ZoneSize = 64f;

        /// <summary>The cache: zone -> the objects in it.</summary>
        public static readonly Dictionary<Vector2Int, List<ZNetView>> Zones = new Dictionary<Vector2Int, List<ZNetView>>();
        private static readonly Dictionary<ZNetView, Vector2Int> s_zoneOf = new Dictionary<ZNetView, Vector2Int>();

        public static Vector2Int ZoneOf(Vector3 p) =>
            new Vector2Int(Mathf.FloorToInt((p.x + ZoneSize / 2f) / ZoneSize), Mathf.FloorToInt((p.z + ZoneSize / 2f) / ZoneSize));

        public static bool Holds(ZNetView view) => s_zoneOf.ContainsKey(view);

        /// <summary>Files the live objects it has not seen yet under their zone.</summary>
        internal static void TrackNew()
        {
            foreach (ZNetView view in Object.FindObjectsOfType<ZNetView>())
            {
                if (s_zoneOf.ContainsKey(view)) continue;
                Vector2Int zone = ZoneOf(view.transform.position);
                s_zoneOf[view] = zone;
                if (!Zones.TryGetValue(zone, out List<ZNetView> list)) Zones[zone] = list = new List<ZNetView>();
                list.Add(view);
            }
        }

        /// <summary>Drops a removed object from the cache; the object must be one it has filed.</summary>
        public static void Forget(ZNetView view)
        {
            Vector2Int zone = s_zoneOf[view];
            s_zoneOf.Remove(view);
            List<ZNetView> list = Zones[zone];
            list.Remove(view);
            if (list.Count == 0) Zones.Remove(zone);
        }
    }
}
