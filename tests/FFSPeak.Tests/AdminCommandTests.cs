/*
 * Checks the admin command panel and admin console. One test runs an observer and a player through
 * HostRun.Duo with scripted key presses and clicks, then searches both logs. The other two tests
 * drive FreezePlayersButton and AdminConsoleUI directly in process. The freeze button test depends
 * on the shared AdminCommandUIManager state, so it resets LoadedLevelIndex and PlayersFrozen
 * before pressing.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using FFSPeak.UI.AdminCommand;
using FFSPeak.UI.AdminConsole;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace FFSPeak.Tests
{
    public class AdminCommandTests
    {
        // The observer starts Level_1 on the lobby and joins it, opens the admin command panel (F5) and the
        // admin console (Ctrl+F1), and presses Freeze players; the player reloads frozen and stops climbing.
        [Fact]
        public void ObserverFreezesThePlayerFromTheAdminCommandPanel()
        {
            // The observer's script picks the level, starts and joins it, opens both panels and
            // clicks freeze at 7 s. The player's script sets only timings, so every freeze line in
            // its log must come from the observer's command.
            var (observer, player) = HostRun.Duo(4610,
                "--seconds 25 --airport-seconds 999 --at 3 set Level=Level_1 --at 3.5 click Start --at 4 click Join " +
                "--at 6 press F5 --at 6.5 press LeftControl+F1 --at 7 click Button_FreezePlayersButton",
                "--seconds 22 --airport-seconds 1");
            Assert.Contains("Received load level command from server: levelIndex=1", observer);
            Assert.Contains("AdminConsole UI loaded", observer);
            Assert.Contains("Sending freeze command", observer);
            Assert.Contains("Should Disable Inputs ? True", player);
            Assert.Contains("Inputs Disabled", player);
            Assert.Contains("Freezing player character", player);
            // Collects the printed y of each observer report of Alice at x and z 0.00, in log
            // order. The values stay strings, so the asserts below compare text to two decimals.
            var heights = Regex.Matches(observer, @"\[host\] Alice is at \(0\.00, ([\d.]+), 0\.00\)").Select(m => m.Groups[1].Value).ToList();
            Assert.True(heights.Count >= 4, observer);
            // The first two heights must differ, showing Alice climbed before the freeze. The last
            // two must match, showing she has stopped, e.g. 1.20, 2.40, …, 9.10, 9.10.
            Assert.NotEqual(heights[0], heights[1]);
            Assert.Equal(heights[^2], heights[^1]);
        }

        // The freeze button needs a level loaded by the server; once pressed it turns into the unfreeze button.
        [Fact]
        public void FreezeButtonWaitsForALoadedLevelAndThenTurnsIntoUnfreeze()
        {
            Plugin.Logger ??= new ManualLogSource("test");
            var manager = AdminCommandUIManager.Instance;
            // The manager is a shared instance, so its flags are reset here. A frozen flag or
            // level left by another test would change what the first press does.
            manager.LoadedLevelIndex = null;
            manager.PlayersFrozen = false;
            var button = new FreezePlayersButton();

            // With no loaded level the press must be ignored: the flag stays false and the text
            // still offers freezing.
            button.OnButtonPressed();
            Assert.False(manager.PlayersFrozen);
            Assert.Equal("Freeze players", button.GetButtonText());

            manager.LoadedLevelIndex = 2;
            button.OnButtonPressed();
            Assert.True(manager.PlayersFrozen);
            Assert.Equal("Unfreeze players", button.GetButtonText());
        }

        // The console starts hidden, Toggle shows and hides it, and it keeps only its most recent lines.
        [Fact]
        public void AdminConsoleStartsHiddenTogglesAndKeepsItsLastLines()
        {
            Plugin.Logger ??= new ManualLogSource("test");
            // The asset bundle next to the test assembly is put into the static FfsPeakAssets
            // property by reflection. This happens before AddComponent, because the component's
            // UIDocument is read straight after it.
            typeof(Plugin).GetProperty(nameof(Plugin.FfsPeakAssets)).SetValue(null, AssetBundle.LoadFromFile(Path.Combine(AppContext.BaseDirectory, "ffspeak_assets.bundle")));
            var console = new GameObject("AdminConsoleUI").AddComponent<AdminConsoleUI>();
            var document = console.GetComponent<UIDocument>();
            try
            {
                Assert.Equal(DisplayStyle.None, document.rootVisualElement.style.display.value);
                console.Toggle();
                Assert.Equal(DisplayStyle.Flex, document.rootVisualElement.style.display.value);
                console.Toggle();
                Assert.Equal(DisplayStyle.None, document.rootVisualElement.style.display.value);

                for (int i = 0; i < 60; i++) console.AddMessage("line " + i);
                string text = document.rootVisualElement.Q<TextField>("Message").value;
                Assert.StartsWith("line 11\n", text);
                Assert.EndsWith("line 59\n", text);
            }
            finally { UnityEngine.Object.Destroy(console.gameObject); }
        }
    }
}
