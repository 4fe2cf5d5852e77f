using HarmonyLib;
using UnityEngine;

namespace NordVPO.Patches;

/// <summary>
/// Light flicker batching: the first LightFlicker update of a frame updates every flickering light
/// in one loop, with the game's own formula; the other lights' updates of that frame are skipped.
/// </summary>
[HarmonyPatch]
public static class VPOLightFlicker
{
    private static int _frame = -1;

    [HarmonyPatch(typeof(LightFlicker), nameof(LightFlicker.CustomUpdate))]
    [HarmonyPrefix]
    private static bool CustomUpdate_Prefix(float time)
    {
        if (_frame == Time.frameCount) return false;
        _frame = Time.frameCount;
        foreach (LightFlicker flicker in LightFlicker.Instances)
        {
            if (flicker == null || flicker.m_light == null || !flicker.isActiveAndEnabled) continue;
            float t = time * flicker.m_flickerSpeed + flicker.m_offset;
            float noise = Mathf.Sin(t) * Mathf.Sin(t * 0.56436f) * Mathf.Cos(t * 0.758348f);
            flicker.m_light.intensity = flicker.m_baseIntensity * (1f + noise * flicker.m_flickerIntensity);
            flicker.transform.localPosition = flicker.m_basePosition + new Vector3(noise, Mathf.Sin(t * 0.3f) * noise, -noise) * flicker.m_movement;
        }
        return false;
    }
}
