/*
 * Drives every per-type entity sender from FixedUpdate. On each send interval it ticks all
 * senders, merges their dirty lists into one DTO, maps that DTO to a batch and hands the batch to
 * the network manager. A pending snapshot is raised at startup, on a map change, on a level unload
 * or on request. The snapshot clears every cache first so the batch describes all current
 * entities, and it keeps only upsert records. Incremental batches are held back while a snapshot
 * is still pending.
 */
using System.Collections.Generic;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using FFSPeak.PlayerState;
using FFSPeak.Protocol.Protobuf;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FFSPeak.PlayerState.Entities
{
    /// <summary>
    /// Periodically collects entity states from the scene and sends
    /// batches to the server. Runs in FixedUpdate at PUN's
    /// PhotonNetwork.SerializationRate.
    /// </summary>
    public class EntityStateSender : MonoBehaviour
    {
        public static bool Enabled { get; set; } = true;

        /// <summary>Entity send cadence = PUN's <see cref="PhotonNetwork.SerializationRate"/>.</summary>
        public static float SendInterval { get; set; } = 1f / PhotonNetwork.SerializationRate;
        public const float MOVED_THRESHOLD_SQ = 0.0001f;

        private float _timer;
        private string _entityLevel;
        private readonly List<IEntityTypeSender> _senders = new();
        /// <summary>
        /// This starts true so the first eligible send is a full snapshot.
        /// </summary>
        private bool _entitySnapshotPending = true;

        private void Awake()
        {
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            _senders.Add(new MobsSender());
            _senders.Add(new FrogTongueSender());
            _senders.Add(new SpidersSender());
            _senders.Add(new ZombiesSender());
            _senders.Add(new TumbleweedsSender());
            _senders.Add(new BeeSwarmsSender());
            _senders.Add(new WindZonesSender());
            _senders.Add(new TornadoesSender());
            _senders.Add(new SwingingAxesSender());
            _senders.Add(new GhostFireSender());
            _senders.Add(new GhostBallSender());
        }

        private void OnDestroy()
        {
            SceneManager.sceneUnloaded -= OnSceneUnloaded;
        }

        private void OnSceneUnloaded(Scene scene)
        {
            // Only level scenes reset the entity caches.
            if (!scene.name.Contains("Level_"))
                return;
            _entityLevel = null;
            ClearCache();
        }

        /// <summary>
        /// Clear change-detection cache for all object types and
        /// request a full snapshot on the next send.
        /// </summary>
        public void ClearCache()
        {
            foreach (var s in _senders)
                s.ClearCache();
            _entitySnapshotPending = true;
        }

        /// <summary>Ask the next send to be a full snapshot of presently visible entities.</summary>
        public void RequestEntitySnapshot()
        {
            _entitySnapshotPending = true;
        }

        private void FixedUpdate()
        {
            if (!Enabled)
                return;

            // SendInterval is computed once from the serialization rate when the type initializes.
            // The timer resets to zero rather than subtracting the interval, so leftover time is
            // dropped at each send.
            _timer += Time.fixedDeltaTime;
            if (_timer < SendInterval)
                return;
            _timer = 0f;

            var mapName = Plugin.GetMapName();
            if (_entityLevel != mapName)
            {
                _entityLevel = mapName;
                _entitySnapshotPending = true;
            }

            // A snapshot needs a pending request, a non-empty map name and a client that can take
            // entity state. Otherwise the request stays pending.
            var snapshot = _entitySnapshotPending
                && !string.IsNullOrEmpty(mapName)
                && (PlayerNetworkManager.WsClient?.CanSendEntityState ?? false);

            // Clearing the caches before Tick makes every live entity show up as new and dirty.
            if (snapshot)
            {
                foreach (var s in _senders)
                    s.ClearCache();
            }

            foreach (var s in _senders)
                s.Tick();

            var anyDirty = false;
            foreach (var s in _senders)
            {
                if (s.HasDirty) { anyDirty = true; break; }
            }
            if (!anyDirty && !snapshot)
                return;

            var dto = new EntityStateDTO
            {
                PlayerName = Plugin.LocalPlayerName,
                Timestamp = Time.time - PlayerState.DeltaTimeOffset.Value,
            };
            foreach (var s in _senders)
                s.PopulateDTO(dto);

            var batch = EntityStateMapper.Capture(dto);
            if (snapshot)
            {
                batch.Snapshot = true;
                // Iterating backward keeps indices valid while RemoveAt shifts later records, and
                // only Upsert records survive in a snapshot.
                for (var i = batch.Records.Count - 1; i >= 0; i--)
                {
                    if (batch.Records[i].Operation != EntityOperation.Upsert)
                        batch.Records.RemoveAt(i);
                }
            }
            // A snapshot is sent even when it has no records. Incremental batches go out only when
            // no snapshot is pending and there is at least one record.
            if (snapshot || (!_entitySnapshotPending && batch.Records.Count > 0))
                PlayerNetworkManager.SendEntityState(batch);
            if (snapshot)
                _entitySnapshotPending = false;
        }
    }
}
