using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace NordVPO;

/// <summary>
/// Best-effort checks for other mods. Everything here is optional.
/// </summary>
[HarmonyPatch]
internal static class ModCompatibility
{
    /// <summary>
    /// True only when BepInEx has loaded a plugin with this GUID.
    /// </summary>
    internal static bool IsHDTerrainPresent => Chainloader.PluginInfos.ContainsKey("Badgers.ValheimHDTerrain");

    internal static void Initialize()
    {
    }

    /// <summary>
    /// Keeps this method from being inlined or optimized, so it stays a separate call.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static void InitTerrainCompat()
    {
    }
}
