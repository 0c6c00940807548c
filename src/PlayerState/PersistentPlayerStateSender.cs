/*
 * Captures registered features and, each frame, sends them to the network client as one batch:
 * either a full snapshot or only dirty and removed features. Register, Unregister, MarkDirty and
 * RequestSnapshot only update the shared sets and the snapshot flag, and Update does all the
 * sending. A level change, a new registration or a request turns the next batch into a snapshot.
 * Pending state is cleared only after a batch is sent.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using UnityEngine;
using FFSPeak.Network;
using FFSPeak.Protocol.Protobuf;

namespace FFSPeak.PlayerState
{
    public class PersistentPlayerStateSender : MonoBehaviour
    {
        private readonly Dictionary<string, Func<ByteString>> producers = new();
        private readonly HashSet<string> dirty = new();
        private readonly HashSet<string> removed = new();
        /// <summary>
        /// Starts true so that the first frame able to send produces a full snapshot.
        /// </summary>
        private bool snapshotPending = true;
        private string levelName;

        public void Register(string feature, Func<ByteString> capture)
        {
            producers[feature] = capture;
            // Registering again cancels a queued removal, and the forced snapshot sends the
            // feature.
            removed.Remove(feature);
            snapshotPending = true;
        }

        public void Unregister(string feature)
        {
            // Unknown features are ignored, so no removal is queued for them.
            if (producers.Remove(feature))
            {
                dirty.Remove(feature);
                removed.Add(feature);
            }
        }

        public void MarkDirty(string feature)
        {
            if (producers.ContainsKey(feature)) dirty.Add(feature);
        }

        public void RequestSnapshot() => snapshotPending = true;

        private void Update()
        {
            var currentLevel = Plugin.GetMapName();
            if (levelName != currentLevel)
            {
                levelName = currentLevel;
                snapshotPending = true;
            }

            var client = PlayerNetworkManager.WsClient;
            // Returns early with all pending work kept if sending is not possible, no level is
            // known, or nothing has changed.
            if (client?.CanSendPersistentPlayerState != true
                || string.IsNullOrEmpty(levelName)
                || (!snapshotPending && dirty.Count == 0 && removed.Count == 0)) return;

            var batch = new EntityStateBatch
            {
                ProtocolVersion = 1,
                LevelName = levelName,
                Snapshot = snapshotPending
            };
            foreach (var producer in producers)
            {
                if (!snapshotPending && !dirty.Contains(producer.Key)) continue;
                var payload = producer.Value();
                if (payload == null) return; // leave dirty/snapshot pending for the next frame
                batch.Records.Add(new EntityRecord
                {
                    TypeId = producer.Key, IdentityKind = "feature", Identity = "current",
                    Operation = EntityOperation.Upsert, Payload = payload
                });
            }
            // A snapshot has records only for registered features, so Remove records go only into
            // incremental batches, while the removed set is cleared in both cases.
            if (!snapshotPending)
            {
                foreach (var feature in removed)
                    batch.Records.Add(new EntityRecord
                    {
                        TypeId = feature, IdentityKind = "feature", Identity = "current",
                        Operation = EntityOperation.Remove
                    });
            }
            client.SendPersistentPlayerState(batch);
            dirty.Clear();
            removed.Clear();
            snapshotPending = false;
        }
    }
}
