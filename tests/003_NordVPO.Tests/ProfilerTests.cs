// The profiler run and its report, and the frame-time overlay.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using NordVPO.Profiling;
using UnityEngine;
using Xunit;

public class ProfilerTests
{
    /// <summary>
    /// The Harmony owner id that Hooks() filters on, so patches from any other owner in the process
    /// are never counted as profiler hooks.
    /// </summary>
    private const string HookOwner = "talretro.nordvpo.profiler";

    /// <summary>
    /// xUnit builds a new instance for every test, so each fact starts in a new world with the run
    /// length at 10 s. The first test checks for that 10 s in its "measuring" log line.
    /// </summary>
    public ProfilerTests()
    {
        Nord.NewWorld();
        Nord.Entry<int>("4 - Profiler", "Run length (seconds)").Value = 10;
    }

    /// <summary>
    /// Holds the key for exactly one frame and then lets it go. Each call is therefore one press,
    /// and two calls in a row make two separate presses.
    /// </summary>
    private static void Press(KeyCode key)
    {
        Input.SetKey(key, true);
        TestHost.Frames(1);
        Input.SetKey(key, false);
    }

    /// <summary>
    /// Counts the patched methods that have at least one patch under HookOwner. When GetPatchInfo
    /// returns null, the "== true" comparison turns that into false, so the method is not counted.
    /// </summary>
    private static int Hooks() => Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m)?.Owners.Contains(HookOwner) == true);

    /// <summary>
    /// Joins all the strings in GUI.Shown into one text, so a test can search it with Contains or
    /// Matches.
    /// </summary>
    private static string OnScreen() => string.Join("\n", GUI.Shown);

    // F11, then frames until the run has counted; whileCounting acts in the middle of the run.
    private static string Run(Action whileCounting = null)
    {
        // Deletes any earlier report folder. Assert.Single further down then sees only the file
        // from this run.
        string dir = Path.Combine(Paths.BepInExRootPath, "NordVPO-Profiles");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        // Waits up to 200 frames for hooks left by an earlier run to go away, so the later count
        // of more than 40 reflects only this run's hooks.
        for (int i = 0; i < 200 && Hooks() > 0; i++) TestHost.Frames(1);
        Press(KeyCode.F11);
        Assert.True(TestHost.Logged("Profiler preparing ("));
        // Allows up to 1000 frames of 0.05 s each (50 s) for the preparing phase. The loop ends as
        // soon as Counting turns true.
        for (int i = 0; i < 1000 && !FrameProfiler.Counting; i++) TestHost.Frames(1, 0.05f);
        // More than 40 live hooks means the profiler has patched its method set before measuring
        // starts.
        Assert.True(Hooks() > 40);
        whileCounting?.Invoke();
        // 400 frames of 0.05 s give 20 s, which is enough for the 10 s run length set in the
        // constructor.
        for (int i = 0; i < 400 && FrameProfiler.Counting; i++) TestHost.Frames(1, 0.05f);
        string file = Assert.Single(Directory.GetFiles(dir));
        // The single report file must be named profile-, then 8 digits, a dash, 6 digits, and
        // .txt. The log line checked next must contain that same full path.
        Assert.Matches(@"profile-\d{8}-\d{6}\.txt$", file);
        Assert.True(TestHost.Logged("Profiler report written to " + file));
        return File.ReadAllText(file);
    }

    [Fact]
    public void F11InAWorldQueuesHooks_WarmsUp_MeasuresTheRun_WritesTheReport_AndRemovesTheHooks()
    {
        // With no local player, F11 only shows the join message (see the next test). The camera
        // sits 5 m behind the player and 2 m above it.
        Nord.LocalPlayer(Vector3.zero);
        Nord.MainCamera(new Vector3(0f, 2f, -5f));
        string report = Run();
        Assert.True(TestHost.Logged("Profiler measuring for 10 s."));
        Assert.StartsWith("NordVPO 0.1.28 profile", report);
        foreach (string section in new[] { "== Frame time", "== What the camera sees", "== Game update groups", "== Game systems",
                     "== Mods", "== Garbage", "== Around you", "== Network", "== Setup" })
            Assert.Contains(section, report);
        Assert.Contains("ZNetScene.Update", report);

        // Within 100 frames after the report is written, every profiler hook must be gone.
        TestHost.Frames(100);
        Assert.Equal(0, Hooks());
    }

    [Fact]
    public void OutsideAWorldTheKeySaysJoinAWorldFirst_AndWhileTypingItIsIgnored()
    {
        // The new world has no local player yet, so F11 only puts up a message and no run starts.
        Press(KeyCode.F11);
        Assert.Contains("NordVPO profiler: join a world first", OnScreen());

        Nord.LocalPlayer(Vector3.zero);
        // A Console with a chat window counts as typing, so F11 must not start a preparing phase.
        global::Console console = Nord.At<global::Console>(Vector3.zero, "Console");
        console.m_chatWindow = new GameObject("Console window");
        Press(KeyCode.F11);
        Assert.False(TestHost.Logged("Profiler preparing"));
    }

    [Fact]
    public void ShiftF11TogglesTheFrameTimeOverlay_SavedToTheConfig()
    {
        ConfigEntry<bool> show = Nord.Entry<bool>("4 - Profiler", "Show frame time");
        // Shift stays held for both presses. The finally block releases it so later tests never
        // see Shift held down.
        Input.SetKey(KeyCode.LeftShift, true);
        try
        {
            Press(KeyCode.F11);
            Assert.True(show.Value);
            // After the press, the new value is already written to the config file on disk.
            Assert.Contains("Show frame time = true", File.ReadAllText(show.ConfigFile.ConfigFilePath));
            TestHost.Frames(30);
            // After 30 frames the overlay shows FPS, the average frame time with one decimal
            // (either separator is allowed), and the worst frame time.
            Assert.Matches(@"\d+ FPS  \d+[.,]\d ms  worst \d+ ms", OnScreen());

            Press(KeyCode.F11);
            Assert.False(show.Value);
            Assert.Contains("Show frame time = false", File.ReadAllText(show.ConfigFile.ConfigFilePath));
            // Shift+F11 only toggles the overlay and never starts a profiler run.
            Assert.False(TestHost.Logged("Profiler preparing"));
        }
        finally { Input.SetKey(KeyCode.LeftShift, false); }
    }

    [Fact]
    public void TheReportCountsThePiecesAndObjectsRemovedDuringTheRun()
    {
        Player player = Nord.LocalPlayer(Vector3.zero);
        // Three Rock objects are created 5 m ahead at x 0, 1 and 2. Moving the player 3000 m away
        // during the run takes them out of the loaded area, which gives "Rock x3".
        ZNetScene.instance.AddPrefab(Nord.Prefab("Rock", typeof(ZNetView)));
        for (int i = 0; i < 3; i++) ZDOMan.instance.CreateNewZDO(new Vector3(i, 0f, 5f), "Rock".GetStableHashCode());
        WearNTear broken = Nord.At<WearNTear>(new Vector3(0f, 3f, 0f), "wood_wall");
        // The second wall gets its WearNTear added onto a ZNetView object. It is the one later
        // removed with Remove().
        WearNTear removed = Nord.At<ZNetView>(new Vector3(2f, 3f, 0f), "wood_wall").gameObject.AddComponent<WearNTear>();
        string report = Run(() =>
        {
            broken.ApplyDamage(1000f);
            removed.Remove();
            // The rocks leave the loaded area.
            player.transform.position = new Vector3(3000f, 0f, 0f);
        });
        // Worked: 1 broken + 1 removed + 3 rocks = 5 objects. Five objects in 2 frames with at
        // most 3 in one means the split was 3 and 2.
        Assert.Contains("building pieces: broken by damage or collapse 1, removed with the hammer 1; objects that left the world " +
                        "(those two plus pieces that were only unloaded far away) 5 in 2 frames, most in one frame 3; Rock x3, wood_wall x2", report);
    }
}
