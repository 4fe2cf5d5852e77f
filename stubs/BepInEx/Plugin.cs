// Stand-in for BepInEx's plug-in model: BaseUnityPlugin, the plug-in attributes, PluginInfo,
// Chainloader.PluginInfos and Paths. The host program (example/Host.cs) does the loading.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public partial class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version string that does not parse becomes 0.0 here. BepInEx's own attribute
            // leaves Version null instead.
            this.Version = System.Version.TryParse(Version, out Version v) ? v : new Version(0, 0);
        }

        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; protected set; }
        public DependencyFlags Flags { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInIncompatibility : Attribute
    {
        public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; }
        public string IncompatibilityGUID { get; protected set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInProcess : Attribute
    {
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
        public string ProcessName { get; protected set; }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; } = Enumerable.Empty<BepInDependency>();
        public IEnumerable<BepInIncompatibility> Incompatibilities { get; internal set; } = Enumerable.Empty<BepInIncompatibility>();
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }

        public static PluginInfo For(Type type, string location) => new PluginInfo
        {
            Metadata = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin)),
            Dependencies = type.GetCustomAttributes(typeof(BepInDependency), true).Cast<BepInDependency>().ToArray(),
            Incompatibilities = type.GetCustomAttributes(typeof(BepInIncompatibility), true).Cast<BepInIncompatibility>().ToArray(),
            Location = location,
            TypeName = type.FullName,
        };

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            if (meta == null) throw new InvalidOperationException("A plug-in needs a BepInPlugin attribute: " + GetType());
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
            {
                info = PluginInfo.For(GetType(), GetType().Assembly.Location);
                Chainloader.PluginInfos[meta.GUID] = info;
            }
            info.Instance = this;
            Info = info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }

        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }

    public static partial class Paths
    {
        public static string GameRootPath { get; private set; } = Directory.GetCurrentDirectory();
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");

        /// <summary>The host's working folder, under which BepInEx/ lives.</summary>
        public static void SetRoot(string gameRoot)
        {
            GameRootPath = Path.GetFullPath(gameRoot);
            Directory.CreateDirectory(ConfigPath);
            Directory.CreateDirectory(PluginPath);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
    }
}

namespace HarmonyLib
{
    /// <summary>The one call of BepInEx's Harmony fork that Lib.Harmony lacks.</summary>
    public static partial class HarmonyExtensions
    {
        /// <summary>Patches the methods of one class, attributed on the class or on its methods.</summary>
        public static void PatchAll(this Harmony harmony, Type type) => harmony.CreateClassProcessor(type).Patch();
    }
}
