// Stand-in for the mod loader (BepInEx): the plug-in base class, its attributes and the game
// folder's paths. A plug-in gets its Info, Logger and Config before its Awake runs.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        /// <summary>
        /// Version stays a string in this stub, whereas BepInEx parses it into a Version object.
        /// </summary>
        public string Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public PluginInfo(BepInPlugin metadata, string location)
        {
            Metadata = metadata;
            Location = location;
        }

        public BepInPlugin Metadata { get; }
        public string Location { get; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) ? info : new PluginInfo(metadata, GetType().Assembly.Location);
            Info.Instance = this;
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), true);
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }

    /// <summary>
    /// Every path is taken from the game folder that the start names.
    /// </summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string BepInExAssemblyDirectory => Path.Combine(BepInExRootPath, "core");
        /// <summary>
        /// The data folder is fixed as Game_Data here. BepInEx derives it from the game
        /// executable's name.
        /// </summary>
        public static string ManagedPath => Path.Combine(GameRootPath, "Game_Data", "Managed");

        /// <summary>
        /// Stand-in only: sets the game folder.
        /// </summary>
        public static void SetGameRootPath(string gameRootPath) => GameRootPath = Path.GetFullPath(gameRootPath);
    }
}
