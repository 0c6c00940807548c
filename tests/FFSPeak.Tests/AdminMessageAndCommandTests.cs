using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FFSPeak.Tests
{
    public class AdminMessageAndCommandTests
    {
        // The observer's message panel sends a message that the relay hands to the player, who shows it.
        [Fact]
        public void ObserverMessageIsShownOnThePlayer()
        {
            var (observer, player) = HostRun.Duo(4950,
                "--seconds 16 --airport-seconds 4 --at 10 press F3 --at 11 set Message=Hello --at 12 click SendMessage",
                "--seconds 14 --airport-seconds 3");
            Assert.Contains("[host] click SendMessage", observer);
            Assert.Contains("[host] on screen: Hello", player);
        }

        // From the administration panel the observer teleports the player and disables its inputs; the
        // player runs both commands and the observer sees it at the new height.
        [Fact]
        public void AdministrationPanelTeleportsThePlayerAndDisablesItsInputs()
        {
            var (observer, player) = HostRun.Duo(4951,
                "--seconds 16 --airport-seconds 4 --at 10 press F2 --at 11 set Player=Alice --at 11.5 set TeleportPosition/Y=50 --at 12 click Teleport --at 13 click DisableInputs",
                "--seconds 15 --airport-seconds 3");
            Assert.Contains("WarpPlayer called for Character(Clone) to position (0.00, 50.00, 0.00)", player);
            Assert.Contains("[host] on screen: FFS Peak : INPUTS DISABLED", player);
            var heights = Regex.Matches(observer, @"\[host\] Alice is at \(0\.00, ([\d.]+), 0\.00\)").Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture));
            Assert.Contains(heights, h => h >= 50f);
        }

        // The administration panel kicks the player, who leaves the level for the airport.
        [Fact]
        public void KickedPlayerLeavesTheLevelForTheAirport()
        {
            var (observer, player) = HostRun.Duo(4952,
                "--seconds 16 --airport-seconds 4 --at 10 press F2 --at 11 set Player=Alice --at 12 click Kick",
                "--seconds 15 --airport-seconds 3");
            Assert.Contains("Sent admin_player_command: kick for player Alice", observer);
            int kicked = player.IndexOf("Returning to airport...");
            Assert.True(kicked >= 0, player);
            Assert.Contains("Unloaded scene : [Level_1]", player.Substring(kicked));
            Assert.Contains("Loaded scene : [Airport]", player.Substring(kicked));
        }

        // The administration panel spawns a lantern at the player, whose copy the observer
        // places where the player's lies.
        [Fact]
        public void SpawnedItemReachesTheObserver()
        {
            var (observer, player) = HostRun.Duo(4953,
                "--seconds 17 --airport-seconds 4 --at 10 press F2 --at 11 set Player=Alice --at 11.5 set Item=Lantern --at 12 click SpawnItem",
                "--seconds 16 --airport-seconds 3");
            var spawned = Regex.Match(player, @"\[host\] a Lantern is at \(.*\)");
            Assert.True(spawned.Success, player);
            Assert.Contains(spawned.Value, observer);
        }
    }
}
