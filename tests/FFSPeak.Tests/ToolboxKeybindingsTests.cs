/*
 * Tests the keybindings and the toolbox in two ways. Host runs rebind the toolbox through the
 * pause menu and open the suitcases, then check the saved config and the log. Direct calls against
 * a new temporary config cover refused shortcuts, resetting to defaults, display formatting, the
 * keybindings screen muting shortcuts, and the suitcase action. Bind runs first in each direct
 * test, because Keybindings works on the config it was handed.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using FFSPeak.Keybinds;
using FFSPeak.UI.Toolbox;
using UnityEngine;
using Xunit;

namespace FFSPeak.Tests
{
    public class ToolboxKeybindingsTests
    {
        // In the level the observer opens the pause menu, the controls page and the keybindings screen,
        // rebinds the toolbox to F8 and leaves with Escape (the pause menu stays open), then opens the suitcases
        // from the toolbox (once per level) and hides the toolbox with its new key.
        [Fact]
        public void ObserverRebindsTheToolboxInThePauseMenuAndOpensTheSuitcases()
        {
            // The ControlsButton click after Escape at 13.5 succeeds, so the pause menu is still
            // open. The second suitcase click finds the button not clickable, and after F8 hides
            // the toolbox the button is gone.
            var (output, root) = HostRun.Start("--name Watcher -observer --observer-key k -port 4611 --seconds 19 --airport-seconds 3 " +
                "--at 8 press Escape --at 9 click ControlsButton --at 10 click \"FFSPeak KeybindingsButton\" --at 11 click Toolbox/Button " +
                "--at 12 press F8 --at 13 press Escape --at 13.5 click ControlsButton --at 14 press Escape --at 15 press F6 " +
                "--at 16 click Button_OpenLuggages --at 16.5 click Button_OpenLuggages --at 17 press F8 --at 18 click Button_OpenLuggages");
            string config = File.ReadAllText(Path.Combine(root, "BepInEx", "config", "com.github.alnolia.FFSPeak.cfg"));
            Assert.Contains("Toolbox = F8", config);
            Assert.DoesNotContain("nothing on screen is named ControlsButton", output);
            Assert.Contains("Successfully processed 2 out of 2 luggages", output);
            Assert.Contains("[host] Button_OpenLuggages is not clickable", output);
            Assert.Contains("[host] nothing on screen is named Button_OpenLuggages", output);
        }

        // With AutoOpenLuggages on, the suitcases open as the level loads and the toolbox is still shown at the start.
        [Fact]
        public void AutoOpenedSuitcasesLeaveTheToolboxShown()
        {
            // The config text turns AutoOpenLuggages on, so when the button is clicked at 7
            // seconds it is already not clickable.
            var (output, _) = HostRun.Start("--name Watcher -observer --observer-key k -port 4612 --seconds 8 --airport-seconds 3 " +
                "--at 7 click Button_OpenLuggages", "[AdminCommands]\nAutoOpenLuggages = true\n");
            Assert.Contains("Successfully processed 2 out of 2 luggages", output);
            Assert.Contains("[host] Button_OpenLuggages is not clickable", output);
        }

        /// <summary>
        /// Binds the admin console shortcut to Ctrl+F1 in a new temporary config file and hands
        /// that file to Keybindings.
        /// </summary>
        static ConfigEntry<KeyboardShortcut> Bind()
        {
            var config = new ConfigFile(Path.Combine(Path.GetTempPath(), "ffspeak-keys-" + Guid.NewGuid().ToString("N") + ".cfg"), false);
            var console = config.Bind("AdminCommands", "AdminConsoleShortcut", new KeyboardShortcut(KeyCode.F1, KeyCode.LeftControl), "");
            Keybindings.Initialize(config, console);
            return console;
        }

        [Fact]
        public void TrySetRefusesEmptyAndTakenShortcutsAndResetAllRestoresTheDefaults()
        {
            var console = Bind();
            var toolbox = Keybindings.Get(ShortcutAction.Toolbox);
            int changes = 0;
            Action count = () => changes++;
            Keybindings.Changed += count;
            try
            {
                // A shortcut with no key is refused without naming a conflict, and Ctrl+F1 is
                // refused with the admin console named as its holder.
                Assert.False(Keybindings.TrySet(toolbox, new KeyboardShortcut(KeyCode.None), out var none));
                Assert.Null(none);
                Assert.False(Keybindings.TrySet(toolbox, new KeyboardShortcut(KeyCode.F1, KeyCode.LeftControl), out var taken));
                Assert.Equal(ShortcutAction.AdminConsole, taken.Action);
                // The refused calls do not raise Changed.
                Assert.Equal(0, changes);

                // Moving the admin console to F8 writes the config entry and frees Ctrl+F1 for the
                // toolbox; the two accepted changes raise Changed twice.
                Assert.True(Keybindings.TrySet(Keybindings.Get(ShortcutAction.AdminConsole), new KeyboardShortcut(KeyCode.F8), out _));
                Assert.Equal(new KeyboardShortcut(KeyCode.F8), console.Value);
                Assert.True(Keybindings.TrySet(toolbox, new KeyboardShortcut(KeyCode.F1, KeyCode.LeftControl), out _));
                Assert.Equal(2, changes);

                // ResetAll restores F6 for the toolbox and Ctrl+F1 for the console.
                Keybindings.ResetAll();
                Assert.Equal(new KeyboardShortcut(KeyCode.F6), toolbox.Entry.Value);
                Assert.Equal(new KeyboardShortcut(KeyCode.F1, KeyCode.LeftControl), console.Value);
            }
            finally { Keybindings.Changed -= count; }
        }

        [Fact]
        public void ShortcutsAreFormattedForDisplayAndFollowRebinding()
        {
            Bind();
            Assert.Equal("Ctrl+F1", Keybindings.Format(Keybindings.Get(ShortcutAction.AdminConsole).Entry.Value));
            // Right Shift and Left Alt are both shown without their side, with Shift before Alt.
            Assert.Equal("Shift+Alt+K", Keybindings.Format(new KeyboardShortcut(KeyCode.K, KeyCode.RightShift, KeyCode.LeftAlt)));
            Assert.Equal("None", Keybindings.Format(new KeyboardShortcut(KeyCode.None)));

            Keybindings.TrySet(Keybindings.Get(ShortcutAction.FreeCam), new KeyboardShortcut(KeyCode.G, KeyCode.LeftControl), out _);
            // The observer shortcut list reads the current binding, so the rebinding to Ctrl+G
            // shows up at once.
            Assert.Contains(("Ctrl+G", "Toggle FreeCam"), ShortcutsSection.GetObserverShortcuts());
            // Without the item spawn plug-in its rows keep their default keys.
            Assert.Equal("Ctrl+F4", ShortcutsSection.GetItemSpawnShortcuts()[0].key);
        }

        [Fact]
        public void ShortcutsDoNothingWhileTheKeybindingsScreenIsOpen()
        {
            Bind();
            try
            {
                // F6 is the toolbox default; the press is ignored while ScreenOpen is set and
                // counts again after CloseScreen.
                Input.Press(KeyCode.F6);
                Keybindings.ScreenOpen = true;
                Assert.False(Keybindings.IsPressed(ShortcutAction.Toolbox));
                Keybindings.CloseScreen();
                Assert.True(Keybindings.IsPressed(ShortcutAction.Toolbox));
            }
            finally
            {
                // Closing the screen, releasing F6 and stepping one frame keep the open screen and
                // the held key from reaching later tests.
                Keybindings.CloseScreen();
                Input.Release(KeyCode.F6);
                Engine.Step();
            }
        }

        // The registry builds its actions once; opening the suitcases disables every lid collider, counts a
        // suitcase without a lid as opened, and leaves the action unavailable.
        [Fact]
        public void OpenLuggagesOpensEverySuitcaseOnceAndDisablesTheLids()
        {
            Plugin.Logger ??= new ManualLogSource("test");
            // Clear empties the registry and GetActions builds it anew; the Initialize call that
            // follows adds no second copy.
            ToolboxActionRegistry.Clear();
            var action = ToolboxActionRegistry.GetActions().OfType<OpenLuggagesAction>().Single();
            ToolboxActionRegistry.Initialize();
            Assert.Single(ToolboxActionRegistry.GetActions());

            // One suitcase has a Lid under a child named luggage, with a Handle collider under the
            // lid; the other suitcase has no lid at all.
            var withLid = new GameObject("Suitcase").AddComponent<Luggage>();
            var body = new GameObject("luggage").transform;
            body.SetParent(withLid.transform);
            var lid = new GameObject("Lid", typeof(BoxCollider));
            lid.transform.SetParent(body);
            var handle = new GameObject("Handle", typeof(BoxCollider));
            handle.transform.SetParent(lid.transform);
            var bare = new GameObject("BareSuitcase").AddComponent<Luggage>();
            try
            {
                Assert.Equal(IToolboxAction.State.Available, action.GetState());
                action.Execute();
                Assert.False(lid.GetComponent<BoxCollider>().enabled);
                Assert.False(handle.GetComponent<BoxCollider>().enabled);
                // After one Execute the action reports Unavailable, so the suitcases are opened
                // only once.
                Assert.Equal(IToolboxAction.State.Unavailable, action.GetState());
            }
            finally
            {
                UnityEngine.Object.Destroy(withLid.gameObject);
                UnityEngine.Object.Destroy(bare.gameObject);
            }
        }
    }
}
