/*
 * Each frame the component first grows the managed heap by holding memory chunks over several
 * frames and then dropping them, then applies the chosen collection plan, then optionally logs new
 * collections. The config entries, the collection counter and the error text are static, so
 * Describe can report them without an instance, while reserve and plan progress live in instance
 * fields. Nothing runs until BindConfig has set the entries. An exception during a frame is kept
 * in _lastError for Describe and hands a Manual mode set here back to automatic collection.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.Scripting;
using UnityEngine.SceneManagement;
using Logger = NordVPO.Logger;

namespace NordVPO;

/// <summary>
/// Memory and garbage collection settings.
///
/// The reserve: over the first frames the game is running, allocate the configured amount of
/// memory in 16 MB chunks and then release it all, so the managed heap is left already big and
/// garbage collections do not fire just because the heap fills up at its default size.
///
/// The GC plan: "Manual" switches off automatic collection
/// (GarbageCollector.GCMode = Manual) and NordVPO collects when the managed heap actually in use
/// passes the configured amount, or while a loading screen is up (respawn, portal), in small
/// time slices each frame if the collector is incremental. "Game" leaves automatic collection on
/// (a Manual mode set by NordVPO is handed back) and, if the collector runs incrementally, may set
/// the length of each collection slice.
/// </summary>
public sealed class GcTuning : MonoBehaviour
{
    /// <summary>
    /// Update returns early while _reserveMb is null, and the other entries are read with no null
    /// check, so all of them must be bound in the one BindConfig call first.
    /// </summary>
    private static ConfigEntry<int>? _reserveMb;
    private static ConfigEntry<GcPlan>? _plan;
    private static ConfigEntry<int>? _thresholdMb;
    private static ConfigEntry<bool>? _duringLoading;
    private static ConfigEntry<float>? _sliceMs;
    private static ConfigEntry<float>? _gameSliceMs;
    private static ConfigEntry<bool>? _logEvery;

    internal enum GcPlan { Game, Manual }

    /// <summary>
    /// Size of each reserve allocation: 16 × 1,048,576 = 16,777,216 bytes, which fits an int array
    /// length.
    /// </summary>
    private const int ChunkMb = 16;
    /// <summary>
    /// Set once the reserve has been released; later frames skip Reserve at once.
    /// </summary>
    private static bool _reserveDone;
    private static string _reserveResult = "not run";
    /// <summary>
    /// Counts collections finished through this class, for Describe.
    /// </summary>
    private static int _manualCollections;
    private static string _lastError = "";

    internal static void BindConfig(ConfigFile config)
    {
        _reserveMb = config.Bind("9 - Memory and garbage collection", "Reserve extra memory at start (MB)", 2048,
            new ConfigDescription(
                "At game start NordVPO allocates this much memory once and gives it back to the game's heap, " +
                "so the heap is already large. Garbage collections then happen less often because the game " +
                "does not need to collect as soon as the heap fills up. 0 = off. Only used at start, so it " +
                "applies after a restart (or the next time you change it before it has run).",
                new AcceptableValueRange<int>(0, 16384)));
        _plan = config.Bind("9 - Memory and garbage collection", "Garbage collection plan", GcPlan.Game,
            new ConfigDescription(
                "Game = the game collects when it wants (default). Manual = automatic collection is switched off " +
                "and NordVPO collects at loading screens and when the heap passes the limit below, in small " +
                "slices if the game supports it. Experimental: if the heap limit is too high the game uses more memory."));
        _thresholdMb = config.Bind("9 - Memory and garbage collection", "Manual: collect when the heap passes (MB)", 1500,
            new ConfigDescription(
                "In Manual mode: when the managed heap in use grows past this, a collection runs (in slices when possible).",
                new AcceptableValueRange<int>(256, 16384)));
        _duringLoading = config.Bind("9 - Memory and garbage collection", "Manual: collect during loading screens", true,
            "In Manual mode: do a full collection when a loading screen is up (respawn, portal, join), where a pause is not noticed.");
        _sliceMs = config.Bind("9 - Memory and garbage collection", "Manual: time per frame for a collection (ms)", 2f,
            new ConfigDescription(
                "In Manual mode with incremental collection available: how much of each frame a running collection may use.",
                new AcceptableValueRange<float>(0.5f, 10f)));
        _gameSliceMs = config.Bind("9 - Memory and garbage collection", "Game plan: incremental slice (ms)", 0f,
            new ConfigDescription(
                "If the game runs incremental garbage collection, this sets how long each slice may take. " +
                "Lower = smoother but the collection takes more frames. 0 = leave the game's own value.",
                new AcceptableValueRange<float>(0f, 10f)));
        _logEvery = config.Bind("9 - Memory and garbage collection", "Log garbage collections", false,
            "Writes heap size and collection count to the BepInEx log (first 60 collections, then a summary every minute).");
    }

    // --- the log report --------------------------------------------------------------------

    internal static string Describe()
    {
        try
        {
            // The slice is stored in nanoseconds, so dividing by 1,000,000 shows 3,000,000 as 3.0
            // ms. Reading the collector properties can throw, which the catch turns into a short
            // message.
            return $"  Garbage collection: mode {GarbageCollector.GCMode}, incremental {GarbageCollector.isIncremental}, slice {GarbageCollector.incrementalTimeSliceNanoseconds / 1_000_000.0:0.0} ms; "
                 + $"plan {_plan?.Value.ToString() ?? "?"}, reserve {_reserveMb?.Value ?? 0} MB ({_reserveResult}), manual collections {_manualCollections}"
                 + (_lastError.Length > 0 ? ", last error: " + _lastError : "");
        }
        catch (Exception e)
        {
            return "  Garbage collection: could not be read (" + e.Message + ")";
        }
    }

    // --- behaviour -------------------------------------------------------------------------

    private static float HeapUsedMb() => Profiler.GetMonoUsedSizeLong() / 1_048_576f;
    private static float HeapReservedMb() => Profiler.GetMonoHeapSizeLong() / 1_048_576f;

    /// <summary>
    /// Holds references to the reserve chunks so the collector cannot free them until they are all
    /// cleared at once.
    /// </summary>
    private readonly List<byte[]> _chunks = new();
    /// <summary>
    /// Read once in Start; if reading fails it stays false and Manual mode uses full blocking
    /// collections only.
    /// </summary>
    private static bool _incremental;
    private long _reserveTarget;
    private long _reserved;
    private bool _weSetManual;
    private bool _collecting;
    private float _lastCollect;
    private int _lastCount;
    /// <summary>
    /// Raised whenever ApplyPlan starts a collection; LogCollections compares it with _startedSeen
    /// to tell whether a new collection came from here.
    /// </summary>
    private static int _started;
    private int _startedSeen;
    /// <summary>
    /// Starts far back so that in the first frames frameCount minus _oursFrame is well over 3 and
    /// no collection is credited to this class.
    /// </summary>
    private int _oursFrame = -100;
    private float _lastLogged;
    private int _logged;
    /// <summary>
    /// Last Game-plan slice written, in nanoseconds, so the property is written only when the
    /// setting changes.
    /// </summary>
    private ulong _appliedSlice;

    private void Start()
    {
        try { _incremental = GarbageCollector.isIncremental; }
        catch (Exception e) { _lastError = e.Message; }
        // Baseline so the first logged delta counts only collections after this component started.
        _lastCount = GC.CollectionCount(0);
        Logger.LogInfo($"Garbage collector: mode {SafeMode()}, incremental {_incremental}; heap {HeapUsedMb():0} of {HeapReservedMb():0} MB.");
    }

    private static string SafeMode()
    {
        try { return GarbageCollector.GCMode.ToString(); }
        catch { return "?"; }
    }

    private long _heapBefore;

    private void Update()
    {
        try
        {
            if (_reserveMb == null) return;
            // The three steps run every frame in this order; a throw in one skips the rest for
            // that frame.
            Reserve();
            ApplyPlan();
            LogCollections();
        }
        catch (Exception e)
        {
            _lastError = e.Message; // a GC tweak must not break the game
            RestoreGameMode();
        }
    }

    private void Reserve()
    {
        if (_reserveDone) return;
        // Multiplying as long avoids int overflow: at the 16384 MB maximum the target is
        // 17,179,869,184 bytes. A zero target returns without marking the reserve done, so a value
        // set later, before it has run, still takes effect.
        long target = _reserveMb.Value * (long)(1 << 20);
        if (target <= 0) return;
        // True only on the first pass, before any chunk is held: records the heap size for the
        // report and fixes the target, so a config change mid-reserve does not move it.
        if (_chunks.Count == 0 && _reserved == 0)
        {
            _heapBefore = Profiler.GetMonoHeapSizeLong();
            _reserveTarget = target;
        }
        // Two 16 MB chunks per frame spread the cost. 2048 MB takes 64 frames. If the process
        // runs out of memory first, the reserve ends with what it holds.
        for (int i = 0; i < 2 && _reserved < _reserveTarget; i++)
        {
            try { _chunks.Add(new byte[ChunkMb * (1 << 20)]); }
            catch (OutOfMemoryException) { _reserveTarget = _reserved; break; }
            // The reserve rounds up to whole chunks: a 100 MB target takes 7 chunks, 112 MB.
            _reserved += ChunkMb * (long)(1 << 20);
        }
        if (_reserved < _reserveTarget) return; // keep going over the next frames

        // Measured while the chunks are still held, so the report shows the heap at its largest.
        long used = Profiler.GetMonoUsedSizeLong();
        long reserved = Profiler.GetMonoHeapSizeLong();
        _chunks.Clear(); // hand it back: the heap stays big
        // Clearing the list drops the chunk references and the collection frees them; after is
        // then measured to show how much of the grown size the heap kept.
        GC.Collect();
        var after = Profiler.GetMonoHeapSizeLong();
        _reserveDone = true;
        _reserveResult = $"heap {_heapBefore >> 20} -> {reserved >> 20} while held -> {after >> 20} MB after release";
        Logger.LogInfo($"Reserved {_reserved >> 20} MB: {_reserveResult} " +
            $"(used while held {used >> 20} MB, in use now {HeapUsedMb():0} MB).");
    }

    private void ApplyPlan()
    {
        // Each frame in the Game plan: undo a Manual mode this class set, then apply the slice
        // length.
        if (_plan.Value == GcPlan.Game)
        {
            RestoreGameMode();
            if (_incremental && _gameSliceMs.Value > 0)
            {
                // 1.5 ms becomes 1,500,000 ns; with the setting at 0 the property is not written.
                var ns = (ulong)(_gameSliceMs.Value * 1_000_000f);
                if (ns != _appliedSlice)
                {
                    GarbageCollector.incrementalTimeSliceNanoseconds = ns;
                    _appliedSlice = ns;
                }
            }
            return;
        }

        // Switched once; _weSetManual also tells RestoreGameMode there is a mode to hand back.
        if (!_weSetManual)
        {
            GarbageCollector.GCMode = GarbageCollector.Mode.Manual;
            _weSetManual = true;
            Logger.LogInfo("Garbage collection set to Manual (NordVPO collects at loading screens and at the heap limit).");
        }

        float now = Time.realtimeSinceStartup;
        ulong sliceNs = (ulong)(_sliceMs.Value * 1_000_000f);

        // A collection in progress continues one slice per frame; CollectIncremental returns true
        // while work remains, and the count rises once it returns false. _oursFrame marks these
        // frames for the log.
        if (_collecting)
        {
            _oursFrame = Time.frameCount;
            _collecting = GarbageCollector.CollectIncremental(sliceNs);
            if (!_collecting) _manualCollections++;
            return;
        }

        var player = Player.m_localPlayer;
        bool teleporting = player != null && player.IsTeleporting();
        bool loading = ZNetScene.instance != null && ZNetScene.instance.InLoadingScreen();
        // A loading screen is taken as no local player, or a teleport while the scene reports its
        // loading screen.
        bool toLoadingScreen = player == null || (teleporting && loading);

        float usedMb = HeapUsedMb();
        bool overLimit = usedMb > _thresholdMb.Value;
        // A loading pass needs over 300 MB in use and more than 8 s since the last collection;
        // 1600 MB in use with the 1500 MB limit triggers on the limit alone, though the 3 s gap
        // below still applies.
        bool wantLoadingPass = _duringLoading.Value && toLoadingScreen
                               && usedMb > 300f && now - _lastCollect > 8f;
        if (!overLimit && !wantLoadingPass) return;
        if (now - _lastCollect < 3f) return; // the previous collection has not freed as much as expected
        _lastCollect = now;
        // Counts starts so LogCollections can credit the next collection to this class.
        _started++;
        if (_logEvery.Value)
            Logger.LogInfo($"Manual collection started by NordVPO: reason {(overLimit ? "heap limit" : "loading screen")}; heap in use {usedMb:0} MB, limit {_thresholdMb.Value} MB, player {(player ? "yes" : "no")}, teleporting {teleporting}, loading screen up {loading}.");

        // Loading passes use a full blocking collection even when slices are available, since the
        // pause falls behind the loading screen; heap-limit passes use slices when possible.
        if (_incremental && !wantLoadingPass)
        {
            _collecting = GarbageCollector.CollectIncremental(sliceNs);
            if (!_collecting) _manualCollections++;
        }
        else
        {
            // A full collection finishes within the call, so it counts at once.
            GC.Collect();
            _manualCollections++;
        }
    }

    private void RestoreGameMode()
    {
        // Does nothing unless this class set Manual itself.
        if (!_weSetManual) return;
        try { GarbageCollector.GCMode = GarbageCollector.Mode.Enabled; }
        catch { }
        _weSetManual = false;
        // Drops an unfinished incremental collection so it is not resumed after the mode is handed
        // back.
        _collecting = false;
        Logger.LogInfo("Garbage collection back to the game's own (automatic).");
    }

    private void LogCollections()
    {
        if (!_logEvery.Value) return;
        // Generation 0 count, which rises with every collection; delta covers all collections
        // since the last changed frame.
        int n = GC.CollectionCount(0);
        if (n == _lastCount) return;
        int delta = n - _lastCount;
        _lastCount = n;
        float now = Time.realtimeSinceStartup;
        if (_logged < 60)
        {
            _logged++;
            // Credited here if a collection was started since the last log entry, or an
            // incremental slice ran within the last 3 frames.
            string who = _started != _startedSeen || Time.frameCount - _oursFrame <= 3 ? "NordVPO" : "the game or another mod";
            _startedSeen = _started;
            Logger.LogInfo($"Garbage collection #{n} (+{delta}) started by {who}; heap in use {HeapUsedMb():0} of {HeapReservedMb():0} MB.");
            _lastLogged = now;
        }
        else if (now - _lastLogged > 60f)
        {
            // After 60 entries, at most one summary per 60 s, written only in a frame where the
            // count changed.
            _lastLogged = now;
            Logger.LogInfo($"Garbage collections so far: {n}; heap in use {HeapUsedMb():0} of {HeapReservedMb():0} MB.");
        }
    }

    /// <summary>
    /// Hands collection back to automatic if the component is destroyed while Manual is set.
    /// </summary>
    private void OnDestroy() => RestoreGameMode();
}
