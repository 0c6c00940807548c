/*
 * Tests the observer's spectating keys in two ways. A two-process run through HostRun.Duo checks
 * the logged results of selecting, following, the void toggle, leaving the free camera and the
 * respawn. An in-process test builds a small map by hand and drives the checkpoint panel one frame
 * at a time with simulated keys, reading back position and invincibility.
 */
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using FFSPeak.UI;
using UnityEngine;
using Xunit;

namespace FFSPeak.Tests
{
    public class SpectatingTests
    {
        // On the observer's free camera the user picks the first player with 1, follows her with F, shows the
        // void with V, leaves the free camera with F7 and sends the observer's own character back to spawn with R.
        [Fact]
        public void ObserverSelectsFollowsAndTogglesVoidAndFreeCam()
        {
            var (observer, _) = HostRun.Duo(4731,
                "--seconds 24 --airport-seconds 4 --at 17 press Alpha1 --at 18 press F --at 19 press V --at 20 press F7 --at 21 press R",
                "--seconds 22 --airport-seconds 3");
            Assert.Contains("Selected player changed: Alice", observer);
            Assert.Contains("(relative to VisualPlayer)", observer);
            Assert.Contains("VOID segment toggled to True", observer);
            Assert.Contains("Changed invincibility to False", observer);
            Assert.Contains("Observer character teleported to spawn point", observer);
            Assert.DoesNotContain("Exception", observer);
        }

        // The checkpoint panel's keys act only when its master switch is on and Ctrl is held; Ctrl+Numpad i warps the
        // local character 1.5 above checkpoint i (0 is the spawn point) and Ctrl+NumEnter flips its invincibility.
        [Fact]
        public void CheckpointKeysWarpToTheNumberedCheckpointAndFlipInvincibility()
        {
            Plugin.Logger ??= new ManualLogSource("FFSPeak");
            var map = new GameObject("Map").AddComponent<MapHandler>();
            // The three campfires stand 100 apart, at heights 100, 200 and 300, so checkpoint i is
            // at a height of 100 × i.
            map.segments = new[] { 1, 2, 3 }.Select(i =>
            {
                var campfire = new GameObject("Campfire" + i, typeof(Campfire));
                campfire.transform.position = Vector3.up * 100f * i;
                return new MapHandler.MapSegment { segmentCampfire = campfire };
            }).ToArray();
            new GameObject("SpawnPoint").AddComponent<SpawnPoint>();
            // The spawn point stays at the origin, which is why checkpoint 0 lands at 1.5.
            new GameObject("MountainProgress").AddComponent<MountainProgressHandler>().progressPoints.Add(new GameObject("Peak").transform);
            var me = new GameObject("Me", typeof(CharacterData), typeof(Character)).GetComponent<Character>();
            Character.localCharacter = me;
            // isInvincible is a non-public field on CharacterData, so the test reads it through
            // reflection.
            var invincible = typeof(CharacterData).GetField("isInvincible", BindingFlags.Instance | BindingFlags.NonPublic);
            try
            {
                CheckpointTeleportUI.Enabled = true;
                var ui = CheckpointTeleportUI.Instance;
                // F9 shows the panel; Keypad2 pressed next without Ctrl leaves the character at
                // the origin.
                Frame(KeyCode.F9);
                Assert.True(ui.IsVisible);

                Frame(KeyCode.Keypad2);
                Assert.Equal(Vector3.zero, me.transform.position);
                // Ctrl+Keypad2 moves the character to campfire 2 at 200, plus 1.5, which gives
                // 201.5; Right Ctrl works like Left Ctrl for Keypad0.
                Frame(KeyCode.LeftControl, KeyCode.Keypad2);
                Assert.Equal(new Vector3(0f, 201.5f, 0f), me.transform.position);
                Frame(KeyCode.RightControl, KeyCode.Keypad0);
                Assert.Equal(new Vector3(0f, 1.5f, 0f), me.transform.position);

                Frame(KeyCode.LeftControl, KeyCode.KeypadEnter);
                Assert.True((bool)invincible.GetValue(me.data));

                // With the master switch off, Ctrl+Keypad3 and Ctrl+NumEnter change neither the
                // position nor the invincible flag.
                CheckpointTeleportUI.Enabled = false;
                Frame(KeyCode.LeftControl, KeyCode.Keypad3);
                Frame(KeyCode.LeftControl, KeyCode.KeypadEnter);
                Assert.Equal(new Vector3(0f, 1.5f, 0f), me.transform.position);
                Assert.True((bool)invincible.GetValue(me.data));
            }
            finally
            {
                // The cleanup resets the statics and destroys the spawn points, then steps one
                // frame, because Unity's Destroy takes effect only at the end of a frame.
                CheckpointTeleportUI.Enabled = false;
                Character.localCharacter = null;
                foreach (var spawn in SpawnPoint.allSpawnPoints.ToArray()) UnityEngine.Object.Destroy(spawn.gameObject);
                Engine.Step();
            }
        }

        /// <summary>
        /// Holds all the given keys down for one engine frame and then releases them, so each key
        /// counts as a single press.
        /// </summary>
        static void Frame(params KeyCode[] keys)
        {
            foreach (var key in keys) Input.Press(key);
            Engine.Step();
            foreach (var key in keys) Input.Release(key);
        }
    }
}
