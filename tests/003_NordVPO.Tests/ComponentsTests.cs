// The components the start adds: particle culling, shadow caps, the heap reserve and the
// garbage collection plan.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using NordVPO;
using UnityEngine;
using UnityEngine.Scripting;
using Xunit;

public class ComponentsTests
{
    public ComponentsTests() => Nord.NewWorld();

    private static ConfigEntry<T> Gc<T>(string key) => Nord.Entry<T>("9 - Memory and garbage collection", key);

    private static int ManualCollections() => int.Parse(Regex.Match(GcTuning.Describe(), @"manual collections (\d+)").Groups[1].Value);

    [Fact]
    public void FarParticlesAreHidden_ShownAgainInside90Percent_AndAllShownWhenSwitchedOff()
    {
        Nord.MainCamera(Vector3.zero);
        ParticleSystemRenderer far = Nord.At<ParticleSystemRenderer>(new Vector3(200f, 0f, 0f), "Smoke");
        ParticleSystemRenderer near = Nord.At<ParticleSystemRenderer>(new Vector3(50f, 0f, 0f), "Sparks");
        ConfigEntry<bool> on = Nord.Entry<bool>("7 - Particle culling", "Hide far particles (experimental)");
        on.Value = true;
        // The list of particle systems is refreshed every 2 s.
        TestHost.Frames(25, 0.1f);
        Assert.False(far.enabled);
        Assert.True(near.enabled);

        far.transform.position = new Vector3(115f, 0f, 0f);
        TestHost.Frames(2);
        Assert.False(far.enabled);
        far.transform.position = new Vector3(100f, 0f, 0f);
        TestHost.Frames(2);
        Assert.True(far.enabled);

        near.transform.position = new Vector3(500f, 0f, 0f);
        TestHost.Frames(2);
        Assert.False(near.enabled);
        on.Value = false;
        TestHost.Frames(1);
        Assert.True(near.enabled);
    }

    [Fact]
    public void ShadowDistanceAndCascadesAreCapped_AndZeroRestoresTheGamesValues()
    {
        float distance = QualitySettings.shadowDistance;
        int cascades = QualitySettings.shadowCascades;
        Nord.Entry<float>("8 - Shadows", "Shadow distance (m)").Value = 60f;
        Nord.Entry<int>("8 - Shadows", "Shadow cascades").Value = 3;
        TestHost.Frames(6, 0.1f);
        Assert.Equal(60f, QualitySettings.shadowDistance);
        Assert.Equal(2, QualitySettings.shadowCascades);

        Nord.Entry<float>("8 - Shadows", "Shadow distance (m)").Value = 0f;
        Nord.Entry<int>("8 - Shadows", "Shadow cascades").Value = 0;
        TestHost.Frames(6, 0.1f);
        Assert.Equal(distance, QualitySettings.shadowDistance);
        Assert.Equal(cascades, QualitySettings.shadowCascades);

        // A setting left at 0 is the game's: a change the game makes to it stays.
        Nord.Entry<float>("8 - Shadows", "Shadow distance (m)").Value = 90f;
        TestHost.Frames(6, 0.1f);
        QualitySettings.shadowCascades = 2;
        TestHost.Frames(15, 0.1f);
        Assert.Equal(2, QualitySettings.shadowCascades);
        // Capped and uncapped later, it comes back to the game's value of then.
        Nord.Entry<int>("8 - Shadows", "Shadow cascades").Value = 1;
        TestHost.Frames(6, 0.1f);
        Assert.Equal(1, QualitySettings.shadowCascades);
        Nord.Entry<int>("8 - Shadows", "Shadow cascades").Value = 0;
        TestHost.Frames(6, 0.1f);
        Assert.Equal(2, QualitySettings.shadowCascades);
    }

    [Fact]
    public void TheReserveIsAllocatedAndReleasedWithItsLogLine_ZeroDoesNothing()
    {
        // The tests start with a reserve of 0, so it has not run yet.
        TestHost.Frames(5);
        Assert.DoesNotContain(TestHost.Log, l => l.Contains("Reserved "));

        Gc<int>("Reserve extra memory at start (MB)").Value = 64;
        int collections = GC.CollectionCount(2);
        TestHost.Frames(3);
        Match m = Regex.Match(string.Join("\n", TestHost.Log), @"Reserved 64 MB: heap (\d+) -> (\d+) while held -> (\d+) MB after release");
        Assert.True(m.Success);
        Assert.True(int.Parse(m.Groups[2].Value) >= 64);
        Assert.True(GC.CollectionCount(2) > collections);

        // As after a restart, a reserve larger than the process may allocate ends with what it
        // got and hands it back.
        Traverse.Create(Nord.Plugin.GetComponent<GcTuning>()).Field("_reserved").SetValue(0L);
        Traverse.Create(typeof(GcTuning)).Field("_reserveDone").SetValue(false);
        Gc<int>("Reserve extra memory at start (MB)").Value = 2048;
        TestHost.ClearLog();
        TestHost.Frames(70);
        m = Regex.Match(string.Join("\n", TestHost.Log), @"Reserved (\d+) MB: heap \d+ -> \d+ while held");
        Assert.True(m.Success);
        Assert.InRange(int.Parse(m.Groups[1].Value), 64, 1023);
        Assert.DoesNotContain("last error", GcTuning.Describe());
        // The heap it leaves committed goes back, for the tests after this one.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, true, true);
    }

    [Fact]
    public void ManualCollectsInSlicesOverTheLimitAndFullyOnLoadingScreens_GameHandsBack_CollectionsAreLogged()
    {
        Nord.LocalPlayer(Vector3.zero);
        Gc<bool>("Log garbage collections").Value = true;
        Gc<int>("Manual: collect when the heap passes (MB)").Value = 256;
        Gc<GcTuning.GcPlan>("Garbage collection plan").Value = GcTuning.GcPlan.Manual;
        TestHost.Frames(1);
        Assert.Equal(GarbageCollector.Mode.Manual, GarbageCollector.GCMode);
        Assert.True(TestHost.Logged("Garbage collection set to Manual"));

        // 320 MB in use: over the limit, a collection starts and takes a slice each frame.
        byte[][] ballast = Enumerable.Range(0, 40).Select(_ => new byte[8 << 20]).ToArray();
        int before = ManualCollections();
        TestHost.Frames(1, 3f);
        Assert.True(TestHost.Logged("Manual collection started by NordVPO: reason heap limit"));
        Assert.Equal(before, ManualCollections());
        TestHost.Frames(GC.MaxGeneration);
        Assert.Equal(before + 1, ManualCollections());

        // No local player is a loading screen: one full collection at once.
        UnityEngine.Object.DestroyImmediate(Player.m_localPlayer.gameObject);
        Gc<int>("Manual: collect when the heap passes (MB)").Value = 16384;
        int full = GC.CollectionCount(2);
        TestHost.Frames(1, 8.5f);
        Assert.True(TestHost.Logged("Manual collection started by NordVPO: reason loading screen"));
        Assert.Equal(before + 2, ManualCollections());
        Assert.True(GC.CollectionCount(2) > full);
        GC.KeepAlive(ballast);

        Gc<GcTuning.GcPlan>("Garbage collection plan").Value = GcTuning.GcPlan.Game;
        TestHost.Frames(5);
        Assert.Equal(GarbageCollector.Mode.Enabled, GarbageCollector.GCMode);
        Assert.True(TestHost.Logged("Garbage collection back to the game's own (automatic)."));
        Assert.True(TestHost.Logged("started by NordVPO; heap in use"));
        GC.Collect();
        TestHost.Frames(1);
        Assert.True(TestHost.Logged("started by the game or another mod; heap in use"));
    }
}
