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
    }
}
