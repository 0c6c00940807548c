/*
 * Checks the observer's event feed. EventFeedTests runs an observer and a player with HostRun.Duo
 * and looks for on-screen lines in the observer's log; in the second test the player is scripted
 * to die at 9 s. EventFeedRulesTests runs in process after InProcessPlugin.EnsureStarted. It feeds
 * global events, feed messages and a campfire layout to GlobalEventManager, EventFeedUIManager and
 * CampfireManager, then reads results back from EventMessage objects in the scene.
 */
using Xunit;

namespace FFSPeak.Tests
{
    public class EventFeedTests
    {
        // Alice climbs to the first campfire and lights it; the observer's event feed shows her joining the
        // level and reaching the campfire.
        [Fact]
        public void ObserverFeedShowsPlayerReachingCampfire()
        {
            // The player's script has no commands, so reaching and lighting campfire 1 must happen
            // within its 12 s run on its own.
            var (observer, player) = HostRun.Duo(4411, "--seconds 14 --airport-seconds 4", "--seconds 12 --airport-seconds 3");
            Assert.Contains("Campfire lit by Alice", player);
            Assert.Contains("[host] on screen: Alice joined Level_1", observer);
            Assert.Contains("[host] on screen: Alice reached campfire 1", observer);
        }

        // The game reports Alice dead; the observer's event feed shows it.
        [Fact]
        public void ObserverFeedShowsPlayerDeath()
        {
            var (observer, _) = HostRun.Duo(4412, "--seconds 14 --airport-seconds 4", "--seconds 12 --airport-seconds 3 --at 9 character died");
            Assert.Contains("[host] on screen: Alice died", observer);
        }
    }
}

namespace FFSPeak.Tests
{
    using System.Linq;
    using FFSPeak.GlobalEvent;
    using FFSPeak.Network;
    using FFSPeak.UI.EventFeed;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using UnityEngine;

    [Collection("InProcess")]
    public class EventFeedRulesTests
    {
        /// <summary>
        /// The constructor runs before each test, since xunit creates a new instance of the class
        /// for every test.
        /// </summary>
        public EventFeedRulesTests() => InProcessPlugin.EnsureStarted();

        /// <summary>
        /// Reads the text of every EventMessage in the scene, so messages left by earlier tests in
        /// the collection are counted as well.
        /// </summary>
        static string[] FeedTexts() => Object.FindObjectsByType<EventMessage>(FindObjectsSortMode.None)
            .Select(m => m.GetComponentInChildren<PEAKLib.UI.Elements.PeakText>().TextMesh.text).ToArray();

        // The global event as the player sends it, read back as the observer's client does.
        static GlobalGameEventDTO Received(string eventType, BaseDTO payload)
        {
            // The payload is deferred, then materialized as JSON with the client's serializer
            // settings. The whole DTO is then serialized and read back with a plain ToObject.
            var sent = new GlobalGameEventDTO { PlayerName = "Bob", EventType = eventType };
            sent.SetDeferredPayload(payload);
            sent.MaterializeJsonPayload(JsonSerializer.CreateDefault(WebSocketClient.jsonSettings));
            return JToken.Parse(JsonConvert.SerializeObject(sent, WebSocketClient.jsonSettings)).ToObject<GlobalGameEventDTO>();
        }

        [Fact]
        public void DeathAndPassOutReachTheFeedAndOtherGlobalEventsDoNot()
        {
            GlobalEventManager.Instance.HandleGlobalGameEvent(Received(PlayerDeathDTO.EventType, new PlayerDeathDTO { PlayerName = "Bob" }));
            GlobalEventManager.Instance.HandleGlobalGameEvent(Received(PlayerPassOutDTO.EventType, new PlayerPassOutDTO { PlayerName = "Bob" }));
            // The count is taken after the death and pass-out events. The "player_revived" event
            // carries a death payload, so only its event type can keep it out of the feed.
            int shown = FeedTexts().Length;
            GlobalEventManager.Instance.HandleGlobalGameEvent(Received("player_revived", new PlayerDeathDTO { PlayerName = "Bob" }));
            Assert.Contains("Bob died", FeedTexts());
            Assert.Contains("Bob passed out", FeedTexts());
            Assert.Equal(shown, FeedTexts().Length);
        }

        [Fact]
        public void FeedKeepsTheFiveNewestMessagesNewestOnTop()
        {
            var feed = EventFeedUIManager.Instance;
            // Six checkpoint messages go in. The oldest, campfire 1, must be gone, and campfire 6
            // must sit at anchored y 0, the top slot.
            for (int i = 1; i <= 6; i++) feed.ShowMessage(new CheckpointReachedMessage("Carol", i));
            var messages = Object.FindObjectsByType<EventMessage>(FindObjectsSortMode.None);
            string[] texts = FeedTexts();
            Assert.Equal(5, texts.Length);
            Assert.DoesNotContain("Carol reached campfire 1", texts);
            var top = messages.Single(m => m.GetComponent<RectTransform>().anchoredPosition.y == 0f);
            Assert.Equal("Carol reached campfire 6", top.GetComponentInChildren<PEAKLib.UI.Elements.PeakText>().TextMesh.text);
        }

        [Fact]
        public void CampfireIndexFallsBackToTheNearestCheckpointOnHeightAndDepthOnly()
        {
            // Two campfires at heights 100 and 200 become the segment campfires of a MapHandler. A
            // SpawnPoint and a MountainProgressHandler with one progress point are also created
            // before UpdateCampfires runs.
            var campfires = new[] { 100f, 200f }.Select(y =>
            {
                var campfire = new GameObject("Campfire").AddComponent<Campfire>();
                campfire.transform.position = Vector3.up * y;
                return campfire;
            }).ToArray();
            var map = new GameObject("Map").AddComponent<MapHandler>();
            map.segments = campfires.Select(c => new MapHandler.MapSegment { segmentParent = new GameObject("Segment"), segmentCampfire = c.gameObject }).ToArray();
            var spawn = new GameObject("SpawnPoint").AddComponent<SpawnPoint>();
            var progress = new GameObject("MountainProgress").AddComponent<MountainProgressHandler>();
            progress.progressPoints.Add(new GameObject("Peak").transform);
            var manager = CampfireManager.Instance;
            manager.UpdateCampfires();

            // Places a campfire that is not part of the map, to test the fallback match against
            // listed campfires by y and z only.
            Campfire At(float x, float y, float z)
            {
                var other = new GameObject("OtherCampfire").AddComponent<Campfire>();
                other.transform.position = new Vector3(x, y, z);
                return other;
            }
            // A listed campfire gets its segment position counting from 1, so the second one is 2.
            Assert.Equal(2, manager.GetCampfireIndex(campfires[1]));
            Assert.Equal(1, manager.GetCampfireIndex(At(50f, 101f, 1.9f)));   // 1 + 3.61 < 5, x ignored
            Assert.Equal(-1, manager.GetCampfireIndex(At(0f, 101f, 2f)));    // 1 + 4 is not under 5
            // The map, spawn point and progress objects are destroyed so later tests do not find
            // them; the campfires and the At copies stay in the scene.
            Object.Destroy(map.gameObject);
            Object.Destroy(spawn.gameObject);
            Object.Destroy(progress.gameObject);
        }
    }
}
