using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace FFSPeak.Tests
{
    public class StreamingTests
    {
        // Jobs 2 and 3: the player connects, joins the lobby and streams its state; the observer rebuilds it and
        // follows the climb.
        [Fact]
        public void ObserverRebuildsThePlayerAndFollowsItsClimb()
        {
            var (observer, player) = HostRun.Duo(4201, "--seconds 16 --airport-seconds 4", "--seconds 13 --airport-seconds 3");
            Assert.Contains("Successfully registered as player: Alice", player);
            Assert.Contains("Successfully registered as observer", observer);
            Assert.Contains("Spawned remote player: Alice", observer);
            var heights = Regex.Matches(observer, @"\[host\] Alice is at \(0\.00, ([\d.]+), 0\.00\)").Select(m => float.Parse(m.Groups[1].Value)).ToList();
            Assert.True(heights.Count >= 2, observer);
            Assert.True(heights.Last() > heights.First());
        }

        // The player picks up a spawned lantern and drops it higher up; the observer shows it in
        // Alice's hand and then where she dropped it.
        [Fact]
        public void PickupAndDropReachTheObserver()
        {
            var (observer, player) = HostRun.Duo(4830,
                "--seconds 22 --airport-seconds 4 --at 10 press F2 --at 11 set Player=Alice --at 11.5 set Item=Lantern --at 12 click SpawnItem",
                "--seconds 21 --airport-seconds 3 --at 13 pickup Lantern --at 17 drop Lantern");
            int held = observer.LastIndexOf("[host] Alice holds a Lantern");
            Assert.True(held >= 0, observer);
            string dropped = Regex.Matches(player, @"\[host\] a Lantern is at \(.*\)").Last().Value;
            Assert.Contains(dropped, observer.Substring(held));
        }

        // The rope the player places hangs at the same spot on the observer.
        [Fact]
        public void PlacedRopeReachesTheObserver()
        {
            var (observer, player) = HostRun.Duo(4831, "--seconds 17 --airport-seconds 4", "--seconds 16 --airport-seconds 3 --at 11 rope 5");
            var placed = Regex.Match(player, @"\[host\] a rope is at \(.*\)");
            Assert.True(placed.Success, player);
            Assert.Contains(placed.Value, observer);
        }
    }
}
