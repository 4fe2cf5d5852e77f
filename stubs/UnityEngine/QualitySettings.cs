// Stand-in for Unity's QualitySettings, Screen and SystemInfo: the settings hold their values
// (the quality levels as a player ships them); SystemInfo reads this machine.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }

    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }

    public static partial class QualitySettings
    {
        private static int s_level = 2;

        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static float shadowDistance { get; set; } = 120f;
        public static int shadowCascades { get; set; } = 4;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.High;
        public static int vSyncCount { get; set; } = 1;
        public static int pixelLightCount { get; set; } = 4;
        public static float lodBias { get; set; } = 1.5f;
        public static int maximumLODLevel { get; set; }
        public static int particleRaycastBudget { get; set; } = 256;
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int antiAliasing { get; set; }

        public static int GetQualityLevel() => s_level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        /// <summary>
        /// Ignores applyExpensiveChanges and only stores the clamped index; Unity also switches
        /// shadows, LOD and the other settings to that level, while here they keep their values.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) => s_level = Mathf.Clamp(index, 0, names.Length - 1);
    }

    public static partial class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, where Unity reports the real screen or window size.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;

    }

    public static partial class SystemInfo
    {
        public static string processorType => RuntimeInformation.OSArchitecture + " processor";
        public static int processorCount => Environment.ProcessorCount;
        /// <summary>No graphics device is opened, as in a player started with -nographics.</summary>
        public static string graphicsDeviceName => "Null Device";

        /// <summary>Installed memory in MB (from /proc/meminfo where there is one).</summary>
        public static int systemMemorySize
        {
            get
            {
                try
                {
                    foreach (string line in File.ReadLines("/proc/meminfo"))
                    {
                        if (!line.StartsWith("MemTotal:")) continue;
                        string kb = line.Substring(9).Trim().Split(' ')[0];
                        return (int)(long.Parse(kb) / 1024);
                    }
                }
                catch { }
                return 0;
            }
        }
    }
}
