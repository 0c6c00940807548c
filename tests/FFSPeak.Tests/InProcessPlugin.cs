using System;
using System.IO;
using BepInEx;
using UnityEngine;
using Xunit;

namespace FFSPeak.Tests
{
    // Tests that run the plug-in's code inside the test process share the engine's scene state, so they run one
    // after another in this collection.
    [CollectionDefinition("InProcess", DisableParallelization = true)]
    public class InProcessCollection { }

    // Starts the plug-in once in this process the way the host does (a player, with the asset bundle in place).
    public static class InProcessPlugin
    {
        static readonly object gate = new object();

        public static void EnsureStarted()
        {
            lock (gate)
            {
                if (Plugin.Instance != null) return;
                Paths.SetGameRoot(Path.Combine(Path.GetTempPath(), "ffspeak-inproc-" + Guid.NewGuid().ToString("N")));
                Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "FFSPeak"));
                Directory.CreateDirectory(Path.Combine(Paths.ConfigPath, "FFSPeak"));
                File.Copy(Path.Combine(AppContext.BaseDirectory, "ffspeak_assets.bundle"), Path.Combine(Paths.PluginPath, "FFSPeak", "ffspeak_assets.bundle"), true);
                var manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(manager);
                manager.AddComponent<ItemSpawnSync.Plugin>();
                manager.AddComponent<Plugin>();
            }
        }
    }
}
