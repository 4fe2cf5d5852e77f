using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace NordVPO.Patches;

/// <summary>
/// When the object database of the scene (ZNetScene) wakes: tree prefabs get a distance cut-off
/// for their leaf particles, and identical materials of the prefabs become one shared material.
/// </summary>
[HarmonyPatch]
public static class PrefabPatches
{
    internal const float LeafDistance = 100f;

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    [HarmonyPostfix]
    private static void Awake_Postfix(ZNetScene __instance)
    {
        int trees = 0;
        foreach (GameObject prefab in __instance.m_prefabs)
        {
            if (prefab == null || prefab.GetComponent<TreeBase>() == null) continue;
            if (prefab.GetComponentsInChildren<ParticleSystemRenderer>(true).Length == 0) continue;
            if (prefab.GetComponent<LeafParticleCutoff>() == null) prefab.AddComponent<LeafParticleCutoff>();
            trees++;
        }
        int merged = MergeMaterials(__instance.m_prefabs);
        NordVPO.Logger.LogInfo($"Prefabs: leaf particle cut-off on {trees} trees; {merged} duplicate materials merged.");
    }

    // The first material seen with a given look is kept; later identical ones are replaced by it.
    private static int MergeMaterials(List<GameObject> prefabs)
    {
        var shared = new Dictionary<string, Material>();
        int merged = 0;
        foreach (GameObject prefab in prefabs)
        {
            if (prefab == null) continue;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                Material[] materials = renderer.sharedMaterials;
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    Material m = materials[i];
                    if (m == null) continue;
                    string key = Key(m);
                    if (!shared.TryGetValue(key, out Material keep)) { shared[key] = m; continue; }
                    if (keep == m) continue;
                    materials[i] = keep;
                    changed = true;
                    merged++;
                }
                if (changed) renderer.sharedMaterials = materials;
            }
        }
        return merged;
    }

    private static string Key(Material m)
        => m.name + "|" + (m.shader == null ? "" : m.shader.name) + "|" + m.color + "|"
           + (m.mainTexture == null ? 0 : m.mainTexture.GetInstanceID()) + "|" + m.renderQueue;

    /// <summary>
    /// On a tree: its leaf particles are drawn only within LeafDistance of the main camera.
    /// </summary>
    internal sealed class LeafParticleCutoff : MonoBehaviour
    {
        private ParticleSystemRenderer[] _leaves = new ParticleSystemRenderer[0];

        private void Awake()
        {
            _leaves = GetComponentsInChildren<ParticleSystemRenderer>(true);
        }

        private void Update()
        {
            Camera camera = Camera.main;
            if (camera == null) return;
            bool show = (transform.position - camera.transform.position).sqrMagnitude <= LeafDistance * LeafDistance;
            foreach (ParticleSystemRenderer leaf in _leaves)
                if (leaf != null && leaf.enabled != show) leaf.enabled = show;
        }
    }
}
