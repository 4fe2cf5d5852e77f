// Starts plug-ins for a test process through the host's own code (example/Host.cs), once per
// process, since a plug-in's Harmony patches last for the process. Captures the BepInEx log.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Example;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestHost
{
    private static bool s_started;
    private static readonly List<string> s_log = new List<string>();

    public static string Root { get; private set; }

    private sealed class Capture : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) { lock (s_log) s_log.Add($"[{e.Level}] {e.Data}"); }
        public void Dispose() { }
    }

    /// <summary>Starts Jotunn's stand-in and the given assemblies' plug-ins, the first time only.</summary>
    public static void Start(params Assembly[] assemblies)
    {
        if (s_started) return;
        s_started = true;
        Root = Path.Combine(Path.GetTempPath(), "parts-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        BepInEx.Logging.Logger.Listeners.Add(new Capture());
        Host.Start(Root, new[] { typeof(Jotunn.Main).Assembly }.Concat(assemblies), console: false);
    }

    public static T Plugin<T>() where T : BaseUnityPlugin
        => Chainloader.PluginInfos.Values.Select(i => i.Instance).OfType<T>().First();

    /// <summary>Destroys everything but the plug-ins, and creates the game's singletons anew.</summary>
    public static void NewWorld()
    {
        EngineLoop.Clear(go => go.GetComponent<BaseUnityPlugin>() != null);
        Host.CreateGame();
        EngineLoop.Frame();
    }

    public static void Frames(int count, float dt = 0.02f) => EngineLoop.Frames(count, dt);

    public static IReadOnlyList<string> Log { get { lock (s_log) return s_log.ToList(); } }
    public static void ClearLog() { lock (s_log) s_log.Clear(); }
    public static bool Logged(string fragment) => Log.Any(l => l.Contains(fragment));
}
