// The feature switches, ownership release, the building update interval and tiers, and the
// water floater batching.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using NordVPO;
using UnityEngine;
using Xunit;

public class SwitchAndBuildingTests
{
    /// <summary>
    /// Every test starts from a new world.
    /// </summary>
    public SwitchAndBuildingTests() => Nord.NewWorld();

    [Fact]
    public void SwitchedOffFeatureIsNotPatched_FailingClassIsLogged_UnswitchedClassIsPatchedWithWarning()
    {
        // Only the floater patch is switched off; CreateDestroyObjects, which is under a different
        // switch, keeps its patch.
        Assert.True(Nord.Patched(typeof(WaterVolume), nameof(WaterVolume.UpdateFloaters)));
        Nord.Switch("Water floaters batching");
        Assert.False(Nord.Patched(typeof(WaterVolume), nameof(WaterVolume.UpdateFloaters)));
        Assert.True(Nord.Patched(typeof(ZNetScene), nameof(ZNetScene.CreateDestroyObjects)));

        // Uses a separate config file, so the test feature's entry never touches the plug-in's own
        // config. With false, BepInEx does not save the file when it is created.
        var config = new ConfigFile(Path.Combine(TestHost.Root, "switch-test.cfg"), false);
        // BrokenPatch targets a method that WearNTear does not have, so patching this feature has
        // to fail.
        var feature = new Features.Feature { Key = "Test feature", Types = [typeof(BrokenPatch)] };
        feature.Entry = config.Bind("Test", feature.Key, true, "");
        // The feature sits in the shared list only for the PatchEnabled call. The finally block
        // removes it even if patching throws, so later tests never see it.
        Features.All.Add(feature);
        var harmony = new Harmony("test.nordvpo.switches");
        try
        {
            // Scanning this test assembly brings in both BrokenPatch and UnswitchedPatch.
            Features.PatchEnabled(harmony, typeof(SwitchAndBuildingTests).Assembly);
        }
        finally
        {
            Features.All.Remove(feature);
        }
        // A failed class leaves Patched false and logs the class name together with the feature
        // key. UnswitchedPatch belongs to no feature but is still applied, as shown by a postfix
        // owned by this Harmony id.
        Assert.False(feature.Patched);
        Assert.True(TestHost.Logged("Could not apply BrokenPatch (Test feature)"));
        Assert.True(TestHost.Logged($"Patch class {typeof(UnswitchedPatch).FullName} has no feature switch; patching it anyway."));
        Assert.Contains(Harmony.GetPatchInfo(AccessTools.Method(typeof(Location), nameof(Location.GetZoneLocation))).Postfixes,
            p => p.owner == harmony.Id);
        // Removes this test's patches, so GetZoneLocation carries none of them in later tests.
        harmony.UnpatchSelf();
    }

    [Fact]
    public void FasterOwnershipReleaseGivesTheGameOwners()
    {
        ZNet net = ZNet.instance;
        long me = ZDOMan.GetSessionID();
        // The near peer is 40 m from the origin and the away peer 1000 m.
        var near = new ZNetPeer(7001, new Vector3(40f, 0f, 0f));
        var away = new ZNetPeer(7002, new Vector3(1000f, 0f, 0f));
        net.AddPeer(near);
        net.AddPeer(away);
        (Vector3 pos, long owner, bool persistent)[] cases =
        {
            (new Vector3(10f, 0f, 10f), me, true),        // mine, inside my area
            (new Vector3(150f, 0f, 0f), me, true),        // mine, outside my area
            (new Vector3(20f, 5f, 0f), 0L, true),         // nobody's, inside
            (new Vector3(30f, 0f, 0f), away.m_uid, true), // owner far away
            (new Vector3(50f, 0f, 0f), near.m_uid, true), // owner in range
            (new Vector3(5f, 0f, 5f), 999L, true),        // owner not connected
            (new Vector3(1f, 0f, 1f), 0L, false),         // not persistent
            (new Vector3(90f, 0f, 90f), 0L, true),        // in the square, outside the circle
        };
        // Each case gets its own ZDO at its position, all created with the same second argument,
        // 1.
        var zdos = cases.Select(c => ZDOMan.instance.CreateNewZDO(c.pos, 1)).ToArray();

        // Resets every owner and persistence flag before releasing, so both calls start from the
        // same state. It releases first for this session around the origin, then for the near peer
        // around its reference position, and returns the owners in case order.
        long[] Release()
        {
            for (int i = 0; i < cases.Length; i++)
            {
                zdos[i].SetOwner(cases[i].owner);
                zdos[i].Persistent = cases[i].persistent;
            }
            ZDOMan.instance.ReleaseNearbyZDOS(Vector3.zero, me);
            ZDOMan.instance.ReleaseNearbyZDOS(near.GetRefPos(), near.m_uid);
            return zdos.Select(z => z.GetOwner()).ToArray();
        }

        // The first pass runs with the patch. Switching it off makes the second pass use the
        // game's own method, and the owners from both passes must match.
        long[] patched = Release();
        Nord.Switch("Faster ownership release");
        long[] game = Release();
        Assert.Equal(game, patched);
        // The second release is the near peer's: it takes what is free in its own area.
        Assert.Equal(new[] { me, near.m_uid, me, me, near.m_uid, me, 0L, near.m_uid }, patched);
    }

    [Fact]
    public void BuildingPassesRunAtTheGlobalInterval()
    {
        // With a 3 s interval, one frame with a piece present puts the updater to sleep until now
        // + 3 s.
        Nord.Entry<float>("6 - Building updates", "Building update interval (seconds)").Value = 3f;
        var updater = new GameObject("_Updater").AddComponent<WearNTearUpdater>();
        Nord.At<WearNTear>(Vector3.zero);
        TestHost.Frames(1);
        Assert.Equal(Time.time + 3f, updater.m_sleepUntilNext);

        // The 3 s frame lets the old 3 s sleep run out. The next pass then picks up the new 1 s
        // interval.
        Nord.Entry<float>("6 - Building updates", "Building update interval (seconds)").Value = 1f;
        TestHost.Frames(1, 3f);
        Assert.Equal(Time.time + 1f, updater.m_sleepUntilNext);
    }

    [Fact]
    public void DistanceTiersSkipFarPiecesOnMostPassesAndNearPiecesNever()
    {
        Nord.LocalPlayer(Vector3.zero);
        // Without an updater object no building pass runs at all.
        new GameObject("_Updater").AddComponent<WearNTearUpdater>();
        // Hanging pieces with nothing to rest on break on the first pass that updates them.
        WearNTear[] near = Enumerable.Range(0, 3).Select(i => Nord.At<WearNTear>(new Vector3(3f * i - 3f, 2f, 0f))).ToArray();
        // 30 far pieces spaced 3 m apart starting 300 m out, while the near ones are at x -3, 0
        // and 3.
        WearNTear[] far = Enumerable.Range(0, 30).Select(i => Nord.At<WearNTear>(new Vector3(300f + 3f * i, 5f, 0f))).ToArray();
        // Destroyed Unity objects compare equal to null. After 2 frames every near piece is gone
        // but fewer than 10 of the 30 far ones.
        TestHost.Frames(2);
        Assert.All(near, p => Assert.True(p == null));
        Assert.True(far.Count(p => p == null) < 10);
        // 110 more frames of 0.1 s (11 s) are enough for every far piece to get its pass.
        TestHost.Frames(110, 0.1f);
        Assert.All(far, p => Assert.True(p == null));
    }

    [Fact]
    public void WaterFloatersAreUpdatedOncePerFrame()
    {
        // Volume a holds "both"; volume b holds "both" and "one".
        WaterVolume a = Nord.At<WaterVolume>(Vector3.zero), b = Nord.At<WaterVolume>(new Vector3(0f, 0.5f, 0f));
        Floater both = Nord.At<Floater>(new Vector3(1f, 0f, 1f)), one = Nord.At<Floater>(new Vector3(5f, 0f, 1f));
        a.Enter(both);
        b.Enter(both);
        b.Enter(one);
        TestHost.Frames(2);
        // After 2 frames each floater has exactly 2 updates, one per frame, even though "both" is
        // in two volumes.
        Assert.Equal(2, both.Updates);
        Assert.Equal(2, one.Updates);
        // The level that "both" receives is volume a's surface at its position.
        Assert.Equal(a.GetWaterSurface(both.transform.position), both.Level);

        // With batching switched off, one more frame adds 2 updates to "both", one from each
        // volume, which gives 4.
        Nord.Switch("Water floaters batching");
        TestHost.Frames(1);
        Assert.Equal(4, both.Updates);
    }
}

/// <summary>
/// Counts SetLiquidLevel calls and keeps the last level, so a test can see how often a water volume
/// updated it and with what value.
/// </summary>
public class Floater : MonoBehaviour, IWaterInteractable
{
    public int Updates;
    public float Level;

    public void SetLiquidLevel(float level, LiquidType type, Component liquidObj)
    {
        Updates++;
        Level = level;
    }

    public Transform GetTransform() => transform;
}

/// <summary>
/// "NoSuchMethod" does not exist on WearNTear, so Harmony cannot apply this class.
/// </summary>
[HarmonyPatch(typeof(WearNTear), "NoSuchMethod")]
internal static class BrokenPatch
{
    [HarmonyPrefix]
    private static void Prefix() { }
}

/// <summary>
/// This class is in no feature's Types, and its postfix does nothing. It exists only to be found
/// and patched with a warning.
/// </summary>
[HarmonyPatch(typeof(Location), nameof(Location.GetZoneLocation))]
internal static class UnswitchedPatch
{
    [HarmonyPostfix]
    private static void Postfix() { }
}
