/*
 * Declares and binds every config entry the mod reads: a general switch and a log toggle, the
 * refine costs and level cap, the range and pull bonuses at the top level, and two reload cuts.
 * The static fields stay null until Bind has run, so Bind must be called before any other code
 * reads them. Every entry except LogDetails goes through Adm, which adds the admin-only tag. The
 * acceptable ranges set here limit what the file and a settings UI accept.
 */
using BepInEx.Configuration;

namespace Talretro.GHR
{
    // Every setting lives in exactly one of these sections, in this order.
    internal static class Cfg
    {
        // 1 - General
        public static ConfigEntry<bool> Enabled, LogDetails;

        // 2 - Upgrade (at the Black Forge)
        public static ConfigEntry<int>   HookChainAmount, HookEitrAmount, HookSpringAmount, HookMaxLevel;
        /// <summary>
        /// Both are percentages of the level-1 value, reached in full only at MaxLevel.
        /// </summary>
        public static ConfigEntry<float> HookRangePercent, HookPullPercent;

        // 3 - Reload (shorter reload times)
        public static ConfigEntry<float> HookReloadLevelCut, HookReloadSkillCut;

        // Only the admin's copy counts (multiplayer sends it to every player).
        // LogDetails stays local.
        private static ConfigurationManagerAttributes AdminTag() =>
            new ConfigurationManagerAttributes { IsAdminOnly = true };

        // Binds an entry whose value only the admin may change.
        private static ConfigEntry<T> Adm<T>(ConfigFile c, string s, string k, T v, string d) =>
            c.Bind(s, k, v, new ConfigDescription(d, null, AdminTag()));

        /// <summary>
        /// Keeps the description text and the value range of the given ConfigDescription but
        /// replaces its tags with the admin tag. Any tags the caller put on d are dropped.
        /// </summary>
        private static ConfigEntry<T> Adm<T>(ConfigFile c, string s, string k, T v, ConfigDescription d) =>
            c.Bind(s, k, v, new ConfigDescription(d.Description, d.AcceptableValues, AdminTag()));

        /// <summary>
        /// BepInEx's Bind keeps a value already stored in the file and uses the default only when
        /// the key is missing. Calling Bind again for the same keys hands back the existing
        /// entries.
        /// </summary>
        public static void Bind(ConfigFile c)
        {
            Enabled = Adm(c, "1 - General", "Enabled", true,
                "The grappling hook can be upgraded at the Black Forge (a normal material " +
                "upgrade, always succeeds). Each level adds range (how far it flies and " +
                "how long the rope can stretch) and pull speed, up to the percentages " +
                "below at its top level. Upgrading to level N needs a level N Black " +
                "Forge. Off: the hook is the game's own.");
            // Bound with a plain description string and no tag, unlike every other entry.
            LogDetails = c.Bind("1 - General", "LogDetails", false,
                "Write extra lines to the log: the rope length and pull speed every " +
                "time the hook holds.");

            // Turned into a new requirement line by Hook.SyncRecipe. It counts only for quality 2
            // and up.
            HookChainAmount = Adm(c, "2 - Upgrade", "ChainsPerRefine", 4,
                new ConfigDescription("Chains each refine costs (the same for every refine).",
                    new AcceptableValueRange<int>(0, 100)));
            HookSpringAmount = Adm(c, "2 - Upgrade", "MechanicalSpringsPerRefine", 2,
                new ConfigDescription(
                    "Mechanical Springs (made at the Artisan table) each refine costs " +
                    "(the same for every refine). 0 = no springs.",
                    new AcceptableValueRange<int>(0, 100)));
            HookEitrAmount = Adm(c, "2 - Upgrade", "RefinedEitrPerRefine", 5,
                new ConfigDescription(
                    "Refined Eitr each refine costs (the same for every refine). The rest of " +
                    "the hook's recipe (wood, mandibles, hook) is not charged for refines.",
                    new AcceptableValueRange<int>(0, 200)));
            // The lower bound of 2 allows at least one refine. Hook also applies Math.Max(2, …)
            // wherever it reads this value.
            HookMaxLevel = Adm(c, "2 - Upgrade", "MaxLevel", 5,
                new ConfigDescription(
                    "Highest level the hook can be upgraded to. A new hook is level 1, so " +
                    "5 means four refines.",
                    new AcceptableValueRange<int>(2, 30)));
            // At most 200, so the range and rope multiplier tops out at 3.
            HookRangePercent = Adm(c, "2 - Upgrade", "RangePercentAtMaxLevel", 100f,
                new ConfigDescription(
                    "Extra range at MaxLevel, in %. 100 = twice as far. The hook's flight " +
                    "speed and its rope length (the longest the rope may stretch before it " +
                    "lets go) both grow by this, evenly from level 1 (0%) to MaxLevel.",
                    new AcceptableValueRange<float>(0f, 200f)));
            HookPullPercent = Adm(c, "2 - Upgrade", "PullSpeedPercentAtMaxLevel", 50f,
                new ConfigDescription(
                    "Extra pull speed at MaxLevel, in %. 50 = you are pulled in 1.5 times " +
                    "as fast. Grows evenly from level 1 (0%) to MaxLevel.",
                    new AcceptableValueRange<float>(0f, 100f)));

            // Capped at 90 here and clamped to 0..90 again in Hook.ReloadTime.
            HookReloadLevelCut = Adm(c, "3 - Reload", "ReloadTimeCutPercentAtMaxLevel", 50f,
                new ConfigDescription(
                    "Shorter reload at MaxLevel, in %. 50 = reload takes half as long " +
                    "(2 s becomes 1 s). Grows evenly from level 1 (0%) to MaxLevel.",
                    new AcceptableValueRange<float>(0f, 90f)));
            // With both cuts at 90 and both shares full, a 2 s reload becomes 2 × 0.1 × 0.1 = 0.02
            // s. Hook.ReloadTime then raises that to its 0.1 s floor.
            HookReloadSkillCut = Adm(c, "3 - Reload", "ReloadTimeCutPercentAtCrossbowSkill100", 50f,
                new ConfigDescription(
                    "Shorter reload at Crossbows skill 100, in %, growing evenly from " +
                    "skill 0 (0%). Stacks with the level bonus. 50 is what the game " +
                    "gives its crossbows. The hook does not train the skill itself. 0 = off.",
                    new AcceptableValueRange<float>(0f, 90f)));
        }
    }
}
