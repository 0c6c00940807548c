/*
 * Writes periodic CSV snapshots of each tracked player's progress while score logging is enabled
 * and a map is loaded. Update calls LogScores once per Plugin.ScoreLoggingInterval seconds. Each
 * call writes a new semicolon-separated file in an FFSPeak subfolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Globalization;
using UnityEngine;
using FFSPeak.RemotePlayers;

namespace FFSPeak.Utils;

public class ScoreLogger : Singleton<ScoreLogger>
{
    private float lastLogTime = 0f;

    public void LogScores()
    {
        if (!Plugin.ScoreLoggingEnabled || !Plugin.IsOnMapScene || RemotePlayerManager.Instance == null ||
            RemotePlayerManager.Instance.GetAllPlayers().Count() == 0) return;

        string logDirLoc = Path.Combine(Plugin.ScoreLoggingFolderPath, "FFSPeak");
        Directory.CreateDirectory(logDirLoc);

        // The timestamp in the name, down to the second, makes each snapshot its own file.
        string logFileLoc = Path.Combine(logDirLoc, $"Scores_{Plugin.GetMapName()}_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.csv");
        using (StreamWriter writer = new StreamWriter(logFileLoc))
        {
            writer.WriteLine("Time; Player Name; State; Last Checkpoint; Max Score; Current Score; Finish Time");
            foreach (var playerData in RemotePlayerManager.Instance.GetAllPlayers())
            {
                // Finished takes precedence over Dead, and any other player counts as In Progress.
                string state = playerData.IsFinished ? "Finished" : playerData.IsDead ? "Dead" : "In Progress";
                // Numeric columns use invariant culture, so they read the same whatever the
                // machine's locale.
                writer.WriteLine($" {DateTime.Now}; {playerData.PlayerName}; {state}; {playerData.LastCheckpoint}; {playerData.MaxHeight.ToString(CultureInfo.InvariantCulture)}; {playerData.CurrentHeight.ToString(CultureInfo.InvariantCulture)} ; {playerData.FinishTime.ToString(CultureInfo.InvariantCulture)}");
            }
        }


        Plugin.Logger.LogMessage($"Scores logged to {logFileLoc}");
        return;
    }

    public void Update()
    {
        if (!Plugin.ScoreLoggingEnabled || !Plugin.IsOnMapScene)
        {
            return;
        }

        // lastLogTime starts at 0, so with an interval of 60 the first snapshot comes once
        // Time.time reaches 60 and the next at 120. The timer resets even when LogScores exits
        // early because there are no players.
        if (Time.time - lastLogTime >= Plugin.ScoreLoggingInterval)
        {
            LogScores();
            lastLogTime = Time.time;
        }
    }
}
