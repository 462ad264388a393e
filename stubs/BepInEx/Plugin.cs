// Stand-in for BepInEx's plug-in surface (BepInEx is not available here): BaseUnityPlugin, its attributes, PluginInfo and Paths.
using System;
using System.IO;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public partial class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version string that does not parse becomes 0.0 here. BepInEx leaves Version null
            // instead.
            System.Version.TryParse(Version, out System.Version parsed);
            this.Version = parsed ?? new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2,
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }
    }

    public partial class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }

        public override string ToString() => Metadata == null ? "(no metadata)" : Metadata.Name + " " + Metadata.Version;
    }

    /// <summary>Folders of the BepInEx install; every one is settable by the host.</summary>
    public static partial class Paths
    {
        /// <summary>
        /// In BepInEx these paths are filled in by the loader at start-up and cannot be set by
        /// plug-ins. Here each starts under the working directory and can be assigned.
        /// </summary>
        public static string GameRootPath { get; set; } = Environment.CurrentDirectory;
        public static string BepInExRootPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        public static string PluginPath { get; set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "plugins");
    }

    public abstract partial class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }

        /// <summary>Builds Info, Logger and Config from the derived class's BepInPlugin attribute, and lists the plug-in in Chainloader.</summary>
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))
                ?? throw new InvalidOperationException("BepInPlugin attribute missing on " + GetType().FullName);
            Info = new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo listed) || listed.Instance == null)
                Chainloader.PluginInfos[metadata.GUID] = Info;
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static partial class Chainloader
    {
        /// <summary>Loaded plug-ins by GUID; the host adds stand-in mods here.</summary>
        public static System.Collections.Generic.Dictionary<string, PluginInfo> PluginInfos { get; } =
            new System.Collections.Generic.Dictionary<string, PluginInfo>();
    }
}
