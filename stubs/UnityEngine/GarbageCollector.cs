// Stand-in for UnityEngine.Scripting.GarbageCollector: the collection mode (held; the runtime's
// collector keeps running), the incremental slice length, and CollectIncremental, which does a
// collection in slices (one generation of the runtime's heap per call).
using System;

namespace UnityEngine.Scripting
{
    public static partial class GarbageCollector
    {
        public enum Mode { Disabled = 0, Enabled = 1, Manual = 2 }

        private static Mode s_mode = Mode.Enabled;
        private static int s_nextGeneration; // the generation the running incremental collection does next

        public static event Action<Mode> GCModeChanged;

        public static Mode GCMode
        {
            get => s_mode;
            set
            {
                if (s_mode == value) return;
                s_mode = value;
                GCModeChanged?.Invoke(value);
            }
        }

        /// <summary>The player is built with incremental collection on.</summary>
        public static bool isIncremental => true;

        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3_000_000;

        /// <summary>
        /// Does the next slice of a collection; 0 ns does the whole collection at once. Returns true
        /// while the collection has work left.
        /// </summary>
        public static bool CollectIncremental(ulong nanoseconds = 0)
        {
            if (nanoseconds == 0)
            {
                GC.Collect();
                s_nextGeneration = 0;
                return false;
            }
            GC.Collect(s_nextGeneration, GCCollectionMode.Forced, true);
            if (++s_nextGeneration > GC.MaxGeneration)
            {
                s_nextGeneration = 0;
                return false;
            }
            return true;
        }
    }
}
