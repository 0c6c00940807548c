/*
 * Checks whether the session runs only allowed plugins, and reports outside tools. Check compares
 * the GUID of each plugin loaded by the BepInEx chainloader against AuthorizedGuids, keeps the
 * ones that do not match in UnauthorizedMods, and logs the result. StartCheckAsync separately runs
 * a background thread that, every 30 seconds, looks for running processes named in
 * ForbiddenExternalMods and reports each one found through PlayerNetworkManager. StopCheckAsync
 * ends that loop through the shared flag and stop event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FFSPeak.Utils;

public static class ModChecker
{
    // Always-authorized plugin GUIDs
    public static readonly HashSet<string> AuthorizedGuids = new HashSet<string>
    {
        "com.github.alnolia.FFSPeak",
        "com.github.alnolia.Peak-ItemSpawnSync",
        "com.github.PEAKModding.PEAKLib.UI",
        "com.github.PEAKModding.PEAKLib.Core",
        "com.github.PEAKModding.SoftDependencyFix",
        "com.snosz.photoncustompropsutils",
        "com.turtledsr.peakversionbypass",
        "toastoverflow.EpilepsySafePEAK",
        "Linkoid.Peak.StableCamera"
    };

    /// <summary>
    /// GetProcessesByName matches the process name without its file extension, so entries here
    /// carry none.
    /// </summary>
    public static readonly HashSet<string> ForbiddenExternalMods = new HashSet<string>
    {
        "WeMod",
        "Wand",
        "Cheat Engine"
    };

    public static IReadOnlyList<PluginInfo> UnauthorizedMods { get; private set; } = Array.Empty<PluginInfo>();

    public static List<string> UnauthorizedExternalModsDetected = new List<string>();

    public static void Check()
    {
        Plugin.Logger.LogMessage("Running mod check against allowlist...");
        Plugin.Logger.LogMessage(
            $"Plugins currently loaded: {string.Join(", ", Chainloader.PluginInfos.Values.Select(p => $"{p.Metadata.GUID} v{p.Metadata.Version}"))}");

        // The set uses the default case-sensitive comparer, so a GUID that differs only in letter
        // case counts as unauthorized.
        UnauthorizedMods = Chainloader.PluginInfos.Values
            .Where(p => !AuthorizedGuids.Contains(p.Metadata.GUID))
            .ToList();

        if (UnauthorizedMods.Count > 0)
        {
            Plugin.Logger.LogWarning(
                $"[ModChecker] Unauthorized mod(s) detected: {string.Join(", ", UnauthorizedMods.Select(p => $"{p.Metadata.GUID} v{p.Metadata.Version}"))}");
        }
        else
        {
            Plugin.Logger.LogMessage("[ModChecker] All loaded mods are authorized.");
        }
    }

    private static bool checkThreadRunning = false;
    private static Thread checkThread;
    private static AutoResetEvent checkThreadStopEvent = new AutoResetEvent(false);

    public static void StartCheckAsync()
    {
        if (checkThreadRunning)
            return;
        checkThreadRunning = true;
        checkThread = new Thread(CheckLoop) { IsBackground = true };
        checkThread.Start();
    }

    public static void StopCheckAsync()
    {
        if (!checkThreadRunning)
            return;
        checkThreadRunning = false;
        // Waking the thread makes WaitOne return at once, so the loop sees the cleared flag
        // without waiting out the 30 seconds.
        checkThreadStopEvent.Set();
        try
        {
            // Waits at most 500 ms. If a process scan is still in progress, the thread can outlive
            // this call and stops at its next flag check.
            checkThread.Join(500);
        }
        catch { }

        checkThread = null;
    }

    public static void CheckLoop()
    {
        while (checkThreadRunning)
        {
            foreach (string forbiddenMod in ForbiddenExternalMods)
            {
                bool modRunning = System.Diagnostics.Process.GetProcessesByName(forbiddenMod).Length > 0;
                if (modRunning)
                {
                    FFSPeak.Network.UnauthorizedModDTO unauthorizedModDto =
                        ModChecker.CreateUnauthorizedModDTO(forbiddenMod);
                    // A report goes out on every cycle for as long as the process keeps running,
                    // not only the first time it is seen.
                    FFSPeak.Network.PlayerNetworkManager.SendUnauthorizedModDetected(unauthorizedModDto);
                }
            }

            checkThreadStopEvent.WaitOne(30000); // Wait 30 sec, exit faster if check thread is stopped
        }
    }

    public static FFSPeak.Network.UnauthorizedModDTO CreateUnauthorizedModDTO(string modName)
    {
        var dto = new FFSPeak.Network.UnauthorizedModDTO
        {
            PlayerName = Plugin.LocalPlayerName,
            ModName = modName,
            LevelName = Plugin.GetMapName()
        };

        return dto;
    }
}
