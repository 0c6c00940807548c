// Host stand-in: the BepInEx plug-in loader's core (BaseUnityPlugin, the plug-in attributes, PluginInfo, Paths and
// the Chainloader's table of loaded plug-ins). Nothing is scanned or loaded from disk: a plug-in becomes "loaded" when
// the host creates it (GameObject.AddComponent), which registers its PluginInfo in Chainloader.PluginInfos.
// Paths sit under a game root the host sets with Paths.SetGameRoot; by default ./BepInExHost under the current directory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { this.DependencyGUID = DependencyGUID; this.Flags = Flags; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; }
        public BaseUnityPlugin Instance { get; internal set; }
        public PluginInfo(BepInPlugin metadata, BaseUnityPlugin instance) { Metadata = metadata; Instance = instance; }
        public override string ToString() => $"{Metadata.Name} {Metadata.Version}";
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var meta = GetType().GetCustomAttribute<BepInPlugin>()
                ?? throw new InvalidOperationException($"{GetType().FullName} has no [BepInPlugin] attribute");
            Info = new PluginInfo(meta, this);
            lock (Chainloader.PluginInfos) Chainloader.PluginInfos[meta.GUID] = Info;
            Logger = new ManualLogSource(meta.Name);
            // The config file is made without the plug-in's metadata, so its saves carry no header
            // naming the plug-in, whereas BepInEx hands the metadata to the file it creates.
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false);
        }
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; } = Path.Combine(Directory.GetCurrentDirectory(), "BepInExHost");
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static void SetGameRoot(string gameRoot) => GameRootPath = Path.GetFullPath(gameRoot);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
