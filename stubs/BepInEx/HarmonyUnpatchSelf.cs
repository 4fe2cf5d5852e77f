// Stand-in for the HarmonyX call UnpatchSelf (BepInEx's Harmony fork), which Lib.Harmony lacks:
// it removes every patch made under this instance's id.
namespace HarmonyLib
{
    public static partial class HarmonyExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}
