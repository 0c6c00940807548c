using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FFSPeak.Tests
{
    public class ScoreLoggingTests
    {
        // Ctrl+S on the observer switches score logging on, writes the scores at once and then again every
        // ScoreLoggingInterval seconds, one CSV per write under ScoreLoggingFolderPath (default "Scores", relative to
        // the game's working folder) with a row per tracked player.
        [Fact]
        public void CtrlSWritesTheScoresNowAndAtTheInterval()
        {
            var (observer, _) = HostRun.Duo(4741, "--seconds 22 --airport-seconds 4 --at 11 press LeftControl+S", "--seconds 20 --airport-seconds 3");
            var files = Regex.Matches(observer, @"Scores logged to (\S+\.csv)").Select(m => Path.Combine(AppContext.BaseDirectory, m.Groups[1].Value)).ToList();
            try
            {
                Assert.True(files.Distinct().Count() >= 2, observer);
                Assert.All(files, f => Assert.StartsWith(Path.Combine(AppContext.BaseDirectory, "Scores", "FFSPeak", "Scores_Level_1_"), f));
                var lines = File.ReadAllLines(files.Last());
                Assert.Equal("Time; Player Name; State; Last Checkpoint; Max Score; Current Score; Finish Time", lines[0]);
                Assert.Matches(@"; Alice; In Progress; \d+; [\d.]+; [\d.]+ ; 0$", lines[1]);
            }
            finally
            {
                foreach (var file in files) File.Delete(file);
            }
        }

        // Ctrl+S keeps its setting in the config file; off a map, and on a map with nobody to score, nothing is written.
        [Fact]
        public void CtrlSIsKeptInConfigAndNothingIsWrittenWithoutMapOrPlayers()
        {
            var (output, root) = HostRun.Start("--name Watcher -observer -port 4749 --seconds 9 --airport-seconds 3 --at 1.5 press LeftControl+S");
            string config = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "com.github.alnolia.FFSPeak.cfg"));
            Assert.Contains("ScoreLoggingEnabled = true", config);
            Assert.Contains("Loaded scene : [Level_1]", output);
            Assert.DoesNotContain("Scores logged", output);
        }
    }
}
