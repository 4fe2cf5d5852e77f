using HarmonyLib;
using UnityEngine;

namespace NordVPO.Patches;

/// <summary>
/// Grass render order: the materials of the grass and clutter prefabs are drawn in the alpha-test
/// queue, right after the opaque geometry, instead of the queue their shader gives them.
/// </summary>
[HarmonyPatch]
public static class ClutterSystemRenderQueuePatch
{
    internal const int GrassQueue = 2450;

    [HarmonyPatch(typeof(ClutterSystem), "Awake")]
    [HarmonyPostfix]
    private static void Awake_Postfix(ClutterSystem __instance)
    {
        foreach (ClutterSystem.Clutter clutter in __instance.m_clutter)
        {
            if (clutter.m_prefab == null) continue;
            foreach (Renderer renderer in clutter.m_prefab.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null) material.renderQueue = GrassQueue;
        }
    }
}
