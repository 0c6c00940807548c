using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using BepInEx.Logging;
using FFSPeak.Items;
using FFSPeak.Network;
using Xunit;

namespace FFSPeak.Tests
{
    public class LevelLoadTests
    {
        // The observer saves spawn data in its level, creates a lobby and uploads the data there; the player
        // joins the lobby (and acks the data), the observer starts Level_1, and the player's kiosk loads it with the
        // lobby's items.
        [Fact]
        public void ObserverStartsTheLevelAndThePlayerLoadsItWithTheLobbysSpawnData()
        {
            var (observer, player) = HostRun.Duo(4310,
                "--seconds 20 --airport-seconds 2 --at 4 press LeftControl+F5 --at 5 press F4 --at 6 click NewLobby --at 6.5 set Name=RUN001 " +
                "--at 7 click Create --at 8 set SpawnData=Level_1 --at 8.5 click Send --at 13 set Level=Level_1 --at 14 click Start",
                "--seconds 19 --airport-seconds 999 --at 9 set Lobbies=RUN001 --at 10 click Join");
            Assert.Contains("Copied spawn data file to", observer);
            Assert.Contains("Level_1.json", observer);
            Assert.Contains("Uploaded spawn data for level: Level_1", observer);
            Assert.Contains("Processed spawn data for 1 levels, sending acknowledgment to server", player);
            Assert.Contains("Starting game with level parameter: Level_1", player);
            Assert.Contains("Loaded scene : [Level_1]", player);
            Assert.Contains("Loading item spawn data for level Level_1 from lobby RUN001", player);
        }

        static string Gzip64(string text)
        {
            using var output = new MemoryStream();
            using (var gzip = new GZipStream(output, CompressionMode.Compress, true)) gzip.Write(Encoding.UTF8.GetBytes(text));
            return Convert.ToBase64String(output.ToArray());
        }

        // The bulk's lobby code stands in for a level's missing one; a level that does not decode is acked with an
        // empty hash and stored nowhere.
        [Fact]
        public void SpawnDataBulkAcksTheHashOfWhatArrivedAndStoresItUnderTheLobby()
        {
            Plugin.Logger = new ManualLogSource("test");
            string json = "{\"Level\":\"Level_2\"}";
            var ack = AutoLoadItems.ProcessSpawnDataBulk(new SpawnDataBulkDTO
            {
                LobbyCode = "BULK01",
                Levels = new[]
                {
                    new SpawnDataLevelDTO { LevelName = "Level_2", Hash = "x", DataBase64Gzip = Gzip64(json) },
                    new SpawnDataLevelDTO { LevelName = "Level_3", Hash = "y", DataBase64Gzip = "not base64!" }
                }
            });
            Assert.Equal(AutoLoadItems.CalculateHash(Encoding.UTF8.GetBytes(json)), ack.Levels[0].ReceivedHash);
            Assert.Equal("", ack.Levels[1].ReceivedHash);
            Plugin.LobbyCode = "BULK01";
            Assert.True(AutoLoadItems.HasSpawnData("Level_2"));
            Assert.False(AutoLoadItems.HasSpawnData("Level_3"));
            Plugin.LobbyCode = "OTHER1";
            Assert.False(AutoLoadItems.HasSpawnData("Level_2"));
        }

        // Outside the lobby a load command is only remembered; a negative index clears it but keeps the limit.
        [Fact]
        public void LoadLevelOutsideTheLobbyIsRememberedAndANegativeIndexClearsIt()
        {
            Plugin.Logger = new ManualLogSource("test");
            Plugin.HandleLoadLevel(2, 8);
            Assert.Equal(2, Plugin.LevelToLoad);
            Assert.False(Plugin.LoadingLevel);
            Plugin.HandleLoadLevel(-1, 5);
            Assert.Null(Plugin.LevelToLoad);
            Assert.Equal(5, Plugin.LobbyPlayerLimit);
        }
    }
}
