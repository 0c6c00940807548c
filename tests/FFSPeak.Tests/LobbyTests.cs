using Xunit;

namespace FFSPeak.Tests
{
    public class LobbyTests
    {
        // The observer creates a lobby with a password in its lobby manager; the player, who sees it through
        // lobby_info, is refused without the password and joins with it; the observer's lobby info then counts them.
        // Then the player goes back to the first lobby in the list, 000000.
        [Fact]
        public void PlayerJoinsAPasswordLobbyTheObserverCreated()
        {
            var (observer, player) = HostRun.Duo(4311,
                "--seconds 14 --airport-seconds 999 --at 3 click NewLobby --at 4 set Name=vault7 --at 4 set Password=pw --at 5 click Create",
                "--seconds 12 --airport-seconds 999 --at 6 set Lobbies=VAULT7 --at 7 click Join --at 8 set Password=pw --at 9 click Join " +
                "--at 10.5 set Lobbies=000000 --at 11 click Join");
            Assert.Contains("Creating lobby: VAULT7", observer);
            Assert.Contains("Error receiving lobby info: Wrong password for lobby VAULT7", player);
            Assert.Contains("Sent join_lobby: VAULT7 (with password)", player);
            Assert.Contains("Joined lobby: VAULT7", player);
            Assert.Contains("LobbyCode=VAULT7, Players=1", observer);
            Assert.Contains("Sent join_lobby: 000000", player);
        }
    }
}
