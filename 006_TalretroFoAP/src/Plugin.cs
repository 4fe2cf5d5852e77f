/*
 * Plugin entry point that binds the settings, installs Harmony patches and keeps the game in step
 * with config changes from in-game edits, server sync and edits to the file on disk. Each source
 * only sets the shared static dirty flag, except file events, which only record a timestamp.
 * Update on the main thread turns a timestamp that has gone quiet into a reload. Once ObjectDB
 * holds recipes, it clears the flag and calls Plan.Apply, ArmorBonus.Reload and Drops.Reload in
 * that order. The flag starts true, so the first fully built ObjectDB gets the settings applied.
 */
using System;
using System.IO;
using System.Threading;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Talretro.FoAP
{
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [SynchronizationMode(AdminOnlyStrictness.Always)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "talretro.forgeofactualpotential";
        public const string NAME = "ForgeofActualPotential";
        public const string VERSION = "1.6.2";

        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony _harmony;
        private FileSystemWatcher _watcher;
        private long _fileChangedTicks;      // UTC ticks of the last config file event, 0 = none pending
        private static bool s_dirty = true;  // config changed, apply once ObjectDB is built

        internal static void MarkDirty() { s_dirty = true; }

        private void Awake()
        {
            Log = Logger;

            Cfg.Bind(Config);
            // Setting a value no longer writes the file each time; the Save below writes it once
            // after binding, so it holds every bound entry.
            Config.SaveOnConfigSet = false;
            Config.Save();

            Config.SettingChanged += (s, e) => { s_dirty = true; };
            Config.ConfigReloaded += (s, e) => { s_dirty = true; };

            SynchronizationManager.OnConfigurationSynchronized += (s, e) =>
            {
                // Jotunn raises this for any synced plugin, so events that don't list this GUID
                // are ignored.
                if (e.UpdatedPluginGUIDs == null || !e.UpdatedPluginGUIDs.Contains(GUID)) return;
                Log.LogInfo(e.InitialSynchronization
                    ? "Received the server's Forge settings"
                    : "Server Forge settings updated");
                s_dirty = true;

                // Server and single-player: persist the changes the admin just made in the Configuration
                // Manager, unless this is just the initial sync at startup
                try
                {
                    if (!e.InitialSynchronization && ZNet.instance != null && ZNet.instance.IsServer())
                    {
                        Config.Save();
                        Log.LogInfo("Saved the admin's changes to " + Path.GetFileName(Config.ConfigFilePath));
                    }
                }
                catch (Exception ex) { Log.LogError("Saving synced settings failed: " + ex.Message); }
            };

            // Both item registration events only mark the config dirty, so Update reapplies after
            // items are registered.
            Jotunn.Managers.ItemManager.OnItemsRegistered += MarkDirty;
            Jotunn.Managers.ItemManager.OnItemsRegisteredFejd += MarkDirty;

            _harmony = new Harmony(GUID);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            // Drops.Patch gets the same Harmony instance after the attribute-based patches of this
            // assembly are applied.
            Drops.Patch(_harmony);

            WatchConfigFile();
            Log.LogInfo($"{NAME} {VERSION} loaded");
        }

        private void WatchConfigFile()
        {
            try
            {
                string filter = Path.GetFileName(Config.ConfigFilePath);
                _watcher = new FileSystemWatcher(Path.GetDirectoryName(Config.ConfigFilePath), filter);
                _watcher.NotifyFilter = NotifyFilters.LastWrite | NotifyFilters.Size | NotifyFilters.FileName;
                _watcher.Changed += OnFileEvent;
                // Created and Renamed are handled too, since a save that replaces the file instead
                // of writing in place raises those rather than Changed.
                _watcher.Created += OnFileEvent;
                _watcher.Renamed += new RenamedEventHandler(OnFileEvent);
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                // _watcher stays null here, which OnDestroy checks for.
                Log.LogWarning("Config file watching is unavailable, changes need a restart: " + ex.Message);
            }
        }

        // FileSystemWatcher fires on a thread pool thread, so just record the time and reload on the main thread
        private void OnFileEvent(object sender, FileSystemEventArgs e)
        {
            // Each event overwrites the stamp, so the wait in Update restarts from the latest
            // event.
            Interlocked.Exchange(ref _fileChangedTicks, DateTime.UtcNow.Ticks);
        }

        private void Update()
        {
            long changed = Interlocked.Read(ref _fileChangedTicks);
            if (changed != 0)
            {
                // Wait a moment after the last event so a multi-write save is read whole
                if (DateTime.UtcNow.Ticks - changed > 5000000)
                {
                    // Clearing before Reload lets an event raised while the file is read set a new
                    // stamp and cause another reload.
                    Interlocked.Exchange(ref _fileChangedTicks, 0);
                    try
                    {
                        Config.Reload();
                        Log.LogInfo($"Config file changed on disk, reloaded");
                    }
                    catch (Exception ex) { Log.LogError("Config reload failed: " + ex.Message); }
                    // Set even when Reload threw, so the values currently held are applied again.
                    s_dirty = true;
                }
            }

            // Only once the game's recipe database is fully built, and on the main thread
            if (s_dirty && ObjectDB.instance != null && ObjectDB.instance.m_recipes != null
                && ObjectDB.instance.m_recipes.Count > 0)
            {
                // Cleared before applying, so a failing apply is not retried every frame, only
                // after the next change.
                s_dirty = false;
                try
                {
                    Plan.Apply();
                    ArmorBonus.Reload();
                    Drops.Reload();
                }
                catch (Exception ex) { Log.LogError("Applying the config failed: " + ex); }
            }

            // Runs every frame, whether or not anything was applied, with the frame's elapsed
            // seconds.
            ArmorBonus.Update(UnityEngine.Time.deltaTime);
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
