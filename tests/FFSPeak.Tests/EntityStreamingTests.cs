/*
 * Tests how entity state travels from a player to an observer. Two tests run real processes: a
 * HostRun.Duo pair with a tornado and a mob, and a Relay process that is killed and restarted
 * while a player runs. The rest reach internal types by full name through reflection (Make, Call,
 * Mapper, MobMapper) and push EntityStateDTO values through a protobuf round trip in
 * ThroughTheWire. Results are compared as JSON with the Fields settings. Sender tests call Tick
 * and then PopulateDTO on each step; receiver tests call Apply and then look for the active copy
 * in the scene.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Logging;
using FFSPeak.Network;
using EntityStateBatch = FFSPeak.Protocol.Protobuf.EntityStateBatch;
using EntityObject = FFSPeak.Protocol.Protobuf.EntityObject;
using EntityValue = FFSPeak.Protocol.Protobuf.EntityValue;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;
using ProtoMobStateDTO = FFSPeak.Protocol.Protobuf.MobStateDTO;

namespace FFSPeak.Tests
{
    /// <summary>
    /// xunit runs tests in one collection one after another, so scene objects and singletons such
    /// as TornadoTracker and MobManager.instance are never touched by two of these tests at once.
    /// </summary>
    [Collection("In-process engine")] // the engine stand-in's object list is not shared across threads
    public class EntityStreamingTests
    {
        // A tornado drifts and a scorpion walks through the player's level; the observer follows the player from
        // its player list and rebuilds both where the player's are, moving with them.
        [Fact]
        public void ObserverFollowingThePlayerRebuildsItsTornadoAndMob()
        {
            // The player starts with a tornado at 5,50,0 and a mob at 2,30,0. At 12 s the observer
            // clicks the name in its players list to follow Alice.
            var (observer, player) = HostRun.Duo(4820, "--seconds 20 --airport-seconds 4 --at 12 click PlayersList/Name",
                "--seconds 17 --airport-seconds 3 --tornado 5,50,0 --mob 2,30,0");
            Assert.Contains("Successfully registered as player: Alice", player);
            Assert.Contains("Selected player changed: Alice", observer);
            // Tornado x values come from observer lines with y 50.00 and z 0.00. The first must
            // already be past the spawn x of 5 and the last further on, so the copy both drifted
            // and kept receiving updates.
            var xs = Regex.Matches(observer, @"\[host\] a tornado is at \(([\d.]+), 50\.00, 0\.00\)").Select(m => float.Parse(m.Groups[1].Value)).ToList();
            Assert.True(xs.Count >= 2, observer);
            Assert.True(xs.Last() > xs.First() && xs.First() > 5f);
            // The scorpion keeps x 2.00 and y 30.00; only its z must grow between the first and
            // last report.
            var zs = Regex.Matches(observer, @"\[host\] a Scorpion is at \(2\.00, 30\.00, ([\d.]+)\)").Select(m => float.Parse(m.Groups[1].Value)).ToList();
            Assert.True(zs.Count >= 2, observer);
            Assert.True(zs.Last() > zs.First());
        }

        // The relay goes down while the player climbs and comes back; the player
        // reconnects on its own and resumes with its last state, so an observer that joins afterwards rebuilds it at once.
        [Fact]
        public void PlayerResumesAfterTheRelayRestartsAndALateObserverRebuildsIt()
        {
            const int port = 4822;
            var relay = Relay(port);
            // StartAsync does not wait, so the player keeps running while the relay is killed and
            // restarted; its output is read later through player.Result.
            var player = HostRun.StartAsync($"--name Alice -player -port {port} --seconds 18 --airport-seconds 3");
            Thread.Sleep(7000);
            // WaitForExit makes sure the old relay process has ended before a new one is started
            // on the same port.
            relay.Kill();
            relay.WaitForExit();
            relay = Relay(port);
            try
            {
                // The observer starts four seconds after the restart, so everything it sees of
                // Alice was sent after the player reconnected.
                Thread.Sleep(4000);
                var (observer, _) = HostRun.Start($"--name Watcher -observer --observer-key {HostRun.ObserverKey} -port {port} --seconds 7 --airport-seconds 3");
                string playerOutput = player.Result.Output;
                Assert.Contains("Reconnect attempt 1", playerOutput);
                // Exactly two resume lines are required, so a player that resumes a third time
                // also fails.
                Assert.Equal(2, Regex.Matches(playerOutput, "resuming as player Alice").Count);
                // The observer joins only after the restart, so the player's one state and one
                // customization in its initial state must have come from what the player sent when
                // it resumed.
                Assert.Contains("Received initial state: 1 states, 1 customizations", observer);
                Assert.Contains("Spawned remote player: Alice", observer);
            }
            finally { relay.Kill(); }
        }

        /// <summary>
        /// Starts Relay.dll with dotnet on the given port and observer key. --proto points at the
        /// src/Protocol/Protobuf folder, found by walking up parent directories from the test
        /// output directory until it exists.
        /// </summary>
        static Process Relay(int port)
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "src", "Protocol", "Protobuf"))) dir = dir.Parent;
            var relay = Process.Start(new ProcessStartInfo("dotnet",
                $"\"{Path.Combine(AppContext.BaseDirectory, "Relay.dll")}\" --port {port} --observer-key {HostRun.ObserverKey} --proto \"{Path.Combine(dir.FullName, "src", "Protocol", "Protobuf")}\"")
            { RedirectStandardOutput = true, WorkingDirectory = AppContext.BaseDirectory });
            // Reading the first two output lines blocks until the relay has printed both, so
            // callers connect only after it reports that it is listening.
            relay.StandardOutput.ReadLine(); // the schema line
            relay.StandardOutput.ReadLine(); // listening
            return relay;
        }

        /// <summary>
        /// Both mapper types are looked up by full name in the plugin assembly. A renamed type
        /// leaves the field null, and every test using it fails at GetMethod.
        /// </summary>
        static readonly Type Mapper = typeof(Plugin).Assembly.GetType("FFSPeak.Network.EntityStateMapper");
        static readonly Type MobMapper = typeof(Plugin).Assembly.GetType("FFSPeak.Network.MobStateProtobufMapper");
        /// <summary>
        /// Settings used by Json, so arrays of sync entries are compared as JSON text rather than
        /// by reference.
        /// </summary>
        static readonly JsonSerializerSettings Fields = new JsonSerializerSettings { ContractResolver = new UnityFieldContractResolver() };

        /// <summary>
        /// Follows the network path: Capture builds an EntityStateBatch, the batch is encoded to
        /// bytes and parsed back, and Decode rebuilds an EntityStateDTO. Anything protobuf loses
        /// shows up as a difference.
        /// </summary>
        static EntityStateDTO ThroughTheWire(EntityStateDTO dto)
        {
            var batch = (EntityStateBatch)Mapper.GetMethod("Capture").Invoke(null, new object[] { dto });
            batch = EntityStateBatch.Parser.ParseFrom(batch.ToByteArray());
            return (EntityStateDTO)Mapper.GetMethod("Decode").Invoke(null, new object[] { batch });
        }

        static string Json(object value) => JsonConvert.SerializeObject(value, Fields);

        /// <summary>
        /// Gives a distinct rotation per step s; for s = 2 it is (0.2, 0.4, 0.6, 0.9). Its squared
        /// length is 0.95 for s = 1, not 1, so the round trip must keep the four components as
        /// given rather than a normalized rotation.
        /// </summary>
        static Quaternion Q(float s) => new Quaternion(0.1f * s, 0.2f * s, 0.3f * s, 0.9f);

        /// <summary>
        /// Fills twelve entity arrays with one entry each, using view ids 11 to 21 and non-default
        /// values in most fields, so a dropped or swapped field changes the JSON. The swarm's hive
        /// ids and the beehive's ids are both 17, and the hive position 2,2,2 matches on both.
        /// </summary>
        static EntityStateDTO EveryKind() => new EntityStateDTO
        {
            PlayerName = "Alice",
            Mobs = new[] { new MobSyncEntry { ViewId = 11, PrefabName = "Scorpion", Position = new Vector3(1, 2, 3), Rotation = Q(1), MobState = 2, Active = true } },
            FrogTongues = new[] { new FrogTongueSyncEntry { ViewId = 12, FrogAttacking = true, FrogTongueLength = 4.5f } },
            Spiders = new[] { new SpiderSyncEntry { ViewId = 13, Position = new Vector3(4, 5, 6), Rotation = Q(2), SpiderState = 3 } },
            Tumbleweeds = new[] { new TumbleweedSyncEntry { ViewId = 14, Position = new Vector3(7, 8, 9), Rotation = Q(3), Scale = 1.5f } },
            Zombies = new[] { new ZombieSyncEntry { ViewId = 15, Position = new Vector3(-1, 2, -3), Rotation = Q(4), ZombieState = 5,
                Bodyparts = new[] { new BodypartData(BodypartType.Torso, new Vector3(0, 1, 0), Q(5)) } } },
            BeeSwarms = new[] { new BeeSwarmSyncEntry { ViewId = 16, Position = new Vector3(3, 3, 3), Rotation = Q(6), BeesAngry = true,
                BeehiveInstanceId = 17, BeehiveViewId = 17, BeehivePosition = new Vector3(2, 2, 2), BeehiveEnabled = true } },
            Beehives = new[] { new BeehiveSyncEntry { InstanceId = 17, ViewId = 17, Position = new Vector3(2, 2, 2), Enabled = true } },
            WindZones = new[] { new WindZoneSyncEntry { ViewId = 18, WindActive = true, WindIntensity = 0.7f, HasBeenActiveFor = 12f, StormWindFactor = 2f,
                LocalPlayerInsideBounds = true, WindDirection = new Vector3(1, 0, 0), StormVisualPosition = new Vector3(0, 9, 0), StormVisualRotation = Q(7) } },
            Tornadoes = new[] { new TornadoSyncEntry { ViewId = 19, Position = new Vector3(5, 50, 0), Scale = 2f } },
            SwingingAxes = new[] { new SwingingAxeSyncEntry { Position = new Vector3(0.1f, 20.25f, -3f), CycleOffset = 0.4f, Active = true } },
            GhostFires = new[] { new GhostFireSyncEntry { ViewId = 20, IsLit = true } },
            GhostBalls = new[] { new GhostBallSyncEntry { ViewId = 21, Position = new Vector3(6, 6, 6), Rotation = Q(8), BodyRotation = Q(9), ReadyToExplode = true,
                HasTarget = true, BurnHealth = 3f, TickUntilDespawn = 8f, AuraPlaying = true, FlameDiePlaying = true } },
        };

        /// <summary>
        /// Make creates an instance of an internal type by name; passing true allows a non-public
        /// constructor. Call invokes a public instance method by name on the object's runtime type.
        /// </summary>
        static object Make(string type) => Activator.CreateInstance(typeof(Plugin).Assembly.GetType(type), true);
        static object Call(object target, string method, params object[] args) => target.GetType().GetMethod(method).Invoke(target, args);

        // The player's tornado is reported when it appears and when it moves past the threshold, and once as removed
        // after it is destroyed.
        [Fact]
        public void TornadoSenderReportsNewMovedAndDestroyedTornadoes()
        {
            var sender = Make("FFSPeak.PlayerState.Entities.TornadoesSender");
            // ViewID 4242 lets Tick pick this tornado's entry out of anything else the tracker
            // reports.
            var go = new GameObject("Tornado", typeof(Photon.Pun.PhotonView), typeof(Tornado));
            go.GetComponent<Photon.Pun.PhotonView>().ViewID = 4242;
            // The tornado's non-public view field is linked to its PhotonView, and the tornado is
            // registered with the TornadoTracker singleton before the first tick.
            typeof(Tornado).GetField("view", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(go.GetComponent<Tornado>(), go.GetComponent<Photon.Pun.PhotonView>());
            Singleton<FFSPeak.PlayerState.TornadoTracker>.Instance.Register(go.GetComponent<Tornado>());
            // Each step ticks the sender, fills a fresh DTO and returns only entry 4242. It
            // returns null when the sender left Tornadoes unset.
            TornadoSyncEntry[] Tick() { Call(sender, "Tick"); var dto = new EntityStateDTO(); Call(sender, "PopulateDTO", dto); return dto.Tornadoes?.Where(t => t.ViewId == 4242).ToArray(); }

            Assert.True(Tick().Single() is { Removed: false, Scale: 1f });
            // A 0.005 move produces no entry, while a one-unit move up is reported with y 1. The
            // sender's move threshold therefore lies between the two.
            go.transform.position += new Vector3(0.005f, 0, 0);
            Assert.Null(Tick());
            go.transform.position += Vector3.up;
            Assert.True(Tick().Single() is { Removed: false } moved && moved.Position.y == 1f);
            // After Destroy the sender reports the tornado once as Removed, and the following tick
            // sends nothing for it.
            Object.Destroy(go);
            Assert.True(Tick().Single() is { Removed: true });
            Assert.Null(Tick());
        }

        // On the observer a tornado shrunk to nothing or removed goes back to the pool, and the next one reuses it.
        [Fact]
        public void TornadoReceiverReleasesDeadTornadoesAndReusesThem()
        {
            var prefab = new GameObject("Tornado", typeof(Photon.Pun.PhotonView), typeof(Tornado));
            prefab.SetActive(false);
            ((Photon.Pun.DefaultPool)Photon.Pun.PhotonNetwork.PrefabPool).ResourceCache["Tornado"] = prefab;
            var receiver = Make("FFSPeak.RemotePlayers.Entities.TornadoesReceiver");
            // Applies one entry as Alice. It then returns the single active Tornado in the scene,
            // or null when none is active; inactive pooled copies are searched but filtered out.
            Tornado Apply(TornadoSyncEntry entry)
            {
                Call(receiver, "Apply", new EntityStateDTO { Tornadoes = new[] { entry } }, "Alice");
                return Object.FindObjectsByType<Tornado>(FindObjectsInactive.Include, FindObjectsSortMode.None).SingleOrDefault(t => t.gameObject.activeInHierarchy);
            }

            var first = Apply(new TornadoSyncEntry { ViewId = 7, Position = new Vector3(1, 2, 3), Scale = 2f });
            Assert.True(first != null && first.transform.position == new Vector3(1, 2, 3) && !first.enabled);
            // Scale 0.005 counts as shrunk away and deactivates the copy. The new view id 8 then
            // gets the same object back from the pool, and Removed on id 8 deactivates it again.
            Assert.Null(Apply(new TornadoSyncEntry { ViewId = 7, Position = new Vector3(1, 2, 3), Scale = 0.005f }));
            Assert.Same(first, Apply(new TornadoSyncEntry { ViewId = 8, Position = new Vector3(4, 5, 6), Scale = 1f }));
            Assert.Null(Apply(new TornadoSyncEntry { ViewId = 8, Removed = true }));
        }

        // Mobs have no remove record: a mob gone from the player's mob manager is sent once more as inactive, through the
        // batch, and the observer puts its pooled copy away.
        [Fact]
        public void VanishedMobIsSentInactiveAndTheObserverReleasesItsCopy()
        {
            // The Beetle prefab gets a visuals child on its Mob and is cached inactive, so
            // PhotonNetwork.Instantiate and the receiver can both create copies by name.
            var prefab = new GameObject("Beetle", typeof(Photon.Pun.PhotonView), typeof(Mob));
            prefab.GetComponent<Mob>().visuals = new GameObject("Visuals");
            prefab.GetComponent<Mob>().visuals.transform.SetParent(prefab.transform);
            prefab.SetActive(false);
            ((Photon.Pun.DefaultPool)Photon.Pun.PhotonNetwork.PrefabPool).ResourceCache["Beetle"] = prefab;
            // MobManager.instance is replaced with a fresh manager holding only this beetle. The
            // finally block clears it so later tests do not see it.
            MobManager.instance = new GameObject("MobManager").AddComponent<MobManager>();
            var mob = Photon.Pun.PhotonNetwork.Instantiate("Beetle", new Vector3(1, 2, 3), Quaternion.identity).GetComponent<Mob>();
            MobManager.instance.mobs.Add(mob);
            var sender = Make("FFSPeak.PlayerState.Entities.MobsSender");
            var receiverType = typeof(Plugin).Assembly.GetType("FFSPeak.RemotePlayers.Entities.MobsReceiver");
            // MobsReceiver is used through its Singleton<> Instance, so whatever it keeps persists
            // between the two Send calls.
            var receiver = typeof(Singleton<>).MakeGenericType(receiverType).GetProperty("Instance").GetValue(null);
            // Runs the whole path once: tick, fill the DTO, encode and decode through protobuf,
            // apply as Alice. It returns the only active object named Beetle, or null.
            Mob Send()
            {
                Call(sender, "Tick");
                var dto = new EntityStateDTO();
                Call(sender, "PopulateDTO", dto);
                Call(receiver, "Apply", ThroughTheWire(dto), "Alice");
                return Object.FindObjectsByType<Mob>(FindObjectsInactive.Include, FindObjectsSortMode.None).SingleOrDefault(m => m.name == "Beetle" && m.gameObject.activeInHierarchy);
            }
            try
            {
                var copy = Send();
                Assert.True(copy != null && copy.transform.position == new Vector3(1, 2, 3) && !copy.enabled);
                // Once the mob leaves the manager, the next tick sends it one last time as
                // inactive, and the receiver deactivates its copy.
                MobManager.instance.mobs.Remove(mob);
                Assert.Null(Send());
            }
            finally { MobManager.instance = null; }
        }

        // Every kind of entity comes back from the protobuf batch as it was captured.
        [Fact]
        public void EntityBatchRoundTripKeepsEveryKind()
        {
            var sent = EveryKind();
            var back = ThroughTheWire(sent);
            // Every array field of EntityStateDTO is compared by reflection, so a new array field
            // is checked here too, though only with what EveryKind puts in it.
            foreach (var field in typeof(EntityStateDTO).GetFields().Where(f => f.FieldType.IsArray))
                Assert.Equal(Json(field.GetValue(sent)), Json(field.GetValue(back)));
        }

        // Removals travel by identity alone: view ids, an axe's position, and a dispersing swarm counts as gone.
        [Fact]
        public void EntityBatchCarriesRemovalsByIdentity()
        {
            // Removed records carry only identity, so other values set on them do not survive. The
            // tornado's scale comes back 0, and the dispersing swarm arrives as Removed with
            // BeesAngry false.
            var back = ThroughTheWire(new EntityStateDTO
            {
                Tornadoes = new[] { new TornadoSyncEntry { ViewId = 19, Removed = true, Scale = 2f } },
                Zombies = new[] { new ZombieSyncEntry { ViewId = 15, Removed = true } },
                BeeSwarms = new[] { new BeeSwarmSyncEntry { ViewId = 16, Dispersing = true, BeesAngry = true } },
                Beehives = new[] { new BeehiveSyncEntry { Position = new Vector3(1.5f, 2, 3), Removed = true } },
                SwingingAxes = new[] { new SwingingAxeSyncEntry { Position = new Vector3(0.1f, 20.25f, -3f), Removed = true } },
                GhostBalls = new[] { new GhostBallSyncEntry { ViewId = 21, Removed = true } },
            });
            Assert.True(back.Tornadoes.Single() is { ViewId: 19, Removed: true, Scale: 0f });
            Assert.True(back.Zombies.Single() is { ViewId: 15, Removed: true });
            Assert.True(back.BeeSwarms.Single() is { ViewId: 16, Removed: true, BeesAngry: false });
            // The hive has no view id and comes back with ViewId 0 and its exact position; the axe
            // likewise keeps its position.
            Assert.True(back.Beehives.Single() is { ViewId: 0, Removed: true } hive && hive.Position == new Vector3(1.5f, 2, 3));
            Assert.True(back.SwingingAxes.Single() is { Removed: true } axe && axe.Position == new Vector3(0.1f, 20.25f, -3f));
            Assert.True(back.GhostBalls.Single() is { ViewId: 21, Removed: true });
        }

        // A record with a bad payload or identity is dropped alone; the rest of the batch still arrives.
        [Fact]
        public void EntityBatchDropsOnlyTheBadRecords()
        {
            Plugin.Logger ??= new ManualLogSource("FFSPeak");
            // Three records of a captured batch are spoiled: the tornado's payload gets a NaN
            // scale, the spider's identity becomes "0" and the axe's becomes "1,2".
            var batch = (EntityStateBatch)Mapper.GetMethod("Capture").Invoke(null, new object[] { EveryKind() });
            // Single by TypeId requires the batch to hold exactly one tornado record; the same
            // holds for spider and swinging_axe below.
            var tornado = batch.Records.Single(r => r.TypeId == "tornado");
            var payload = EntityObject.Parser.ParseFrom(tornado.Payload);
            payload.Fields["scale"] = new EntityValue { NumberValue = double.NaN };
            // The payload is stored as bytes, so the edited object must be serialized back into
            // the record.
            tornado.Payload = payload.ToByteString();
            batch.Records.Single(r => r.TypeId == "spider").Identity = "0";
            batch.Records.Single(r => r.TypeId == "swinging_axe").Identity = "1,2";
            var back = (EntityStateDTO)Mapper.GetMethod("Decode").Invoke(null, new object[] { batch });
            // Each spoiled kind decodes to null, not an empty array, while untouched kinds such as
            // ghost balls and mobs still match EveryKind.
            Assert.Null(back.Tornadoes);
            Assert.Null(back.Spiders);
            Assert.Null(back.SwingingAxes);
            Assert.Equal(Json(EveryKind().GhostBalls), Json(back.GhostBalls));
            Assert.Equal(Json(EveryKind().Mobs), Json(back.Mobs));
        }

        // The mob_state protobuf message keeps its collections, drops null entries and turns null names into empty ones.
        [Fact]
        public void MobStateMessageRoundTripKeepsItsCollections()
        {
            var sent = EveryKind();
            sent.LobbyCode = "ABC123";
            sent.Timestamp = 12.5f;
            // The mob list gets a null entry and an entry with a null prefab name, to test how the
            // message handles both.
            sent.Mobs = new[] { sent.Mobs[0], null, new MobSyncEntry { ViewId = 30, PrefabName = null, Position = Vector3.one, Rotation = Q(1) } };
            var message = (ProtoMobStateDTO)MobMapper.GetMethod("ToProtobuf").Invoke(null, new object[] { sent });
            message = ProtoMobStateDTO.Parser.ParseFrom(message.ToByteArray());
            // FromProtobuf takes a second argument, passed as null here.
            var back = (EntityStateDTO)MobMapper.GetMethod("FromProtobuf").Invoke(null, new object[] { message, null });
            Assert.Equal(("Alice", "ABC123", 12.5f), (back.PlayerName, back.LobbyCode, back.Timestamp));
            // The null entry is dropped, leaving view ids 11 and 30 in their original order.
            Assert.Equal(new[] { 11, 30 }, back.Mobs.Select(m => m.ViewId));
            Assert.Equal("", back.Mobs[1].PrefabName);
            Assert.Equal(Json(sent.Mobs[0]), Json(back.Mobs[0]));
            Assert.True(back.Beehives.Single() is { InstanceId: 17, Enabled: true, ViewId: 0 }); // hives travel as id and flag only
            // Only these four arrays are compared whole; the other arrays of the DTO are not
            // checked by this test.
            foreach (var name in new[] { "Zombies", "BeeSwarms", "WindZones", "Tornadoes" })
            {
                var field = typeof(EntityStateDTO).GetField(name);
                Assert.Equal(Json(field.GetValue(sent)), Json(field.GetValue(back)));
            }
        }

        // An item_change goes out with the client's JSON settings and is read back with the observer's plain
        // ToObject: the item's place and its instance data (uses left, fuel...) both arrive.
        [Fact]
        public void ItemChangeKeepsItsInstanceDataOverTheWire()
        {
            var sent = new ItemChangeDTO
            {
                PlayerName = "Alice", ItemViewId = 42, PrefabName = "Rope", Position = new Vector3(1, 2, 3), Action = ItemChangeDTO.Reason.PickedUp,
                InstanceData = new ItemInstanceDataWrapper(new Dictionary<int, DataEntryValueDTO> { [2] = new DataEntryValueDTO(1, 3), [4] = new DataEntryValueDTO(4, 0.5f) })
            };
            // Sent with WebSocketClient.jsonSettings but read with a plain ToObject, so the JSON
            // the client writes must load into ItemChangeDTO with default settings.
            var back = JToken.Parse(JsonConvert.SerializeObject(sent, WebSocketClient.jsonSettings)).ToObject<ItemChangeDTO>();
            Assert.Equal((42, "Rope", new Vector3(1, 2, 3)), (back.ItemViewId, back.PrefabName, back.Position));
            // Entries keyed 2 and 4 must come back with values 3 and 0.5, so instance data
            // survives the JSON round trip.
            Assert.Equal(3, back.InstanceData.Data[2].Value);
            Assert.Equal(0.5f, back.InstanceData.Data[4].Value);
        }
    }
}
