// Working with the other performance mod (its stand-in, loaded beside 003 from the start).
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using NordVPO;
using PerfMod;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests the compatibility settings with the other performance mod loaded alongside: floater
/// ownership, reporting removed objects to its zone cache, and switching its merged buildings off
/// and on after a join.
/// </summary>
public class CompatTests
{
    public CompatTests() => Nord.NewWorld();

    /// <summary>
    /// Reads a NordVPO entry from the "5 - Compatibility" section.
    /// </summary>
    private static ConfigEntry<T> Compat<T>(string key) => Nord.Entry<T>("5 - Compatibility", key);

    private static ZNetView[] Rocks(int count, Vector3 at)
    {
        // Registers the Rock prefab once, then places the ZDOs 1 m apart along x.
        if (ZNetScene.instance.GetPrefab("Rock") == null) ZNetScene.instance.AddPrefab(Nord.Prefab("Rock", typeof(ZNetView)));
        ZDO[] zdos = Enumerable.Range(0, count).Select(i => ZDOMan.instance.CreateNewZDO(at + new Vector3(i, 0f, 0f), "Rock".GetStableHashCode())).ToArray();
        // Created by the object streaming, then filed by the other mod at the start of the next frame.
        TestHost.Frames(2);
        // The views that the streaming created for these ZDOs.
        return zdos.Select(ZNetScene.instance.FindInstance).ToArray();
    }

    // The other mod's "Merged buildings / Enabled" as its config file on disk has it.
    private static string MergedInFile()
    {
        string text = File.ReadAllText(PerfModPlugin.MergedEnabled.ConfigFile.ConfigFilePath);
        // Reads from the "[Merged buildings]" header onward and returns its first "Enabled = "
        // line, so the value on disk shows even while memory differs.
        string section = text.Substring(text.IndexOf("[Merged buildings]"));
        return section.Split('\n').First(l => l.StartsWith("Enabled = ")).Trim();
    }

    [Fact]
    public void WaterFloatersStayWithNordVPO_TheOtherModsSwitchIsOffInMemoryOnly_AndTurnedOffAgain()
    {
        ConfigEntry<bool> fast = PerfModPlugin.FastFloaters;
        // The other mod's FastFloaters is off in memory but still true in its config file, and
        // NordVPO's floater patch is in place.
        Assert.False(fast.Value);
        Assert.Contains("FastFloaters = true", File.ReadAllText(fast.ConfigFile.ConfigFilePath));
        Assert.True(Nord.Patched(typeof(WaterVolume), nameof(WaterVolume.UpdateFloaters)));

        // Setting it back to true is undone at once and logged, and the file stays unchanged.
        fast.Value = true;
        Assert.False(fast.Value);
        Assert.Contains("FastFloaters = true", File.ReadAllText(fast.ConfigFile.ConfigFilePath));
        Assert.True(TestHost.Logged("FastFloaters was switched on; turning it off again"));
    }

    [Fact]
    public void WithTheOtherModAsOwner_FloaterBatchingIsNotApplied_AndTheLogSaysSo()
    {
        Compat<VeeCompat.FloaterOwner>("Water floaters, when Valheim Enhanced Edition is installed").Value = VeeCompat.FloaterOwner.VEE;
        try
        {
            // What the start does after a restart with this setting.
            VeeCompat.Detect();
            Nord.Switch();
            Assert.True(TestHost.Logged("Water floaters are left to VEE."));
            Assert.True(TestHost.Logged("Water floaters batching: left to Valheim Enhanced Edition, as set in 5 - Compatibility."));
            Assert.False(Nord.Patched(typeof(WaterVolume), nameof(WaterVolume.UpdateFloaters)));
        }
        finally
        {
            // The owner goes back to NordVPO and the features restart, so later tests find the
            // floater patch again.
            Compat<VeeCompat.FloaterOwner>("Water floaters, when Valheim Enhanced Edition is installed").Value = VeeCompat.FloaterOwner.NordVPO;
            Nord.Switch();
        }
    }

    [Fact]
    public void AMissingFastFloatersEntryIsWarned()
    {
        // A config file with no Water / FastFloaters entry only produces a warning.
        VeeCompat.TakeOverFloaters(new ConfigFile(Path.Combine(TestHost.Root, "without-floaters.cfg"), false));
        Assert.True(TestHost.Logged("Water / FastFloaters setting was not found; both mods may update water floaters."));
    }

    [Fact]
    public void ObjectsTheStreamingRemovesReachTheOtherModsZoneCache_TheFirstErrorTurnsTheBridgeOff()
    {
        Player player = Nord.LocalPlayer(Vector3.zero);
        ZNetView[] rocks = Rocks(3, Vector3.zero);
        // Once filed by the other mod, all three rocks are held in its zone cache.
        Assert.All(rocks, v => Assert.True(ZoneUnload.Holds(v)));
        // Moving the player 3000 m away makes the streaming remove the rocks, and the cache lets
        // them go.
        player.transform.position = new Vector3(3000f, 0f, 0f);
        TestHost.Frames(1);
        Assert.All(rocks, v => Assert.False(ZoneUnload.Holds(v)));

        // Switched off, removals are not told.
        ConfigEntry<bool> tell = Compat<bool>("Valheim Enhanced Edition: tell it about removed objects");
        tell.Value = false;
        // The rocks are made near the player, who then leaves. They are removed, but with the
        // bridge off the cache still holds them.
        ZNetView[] kept = Rocks(2, player.transform.position);
        player.transform.position = Vector3.zero;
        TestHost.Frames(1);
        Assert.All(kept, v => Assert.True(ZoneUnload.Holds(v)));

        // An object the cache never filed makes Forget throw: one warning, and the bridge stays off.
        tell.Value = true;
        ZNetView stray = Nord.At<ZNetView>(Vector3.zero, "Stray");
        VeeCompat.NotifyRemoved(stray);
        // Two removals of an unfiled object give one warning, because the first failure turns the
        // bridge off.
        VeeCompat.NotifyRemoved(stray);
        Assert.Single(TestHost.Log, l => l.Contains("Valheim Enhanced Edition bridge turned off after an error"));
        ZNetView[] later = Rocks(2, Vector3.zero);
        player.transform.position = new Vector3(3000f, 0f, 0f);
        TestHost.Frames(1);
        // Later removals are no longer reported, so the cache keeps these rocks.
        Assert.All(later, v => Assert.True(ZoneUnload.Holds(v)));
    }

    [Fact]
    public void AfterAJoinMergedBuildingsGoOff4sLaterAndOn2sAfter_WithoutSaving_NeverDoesNothing()
    {
        // Lets a switch that an earlier join scheduled run out; the loading screen is up meanwhile.
        TestHost.Frames(65, 0.1f);
        ConfigEntry<bool> merged = PerfModPlugin.MergedEnabled;
        Assert.True(merged.Value);
        Nord.LocalPlayer(Vector3.zero);
        TestHost.Frames(1);
        Assert.True(TestHost.Logged("Merged buildings will be rebuilt in 4 s"));
        // 3.8 s after the join, merged buildings are still on; at 4.2 s they are off.
        TestHost.Frames(38, 0.1f);
        Assert.True(merged.Value);
        TestHost.Frames(4, 0.1f);
        Assert.False(merged.Value);
        // The other mod's file still says Enabled = true, so the switch is made only in memory.
        Assert.Equal("Enabled = true", MergedInFile());
        // 2.1 s later merged buildings are back on.
        TestHost.Frames(21, 0.1f);
        Assert.True(merged.Value);
        Assert.True(TestHost.Logged("Merged buildings switched back on."));

        // With Never set, a new local player and 7 s bring no merged-buildings message, and the
        // setting stays on.
        Compat<VeeCompat.RemergeWhen>("Rebuild VEE merged buildings after joining (experimental)").Value = VeeCompat.RemergeWhen.Never;
        Object.DestroyImmediate(Player.m_localPlayer.gameObject);
        TestHost.Frames(1);
        Nord.LocalPlayer(Vector3.zero);
        TestHost.ClearLog();
        TestHost.Frames(70, 0.1f);
        Assert.DoesNotContain(TestHost.Log, l => l.Contains("Merged buildings"));
        Assert.True(merged.Value);
    }
}
