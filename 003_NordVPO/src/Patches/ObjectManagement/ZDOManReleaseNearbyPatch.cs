/*
 * Replaces the game's nearby-object ownership pass with its own version. For the zone containing a
 * reference position, it gathers persistent objects from the surrounding sectors. The releasing
 * client gives up ownership of objects it holds once they leave its active area. Objects that are
 * unowned, or whose owner's area no longer covers them, are handed to the given uid when they lie
 * inside its area. IsInActiveArea tests a Chebyshev box around the zone position, sometimes
 * trimmed by a circle, and IsInPeerActiveArea first resolves another owner's reference position.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NordVPO.Patches.ObjectManagement
{
    [HarmonyPatch(typeof(ZDOMan), nameof(ZDOMan.ReleaseNearbyZDOS))]
    internal static class ZDOManReleaseNearbyPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ZDOMan __instance, Vector3 refPosition, long uid)
        {
            Vector2s zone = ZoneSystem.GetZone(refPosition);
            SimulationDistance simulationDistance = ZNet.instance.GetSyncedSimulationDistance();
            float zoneSize = ZoneSystem.instance.m_zoneSize;
            Vector3 zonePosition = ZoneSystem.GetZonePos(zone);
            List<ZDO> nearObjects = __instance.m_tempNearObjects;
            nearObjects.Clear();
            // The search keeps the synced near distance and classic flag but passes zero as the
            // middle argument.
            SimulationDistance ownershipDistance = new SimulationDistance(simulationDistance.NearSimulationDistance, 0, simulationDistance.IsClassic);
            __instance.FindSectorObjects(zone, ownershipDistance, nearObjects, null);
            long sessionID = ZDOMan.GetSessionID();
            // For this peer's own session, ownership is read through IsOwner; for any other uid,
            // it is compared against the stored owner id.
            bool isLocalClient = uid == sessionID;
            for (int i = 0; i < nearObjects.Count; i++)
            {
                ZDO zdo = nearObjects[i];
                if (!zdo.Persistent)
                {
                    continue;
                }
                Vector3 position = zdo.GetPosition();
                bool hasOwner = zdo.HasOwner();
                long owner;
                bool belongsToReleasingClient;
                if (isLocalClient)
                {
                    belongsToReleasingClient = zdo.IsOwner();
                    // For the local client, owner stays 0 when the object is its own or unowned,
                    // so the peer check below only looks up other owners.
                    owner = belongsToReleasingClient || !hasOwner ? 0L : zdo.GetOwner();
                }
                else
                {
                    owner = hasOwner ? zdo.GetOwner() : 0L;
                    belongsToReleasingClient = owner == uid;
                }

                if (belongsToReleasingClient)
                {
                    // Objects held by the releaser lose their owner only after leaving its active
                    // area; objects still inside keep it.
                    if (!IsInActiveArea(position, zonePosition, simulationDistance, zoneSize))
                    {
                        zdo.SetOwner(0L);
                    }
                }
                else if (!hasOwner || !IsInPeerActiveArea(position, owner, sessionID, simulationDistance, zoneSize))
                {
                    // An unowned object, or one whose owner is out of range or has no peer, is
                    // claimed by uid only if it sits inside uid's own active area.
                    if (IsInActiveArea(position, zonePosition, simulationDistance, zoneSize))
                    {
                        zdo.SetOwner(uid);
                    }
                }
            }
            return false;
        }

        private static bool IsInPeerActiveArea(Vector3 point, long uid, long sessionId, SimulationDistance simulationDistance, float zoneSize)
        {
            Vector3 referencePosition;
            if (uid == sessionId)
            {
                referencePosition = ZNet.instance.GetReferencePosition();
            }
            else
            {
                ZNetPeer peer = ZNet.instance.GetPeer(uid);
                if (peer == null)
                {
                    // An owner id with no connected peer counts as out of range, which lets the
                    // caller reassign the object.
                    return false;
                }
                referencePosition = peer.GetRefPos();
            }

            Vector2s zone = ZoneSystem.GetZone(referencePosition);
            return IsInActiveArea(point, ZoneSystem.GetZonePos(zone), simulationDistance, zoneSize);
        }

        private static bool IsInActiveArea(Vector3 point, Vector3 zonePosition, SimulationDistance simulationDistance, float zoneSize)
        {
            // Height is cleared on the object side before both tests.
            point.y = 0f;
            // Example: with zone size 64, a near distance of 1 gives a box half-width of 64, and
            // any other near distance gives 96.
            float distanceMultiplier = simulationDistance.NearSimulationDistance == 1 ? 1f : 1.5f;
            if (Utils.ChebyshevDistance(zonePosition, point) > distanceMultiplier * zoneSize)
            {
                return false;
            }

            // At near distance 2 in non-classic mode, the 96-wide box is trimmed by a circle of
            // radius 1.75 zones (112 for size 64). This cuts the box corners, which lie about 136
            // away, and squared lengths are compared.
            if (simulationDistance.NearSimulationDistance == 2 && !simulationDistance.IsClassic)
            {
                float radius = zoneSize * 1.75f;
                return (zonePosition - point).sqrMagnitude < radius * radius;
            }

            return true;
        }

        [HarmonyPatch(typeof(Utils), nameof(Utils.ChebyshevDistance), new[] { typeof(Vector3), typeof(Vector3) })]
        private static class ChebyshevDistanceAllocPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Vector3 a, Vector3 b, ref float __result)
            {
                // The result is the largest absolute axis difference, e.g. a=(0,5,10) and
                // b=(3,0,4) give max(3,5,6)=6; returning false skips the original.
                float x = Mathf.Abs(a.x - b.x);
                float y = Mathf.Abs(a.y - b.y);
                float z = Mathf.Abs(a.z - b.z);
                __result = Mathf.Max(Mathf.Max(x, y), z);
                return false;
            }
        }
    }
}
