using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Logger = NordVPO.Logger;

namespace NordVPO;

/// <summary>One config switch per optimization parcel; off is the game's own behaviour.</summary>
internal static class Features
{
    /// <summary>
    /// One config switch. Types lists the patch classes it governs; Patched is set by PatchEnabled.
    /// </summary>
    internal sealed class Feature
    {
        public string Key = null!;
        public string Description = null!;
        public ConfigEntry<bool>? Entry;
        public bool Patched;
        public bool ConflictsWithVee;
        public Type[] Types = Type.EmptyTypes;
    }

    internal const string Section = "1 - Features";

    // Not tied to any parcel: needed no matter what the player picks (soft-dependency hook).
    private static readonly HashSet<Type> AlwaysOn = [typeof(ModCompatibility)];

    internal static readonly List<Feature> All = new()
    {
        new() { Key = "Object streaming", Description = "Faster spawning and unloading of world objects as you move (VPO's " +
            "rewritten object streaming), with NordVPO's fix for the endless loading screen. Off = the game's own object handling.",
            Types = [typeof(Patches.ObjectManagement.ZNetSceneObjectManagementPatch)] },
        new() { Key = "Faster ownership release",  Description = "Cheaper check of which nearby objects this game hands back when you walk away from an " +
            "area. Same result as the game, less work each frame.",
            Types = [typeof(Patches.ObjectManagement.ZDOManReleaseNearbyPatch)] },
        new() { Key = "Building support cache",    Description = "Caches the structural-support calculation of building pieces. Big help in large bases.",
            Types = [typeof(Patches.WearNTearPatches)] },
        new() { Key = "Building update throttle",  Description = "Slows down the wear and support update of building pieces (setting 6 - Building updates)" +
            ": one global interval, and tiers by distance to you (near pieces keep updating often, far ones rarely). " +
            "Off = the game's own scheduler is never touched.",
            Types = [typeof(Patches.WearNTearUpdaterPatch)] },
        new() { Key = "Distant sound muting",      Description = "Mutes sound sources that are out of hearing range so they stop costing CPU.",
            Types = [typeof(Patches.ZSFXVirtualizationPatch)] },
        new() { Key = "Effect draw distance",      Description = "Stops drawing particle effects (smoke, sparks) farther than 288 m away.",
            Types = [typeof(Patches.EffectCulling)] },
        new() { Key = "Tree leaf particle culling", Description = "Adds a distance cut-off for leaf particles on trees, which otherwise draw at huge distances, " +
            "and merges prefab materials.",
            Types = [typeof(Patches.PrefabPatches)] },
        new() { Key = "Light flicker batching",    Description = "Updates flickering torches and fires in one batch. Small gain.",
            Types = [typeof(Patches.VPOLightFlicker)] },
        new() { Key = "Water floaters batching", Description = "Updates floating objects (boats, items in water) in one batch. With Valheim Enhanced Edition " +
            "installed, who does this is chosen in 5 - Compatibility (NordVPO by default).",
            Types = [typeof(Patches.Water.WaterVolumeManagerPatch)], ConflictsWithVee = true },
        new() { Key = "Fast wave math",            Description = "Uses compiled (Burst) code for water wave calculations.",
            Types = [typeof(Patches.Water.BurstedCalcWavePatch)] },
        new() { Key = "Location lookup cache",     Description = "Finds the location (dungeon, village) of a zone directly instead of searching all of them.",
            Types = [typeof(Patches.LocationZoneCachePatch)] },
        new() { Key = "Equipment visuals cache",   Description = "Reads a character's equipment data once per update instead of many times.",
            Types = [typeof(Patches.VisEquipmentDataPatch)] },
        new() { Key = "Grass render order",        Description = "Changes the render queue of grass and clutter for cheaper drawing.",
            Types = [typeof(Patches.ClutterSystemRenderQueuePatch)] },
        new() { Key = "Network data allocation fix", Description = "Removes memory garbage when object data changes (less stutter from garbage collection)." },
        new() { Key = "Terrain colour generation", Description = "Faster terrain colour and mesh generation when new terrain loads." },
    };

    internal static void BindConfig(ConfigFile config)
    {
        // Every switch defaults to on. The setting is read only when patches are applied, hence
        // the restart note.
        foreach (var f in All)
            f.Entry = config.Bind(Section, f.Key, true,
                f.Description + " Restart the game after changing this.");
    }

    /// <summary>
    /// An unknown key or a switch not yet bound counts as on, which matches the default of every
    /// switch.
    /// </summary>
    internal static bool IsOn(string key)
        => All.FirstOrDefault(x => x.Key == key) is not Feature f || f.Entry == null || f.Entry.Value;

    /// <summary>
    /// Patches all VPO-derived patch classes, skipping the ones whose switch is off.
    /// An unknown patch class patches anyway (better than breaking an update).
    /// </summary>
    internal static void PatchEnabled(Harmony harmony, Assembly assembly)
    {
        // If a type were listed under two features, the later one in All would own it.
        var byType = new Dictionary<Type, Feature>();
        foreach (var f in All)
            foreach (var t in f.Types)
                byType[t] = f;
        var seen = new HashSet<Feature>();

        foreach (var type in AccessTools.GetTypesFromAssembly(assembly))
        {
            // Only classes that carry a HarmonyPatch attribute themselves are considered;
            // inherited attributes do not count.
            if (!type.GetCustomAttributes(typeof(HarmonyPatch), false).Any()) continue;

            // Walk up the nesting chain: patch classes declared inside another patch class
            // fall under the switch of the outer class.
            var owner = type;
            // Stops at the first enclosing type that owns a switch or is AlwaysOn, or at the
            // outermost type. A nested class inside a switched class therefore follows the outer
            // switch.
            while (owner.DeclaringType != null && !byType.ContainsKey(owner) && !AlwaysOn.Contains(owner))
                owner = owner.DeclaringType;

            if (byType.TryGetValue(owner, out Feature? feature))
            {
                // Relies on BindConfig having run first; every Feature has its Entry set there.
                if (!feature.Entry!.Value) continue;
                // With the VEE stand-down, this class is not patched, but the feature still counts
                // as applied.
                if (feature.ConflictsWithVee && VeeCompat.StandDown)
                {
                        Logger.LogInfo(feature.Key + ": left to Valheim Enhanced Edition, as set in 5 - Compatibility.");
                    feature.Patched = true; // counts as applied (it is applied, just by VEE)
                    continue;
                }
                // Set by a feature's first class only, so a class of it that failed earlier keeps it
                // not applied.
                if (seen.Add(feature)) feature.Patched = true;
            }
            else if (!AlwaysOn.Contains(owner))
            {
                // Patching goes ahead, so this class cannot be switched off from the config.
                Logger.LogWarning($"Patch class {type.FullName} has no feature switch; patching it anyway.");
            }
            // AlwaysOn (the soft-dependency hook) passes through without being tied to a parcel.

            try
            {
                // Each class is patched in its own try, so one failure does not stop the classes
                // after it.
                harmony.CreateClassProcessor(type).Patch();
            }
            catch (Exception e)
            {
                // A patch can fail on a different game version or set-up (a method that does not exist, an
                // altered signature). Log it rather than letting one bad patch stop the
                // whole mod from loading.
                Logger.LogError($"Could not apply {type.Name} ({feature?.Key ?? "core"}); that optimization is off: {e}");
                // Any failing class marks its whole feature as not applied, even if other classes
                // of that feature patched earlier.
                if (feature != null) feature.Patched = false;
            }
        }
    }

    internal static string Summary()
    {
        var on  = All.Where(f => f.Entry != null && f.Entry.Value).Select(f => f.Key);
        // Features without an Entry (before BindConfig) appear in neither list.
        var off = All.Where(f => f.Entry != null && !f.Entry.Value).Select(f => f.Key).ToList();
        return "on: " + string.Join(", ", on)
             + (off.Count > 0 ? "; off: " + string.Join(", ", off) : "");
    }
}
