/*
 * Switches the game's global adrenaline rate between the world setting and a configured
 * percentage. OnGameUpdated records the world value, logs it when first read or changed, and
 * reapplies. Apply writes target / 100 while active with a positive target, so 150 becomes 1.5.
 * Otherwise it writes back the recorded rate.
 */
namespace TrinketRebalance
{
    internal static class WorldRate
    {
        /// <summary>
        /// Stays 1 until the world rate is first read.
        /// </summary>
        private static float s_gameRate = 1f;
        private static bool s_known;

        public static void OnGameUpdated()
        {
            float before = s_gameRate;
            s_gameRate = Game.m_adrenalineRate;
            if (!s_known || System.Math.Abs(before - s_gameRate) > 0.0001f)
                Plugin.Log.LogInfo("World AdrenalineRate from the world settings: " + (s_gameRate * 100f).ToString("0") + "%");
            s_known = true;
            Apply();
        }

        public static void Apply()
        {
            float target = Cfg.WorldAdrenalineRate.Value;
            Game.m_adrenalineRate = Rebalance.Active && target > 0f ? target / 100f : s_gameRate;
        }
        public static float GameRate { get { return s_gameRate; } }
        public static bool Known { get { return s_known; } }
    }
}
