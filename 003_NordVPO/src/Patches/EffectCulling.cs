using HarmonyLib;
using UnityEngine;

namespace NordVPO.Patches;

/// <summary>
/// Effect draw distance: the particle renderers of an effect created farther than MaxDistance from
/// the main camera are switched off, so the effect is not drawn. Its sounds and lights stay.
/// </summary>
[HarmonyPatch]
public static class EffectCulling
{
    internal const float MaxDistance = 288f;

    [HarmonyPatch(typeof(EffectList), nameof(EffectList.Create))]
    [HarmonyPostfix]
    private static void Create_Postfix(GameObject[] __result)
    {
        Camera camera = Camera.main;
        if (camera == null || __result == null) return;
        Vector3 eye = camera.transform.position;
        foreach (GameObject effect in __result)
        {
            if (effect == null || (effect.transform.position - eye).sqrMagnitude <= MaxDistance * MaxDistance) continue;
            foreach (ParticleSystemRenderer renderer in effect.GetComponentsInChildren<ParticleSystemRenderer>())
                renderer.enabled = false;
        }
    }
}
