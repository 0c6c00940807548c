using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using FFSPeak.Utils;
using Xunit;

namespace FFSPeak.Tests
{
    [Collection("In-process engine")]
    public class ModCheckTests
    {
        // A player starts with a plug-in that is not on the allowlist: the Harmony patches are applied, the
        // check names the plug-in, the forbidden-mod overlay comes up and the airport never connects to the server.
        [Fact]
        public void UnlistedPluginShowsTheForbiddenModOverlayAndKeepsThePlayerOffline()
        {
            var (output, _) = HostRun.Start("--name Alice -player -port 4821 --seconds 4 --airport-seconds 2 --unlisted-plugin");
            Assert.Contains("Added UIPlayerNamesExpander component", output);
            Assert.Contains("[ModChecker] Unauthorized mod(s) detected: example.unlisted v1.2.0", output);
            Assert.Contains("ForbiddenModUI initialized.", output);
            Assert.DoesNotContain("Init error", output);
            Assert.DoesNotContain("Connecting to", output);
        }

        [BepInPlugin("com.github.alnolia.FFSPeak", "Allowed", "1.0.0")]
        class Allowed : BaseUnityPlugin { }

        [BepInPlugin("example.other", "Other", "2.0.0")]
        class Other : BaseUnityPlugin { }

        // Only plug-ins whose GUID is off the allowlist count, and a later check forgets a plug-in that is gone.
        [Fact]
        public void CheckListsOnlyPluginsOffTheAllowlist()
        {
            Plugin.Logger ??= new ManualLogSource("FFSPeak");
            Chainloader.PluginInfos.Clear();
            new UnityEngine.GameObject("plugins").AddComponent<Allowed>().gameObject.AddComponent<Other>();
            ModChecker.Check();
            Assert.Equal(new[] { "example.other" }, ModChecker.UnauthorizedMods.Select(p => p.Metadata.GUID));
            Chainloader.PluginInfos.Remove("example.other");
            ModChecker.Check();
            Assert.Empty(ModChecker.UnauthorizedMods);
        }
    }
}
