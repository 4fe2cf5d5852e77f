using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NordVPO.Patches;

/// <summary>
/// Distant sound muting: a sound source farther from the listener (the main camera) than its
/// hearing range is muted, and unmuted when it comes back in range. Sources the game muted itself
/// are left alone.
/// </summary>
[HarmonyPatch]
public static class ZSFXVirtualizationPatch
{
    private static readonly HashSet<AudioSource> Muted = new();

    [HarmonyPatch(typeof(ZSFX), nameof(ZSFX.CustomUpdate))]
    [HarmonyPostfix]
    private static void CustomUpdate_Postfix(ZSFX __instance)
    {
        AudioSource source = __instance.m_audioSource;
        Camera listener = Camera.main;
        if (source == null || listener == null) return;
        float range = source.maxDistance;
        bool outOfRange = (source.transform.position - listener.transform.position).sqrMagnitude > range * range;
        if (outOfRange)
        {
            if (source.mute) return;
            source.mute = true;
            Muted.Add(source);
        }
        else if (Muted.Remove(source))
        {
            source.mute = false;
        }
    }
}
