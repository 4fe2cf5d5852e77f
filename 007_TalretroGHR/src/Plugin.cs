using System;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Talretro.GHR
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)] // the admin's settings win
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "talretro.grapplinghookreforged";
        public const string NAME = "GrapplingHookReforged";
        public const string VERSION = "1.2.1";

        internal static ManualLogSource Log;

        // The item DB the recipe was last applied to.
        private ObjectDB _lastDb;
        private Harmony _harmony;

        // --- config file watching: changes to the config file while the game runs ---
        private FileSystemWatcher _watcher;
        /// <summary>
        /// Written on a watcher thread and read in Update on the main thread, hence Interlocked on
        /// a long.
        /// </summary>
        private long _fileChangedTicks; // UTC ticks of the last config file event, 0 = none

        /// <summary>
        /// Starts true so the first Update with a loaded item DB applies the recipe.
        /// </summary>
        private static bool s_dirty = true;

        internal static void MarkDirty() => s_dirty = true;

        private void Awake()
        {
            Log = Logger;
            Cfg.Bind(Config);
            Config.SaveOnConfigSet = false; // just a Save after all entries exist
            Config.Save();
            Config.SettingChanged += (s, e) => s_dirty = true;
            Config.ConfigReloaded += (s, e) => s_dirty = true;

            // Multiplayer: the admin's config is the one everyone uses.
            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                // This event fires for every synced mod, and only ours matters here.
                if (e.UpdatedPluginGUIDs == null || !e.UpdatedPluginGUIDs.Contains(GUID))
                {
                    return;
                }
                Log.LogInfo(e.InitialSynchronization ? "Received the server's settings" : "Server settings updated");
                s_dirty = true;
                try
                {
                    // The server writes later synced changes to its own file.
                    if (!e.InitialSynchronization && ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        // Writes the file. The watcher may then see the write and reload the same
                        // values.
                        Config.Save();
                        Log.LogInfo("Saved the admin's changes to " + Path.GetFileName(Config.ConfigFilePath));
                    }
                }
                catch (Exception ex)
                {
                    Log.LogError("Saving synced settings failed: " + ex.Message);
                }
            };

            // Re-apply the recipe once items are registered (in game and in the main menu).
            ItemManager.OnItemsRegistered += MarkDirty;
            ItemManager.OnItemsRegisteredFejd += MarkDirty;

            _harmony = new Harmony(GUID);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            WatchConfigFile();
            Log.LogInfo($"{NAME} {VERSION} loaded");
        }

        // Config file writes from outside (settings manager while playing, a text
        // editor) become a Reload + Apply on the main thread (see Update).
        private void WatchConfigFile()
        {
            try
            {
                _watcher = new FileSystemWatcher(
                    Path.GetDirectoryName(Config.ConfigFilePath),
                    Path.GetFileName(Config.ConfigFilePath));
                // FileName is included so saves that write a temp file and rename it still count.
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName;
                _watcher.Changed += OnFileEvent;
                _watcher.Created += OnFileEvent; // delete & recreate saves end up as Created
                _watcher.Renamed += OnFileEvent;
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                Log.LogWarning("Config file watching is unavailable, changes need a restart: " + e.Message);
            }
        }

        /// <summary>
        /// Only stamps the time, and every new event pushes the wait further out. All config work
        /// happens on the main thread.
        /// </summary>
        private void OnFileEvent(object sender, FileSystemEventArgs e)
            => Interlocked.Exchange(ref _fileChangedTicks, DateTime.UtcNow.Ticks);

        private void Update()
        {
            // Config file change: wait until the writer is done (no event for 0.5 s), then reload.
            long t = Interlocked.Read(ref _fileChangedTicks);
            // 500 ms is 5,000,000 ticks.
            if (t != 0 && DateTime.UtcNow.Ticks - t > TimeSpan.TicksPerMillisecond * 500)
            {
                // Cleared first, so an event during the reload starts a fresh wait.
                Interlocked.Exchange(ref _fileChangedTicks, 0);
                try
                {
                    Config.Reload(); // rereads the file, fires ConfigReloaded -> s_dirty
                    Log.LogInfo("Config file changed on disk, reloaded");
                }
                catch (Exception e)
                {
                    Log.LogError("Config reload failed: " + e.Message);
                }
                // Set even if the reload failed, so the recipe is re-applied from whatever values
                // are loaded.
                s_dirty = true;
            }

            ObjectDB db = ObjectDB.instance;
            // A reference check, which is also true when the instance becomes null.
            if (db != _lastDb) // item DB replaced
            {
                _lastDb = db;
                s_dirty = true;
            }
            // Until recipes exist, s_dirty stays set and the next frame tries again.
            if (s_dirty && db != null && db.m_recipes != null && db.m_recipes.Count > 0)
            {
                // Cleared before the call, so a failing sync is not retried every frame.
                s_dirty = false;
                try { Hook.SyncRecipe(db); }
                catch (Exception e) { Log.LogError("Applying the config failed: " + e); }
            }
        }

        private void OnDestroy()
        {
            if (_watcher != null)
            {
                _watcher.EnableRaisingEvents = false;
                _watcher.Dispose();
            }
        }
    }

}
