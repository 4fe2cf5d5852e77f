using System.Collections.Generic;
using HarmonyLib;
using NordVPO.Profiling;
using UnityEngine;

namespace NordVPO.Patches.ObjectManagement;

/// <summary>
/// Object streaming: replaces ZNetScene.CreateDestroyObjects. The objects of the ZDOs around the
/// reference position are created nearest first, a budget per frame, and removed when their ZDO
/// leaves the area. A loading screen that lasts longer than SafetyNetSeconds gets everything near
/// the player created at once, so the game's wait for the area ends.
/// </summary>
[HarmonyPatch]
public static class ZNetSceneObjectManagementPatch
{
    internal const int CreatePerFrame = 20;
    internal const int CreatePerFrameLoading = 100;
    internal const float SafetyNetSeconds = 10f;

    private static readonly List<ZDO> Near = new();
    private static readonly List<ZDO> Distant = new();
    private static readonly HashSet<ZDO> InArea = new();
    private static readonly List<ZDO> Missing = new();
    private static readonly List<ZDO> Leaving = new();
    private static float _loadingSince = -1f;
    private static bool _safetyNetSpawned;

    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects))]
    [HarmonyPrefix]
    private static bool CreateDestroyObjects_Prefix(ZNetScene __instance)
    {
        Vector3 refPos = ZNet.instance.GetReferencePosition();
        Near.Clear();
        Distant.Clear();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(refPos), ZNet.instance.GetSyncedSimulationDistance(), Near, Distant);
        InArea.Clear();
        InArea.UnionWith(Near);
        InArea.UnionWith(Distant);
        CreateNearestFirst(__instance, refPos, Budget(__instance));
        RemoveLeaving(__instance);
        return false;
    }

    // The loading screen decides the budget; its end is a join, which may rebuild VEE's merged buildings.
    private static int Budget(ZNetScene scene)
    {
        if (!scene.InLoadingScreen())
        {
            if (_loadingSince >= 0f)
            {
                _loadingSince = -1f;
                VeeCompat.RequestRemerge(_safetyNetSpawned);
            }
            return CreatePerFrame;
        }
        if (_loadingSince < 0f)
        {
            _loadingSince = Time.realtimeSinceStartup;
            _safetyNetSpawned = false;
        }
        if (Time.realtimeSinceStartup - _loadingSince < SafetyNetSeconds) return CreatePerFrameLoading;
        if (!_safetyNetSpawned)
        {
            _safetyNetSpawned = true;
            NordVPO.Logger.LogWarning($"The loading screen has lasted {SafetyNetSeconds:0} s; creating everything near the player at once.");
        }
        return int.MaxValue;
    }

    private static void CreateNearestFirst(ZNetScene scene, Vector3 refPos, int budget)
    {
        Missing.Clear();
        foreach (ZDO zdo in InArea)
            if (!scene.m_instances.ContainsKey(zdo)) Missing.Add(zdo);
        if (Missing.Count == 0) return;
        Missing.Sort((a, b) => (a.GetPosition() - refPos).sqrMagnitude.CompareTo((b.GetPosition() - refPos).sqrMagnitude));
        // Only objects actually created count against the budget: a ZDO without a prefab stays missing.
        int created = 0;
        for (int i = 0; i < Missing.Count && created < budget; i++)
            if (scene.CreateObject(Missing[i]) != null) created++;
    }

    private static void RemoveLeaving(ZNetScene scene)
    {
        Leaving.Clear();
        foreach (KeyValuePair<ZDO, ZNetView> pair in scene.m_instances)
            if (!InArea.Contains(pair.Key)) Leaving.Add(pair.Key);
        foreach (ZDO zdo in Leaving)
        {
            ZNetView view = scene.m_instances[zdo];
            scene.m_instances.Remove(zdo);
            if (view == null) continue;
            VeeCompat.NotifyRemoved(view);
            FrameProfiler.NoteDestroyed(Utils.GetPrefabName(view.gameObject));
            view.ResetZDO();
            Object.Destroy(view.gameObject);
            // As in the game: a temporary object this client owns goes with its object.
            if (!zdo.Persistent && zdo.IsOwner()) ZDOMan.instance.DestroyZDO(zdo);
        }
    }
}
