using System.Collections.Generic;
using HarmonyLib;
using NordVPO.Profiling;
using UnityEngine;

namespace NordVPO.Patches;

/// <summary>
/// Building support cache: a piece keeps the support it last computed until a piece near it is
/// placed, removed or damaged, or a neighbour's own support changes. Broken and removed pieces
/// are counted for the profiler.
/// </summary>
[HarmonyPatch]
public static class WearNTearPatches
{
    // Wider than the distance over which one piece supports another, so every neighbour is reached.
    internal const float NeighbourRange = 4f;

    private static readonly HashSet<WearNTear> Cached = new();
    private static bool _removing;

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
    [HarmonyPrefix]
    private static bool UpdateSupport_Prefix(WearNTear __instance, out float __state)
    {
        __state = __instance.m_support;
        // A cached piece skips the calculation and keeps its support.
        return !Cached.Contains(__instance);
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
    [HarmonyPostfix]
    private static void UpdateSupport_Postfix(WearNTear __instance, float __state)
    {
        if (Cached.Contains(__instance)) return;
        // A changed support changes what this piece gives its neighbours, so they recompute too.
        if (__instance.m_support != __state) Invalidate(__instance);
        Cached.Add(__instance);
    }

    [HarmonyPatch(typeof(WearNTear), "Awake")]
    [HarmonyPostfix]
    private static void Awake_Postfix(WearNTear __instance) => Invalidate(__instance);

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.OnDestroy))]
    [HarmonyPostfix]
    private static void OnDestroy_Postfix(WearNTear __instance)
    {
        Cached.Remove(__instance);
        Invalidate(__instance);
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
    [HarmonyPostfix]
    private static void ApplyDamage_Postfix(WearNTear __instance)
    {
        Cached.Remove(__instance);
        Invalidate(__instance);
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Remove))]
    [HarmonyPrefix]
    private static void RPC_Remove_Prefix() => _removing = true;

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_Remove))]
    [HarmonyPostfix]
    private static void RPC_Remove_Postfix() => _removing = false;

    // Destroy runs for a piece that broke and, inside RPC_Remove, for one a player removed.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Destroy))]
    [HarmonyPrefix]
    private static void Destroy_Prefix(WearNTear __instance)
    {
        FrameProfiler.NoteBroken(_removing);
        FrameProfiler.NoteDestroyed(Utils.GetPrefabName(__instance.gameObject));
    }

    // Drops the cached support of the pieces near this one (not of the piece itself).
    private static void Invalidate(WearNTear piece)
    {
        if (Cached.Count == 0) return;
        Vector3 pos = piece.transform.position;
        Cached.RemoveWhere(other => other != piece
            && (other == null || (other.transform.position - pos).sqrMagnitude <= NeighbourRange * NeighbourRange));
    }
}
