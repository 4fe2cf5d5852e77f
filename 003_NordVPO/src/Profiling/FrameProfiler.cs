/*
 * Measures the game's frame timing over a timed run and writes a plain-text report. A hotkey in
 * Update starts a run: StartRun queues timing hooks, the preparing branch installs them a few per
 * frame, a warm-up waits until frame times settle, and BeginCounting resets every counter and
 * takes baselines. Each counted frame records its length, compares per-method tick totals against
 * the previous frame on slow frames, samples render counters and, once a second, network stats.
 * FinishRun then builds the report through BuildReport and its Append helpers and queues the hooks
 * for removal, which StepUnpatch carries out a slice at a time in later idle frames. Static state
 * such as Counting and the destroyed-object lists is fed from other code through NoteDestroyed and
 * NoteBroken.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using Unity.Profiling;
using Unity.Profiling.LowLevel.Unsafe;

namespace NordVPO.Profiling;

/// <summary>
/// Drives every phase from its own Update, FixedUpdate and OnGUI; most run state lives in instance
/// fields, while the counters fed by other code are static so callers need no reference to the
/// component.
/// </summary>
public sealed class FrameProfiler : MonoBehaviour
{
    /// <summary>
    /// True only between BeginCounting and FinishRun; NoteDestroyed ignores calls while it is
    /// false, so destructions during setup and warm-up are not counted.
    /// </summary>
    internal static bool Counting;
    /// <summary>
    /// Names destroyed in the current frame; the counting branch of Update clears it every frame
    /// after SampleHitch has read it.
    /// </summary>
    private static readonly List<string> Destroyed = new();
    /// <summary>
    /// Per-name destruction counts for the whole run, reset in BeginCounting and summed by
    /// DestroyedSummary.
    /// </summary>
    private static readonly Dictionary<string, int> DestroyedTotals = new();
    // Built-in marker names worth keeping: physics, graphics, memory, instantiation — not the whole engine.
    private static readonly string[] MarkerWords =
    {
        "Physics.", "Gfx.", "Camera.Render", "Instantiate", "Mesh.", "Shader.",
        "Texture.", "Culling", "Shadows", "Particle", "Animators", "Canvas",
        "Garbage", "GC.", "Loading.", "Awake", "WaitFor", "Application.",
        "Terrain", "UploadMeshData", "SyncTransforms"
    };
    /// <summary>
    /// Milliseconds per Stopwatch tick; with a 10,000,000 Hz Stopwatch this is 0.0001, so 250,000
    /// ticks become 25 ms.
    /// </summary>
    private static readonly double TickMs = 1000d / Stopwatch.Frequency;
    /// <summary>
    /// Owner id given to Harmony and to Unpatch, so removal only touches the patches this profiler
    /// made.
    /// </summary>
    private const string HarmonyId = "talretro.nordvpo.profiler";

    /// <summary>
    /// Called from other code for each object leaving the world. The run total is always
    /// incremented, but the per-frame list stops growing once it holds more than 200 names (so at
    /// most 201), which bounds it on mass-unload frames.
    /// </summary>
    internal static void NoteDestroyed(string name)
    {
        if (!Counting) return;
        // TryGetValue leaves n at 0 for a new name, so the first sighting stores 1.
        DestroyedTotals.TryGetValue(name, out var n);
        DestroyedTotals[name] = n + 1;
        if (Destroyed.Count > 200) return;
        Destroyed.Add(name);
    }

    /// <summary>
    /// Counted whether or not a run is counting; BeginCounting zeroes both, so only events after
    /// that reach the report.
    /// </summary>
    internal static void NoteBroken(bool removed)
    {
        if (removed) _removed++; else _broken++;
    }

    /// <summary>
    /// Run-wide destruction figures: _destroyedFrames counts frames with at least one destruction,
    /// _destroyedBiggestFrame is the largest per-frame list seen.
    /// </summary>
    private static int _broken, _removed, _destroyedBiggestFrame, _destroyedFrames;

    /// <summary>
    /// Must run before the first Update, since Update and OnGUI read these entries without null
    /// checks.
    /// </summary>
    internal static void BindConfig(ConfigFile config)
    {
        _hotkey = config.Bind("4 - Profiler", "Start profiling key", new KeyboardShortcut(KeyCode.F11),
            "Starts a measuring run. Stand where it is slow (e.g. in your base) and play normally until it finishes. The report goes to BepInEx/NordVPO-Profiles/. The timing hooks are added and removed a few at a time, so the game keeps running (a little choppy for a couple of seconds at the start and end); those frames are not counted.");
        // The range keeps runs between 10 and 300 seconds; BeginCounting adds the value to the
        // start time to get _runEnd.
        _duration = config.Bind("4 - Profiler", "Run length (seconds)", 60,
            new ConfigDescription("How long one measuring run lasts.", new AcceptableValueRange<int>(10, 300)));
        _timeMods = config.Bind("4 - Profiler", "Measure every mod", true,
            "Also time every mod's patches and update methods (more detail, a bit more overhead while measuring).");
        _overlay = config.Bind("4 - Profiler", "Show frame time", false, "Shows FPS and frame time in the top right corner.");
        // Update checks this shortcut before the run hotkey, and a press here toggles the overlay
        // and returns without checking the run hotkey.
        _overlayKey = config.Bind("4 - Profiler", "Show frame time key", new KeyboardShortcut(KeyCode.F11, KeyCode.LeftShift),
            "Turns the frame time display on or off.");
    }

    private static ConfigEntry<KeyboardShortcut> _hotkey = null!;
    private static ConfigEntry<int> _duration = null!;
    private static ConfigEntry<bool> _timeMods = null!;
    private static ConfigEntry<bool> _overlay = null!;
    private static ConfigEntry<KeyboardShortcut> _overlayKey = null!;

    /// <summary>
    /// _running covers warm-up and counting, _preparing covers hook installation; the preparing
    /// branch clears one before setting the other, so they are never both true.
    /// </summary>
    private static bool _running;
    private static bool _preparing;
    // The first seconds of a world are loading, shader compiles and generation, not steady play: those frames are not counted.
    private const int WarmupFrames = 120;            // always at least this long once a world is loaded
    private const float WarmupMinSeconds = 3f;        // never start counting before this (world load isn't over when Player exists)
    private const float WarmupMaxSeconds = 15f;       // never wait longer than this, steady or not
    private const int SettleWindow = 40;              // frame times kept; counting starts when the slowest of the last 40 isn't much slower than their median
    /// <summary>
    /// Realtime at which warm-up began; _warmupWaited and _warmupSteady record how it ended for the
    /// setup note.
    /// </summary>
    private float _warmupStart;
    private float _warmupWaited;
    private bool _warmupSteady;
    /// <summary>
    /// Frames left in warm-up; once the minimum has passed, Update holds it at 1 so the steadiness
    /// test is repeated every frame.
    /// </summary>
    private int _warmup;
    /// <summary>
    /// Frames spent installing hooks, quoted in the setup note.
    /// </summary>
    private int _setupFrames;
    /// <summary>
    /// Non-null from FinishRun until StepUnpatch empties it; StartRun refuses to start a new run
    /// while it is set.
    /// </summary>
    private List<MethodBase>? _unpatchQueue;        // hooks being removed a few at a time, so the game doesn't see a long freeze at the end of a run
    /// <summary>
    /// Realtime at which the counting branch calls FinishRun; OnGUI shows the seconds left from it.
    /// </summary>
    private static float _runEnd;
    private static string _status = "";
    /// <summary>
    /// Set by ShowStatus; the overlay update and OnGUI stay active until realtime passes it.
    /// </summary>
    private static float _statusUntil;

    /// <summary>
    /// Physics steps during counting, divided by counted frames in the report.
    /// </summary>
    private int _fixedUpdates;

    private int _frames;
    private List<float> _settle = new();              // frame times during warm-up, to know when the game has settled
    /// <summary>
    /// Each counted frame's length in ms; a capacity of 20,000 holds a 300 s run at about 66 FPS
    /// before the list has to grow.
    /// </summary>
    private readonly List<float> _frameMs = new(20000);
    private float _runStartTime;
    /// <summary>
    /// Baselines taken in BeginCounting so the report shows only the collections and allocations of
    /// the counted part.
    /// </summary>
    private int _gcCountStart;
    private long _allocStart;
    /// <summary>
    /// Sum and maximum of Unity's per-frame allocation counter, used when the per-thread allocation
    /// counter reports nothing.
    /// </summary>
    private long _allocFrameSum, _allocFrameMax;

    private const float HitchMs = 40f;             // a frame slower than this is listed, with what took the time
    /// <summary>
    /// Only the first 14 slow frames get a detailed line, later ones only raise _hitchTotal; the
    /// same number caps the rows of the garbage table.
    /// </summary>
    private const int MaxHitchLog = 14;
    private int _hitchTotal;
    private List<string> _hitchLog = new();
    /// <summary>
    /// Every timed Stat, flattened in BeginCounting; _hitchPrev holds each one's Ticks from the
    /// previous frame at the same index, so a slow frame's cost per method is the difference.
    /// </summary>
    private Timers.Stat[]? _hitchStats;
    private long[]? _hitchPrev;
    /// <summary>
    /// GC count, object count and player position from the previous frame, compared against on a
    /// slow frame.
    /// </summary>
    private int _hitchGc;
    private int _hitchObjects;
    private Vector3 _hitchPos;

    // What ran between "scripts started this frame" and "scripts finished this frame". The rest of the frame
    // (physics, rendering submission, GPU wait, garbage collection, engine internals) was invisible to the per-method list.
    private long _phaseStartPrev;
    // Unity's own performance counters: where the time is, and what the renderer is doing.
    private readonly List<(string Name, ProfilerRecorder Rec)> _markers = new();
    /// <summary>
    /// _markerNote describes the marker setup; FinishRun copies it into _markerNoteAtEnd for the
    /// report.
    /// </summary>
    private string _markerNote = "";
    private string _markerNoteAtEnd = "";
    /// <summary>
    /// Created when all hooks are in and disposed in FinishRun or OnDestroy.
    /// </summary>
    private RenderCounters? _render;
    /// <summary>
    /// PhaseStart and PhaseEnd stamp the start and end of the script phase; SampleHitch turns the
    /// difference of their stamps into the scripts figure.
    /// </summary>
    private void Awake()
    {
        gameObject.AddComponent<PhaseStart>();
        gameObject.AddComponent<PhaseEnd>();
    }
    /// <summary>
    /// Realtime of the next network sample; BeginCounting sets it to 0 so the first counted frame
    /// samples at once.
    /// </summary>
    private float _nextNetSample;
    private readonly List<NetSample> _net = new();
    /// <summary>
    /// Messages gathered during a run and printed at the end of the report; StartRun clears them.
    /// </summary>
    private readonly List<string> _notes = new();

    private Harmony? _harmony;

    /// <summary>
    /// One state machine per frame, checked in order: preparing, warm-up, counting, then idle. Each
    /// active state returns early, so StepUnpatch and the hotkeys only run when no run is in
    /// progress.
    /// </summary>
    private void Update()
    {
        var dt = Time.unscaledDeltaTime;
        // The overlay is updated in every state, before any early return.
        UpdateOverlay(dt);

        if (_preparing)
        {
            _setupFrames++;
            // InstallSome gets 10 as its count each frame and the branch ends when it returns 0;
            // spreading installation over frames keeps setup from being one long freeze.
            if (Timers.InstallSome(_harmony!, 10, _notes) == 0)
            {
                _preparing = false;
                // Render counters start here, but their samples only accumulate in the counting
                // branch.
                _render = new RenderCounters();
                // Warm-up first: a world that is barely loaded (menu, generation, shader compiles) is the opposite of the play we measure.
                _warmup = WarmupFrames;
                _warmupStart = Time.realtimeSinceStartup;
                _settle.Clear();
                _running = true;
            }
            return;
        }

        if (_running && _warmup > 0)
        {
            // Rolling window: past 40 entries the oldest is dropped, so the test below sees the
            // last 40 frames.
            _settle.Add(dt * 1000f);
            if (_settle.Count > SettleWindow) _settle.RemoveAt(0);
            _warmup--;
            var elapsed = Time.realtimeSinceStartup - _warmupStart;
            if (_warmup <= 0 && elapsed >= WarmupMinSeconds)
            {
                // Steady = the slowest recent frame is within 60% of the median recent frame (generation/loading stutter is far above that).
                var steady = false;
                // Fewer than 40 samples are never judged steady, which only matters when the
                // elapsed time reaches the cap first.
                if (_settle.Count >= SettleWindow)
                {
                    var s = _settle.OrderBy(x => x).ToList();
                    // Example: of 40 sorted values the median is s[20]; with a median of 16 ms the
                    // frames count as steady only if the slowest is at most 25.6 ms.
                    steady = s[^1] <= s[s.Count / 2] * 1.6f;
                }
                // How long warm-up took and whether it settled are saved for the setup note before
                // counting starts.
                if (steady || elapsed >= WarmupMaxSeconds) { _warmupWaited = elapsed; _warmupSteady = steady; BeginCounting(); }
                else _warmup = 1; // keep waiting until it settles (or the hard cap above)
            }
            else if (_warmup <= 0) _warmup = 1;
            return;
        }

        if (_running)
        {
            // Only counted frames reach this branch; setup and warm-up frames never add to _frames
            // or _frameMs.
            _frames++;
            _frameMs.Add(dt * 1000f);
            // _gcAlloc is started in BeginCounting; Valid guards frames where it could not be
            // created.
            if (_gcAlloc.Valid)
            {
                _allocFrameSum += _gcAlloc.LastValue;
                if (_gcAlloc.LastValue > _allocFrameMax) _allocFrameMax = _gcAlloc.LastValue;
            }
            if (Destroyed.Count > 0)
            {
                _destroyedFrames++;
                if (Destroyed.Count > _destroyedBiggestFrame) _destroyedBiggestFrame = Destroyed.Count;
            }
            // SampleHitch runs before Destroyed.Clear so a slow frame's line can list what was
            // destroyed in it.
            SampleHitch(dt * 1000f);
            Destroyed.Clear();
            _render?.Sample();
            // Network stats are sampled once per second of real time, not once per frame.
            if (Time.realtimeSinceStartup >= _nextNetSample)
            {
                _nextNetSample = Time.realtimeSinceStartup + 1f;
                SampleNetwork();
            }
            // Checked after all samples, so the last frame is included before the report is built.
            if (Time.realtimeSinceStartup >= _runEnd) FinishRun();
            return;
        }

        // Hooks from the last run are removed here, a slice per idle frame.
        StepUnpatch();

        // Hotkeys are ignored while the console, a text input or the chat has focus.
        if (TypingSomewhere()) return;
        if (_overlayKey.Value.IsDown()) { _overlay.Value = !_overlay.Value; return; }
        if (_hotkey.Value.IsDown()) StartRun();
    }

    /// <summary>
    /// Starts recorders for Unity's built-in timing markers. It keeps only markers with a non-empty
    /// name not seen before, a nanosecond unit and a name containing one of MarkerWords (ordinal,
    /// so case-sensitive), and stops at 80 recorders.
    /// </summary>
    private void StartMarkers()
    {
        // Disposing existing recorders first means a repeated call replaces them instead of adding
        // to them.
        StopMarkers();
        try
        {
            var avail = new List<ProfilerRecorderHandle>();
            ProfilerRecorderHandle.GetAvailable(avail);
            var seen = new HashSet<string>();
            foreach (var h in avail)
            {
                var d = ProfilerRecorderHandle.GetDescription(h);
                var name = d.Name;
                if (string.IsNullOrEmpty(name) || !seen.Add(name!)) continue;
                if (d.UnitType != ProfilerMarkerDataUnit.TimeNanoseconds) continue;
                if (!MarkerWords.Any(w => name.IndexOf(w, StringComparison.Ordinal) >= 0)) continue;
                if (_markers.Count >= 80) break;
                try
                {
                    var r = new ProfilerRecorder(h, 1, ProfilerRecorderOptions.Default);   // 1 frame = no background recording
                    r.Start();
                    _markers.Add((name!, r));
                }
                catch { }
            }
            // The note ends up in the slow-frame section of the report.
            _markerNote = _markers.Count + " Unity timing markers recorded of " + avail.Count + " available.";
        }
        catch (Exception ex) { _markerNote = "Unity timing markers unavailable: " + ex.Message; }
    }
    private void StopMarkers()
    {
        foreach (var (name, r) in _markers) { try { r.Dispose(); } catch { } }
        _markers.Clear();
    }
    /// <summary>
    /// Builds the Unity tail of a slow-frame line: each valid recorder's last-frame time converted
    /// from ns to ms, kept if at least 1 ms, top five by time. Example: a LastValue of 2,500,000 ns
    /// gives 2.5 ms and prints as the name followed by 2.5.
    /// </summary>
    private string TopMarkers()
    {
        if (_markers.Count == 0) return "";
        var vals = new List<KeyValuePair<string, double>>();
        foreach (var (name, r) in _markers)
        {
            try
            {
                if (!r.Valid) continue;
                var ms = r.LastValue / 1e6d;  // nanoseconds -> ms
                if (ms >= 1) vals.Add(new KeyValuePair<string, double>(name, ms));
            }
            catch { }
        }
        if (vals.Count == 0) return "";
        return " | Unity: " + string.Join(", ", vals.OrderByDescending(x => x.Value).Take(5).Select(x => $"{x.Key} {x.Value:0.0}"));
    }
    /// <summary>
    /// Number of loaded network-scene instances; 0 when the scene is absent or the read throws.
    /// </summary>
    private static int ObjectCount()
    {
        try { return ZNetScene.instance ? ZNetScene.instance.m_instances.Count : 0; }
        catch { return 0; }
    }
    /// <summary>
    /// Called once per counted frame with its length in ms. On frames over HitchMs it composes a
    /// line from the per-Stat tick differences, GC count change, object count change, distance
    /// moved, destroyed names, heap figures and Unity markers. Every call, slow or not, then moves
    /// the baselines forward so the next comparison covers exactly one frame.
    /// </summary>
    private void SampleHitch(float ms)
    {
        // Null before BeginCounting and after any failure below.
        if (_hitchStats is null) return;
        try
        {
            var gc = GC.CollectionCount(0);
            var objects = ObjectCount();
            // Without a local player the last position is reused, so moved reads 0.
            var pos = Player.m_localPlayer ? Player.m_localPlayer.transform.position : _hitchPos;
            if (ms > HitchMs)
            {
                _hitchTotal++;
                if (_hitchLog.Count < MaxHitchLog)
                {
                    // Frames over 100 ms list up to 10 methods, others up to 4.
                    var big = ms > 100;
                    var deltas = new List<KeyValuePair<string, double>>();
                    for (var i = 0; i < _hitchStats.Length; i += 1)
                    {
                        // A difference of zero or less means nothing was recorded for this Stat
                        // since the last frame, so it is skipped.
                        var t = _hitchStats[i].Ticks - _hitchPrev![i];
                        if (t <= 0) continue;
                        var name = _hitchStats[i].Name;
                        if (!big && name.StartsWith("MonoUpdaters")) continue; // the giant all-mod bucket is only shown on the really slow frames
                        deltas.Add(new KeyValuePair<string, double>(name, t * TickMs));
                    }
                    var top = deltas.OrderByDescending(x => x.Value).Take(big ? 10 : 4).Select(x => $"{x.Key} {x.Value:0.0}").ToArray();
                    // The frame was inside Unity's own loop for phaseMs; the rest of the wall-clock frame went somewhere else.
                    var phaseMs = (PhaseEnd.Stamp - _phaseStartPrev) * TickMs;
                    var gcLine = "";
                    // Heap figures are bytes divided by 1,048,576 to give MB; the part is left out
                    // when the recorder is not valid or throws.
                    try { if (_gcUsed.Valid) gcLine = $" | heap {_gcUsed.LastValue / 1048576.0:0} of {_gcReserved.LastValue / 1048576.0:0} MB, allocated in frame {_gcAlloc.LastValue / 1048576.0:0.0} MB"; } catch { }
                    // The format +#;-#;0 prints a gain of 5 objects as +5, a loss of 3 as -3 and
                    // no change as 0; outside scripts is clamped at 0 when the script phase
                    // measured longer than the frame.
                    var line = $"  at {Time.realtimeSinceStartup - _runStartTime,5:0.0} s: {ms,5:0} ms | scripts {phaseMs:0} ms, outside scripts {Math.Max(0, ms - phaseMs):0} ms | GC {(gc > _hitchGc ? "yes (x" + (gc - _hitchGc) + ")" : "no")} | objects {objects - _hitchObjects:+#;-#;0} | moved {(pos - _hitchPos).magnitude:0.0} m" + TakeDestroyed() + gcLine + " | " + (top.Length == 0 ? "no timed method took time" : string.Join(", ", top)) + TopMarkers();
                    _hitchLog.Add(line);
                }
                else Destroyed.Clear();
            }
            else Destroyed.Clear();   // keep the list from filling up with frames that are not reported
            // Baselines move on every frame, slow or not.
            _phaseStartPrev = PhaseStart.Stamp;
            for (var i = 0; i < _hitchStats.Length; i += 1) _hitchPrev![i] = _hitchStats[i].Ticks;
            _hitchGc = gc;
            _hitchObjects = objects;
            _hitchPos = pos;
        }
        catch { _hitchStats = null; }  // a counter that stops making sense disables the list, frame timing keeps working
    }

    /// <summary>
    /// Groups this frame's destroyed names and shows the four most frequent, a name seen three
    /// times printing as the name followed by x3; the list is cleared so the names aren't reported
    /// twice.
    /// </summary>
    private static string TakeDestroyed()
    {
        if (Destroyed.Count == 0) return "";
        var s = " | destroyed: " + string.Join(", ", Destroyed.GroupBy(x => x).OrderByDescending(g => g.Count()).Take(4).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key));
        Destroyed.Clear();
        return s;
    }

    /// <summary>
    /// FixedUpdate can run zero or several times per frame; the total over counted frames gives the
    /// physics steps per frame in the report.
    /// </summary>
    private void FixedUpdate()
    {
        if (_running) _fixedUpdates++;
    }

    /// <summary>
    /// A failure reading any of these counts as not typing, so the hotkeys keep working.
    /// </summary>
    private static bool TypingSomewhere()
    {
        try { return Console.IsVisible() || TextInput.IsVisible() || (Chat.instance && Chat.instance.HasFocus()); }
        catch { return false; }
    }

    /// <summary>
    /// Refuses to start without a loaded world and local player, or while the previous run's hooks
    /// are still being removed.
    /// </summary>
    private void StartRun()
    {
        if (!ZNetScene.instance || !Player.m_localPlayer)
        {
            ShowStatus("NordVPO profiler: join a world first", 4f);
            return;
        }
        if (_unpatchQueue != null) { ShowStatus("NordVPO profiler: still cleaning up the last run, try again in a moment", 4f); return; }
        _frameMs.Clear();
        _net.Clear();
        _notes.Clear();
        _frames = 0;
        _fixedUpdates = 0;
        _setupFrames = 0;
        // Stats are reset and recording switched off, so hook calls during installation and
        // warm-up add nothing.
        Timers.Reset();
        Timers.Active = false;

        // A fresh Harmony instance per run; the hooks are only queued here, and the preparing
        // branch of Update installs them.
        _harmony = new Harmony(HarmonyId);
        var g = Timers.HookGameSystems(_harmony, _notes);
        // Mod methods are queued only when the config asks for them.
        var m = _timeMods.Value ? Timers.HookMods(_harmony, _notes) : 0;
        _notes.Add($"Hooks: {g} game methods and {m} mod methods queued.");
        _preparing = true;
        NordVPO.Logger.LogInfo($"Profiler preparing ({g} game + {m} mod methods to time).");
    }

    /// <summary>
    /// Starts the measured part of a run after warm-up. Everything gathered earlier is reset,
    /// baselines for GC, allocation, per-method ticks, object count and position are taken, and
    /// Timers.Active is switched on last so recorded ticks begin together with the frame count.
    /// </summary>
    private void BeginCounting()
    {
        _frameMs.Clear();
        _frames = 0;
        _fixedUpdates = 0;
        _gcCountStart = GC.CollectionCount(0);
        _allocStart = Timers.AllocNow();
        _allocFrameSum = _allocFrameMax = 0;
        StartMarkers();
        // From here NoteDestroyed records names.
        Counting = true;
        _phaseStartPrev = PhaseStart.Stamp;
        Destroyed.Clear();
        DestroyedTotals.Clear();
        _broken = _removed = 0;
        _destroyedBiggestFrame = 0;
        _destroyedFrames = 0;
        try
        {
            // Capacity 1 keeps only the last frame's value; a failure leaves the recorders
            // invalid, which the later Valid checks handle.
            _gcUsed = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Used Memory", 1);
            _gcReserved = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Reserved Memory", 1);
            _gcAlloc = ProfilerRecorder.StartNew(ProfilerCategory.Memory, "GC Allocated In Frame", 1);
        }
        catch { }
        _hitchLog.Clear();
        _hitchTotal = 0;
        // Scopes, then systems, then mod methods; both arrays are built from this one sequence, so
        // their indexes match.
        _hitchStats = Timers.Scopes.Values.Concat(Timers.Systems.Values).Concat(Timers.ModMethods.Values).ToArray();
        _hitchPrev = _hitchStats.Select(x => x.Ticks).ToArray();
        _hitchGc = GC.CollectionCount(0);
        _hitchObjects = ObjectCount();
        _hitchPos = Player.m_localPlayer ? Player.m_localPlayer.transform.position : Vector3.zero;
        _runStartTime = Time.realtimeSinceStartup;
        // Example: a start at 500.0 s realtime with a 60 s setting ends the run at 560.0 s.
        _runEnd = _runStartTime + _duration.Value;
        _nextNetSample = 0;
        Timers.Active = true;
        _notes.Add($"Hooks installed: {Timers.InstalledGame} game, {Timers.InstalledMods} mod methods ({Timers.FailedMods} could not be timed) " +
                   $"in {Timers.InstallMs:0} ms spread over {_setupFrames} frames; the setup frames and the {_warmupWaited:0.0} s after it (until the frame rate was " +
                   $"{(_warmupSteady ? "steady" : "NOT steady, gave up waiting")}) are not counted, " +
                   "so the maximum and the worst-1% figures show the game, not the profiler.");
        NordVPO.Logger.LogInfo($"Profiler measuring for {_duration.Value} s.");
    }

    // Removing a hook takes time: removing them all at the end is a visible freeze.
    private void StepUnpatch()
    {
        // Does nothing between runs; the queue is only non-null after FinishRun.
        if (_unpatchQueue is null) return;
        var sw = Stopwatch.StartNew();
        // Works from the end of the queue until it is empty or 10 ms of this frame are spent; a
        // hook that fails to come off is logged and dropped from the queue.
        while (_unpatchQueue.Count > 0 && sw.Elapsed.TotalMilliseconds < 10.0)
        {
            var m = _unpatchQueue[^1];
            _unpatchQueue.RemoveAt(_unpatchQueue.Count - 1);
            try { _harmony!.Unpatch(m, HarmonyPatchType.All, HarmonyId); }
            catch (Exception ex) { NordVPO.Logger.LogWarning("Profiler could not remove a timing hook: " + ex.Message); }
        }
        // Clearing both lets StartRun accept a new run.
        if (_unpatchQueue.Count == 0)
        {
            _unpatchQueue = null;
            _harmony = null;
        }
    }

    /// <summary>
    /// Ends a run: recording stops before anything reads the stats, the report is written under the
    /// BepInEx root, and hook removal is queued even when writing the report failed.
    /// </summary>
    private void FinishRun()
    {
        // Stopping Timers first keeps the figures from changing while the report is built.
        Timers.Active = false;
        _running = false;
        _markerNoteAtEnd = _markerNote;
        StopMarkers();
        Counting = false;
        // Memory recorders are disposed here; their values were read during counting.
        try { _gcUsed.Dispose(); _gcReserved.Dispose(); _gcAlloc.Dispose(); } catch { }
        var seconds = Time.realtimeSinceStartup - _runStartTime;

        string? path = null;
        try
        {
            var report = BuildReport(seconds);
            var dir = Path.Combine(Paths.BepInExRootPath, "NordVPO-Profiles");
            Directory.CreateDirectory(dir);
            // The name carries the local date and time to the second, so each run gets its own
            // file unless two finish within the same second.
            path = Path.Combine(dir, $"profile-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.WriteAllText(path, report);
            NordVPO.Logger.LogInfo("Profiler report written to " + path);
        }
        catch (Exception ex) { NordVPO.Logger.LogError("Profiler could not write its report: " + ex); }
        finally
        {
            // Removing the hooks now is what the game would otherwise pause for; do it a little at a time.
            try { _unpatchQueue = _harmony?.GetPatchedMethods().ToList(); }
            catch (Exception ex)
            {
                // If the patched methods can't be listed, every hook is removed at once instead of
                // a slice per frame.
                NordVPO.Logger.LogWarning("Profiler could not list its timing hooks: " + ex.Message);
                try { _harmony?.UnpatchSelf(); } catch { }
                _harmony = null;
            }
            // The render counters already fed the report, which was built before this.
            _render?.Dispose(); _render = null;
        }

        ShowStatus(path is null ? "NordVPO profiler: failed, see log" : "NordVPO profiler: report saved to BepInEx/NordVPO-Profiles", 8f);
    }

    /// <summary>
    /// On teardown all hooks go at once, since there are no later frames to spread the work over.
    /// </summary>
    private void OnDestroy()
    {
        Timers.Active = false;
        try { _harmony?.UnpatchSelf(); } catch { }
        _render?.Dispose();
    }

    // ---------------- network ----------------

    private void SampleNetwork()
    {
        try
        {
            // Only clients sample: a host or a missing network object returns without adding a
            // sample.
            var net = ZNet.instance;
            if (!net || net.IsServer()) return;
            net.GetNetStats(out var localQuality, out var remoteQuality, out var ping, out var sendKb, out var recvKb);
            ZDOMan.instance.GetAverageStats(out var sent, out var recv);
            // -1 marks a sample with no socket to ask; the report's average skips those.
            var sendQueue = -1;
            var peer = net.GetServerPeer();
            if (peer?.m_socket != null) sendQueue = peer.m_socket.GetSendQueueSize();
            _net.Add(new NetSample
            {
                Ping = ping, OutKBs = sendKb / 1024, InKBs = recvKb / 1024,
                LocalQuality = localQuality, RemoteQuality = remoteQuality,
                ZdoSent = sent, ZdoRecv = recv, SendQueue = sendQueue
            });
        }
        catch (Exception ex)
        {
            // The failure note is added only while no sample has been stored yet.
            if (_net.Count == 0) _notes.Add("Network sampling failed: " + ex.Message);
        }
    }

    // ---------------- report ----------------

    private string BuildReport(float seconds)
    {
        // frames is at least 1, so every per-frame division below is defined even for a run with
        // no counted frames.
        var frames = Math.Max(1, _frames);
        var sb = new StringBuilder();
        sb.AppendLine($"NordVPO 0.1.28 profile, {DateTime.Now:yyyy-MM-dd HH:mm:ss}, {seconds:0} s, {_frames} frames");
        var player = Player.m_localPlayer;
        if (player) sb.AppendLine($"Position {player.transform.position:F0}, zone {ZoneSystem.GetZone(player.transform.position)}");
        sb.AppendLine();

        // Sorted once and reused for the median, the worst 1% and the maximum.
        var sorted = _frameMs.OrderBy(x => x).ToList();
        if (sorted.Count > 0)
        {
            // Lower nearest-rank quantile: with 1000 frames, Q(0.5) reads index (int)(0.5 × 999) =
            // 499.
            float Q(float q) => sorted[Mathf.Clamp((int)(q * (sorted.Count - 1)), 0, sorted.Count - 1)];
            var avg = sorted.Average();
            // Average of the slowest 1%: 1000 frames skip 990 and average the last 10.
            var worst1 = sorted.Skip((int)(sorted.Count * 0.99f)).DefaultIfEmpty(sorted.Last()).Average();
            sb.AppendLine("== Frame time");
            sb.AppendLine($"  average {avg:0.0} ms ({1000 / avg:0} FPS), median {Q(0.5f):0.0} ms, " +
                          $"1% worst {worst1:0.0} ms ({1000 / worst1:0} FPS), max {sorted.Last():0} ms");
            // This hitch count uses 50 ms, while the slow-frame list below uses HitchMs.
            sb.AppendLine($"  frames over 50 ms (hitches): {sorted.Count(x => x > 50)}, garbage collections: {GC.CollectionCount(0) - _gcCountStart}");
            // Example: 3,000 physics steps over 1,500 frames prints 2.00.
            sb.AppendLine($"  physics steps per frame: {_fixedUpdates / (float)frames:0.00} (each step re-simulates physics; more steps = heavier frames)");
            sb.AppendLine();
        }

        if (_hitchTotal > 0)
        {
            // Only the first MaxHitchLog lines were kept, so the header gives both the total and
            // the number listed.
            sb.AppendLine($"== Slow frames (over {HitchMs:0} ms: {_hitchTotal}; first {Math.Min(_hitchTotal, MaxHitchLog)} listed)");
            if (_markerNoteAtEnd.Length > 0)
                sb.AppendLine("  " + _markerNoteAtEnd + " Their time (ms, above 1 ms) is listed after \"Unity:\". " +
                              "\"scripts\" = first Update to end of last LateUpdate of that frame; " +
                              "\"outside scripts\" = physics, rendering, GPU wait, garbage collection and engine work between them. " +
                              "Frames over 100 ms list 10 timed methods instead of 4.");
            sb.AppendLine("  time into run, frame length, garbage collection that frame, change in loaded objects, distance moved, then the timed methods that took most (ms; a slow frame with small numbers here is rendering or something not timed)");
            foreach (var line in _hitchLog) sb.AppendLine(line);
            sb.AppendLine();
        }

        // Left out when the run ended before render counters existed.
        _render?.Append(sb, frames);

        // A failure there becomes one line in the report instead of losing the whole report.
        try { DrawDiagnostics.Append(sb); }
        catch (Exception ex) { sb.AppendLine("== What the camera sees: failed: " + ex.Message); sb.AppendLine(); }

        sb.AppendLine("== Game update groups (ms per frame, includes mod patches on them)");
        // Top 25 update groups and top 30 systems by total ticks.
        AppendStats(sb, Timers.Scopes.Values, frames, 25);
        sb.AppendLine();
        sb.AppendLine("== Game systems (ms per frame, includes mod patches on them)");
        AppendStats(sb, Timers.Systems.Values, frames, 30);
        sb.AppendLine();

        if (Timers.ModMethods.Count > 0)
        {
            sb.AppendLine("== Mods (ms per frame: own patches + own update methods; nested calls can overlap)");
            // Mods are grouped by Stat.Group, summed into ms per frame and ordered by it; each
            // then shows its four costliest methods that recorded any time.
            foreach (var g in Timers.ModMethods.Values.GroupBy(s => s.Group)
                         .Select(g => new { Mod = g.Key, Ms = g.Sum(s => s.Ticks) * TickMs / frames, Items = g })
                         .OrderByDescending(g => g.Ms))
            {
                sb.AppendLine($"  {g.Ms,8:0.000}  {g.Mod}");
                foreach (var s in g.Items.OrderByDescending(s => s.Ticks).Take(4))
                    if (s.Ticks > 0) sb.AppendLine($"            {s.Ticks * TickMs / frames,8:0.000}  {s.Name}  ({(float)s.Calls / frames:0.#} calls/frame)");
            }
            // Methods rewritten by transpilers have no separate time, so these mods are only
            // listed by name.
            if (Timers.Transpilers.Count > 0)
            {
                sb.AppendLine("  Mods that rewrite game code (their cost is inside the game system they change):");
                foreach (var t in Timers.Transpilers.OrderBy(x => x)) sb.AppendLine("    " + t);
            }
            sb.AppendLine();
        }

        AppendGarbage(sb, frames, seconds);
        AppendScene(sb);
        AppendNetwork(sb);

        sb.AppendLine("== Setup");
        sb.AppendLine(GcTuning.Describe());
        sb.AppendLine("  NordVPO features " + Features.Summary());
        // Steps allowed per frame, e.g. a maximum delta time of 0.3333 s over a fixed step of 0.02
        // s prints 17; the 0.0001 floor avoids dividing by zero.
        sb.AppendLine($"  Max physics steps per frame setting: {Time.maximumDeltaTime / Mathf.Max(0.0001f, Time.fixedDeltaTime):0}");
        sb.AppendLine($"  Screen {Screen.width}x{Screen.height}, vSync {QualitySettings.vSyncCount}, target FPS {Application.targetFrameRate}, " +
                      $"shadow distance {QualitySettings.shadowDistance:0}, pixel lights {QualitySettings.pixelLightCount}");
        AppendGraphics(sb);
        sb.AppendLine($"  CPU {SystemInfo.processorType} ({SystemInfo.processorCount} threads), GPU {SystemInfo.graphicsDeviceName}, RAM {SystemInfo.systemMemorySize} MB");
        // Every loaded plugin's name and version, sorted.
        sb.AppendLine("  Mods: " + string.Join(", ", Chainloader.PluginInfos.Values.Select(i => $"{i.Metadata.Name} {i.Metadata.Version}").OrderBy(x => x)));
        foreach (var n in _notes) sb.AppendLine("  Note: " + n);
        return sb.ToString();
    }

    // The game's own graphics presets: what was set before blaming Unity.
    private static void AppendGraphics(StringBuilder sb)
    {
        // Each block has its own try, so one source that fails still leaves the others in the
        // report.
        try
        {
            var gsm = GraphicsSettingsManager.Instance;
            if (gsm != null)
            {
                var g = gsm.ActiveSettings;
                // Values of 100,000 or more print as Native, others as the number followed by p.
                var res = g.m_target3DResolutionVertical;
                var dist = gsm.GetSimulationDistance();
                sb.AppendLine("  Game graphics settings (levels are the game's own numbers, higher = more):");
                sb.AppendLine($"    3D resolution limit {(res >= 100000 ? "Native" : res + "p")}, upscaling {g.m_upscalingAlgorithm}, " +
                              $"framerate limit {g.m_presentSettings.m_fpsLimit}, vSync {g.m_presentSettings.m_vsync}, preset id {gsm.CurrentPresetID}");
                sb.AppendLine($"    vegetation {g.m_vegetation}, level of detail {g.m_lod}, particle lights {g.m_lights}, shadow quality {g.m_shadowQuality}, " +
                              $"active point lights {g.m_pointLights}, point light shadows {g.m_pointLightShadows}, SSAO {g.m_ssao}, cloth {g.m_clothQuality}");
                sb.AppendLine($"    draw distance level {g.m_simulationDistance} (near {dist.NearSimulationDistance} zones, far {dist.FarSimulationDistance} zones, zone = 64 m)");
                sb.AppendLine($"    distant shadows {g.m_distantShadows}, tessellation {g.m_tesselation}, bloom {g.m_bloom}, depth of field {g.m_depthOfField}, " +
                              $"motion blur {g.m_motionBlur}, chromatic aberration {g.m_chromaticAberration}, sun shafts {g.m_sunShafts}, " +
                              $"soft particles {g.m_softParticles}, anti-aliasing {g.m_antiAliasing}, anisotropic textures {g.m_anisotropicTextures}");
            }
        }
        catch (Exception ex) { sb.AppendLine("  (could not read the game's graphics settings: " + ex.Message + ")"); }

        try
        {
            sb.AppendLine($"  Unity: shadow cascades {QualitySettings.shadowCascades}, shadow resolution {QualitySettings.shadowResolution}, " +
                          $"LOD bias {QualitySettings.lodBias:0.##}, max LOD level {QualitySettings.maximumLODLevel}, particle raycast budget {QualitySettings.particleRaycastBudget}, " +
                          $"anisotropic {QualitySettings.anisotropicFiltering}, MSAA {QualitySettings.antiAliasing}, quality level {QualitySettings.names[QualitySettings.GetQualityLevel()]}");
            // Camera.main can be missing; then the camera line is left out.
            var cam = Camera.main;
            if (cam) sb.AppendLine($"  Camera: far clip {cam.farClipPlane:0} m, field of view {cam.fieldOfView:0}, render {cam.pixelWidth}x{cam.pixelHeight}");
        }
        catch (Exception ex) { sb.AppendLine("  (could not read Unity quality settings: " + ex.Message + ")"); }

        // Settings of mods that usually set draw distance or object counts: the report should say what they are set to.
        foreach (var (guid, section, keys) in new[]
        {
            ("ru.ivest.farlands", "Buildings", new[] { "Distance", "Handoff", "Enabled" }),
            ("com.chase.valheimenhancededition", "Merged", new[] { "Enabled", "CellSize", "FrameBudgetMs", "LoadingBudgetMs" }),
            ("com.chase.valheimenhancededition", "Far builds", new[] { "Enabled" })
        })
        {
            // A mod's settings are printed only if that plugin is loaded with an instance; an
            // entry is included when its section contains the section text and its key contains
            // any listed word, both ignoring case.
            try
            {
                if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null) continue;
                var cfg = info.Instance.Config;
                var parts = new List<string>();
                foreach (var def in cfg.Keys)
                {
                    if (section.Length > 0 && def.Section.IndexOf(section, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    if (!keys.Any(k => def.Key.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0)) continue;
                    // Leading digits, spaces and dashes are trimmed from the section, so "2 -
                    // Merged" prints as "Merged".
                    parts.Add($"{def.Section.TrimStart('0', '1', '2', '3', '4', '5', '6', '7', '8', '9', ' ', '-')}/{def.Key} = {cfg[def].BoxedValue}");
                }
                if (parts.Count > 0) sb.AppendLine($"  {info.Metadata.Name}: {string.Join(", ", parts)}");
            }
            catch (Exception ex) { sb.AppendLine($"  ({guid} settings could not be read: {ex.Message})"); }
        }
    }

    /// <summary>
    /// The object total covers every NoteDestroyed call during counting, not only the capped
    /// per-frame lists; the eight most frequent names follow.
    /// </summary>
    private static string DestroyedSummary()
    {
        var total = DestroyedTotals.Values.Sum();
        var s = $"  building pieces: broken by damage or collapse {_broken}, removed with the hammer {_removed}; objects that left the world (those two plus pieces that were only unloaded far away) {total}";
        if (total == 0) return s;
        return s + $" in {_destroyedFrames} frames, most in one frame {_destroyedBiggestFrame}; " +
               string.Join(", ", DestroyedTotals.OrderByDescending(kv => kv.Value).Take(8).Select(kv => $"{kv.Key} x{kv.Value}"));
    }

    /// <summary>
    /// The run's allocation comes from the difference in Timers.AllocNow, clamped at 0; if that is
    /// zero, Unity's summed per-frame counter is used instead, and the line names which source was
    /// used.
    /// </summary>
    private void AppendGarbage(StringBuilder sb, int frames, float seconds)
    {
        sb.AppendLine("== Garbage (memory allocated by the main thread; this is what makes the game collect)");
        var bytes = Math.Max(0, Timers.AllocNow() - _allocStart);
        var gcs = GC.CollectionCount(0) - _gcCountStart;
        var src = "per-thread counter";
        if (bytes == 0 && _allocFrameSum > 0) { bytes = _allocFrameSum; src = "Unity's per-frame counter, summed"; }
        if (bytes == 0)
        {
            sb.AppendLine($"  neither the runtime nor Unity reported any allocation (garbage collections in the run: {gcs}); the per-method list below is empty for that reason");
        }
        else
        {
            // Example: 120 MB over 60 s prints 2.00 MB/s; with 10 collections, about 12.0 MB
            // allocated between collections.
            sb.AppendLine($"  allocated in the run: {bytes / 1048576.0:0.0} MB ({bytes / 1048576.0 / Math.Max(1f, seconds):0.00} MB/s, {bytes / 1024.0 / frames:0.0} KB per frame, biggest single frame {_allocFrameMax / 1024.0:0} KB; {src}); garbage collections: {gcs}" +
                          (gcs > 0 ? $", about {bytes / 1048576.0 / gcs:0.0} MB allocated between collections" : ""));
        }
        sb.AppendLine(DestroyedSummary());
        // Rows are the 14 timed methods with the most allocated bytes across all three groups.
        var rows = Timers.Scopes.Values.Concat(Timers.Systems.Values).Concat(Timers.ModMethods.Values)
            .Where(s => s.AllocBytes > 0).OrderByDescending(s => s.AllocBytes).Take(MaxHitchLog).ToList();
        sb.AppendLine("  by timed method (KB per frame; nested calls count in their callers too, so the numbers overlap):");
        if (rows.Count == 0) sb.AppendLine("    (no timed method allocated anything measurable)");
        foreach (var s in rows)
            sb.AppendLine($"  {s.AllocBytes / 1024.0 / frames,8:0.00}  {s.Name}  ({s.AllocBytes / Math.Max(1.0, s.Calls),0:0} bytes per call, {(float)s.Calls / frames:0.#} calls/frame)");
        sb.AppendLine();
    }

    /// <summary>
    /// Converts ticks to ms per frame: 3,000,000 ticks at 0.0001 ms each is 300 ms, which over
    /// 1,500 frames prints 0.200. Rows with no ticks are dropped.
    /// </summary>
    private static void AppendStats(StringBuilder sb, IEnumerable<Timers.Stat> stats, int frames, int top)
    {
        var rows = stats.Where(s => s.Ticks > 0).OrderByDescending(s => s.Ticks).Take(top).ToList();
        if (rows.Count == 0) { sb.AppendLine("  (nothing measured)"); return; }
        foreach (var s in rows)
            sb.AppendLine($"  {s.Ticks * TickMs / frames,8:0.000}  {s.Name}  ({(float)s.Calls / frames:0.#} calls/frame)");
    }

    private static void AppendScene(StringBuilder sb)
    {
        sb.AppendLine("== Around you");
        try
        {
            var player = Player.m_localPlayer;
            var at = player ? player.transform.position : Vector3.zero;
            var s = ZNetScene.instance;
            // Throws if the scene or a system is missing; the catch turns that into a single line.
            sb.AppendLine($"  loaded world objects: {s.m_instances.Count}, building pieces loaded: {WearNTear.s_allInstances.Count}, " +
                          $"creatures/players: {Character.GetAllCharacters().Count}");

            // Dynamic lights are the single biggest runtime cost and the mod list above cannot show them.
            var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
            // Directional lights are skipped; near means within 40 m, compared by squared distance
            // against 1,600.
            int active = 0, shadowed = 0, near = 0, nearShadowed = 0;
            foreach (var l in lights)
            {
                if (!l || !l.isActiveAndEnabled || l.type == LightType.Directional) continue;
                active++;
                var shadow = l.shadows != LightShadows.None;
                if (shadow) shadowed++;
                if ((l.transform.position - at).sqrMagnitude < 40f * 40f) { near++; if (shadow) nearShadowed++; }
            }
            sb.AppendLine($"  lights (torches, fires...): {active} active, {shadowed} cast shadows; within 40 m: {near}, {nearShadowed} with shadows");

            var psys = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None);
            // Only playing systems count, and their live particles are summed.
            int played = psys.Count(ps => ps && ps.isPlaying);
            int particles = psys.Where(ps => ps && ps.isPlaying).Sum(ps => ps.particleCount);
            sb.AppendLine($"  particle systems playing: {played} ({particles} particles)");

            var zone = ZoneSystem.GetZone(at);
            var objs = new List<ZDO>();
            // SimulationDistance(1, 0, false) around the player's zone is the area the line
            // reports as the 3x3 zones; IsOwner counts the objects this client simulates.
            ZDOMan.instance.FindSectorObjects(zone, new SimulationDistance(1, 0, false), objs, null);
            var mine = objs.Count(z => z.IsOwner());
            // Players are excluded; a creature counts as simulated here when its network view is
            // owned locally.
            var chars = Character.GetAllCharacters().Where(c => c && !c.IsPlayer()).ToList();
            var charsMine = chars.Count(c => c.m_nview && c.m_nview.IsOwner());
            sb.AppendLine($"  objects in the 3x3 zones around you: {objs.Count}, of which this game simulates {mine}; " +
                          $"creatures simulated here: {charsMine} of {chars.Count}");
        }
        catch (Exception ex) { sb.AppendLine("  (could not count: " + ex.Message + ")"); }
        sb.AppendLine();
    }

    private void AppendNetwork(StringBuilder sb)
    {
        // Average and Max throw on an empty sequence, so Line is only called after the sample
        // count is checked.
        string Line(string name, Func<NetSample, float> f, string unit) =>
            $"  {name}: average {_net.Average(f):0.#}{unit}, max {_net.Max(f):0.#}{unit}";

        sb.AppendLine("== Network (to the server)");
        if (_net.Count == 0)
        {
            sb.AppendLine((ZNet.instance && ZNet.instance.IsServer()) ? "  (you are the host; no server connection)" : "  (no samples)");
            sb.AppendLine();
            return;
        }
        sb.AppendLine(Line("ping", s => s.Ping, " ms"));
        sb.AppendLine(Line("sending", s => s.OutKBs, " KB/s"));
        sb.AppendLine(Line("receiving", s => s.InKBs, " KB/s"));
        sb.AppendLine(Line("objects sent", s => s.ZdoSent, "/s"));
        sb.AppendLine(Line("objects received", s => s.ZdoRecv, "/s"));
        sb.AppendLine($"  connection quality (0-1): local {_net.Average(s => s.LocalQuality):0.00}, server side {_net.Average(s => s.RemoteQuality):0.00}");
        // The average skips -1 samples; the maximum may include them but is at least 0 whenever
        // this branch runs.
        if (_net.Any(s => s.SendQueue >= 0))
            sb.AppendLine($"  send queue: average {_net.Where(s => s.SendQueue >= 0).Average(s => s.SendQueue) / 1024:0.0} KB, " +
                          $"max {_net.Max(s => s.SendQueue) / 1024f:0.0} KB (Better Networking queue size limits this)");
        sb.AppendLine();
    }

    // ---------------- overlay ----------------

    private string _overlayText = "";
    /// <summary>
    /// Overlay figures accumulate over half-second windows and the text is rebuilt at the end of
    /// each.
    /// </summary>
    private float _overlayAccum;
    private int _overlayFrames;
    private float _worstRecent;
    /// <summary>
    /// Started in BeginCounting and disposed in FinishRun; read by the counting branch and
    /// SampleHitch.
    /// </summary>
    private ProfilerRecorder _gcUsed, _gcReserved, _gcAlloc;

    /// <summary>
    /// Skips accumulating while nothing is shown. Example: 30 frames totalling 0.5 s give 16.7 ms
    /// and 60 FPS; worst is the longest single frame in that window.
    /// </summary>
    private void UpdateOverlay(float dt)
    {
        if (!_overlay.Value && !_running && !_preparing && Time.realtimeSinceStartup > _statusUntil) return;
        _overlayAccum += dt;
        _overlayFrames++;
        _worstRecent = Mathf.Max(_worstRecent, dt);
        if (_overlayAccum >= 0.5f)
        {
            var ms = _overlayAccum / _overlayFrames * 1000f;
            _overlayText = $"{1000 / ms:0} FPS  {ms:0.0} ms  worst {_worstRecent * 1000:0} ms";
            _overlayAccum = 0;
            _overlayFrames = 0;
            _worstRecent = 0;
        }
    }

    /// <summary>
    /// Static so static code can post a message too; OnGUI shows it until realtime passes the end
    /// time.
    /// </summary>
    private static void ShowStatus(string text, float seconds)
    {
        _status = text;
        _statusUntil = Time.realtimeSinceStartup + seconds;
    }

    /// <summary>
    /// Draws the text twice, black offset by one pixel and then white, to give it a shadow;
    /// GUI.color is restored afterwards.
    /// </summary>
    private void OnGUI()
    {
        var status = Time.realtimeSinceStartup < _statusUntil;
        if (!_overlay.Value && !_running && !_preparing && !status) return;

        // Created lazily here because GUI.skin can only be read inside OnGUI.
        _style ??= new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.UpperRight };
        // Without the overlay, a run or preparation, only the status message is drawn.
        var text = (_overlay.Value || _running || _preparing) ? _overlayText : "";
        if (_preparing) text += "\nNordVPO profiler: preparing...";
        else if (_running) text += _warmup > 0 ? "\nNordVPO profiling... starting"
                                                : $"\nNordVPO profiling... {Mathf.CeilToInt(_runEnd - Time.realtimeSinceStartup)} s";
        if (status) text += "\n" + _status;

        // A right-aligned box 600 px wide, 20 px in from the right edge.
        var rect = new Rect(Screen.width - 620, 8, 600, 80);
        var old = GUI.color;
        GUI.color = Color.black;
        GUI.Label(new Rect(rect.x + 1, rect.y + 1, rect.width, rect.height), text, _style);
        GUI.color = Color.white;
        GUI.Label(rect, text, _style);
        GUI.color = old;
    }
    private GUIStyle? _style;

    // ---------------- rendering and memory counters ----------------

    // Draw calls, batches, triangles, and allocation rate: the counters Unity already keeps, averaged over the run.
    private sealed class RenderCounters : IDisposable
    {
        /// <summary>
        /// Per counter: its name, the recorder, a running sum of its per-frame values and the
        /// number of frames summed.
        /// </summary>
        private readonly List<(string Name, ProfilerRecorder Rec, double Sum, int N)> _recs = new();

        public RenderCounters()
        {
            foreach (var (cat, name) in new[]
            {
                (ProfilerCategory.Render, "Batches Count"),
                (ProfilerCategory.Render, "SetPass Calls Count"),
                (ProfilerCategory.Render, "Draw Calls Count"),
                (ProfilerCategory.Render, "Triangles Count"),
                (ProfilerCategory.Render, "Shadow Casters Count"),
                (ProfilerCategory.Memory, "GC Allocated In Frame")
            })
            {
                // A counter that can't be started is skipped, so the list can hold fewer than six.
                try { _recs.Add((name, ProfilerRecorder.StartNew(cat, name), 0, 0)); }
                catch { }
            }
        }

        public void Sample()
        {
            for (var i = 0; i < _recs.Count; i += 1)
            {
                var r = _recs[i];
                // Tuples in a List are copies, so the updated tuple is written back by index;
                // frames where a recorder isn't valid don't add to its N.
                if (r.Rec.Valid) { _recs[i] = (r.Name, r.Rec, r.Sum + r.Rec.LastValue, r.N + 1); }
            }
        }

        public void Append(StringBuilder sb, int frames)
        {
            // Each average divides by that counter's own N; counters whose name starts with GC are
            // shown in KB.
            var rows = _recs.Where(r => r.N > 0).ToList();
            if (rows.Count == 0) return;
            sb.AppendLine("== Rendering (average per frame)");
            foreach (var (name, _, sum, n) in rows)
            {
                var avg = sum / n;
                sb.AppendLine(name.StartsWith("GC") ? $"  {name}: {avg / 1024.0:0.#} KB" : $"  {name}: {avg:0}");
            }
            sb.AppendLine();
        }

        public void Dispose()
        {
            // Recorders are disposed one by one, and a failure on one doesn't stop the rest.
            foreach (var (_, r, _, _) in _recs) { try { r.Dispose(); } catch { } }
            _recs.Clear();
        }
    }

    /// <summary>
    /// One network sample per second of counting; SendQueue is -1 when no socket could be asked.
    /// </summary>
    private struct NetSample
    {
        public float Ping, OutKBs, InKBs, LocalQuality, RemoteQuality, ZdoSent, ZdoRecv;
        public int SendQueue;
    }
}
