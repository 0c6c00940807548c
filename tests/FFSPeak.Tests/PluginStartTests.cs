/*
 * Starts the host as an observer and checks that the written config file records the command-line
 * role, server address and lobby, and that the log reports the network mode.
 */
using System.IO;
using Xunit;

namespace FFSPeak.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void AwakeBindsConfigAndAppliesCommandLineOverrides()
        {
            var (output, root) = HostRun.Start("--name Watcher --seconds 2 --airport-seconds 1 -observer -serverurl ws://localhost:4000 -port 4599");
            string config = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "com.github.alnolia.FFSPeak.cfg"));
            Assert.Contains("IsObserver = true", config);
            Assert.Contains("IsPlayer = false", config);
            // The -port value 4599 replaces the port in -serverurl, so 4000 becomes 4599.
            Assert.Contains("ServerUrl = ws://localhost:4599", config);
            Assert.Contains("LobbyCode = 000000", config);
            Assert.Contains("Network Mode - Player: False, Observer: True", output);
        }
    }
}
