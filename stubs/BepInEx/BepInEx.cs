// Stand-in for the BepInEx loader's plug-in model (BepInEx namespace): the BepInPlugin and BepInDependency
// attributes, BaseUnityPlugin with its Logger, Config and Info, PluginInfo, and the loader's folder Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out System.Version v) ? v : null;
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags
        {
            HardDependency = 1,
            SoftDependency = 2
        }

        public BepInDependency(string DependencyGUID, DependencyFlags flags)
        {
            this.DependencyGUID = DependencyGUID;
            Flags = flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; set; }
        public BaseUnityPlugin Instance { get; set; }
        public string Location { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
            Info = Chainloader.PluginInfos.TryGetValue(metadata.GUID, out PluginInfo info) && info.Instance == null
                ? info
                : new PluginInfo { Metadata = metadata, Instance = this, Location = GetType().Assembly.Location };
            Logger = BepInEx.Logging.Logger.CreateLogSource(metadata.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath ?? "", metadata.GUID + ".cfg"), false, metadata);
        }

        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
        public PluginInfo Info { get; }
    }

    /// <summary>
    /// Only the game root and three folders under it are kept here, all set by
    /// Chainloader.Initialize, while BepInEx's Paths has more, such as ExecutablePath, ManagedPath
    /// and PatcherPluginPath.
    /// </summary>
    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string PluginPath { get; private set; }

        internal static void SetGameRootPath(string gameRootPath)
        {
            GameRootPath = gameRootPath;
            BepInExRootPath = Path.Combine(gameRootPath, "BepInEx");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
        }
    }
}
