using System.Reflection;
using BepInEx;
using HarmonyLib;
using NordVPO.Patches;
using NordVPO.Profiling;

namespace NordVPO;

/// <summary>
/// The plug-in: binds the settings, checks for Valheim Enhanced Edition, applies the switched-on
/// patch classes and adds the components that run every frame.
/// </summary>
[BepInPlugin(Guid, "NordVPO", "0.1.28")]
[BepInDependency(VeeCompat.VeeId, BepInDependency.DependencyFlags.SoftDependency)]
public sealed class Plugin : BaseUnityPlugin
{
    internal const string Guid = "talretro.nordvpo";

    internal static Harmony? HarmonyInstance;

    private void Awake()
    {
        // Inside this class Logger is BepInEx's log source; NordVPO.Logger hands it on to the rest.
        NordVPO.Logger.Init(Logger);
        Features.BindConfig(Config);
        FrameProfiler.BindConfig(Config);
        VeeCompat.BindConfig(Config);
        WearNTearUpdaterPatch.BindConfig(Config);
        ParticleCuller.BindConfig(Config);
        ShadowTuning.BindConfig(Config);
        GcTuning.BindConfig(Config);
        // After VeeCompat.BindConfig and before patching: its stand-down decides whether the water
        // floater patch is applied.
        VeeCompat.Detect();
        HarmonyInstance = new Harmony(Guid);
        Features.PatchEnabled(HarmonyInstance, Assembly.GetExecutingAssembly());
        NordVPO.Logger.LogInfo("Features " + Features.Summary());
        gameObject.AddComponent<GcTuning>();
        gameObject.AddComponent<ParticleCuller>();
        gameObject.AddComponent<ShadowTuning>();
        gameObject.AddComponent<FrameProfiler>();
    }

    private void Update()
    {
        VeeCompat.Tick();
    }

    private void OnDestroy()
    {
        HarmonyInstance?.UnpatchSelf();
    }
}
