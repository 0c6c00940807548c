using Xunit;

namespace FFSPeak.Tests
{
    public class ObserverOverlayTests
    {
        // Job 6: the observer starts the level from its lobby screen, picks Alice from the player list with key 1,
        // shows the FPS counter and freezes the players from the player list; height bar, level count and the
        // players' input-disabled notice appear on screen.
        [Fact]
        public void ObserverSelectsFromPlayerListAndFreezesPlayers()
        {
            var (observer, player) = HostRun.Duo(4410,
                "--seconds 20 --airport-seconds 999 --at 3 set Level=Level_1 --at 3.5 click Start --at 4 click Join --at 12 press Alpha1 --at 13 press F10 --at 14 click Freeze",
                "--seconds 18 --airport-seconds 4");
            Assert.Contains("ListView selection changed. Selected : Alice index: 0", observer);
            Assert.Contains("Teleporting to player: Alice", observer);
            Assert.Contains("[host] on screen: Alice\n", observer.Replace("\r", ""));
            Assert.Contains("[host] on screen: Players in Level_1: <size=26>1/1</size>", observer);
            Assert.Contains("[host] on screen: FPS: ", observer);
            Assert.Contains("[host] on screen: FFS Peak : INPUTS DISABLED", player);
        }
    }
}
