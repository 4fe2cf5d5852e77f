using HarmonyLib;

namespace NordVPO.Patches.Water
{
    /// <summary>
    /// Routes the vanilla per-WaterVolume floater updates to the shared manager.
    /// </summary>
    [HarmonyPatch]
    public static class WaterVolumeManagerPatch
    {
        /// <summary>
        /// Replaces vanilla UpdateFloaters with the manager's scheduled floater updates.
        /// </summary>
        [HarmonyPatch(typeof(WaterVolume), nameof(WaterVolume.UpdateFloaters))]
        [HarmonyPrefix]
        private static bool UpdateFloaters_Prefix()
        {
            // Every volume's call lands here, so the manager alone decides when floaters update.
            // Returning false skips the per-volume vanilla loop.
            VPOWaterVolumeManager.Instance.TryScheduleFloaterUpdates();
            return false;
        }
    }
}
