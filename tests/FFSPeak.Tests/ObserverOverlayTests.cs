/*
 * Tests the observer's overlays in two ways. The first runs two host processes through HostRun.Duo
 * and checks the text each one logs as shown on screen. The second runs in process, sharing the
 * engine through the InProcess collection, and checks the player list's order, labels and sort
 * toggle and the level player count against the lobby limit.
 */
using Xunit;

namespace FFSPeak.Tests
{
    public class ObserverOverlayTests
    {
        // The observer starts the level from its lobby screen, picks Alice from the player list with key 1,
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
            // Carriage returns are removed so that the check for the name followed by a newline
            // holds with either line ending.
            Assert.Contains("[host] on screen: Alice\n", observer.Replace("\r", ""));
            Assert.Contains("[host] on screen: Players in Level_1: <size=26>1</size>", observer);
            Assert.Contains("[host] on screen: FPS: ", observer);
            Assert.Contains("[host] on screen: FFS Peak : INPUTS DISABLED", player);
        }
    }
}

namespace FFSPeak.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using FFSPeak.RemotePlayers;
    using FFSPeak.UI;
    using UnityEngine;
    using UnityEngine.UIElements;

    [Collection("InProcess")]
    public class ObserverOverlayRulesTests
    {
        /// <summary>
        /// Every test instance calls EnsureStarted, but its lock and the Plugin.Instance check
        /// start the plug-in only on the first call.
        /// </summary>
        public ObserverOverlayRulesTests() => InProcessPlugin.EnsureStarted();

        /// <summary>
        /// Builds a remote player with a given height and death state; both properties are set
        /// through reflection rather than by assignment.
        /// </summary>
        static RemotePlayerData Player(string name, float height, bool dead = false)
        {
            var data = new RemotePlayerData(name);
            typeof(RemotePlayerData).GetProperty(nameof(RemotePlayerData.CurrentHeight)).SetValue(data, height);
            typeof(RemotePlayerData).GetProperty(nameof(RemotePlayerData.IsDead)).SetValue(data, dead);
            return data;
        }

        /// <summary>
        /// Reads the named label from each row of the PlayersList view in display order, so a test
        /// can compare a whole column at once.
        /// </summary>
        static List<string> Rows(PlayerListUI ui, string label) =>
            ui.GetComponent<UIDocument>().rootVisualElement.Q<ListView>("PlayersList").contentContainer.Children().Select(r => r.Q<Label>(label).text).ToList();

        [Fact]
        public void PlayerListSortsByHeightThenByNameAndShowsDeadPlayers()
        {
            var ui = new GameObject("PlayerListUnderTest").AddComponent<PlayerListUI>();
            ui.Initialize();
            ui.UpdatePlayerData(Player("bob", 10f));
            ui.UpdatePlayerData(Player("Carol", 30f));
            ui.UpdatePlayerData(Player("alice", 10f));
            ui.UpdatePlayerData(Player("Dave", 50f, dead: true));
            // One engine frame is stepped so the updates reach the list's rows before they are
            // read.
            Engine.Step();
            // Highest first; equal heights in case-insensitive name order.
            Assert.Equal(new[] { "Dave", "Carol", "alice", "bob" }, Rows(ui, "Name"));
            // Dave ranks first at 50 m but shows Dead instead of a height; the others show one
            // decimal, so 30 becomes 30.0m.
            Assert.Equal(new[] { "Dead", "30.0m", "10.0m", "10.0m" }, Rows(ui, "Score"));
            Assert.Equal(new[] { "1", "2", "3", "4" }, Rows(ui, "Place"));

            // One toggle switches to NameAscending, which ignores case: alice, bob, Dave.
            ui.ToggleSortMode();
            ui.RemovePlayer("Carol");
            Engine.Step();
            Assert.Equal(SortMode.NameAscending, ui.CurrentSortMode);
            Assert.Equal(new[] { "alice", "bob", "Dave" }, Rows(ui, "Name"));
            Object.Destroy(ui.gameObject);
        }

        [Fact]
        public void LevelPlayerCountShowsTheCurrentLevelsCountAgainstTheLimit()
        {
            var ui = new GameObject("LevelCountUnderTest").AddComponent<LevelPlayerCountUI>();
            ui.Initialize();
            string Shown() => ui.GetComponentInChildren<TMPro.TextMeshProUGUI>().text;
            Assert.Equal("Not in level", Shown());

            // With a limit of 8 and 3 players in Level_1, the label reads 3/8; the count for
            // Level_0 is ignored.
            Plugin.LobbyPlayerLimit = 8;
            ui.SetCurrentLevel("Level_1");
            ui.UpdateLevelStats(new Dictionary<string, int> { ["Level_0"] = 5, ["Level_1"] = 3 });
            Assert.Equal("Players in Level_1:\n<size=26>3/8</size>", Shown());

            // Without a limit only the count is shown, and a level missing from the stats counts
            // as 0.
            Plugin.LobbyPlayerLimit = null;
            ui.UpdateLevelStats(new Dictionary<string, int> { ["Level_0"] = 5 });
            Assert.Equal("Players in Level_1:\n<size=26>0</size>", Shown());
            Object.Destroy(ui.gameObject);
        }
    }
}
