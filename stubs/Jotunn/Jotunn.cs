// Stand-in for the Jotunn modding library: its plug-in (loaded first by the host), the
// network-compatibility and synchronisation attributes, ConfigurationManagerAttributes, and the
// two managers the parts listen to. Server values reach admin-only entries through
// SynchronizationManager.ReceiveServerValues, which the host or a test calls as the server's
// config package would arrive.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

/// <summary>Extra information for a setting, read by configuration managers.</summary>
public sealed partial class ConfigurationManagerAttributes
{
    public bool? IsAdminOnly;
    public int? Order;
    public string Category;
    public string Description;
    public object DefaultValue;
}

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public partial class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "2.20.0";

        private static Harmony s_harmony;

        private void Awake()
        {
            if (s_harmony != null) return;
            s_harmony = new Harmony(ModGuid);
            s_harmony.CreateClassProcessor(typeof(ItemManager.Patches)).Patch();
        }
    }
}

namespace Jotunn.Managers
{
    public partial class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// <summary>Raised when the game's item database has loaded in the world.</summary>
        public static event Action OnItemsRegistered;

        /// <summary>Raised when the main menu's copy of the item database has loaded.</summary>
        public static event Action OnItemsRegisteredFejd;

        [HarmonyPatch]
        internal static class Patches
        {
            [HarmonyPatch(typeof(ObjectDB), "Awake"), HarmonyPostfix]
            private static void ObjectDBAwake() => OnItemsRegistered?.Invoke();

            [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB)), HarmonyPostfix]
            private static void ObjectDBCopyOtherDB() => OnItemsRegisteredFejd?.Invoke();
        }
    }

    public partial class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        /// <summary>The server's values arrive: each admin-only entry of the named plug-ins takes
        /// the value (its text as in the .cfg file); other entries keep the local value.</summary>
        public static void ReceiveServerValues(bool initial, IEnumerable<(string guid, string section, string key, string value)> values)
        {
            var updated = new HashSet<string>();
            foreach (var v in values)
            {
                if (!Chainloader.PluginInfos.TryGetValue(v.guid, out PluginInfo info) || info.Instance == null) continue;
                ConfigFile cfg = info.Instance.Config;
                if (!cfg.TryGetValue(new ConfigDefinition(v.section, v.key), out ConfigEntryBase entry)) continue;
                if (!IsAdminOnly(entry)) continue;
                entry.SetSerializedValue(v.value);
                updated.Add(v.guid);
            }
            OnConfigurationSynchronized?.Invoke(Instance, new ConfigurationSynchronizationEventArgs(initial, updated));
        }

        private static bool IsAdminOnly(ConfigEntryBase entry)
            => entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NoNeedForSync = 0, OnlySyncWhenInstalled = 1, EveryoneMustHaveMod = 2, ClientMustHaveMod = 3, ServerMustHaveMod = 4,
        VersionCheckOnly = 5
    }

    public enum VersionStrictness { None = 0, Major = 1, Minor = 2, Patch = 3 }

    public enum AdminOnlyStrictness { Always = 0, IfOnServer = 1 }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public partial class SynchronizationModeAttribute : Attribute
    {
        public SynchronizationModeAttribute(AdminOnlyStrictness strictness) { EnforceAdminOnly = strictness; }
        public AdminOnlyStrictness EnforceAdminOnly { get; }
    }

    public partial class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initial, HashSet<string> updatedPluginGUIDs)
        {
            InitialSynchronization = initial;
            UpdatedPluginGUIDs = updatedPluginGUIDs;
        }

        public bool InitialSynchronization { get; }
        public HashSet<string> UpdatedPluginGUIDs { get; }
    }
}
