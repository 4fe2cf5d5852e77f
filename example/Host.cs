// The host's part of the start, shared by example/ and the tests: it loads plug-in assemblies the
// way BepInEx loads BepInEx/plugins, starts each plug-in on its own GameObject, creates the game's
// singletons as the game's own start-up would, and runs the player loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace Example
{
    public static class Host
    {
        /// <summary>
        /// Created in Start. It stays null until Start has run.
        /// </summary>
        private static ManualLogSource s_log;

        /// <summary>Starts the plug-ins found in the assemblies, Jotunn's first, then by dependency.</summary>
        public static List<PluginInfo> Start(string root, IEnumerable<Assembly> assemblies, bool console = true)
        {
            // Set before logging starts or any plug-in runs, since everything below may read
            // Paths.
            Paths.SetRoot(root);
            // With console false, messages go only to LogOutput.log.
            if (console) BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
            BepInEx.Logging.Logger.Listeners.Add(new DiskLogListener("LogOutput.log"));
            s_log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
            s_log.LogMessage("Chainloader started");

            var found = new List<(Type type, PluginInfo info)>();
            // Distinct stops an assembly that is passed twice from adding each of its plug-ins
            // twice.
            foreach (Assembly asm in assemblies.Distinct())
            {
                // Only concrete BaseUnityPlugin types that carry BepInPlugin are loaded. Other
                // plug-in types are skipped without a message.
                foreach (Type t in asm.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    if (t.GetCustomAttribute<BepInPlugin>() != null) found.Add((t, PluginInfo.For(t, asm.Location)));
                }
            }
            s_log.LogInfo($"{found.Count} plugins to load");

            // With duplicate GUIDs, the first type found wins, and the others are never started or
            // reported.
            var byGuid = found.GroupBy(f => f.info.Metadata.GUID).ToDictionary(g => g.Key, g => g.First());
            var order = new List<(Type type, PluginInfo info)>();
            // Holds GUIDs already entered, which ends recursion on cycles. With A depending on B
            // and B on A, visiting A reaches B, B's call back to A returns at once, and the order
            // becomes B, A.
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                // A GUID that was not found returns here without any message. The load loop below
                // reports it as missing if it is a hard dependency.
                if (!byGuid.TryGetValue(guid, out var p) || order.Contains(p) || !visiting.Add(guid)) return;
                foreach (BepInDependency d in p.info.Dependencies) Visit(d.DependencyGUID);
                order.Add(p);
            }
            // OrderBy is stable, so Jotunn moves to the front while the other plug-ins keep their
            // found order. Jotunn's own dependencies are still visited before it.
            foreach (var p in found.OrderBy(f => f.info.Metadata.GUID == Jotunn.Main.ModGuid ? 0 : 1)) Visit(p.info.Metadata.GUID);

            var started = new List<PluginInfo>();
            foreach (var (type, info) in order)
            {
                BepInPlugin meta = info.Metadata;
                // Only hard dependencies count, and they must already be registered. Because order
                // puts dependencies first, a dependency that failed to start makes every plug-in
                // that needs it fail too.
                string[] missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0 && !Chainloader.PluginInfos.ContainsKey(d.DependencyGUID))
                    .Select(d => d.DependencyGUID).ToArray();
                if (missing.Length > 0)
                {
                    s_log.LogError($"Could not load [{meta.Name} {meta.Version}] because it has missing dependencies: {string.Join(", ", missing)}");
                    continue;
                }
                // Checked against every plug-in found, not only those started. An incompatible
                // plug-in that itself failed still blocks this one.
                string[] clash = info.Incompatibilities.Select(i => i.IncompatibilityGUID).Where(byGuid.ContainsKey).ToArray();
                if (clash.Length > 0)
                {
                    s_log.LogWarning($"Could not load [{meta.Name} {meta.Version}] because it is incompatible with: {string.Join(", ", clash)}");
                    continue;
                }
                s_log.LogInfo($"Loading [{meta.Name} {meta.Version}]");
                // Registered before the component is added, and removed if adding throws. A
                // plug-in that failed to start never counts as present for later dependency
                // checks.
                Chainloader.PluginInfos[meta.GUID] = info;
                var go = new GameObject(meta.GUID);
                // Keeps the plug-in object across scene loads.
                UnityEngine.Object.DontDestroyOnLoad(go);
                try
                {
                    var plugin = (BaseUnityPlugin)go.AddComponent(type);
                    Chainloader.Plugins.Add(plugin);
                    started.Add(info);
                }
                catch (Exception e)
                {
                    Chainloader.PluginInfos.Remove(meta.GUID);
                    s_log.LogError($"Error loading [{meta.Name} {meta.Version}]: {e}");
                }
            }
            s_log.LogMessage("Chainloader startup complete");
            return started;
        }

        /// <summary>The game's own start-up: its network, scene and item database singletons.</summary>
        public static void CreateGame()
        {
            // Each GameObject is built with its component types, so those singletons exist as soon
            // as the object does.
            new GameObject("_NetScene", typeof(ZNet), typeof(ZNetScene));
            new GameObject("_GameMain", typeof(ObjectDB), typeof(MessageHud));
        }

        /// <summary>
        /// Passes dt to EngineLoop.Frames unchanged. With the default, 50 frames add up to 1.0.
        /// </summary>
        public static void RunFrames(int count, float dt = 0.02f) => EngineLoop.Frames(count, dt);
    }
}
