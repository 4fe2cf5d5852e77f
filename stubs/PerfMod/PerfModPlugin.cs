// Stand-in for the other performance mod's plug-in (GUID com.chase.valheimenhancededition): the
// config entries 003 reads or switches (Water / FastFloaters, Merged buildings / Enabled and its
// budgets, Far builds / Enabled); early in each frame it files new network objects in its zone cache.
using BepInEx;
using BepInEx.Configuration;

namespace PerfMod
{
    [BepInPlugin(Guid, "PerfMod", "1.4.2")]
    public partial class PerfModPlugin : BaseUnityPlugin
    {
        public const string Guid = "com.chase.valheimenhancededition";

        public static ConfigEntry<bool> FastFloaters;
        public static ConfigEntry<bool> MergedEnabled;
        public static ConfigEntry<int> MergedCellSize;
        public static ConfigEntry<float> MergedFrameBudgetMs;
        public static ConfigEntry<float> MergedLoadingBudgetMs;
        public static ConfigEntry<bool> FarBuilds;

        private void Awake()
        {
            FastFloaters = Config.Bind("Water", "FastFloaters", true, "Updates floating objects in one pass.");
            MergedEnabled = Config.Bind("Merged buildings", "Enabled", true, "Draws the walls of a building as merged cells.");
            MergedCellSize = Config.Bind("Merged buildings", "CellSize", 32, "Size of a merged cell (m).");
            MergedFrameBudgetMs = Config.Bind("Merged buildings", "FrameBudgetMs", 1.5f, "Time per frame for merging (ms).");
            MergedLoadingBudgetMs = Config.Bind("Merged buildings", "LoadingBudgetMs", 8f, "Time per frame for merging during loading (ms).");
            FarBuilds = Config.Bind("Far builds", "Enabled", false, "Shows far buildings as simple shapes.");
            Logger.LogInfo("PerfMod stand-in loaded.");
        }

        private void Update() => ZoneUnload.TrackNew();
    }
}
