using System.Collections.Generic;
using HarmonyLib;

namespace NordVPO.Patches;

/// <summary>
/// Location lookup cache: Location.GetZoneLocation answers from a zone-to-location lookup, built
/// once from all locations and built again only after a location appears or goes.
/// </summary>
[HarmonyPatch]
public static class LocationZoneCachePatch
{
    private static readonly Dictionary<Vector2s, Location> ByZone = new();
    private static bool _stale = true;

    [HarmonyPatch(typeof(Location), nameof(Location.GetZoneLocation))]
    [HarmonyPrefix]
    private static bool GetZoneLocation_Prefix(Vector2s zone, ref Location __result)
    {
        if (_stale)
        {
            ByZone.Clear();
            // The game's scan returns the first location of a zone, so the first one is kept here too.
            foreach (Location location in Location.s_allLocations)
            {
                Vector2s key = ZoneSystem.GetZone(location.transform.position);
                if (!ByZone.ContainsKey(key)) ByZone[key] = location;
            }
            _stale = false;
        }
        __result = ByZone.TryGetValue(zone, out Location found) ? found : null;
        return false;
    }

    [HarmonyPatch(typeof(Location), "Awake")]
    [HarmonyPostfix]
    private static void Awake_Postfix() => _stale = true;

    [HarmonyPatch(typeof(Location), "OnDestroy")]
    [HarmonyPostfix]
    private static void OnDestroy_Postfix() => _stale = true;
}
