using HarmonyLib;
using Unity.Burst;
using UnityEngine;

namespace NordVPO.Patches.Water
{
    /// <summary>
    /// Fast wave math: WaterVolume.CalcWave runs through NordVPO's own static wave function, compiled
    /// by Burst where the game ships it. It gives the game's heights.
    /// </summary>
    [HarmonyPatch]
    [BurstCompile]
    public static class BurstedCalcWavePatch
    {
        [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.CalcWave))]
        [HarmonyPrefix]
        private static bool CalcWave_Prefix(Vector3 worldPos, float depth, float waterTime, float waveFactor, ref float __result)
        {
            __result = CalcWave(worldPos.x, worldPos.z, depth, waterTime, waveFactor);
            return false;
        }

        /// <summary>
        /// The game's three waves, on plain floats.
        /// </summary>
        [BurstCompile]
        public static float CalcWave(float x, float z, float depth, float waterTime, float waveFactor)
        {
            float time = waterTime / 20f;
            float a = Wave(x, z, time, 10f, 0.04f, 8f, 1f, 0f, 0.5f);
            float b = Wave(x, z, time, 14.123f, 0.08f, 6f, 0.5f, 0.7f, 0.5f);
            float c = Wave(x, z, time, 22.312f, 0.1f, 4f, -0.3f, 1f, 0.1f);
            return (a + b + c) * Mathf.Clamp01(depth / 2f) * waveFactor;
        }

        private static float Wave(float x, float z, float time, float waveSpeed, float waveLength, float height, float dirX, float dirZ, float sharpness)
        {
            float along = x * dirX + z * dirZ;
            float wave = (Mathf.Sin((along + time * waveSpeed) * waveLength) + 1f) / 2f;
            return Mathf.Pow(wave, sharpness + 1f) * height * 0.5f;
        }
    }
}
