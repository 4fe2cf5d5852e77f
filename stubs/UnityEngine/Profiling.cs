// Stand-in for Unity's profiling API that 003 reads: UnityEngine.Profiling.Profiler (managed heap
// sizes) and Unity.Profiling's ProfilerRecorder with its handles and descriptions. The counters
// are those a release player keeps (the managed-memory ones); render counters and timing
// markers exist only in development players, so this player offers none.
using System;
using System.Collections.Generic;
using System.Reflection;
using Unity.Profiling.LowLevel.Unsafe;

namespace UnityEngine.Profiling
{
    public static partial class Profiler
    {
        /// <summary>Managed heap in use, in bytes.</summary>
        public static long GetMonoUsedSizeLong() => GC.GetTotalMemory(false);

        /// <summary>Managed heap size (committed by the runtime), in bytes; never below what is in use.</summary>
        public static long GetMonoHeapSizeLong() => Math.Max(GetMonoUsedSizeLong(), RuntimeMemory.Read("TotalCommittedBytes"));
    }

    /// <summary>Reads a figure of the runtime's GC memory info (not every runtime has it; 0 then).</summary>
    internal static partial class RuntimeMemory
    {
        private static readonly MethodInfo s_info = typeof(GC).GetMethod("GetGCMemoryInfo", Type.EmptyTypes);
        private static readonly MethodInfo s_allocated = typeof(GC).GetMethod("GetTotalAllocatedBytes", new[] { typeof(bool) });

        /// <summary>Bytes allocated by the process so far (0 where the runtime does not count them).</summary>
        internal static long Allocated()
        {
            try { return s_allocated == null ? 0L : (long)s_allocated.Invoke(null, new object[] { false }); }
            catch { return 0L; }
        }

        internal static long Read(string property)
        {
            try
            {
                object info = s_info?.Invoke(null, null);
                return info == null ? 0L : Convert.ToInt64(info.GetType().GetProperty(property)?.GetValue(info) ?? 0L);
            }
            catch { return 0L; }
        }
    }
}

namespace Unity.Profiling
{
    public enum ProfilerMarkerDataUnit : byte { Undefined = 0, TimeNanoseconds = 1, Bytes = 2, Count = 3, Percent = 4, FrequencyHz = 5 }

    public enum ProfilerRecorderOptions { None = 0, Default = 24 }

    public readonly partial struct ProfilerCategory
    {
        public string Name { get; }
        public ProfilerCategory(string categoryName) { Name = categoryName; }
        public static ProfilerCategory Render => new ProfilerCategory("Render");
        public static ProfilerCategory Scripts => new ProfilerCategory("Scripts");
        public static ProfilerCategory Memory => new ProfilerCategory("Memory");
        public static ProfilerCategory Internal => new ProfilerCategory("Internal");
        public override string ToString() => Name;
    }

    /// <summary>The counters this player keeps: name, category, unit and how to read the current value.</summary>
    internal static partial class ProfilerCounters
    {
        internal sealed partial class Counter
        {
            public string Name;
            public string Category;
            public ProfilerMarkerDataUnit Unit;
            public Func<long> Read;
        }

        internal static readonly List<Counter> All = new List<Counter>
        {
            new Counter { Name = "GC Used Memory", Category = "Memory", Unit = ProfilerMarkerDataUnit.Bytes, Read = UnityEngine.Profiling.Profiler.GetMonoUsedSizeLong },
            new Counter { Name = "GC Reserved Memory", Category = "Memory", Unit = ProfilerMarkerDataUnit.Bytes, Read = UnityEngine.Profiling.Profiler.GetMonoHeapSizeLong },
            new Counter { Name = "GC Allocated In Frame", Category = "Memory", Unit = ProfilerMarkerDataUnit.Bytes, Read = AllocatedInFrame },
        };

        private static int s_frame = -1;
        private static long s_atFrameStart, s_lastFrame;

        /// <summary>Bytes allocated during the previous frame (measured between the first reads of two frames).</summary>
        private static long AllocatedInFrame()
        {
            long total = UnityEngine.Profiling.RuntimeMemory.Allocated();
            int frame = UnityEngine.Time.frameCount;
            if (frame != s_frame)
            {
                if (s_frame >= 0) s_lastFrame = total - s_atFrameStart;
                s_atFrameStart = total;
                s_frame = frame;
            }
            return s_lastFrame;
        }

        internal static Counter Find(string category, string name)
            => All.Find(c => c.Name == name && (category == null || c.Category == category));
    }

    public partial struct ProfilerRecorder : IDisposable
    {
        private sealed partial class State { public bool Running; public bool Disposed; }

        private readonly ProfilerCounters.Counter m_counter;
        private readonly State m_state;

        public ProfilerRecorder(ProfilerRecorderHandle statHandle, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            int i = statHandle.m_index - 1;
            m_counter = i >= 0 && i < ProfilerCounters.All.Count ? ProfilerCounters.All[i] : null;
            m_state = new State();
        }

        public ProfilerRecorder(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            m_counter = ProfilerCounters.Find(category.Name, statName);
            m_state = new State();
        }

        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1, ProfilerRecorderOptions options = ProfilerRecorderOptions.Default)
        {
            var r = new ProfilerRecorder(category, statName, capacity, options);
            r.Start();
            return r;
        }

        /// <summary>True when the recorder is tied to a counter this player keeps and is not disposed.</summary>
        public bool Valid => m_counter != null && m_state != null && !m_state.Disposed;
        public bool IsRunning => Valid && m_state.Running;
        public ProfilerMarkerDataUnit UnitType => m_counter?.Unit ?? ProfilerMarkerDataUnit.Undefined;
        public long LastValue => IsRunning ? m_counter.Read() : 0L;

        public void Start() { if (Valid) m_state.Running = true; }
        public void Stop() { if (Valid) m_state.Running = false; }
        public void Dispose() { if (m_state != null) { m_state.Running = false; m_state.Disposed = true; } }
    }
}

namespace Unity.Profiling.LowLevel.Unsafe
{
    public readonly partial struct ProfilerRecorderHandle
    {
        internal readonly int m_index; // 1-based index into the player's counters; 0 = none

        internal ProfilerRecorderHandle(int index) { m_index = index; }

        public bool Valid => m_index > 0;

        public static void GetAvailable(List<ProfilerRecorderHandle> outRecorderHandleList)
        {
            outRecorderHandleList.Clear();
            for (int i = 0; i < ProfilerCounters.All.Count; i++) outRecorderHandleList.Add(new ProfilerRecorderHandle(i + 1));
        }

        public static ProfilerRecorderDescription GetDescription(ProfilerRecorderHandle handle)
        {
            if (!handle.Valid || handle.m_index > ProfilerCounters.All.Count) throw new ArgumentException("Invalid profiler recorder handle.");
            var c = ProfilerCounters.All[handle.m_index - 1];
            return new ProfilerRecorderDescription(c.Name, new ProfilerCategory(c.Category), c.Unit);
        }
    }

    public readonly partial struct ProfilerRecorderDescription
    {
        internal ProfilerRecorderDescription(string name, ProfilerCategory category, ProfilerMarkerDataUnit unit)
        {
            Name = name;
            Category = category;
            UnitType = unit;
        }

        public string Name { get; }
        public ProfilerCategory Category { get; }
        public ProfilerMarkerDataUnit UnitType { get; }
    }
}
