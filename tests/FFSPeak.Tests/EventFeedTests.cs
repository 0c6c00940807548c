using Xunit;

namespace FFSPeak.Tests
{
    public class EventFeedTests
    {
        // Job 7: Alice climbs to the first campfire and lights it; the observer's event feed shows her joining the
        // level and reaching the campfire.
        [Fact]
        public void ObserverFeedShowsPlayerReachingCampfire()
        {
            var (observer, player) = HostRun.Duo(4411, "--seconds 14 --airport-seconds 4", "--seconds 12 --airport-seconds 3");
            Assert.Contains("Campfire lit by Alice", player);
            Assert.Contains("[host] on screen: Alice joined Level_1", observer);
            Assert.Contains("[host] on screen: Alice reached campfire 1", observer);
        }
    }
}
