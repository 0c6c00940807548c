/*
 * Tracks the ghost balls listed by GhostBallTracker and sends a full state record whenever a
 * watched value crosses a threshold. It also sends a Removed record when a ball drops out. Each
 * tick builds a fresh entry from the transform, from reflected non-public fields and from particle
 * playing flags, then compares it with the cached entry through Changed. A ball that is inactive,
 * or has no positive view id or no body, is treated as gone.
 */
using System.Collections.Generic;
using FFSPeak.Network;
using UnityEngine;

namespace FFSPeak.PlayerState.Entities
{
    internal sealed class GhostBallSender : IEntityTypeSender
    {
        private readonly Dictionary<int, GhostBallSyncEntry> _cache = new();
        private readonly List<GhostBallSyncEntry> _dirty = new();
        private readonly HashSet<int> _seen = new();

        public bool HasDirty => _dirty.Count > 0;

        public GhostBallSender()
        {
            // The tracker is initialized when the sender is constructed, before any Tick reads
            // from it.
            GhostBallTracker.Initialize();
        }

        public void Tick()
        {
            _dirty.Clear();
            _seen.Clear();

            foreach (var ball in GhostBallTracker.GetTracked())
            {
                // Skipped balls never enter the seen set, so a ball that becomes inactive is
                // reported as removed.
                if (ball == null || !ball.isActiveAndEnabled) continue;
                if (ball.photonView == null || ball.photonView.ViewID <= 0 || ball.body == null) continue;

                var viewId = ball.photonView.ViewID;
                _seen.Add(viewId);
                var entry = new GhostBallSyncEntry
                {
                    ViewId = viewId,
                    Position = ball.transform.position,
                    Rotation = ball.transform.rotation,
                    BodyRotation = ball.body.localRotation,
                    ReadyToExplode = (bool)GhostBallFields.Ready.GetValue(ball),
                    Exploding = (bool)GhostBallFields.Exploding.GetValue(ball),
                    HasTarget = (bool)GhostBallFields.HasTarget.GetValue(ball),
                    Burning = (bool)GhostBallFields.Burning.GetValue(ball),
                    BurnHealth = (float)GhostBallFields.BurnHealth.GetValue(ball),
                    TickUntilDespawn = (float)GhostBallFields.DespawnTick.GetValue(ball),
                    PlayedBurnDeath = (bool)GhostBallFields.PlayedBurnDeath.GetValue(ball),
                    AuraPlaying = ball.aura != null && ball.aura.isPlaying,
                    FlamePlaying = ball.flame != null && ball.flame.isPlaying,
                    FlameDiePlaying = ball.flameDie != null && ball.flameDie.isPlaying,
                };

                // The cache is replaced only when an entry is sent. Slow drift therefore builds up
                // against the last sent values until it crosses a threshold.
                if (!_cache.TryGetValue(viewId, out var cached) || Changed(cached, entry, ball.lifetime))
                {
                    _cache[viewId] = entry;
                    _dirty.Add(entry);
                }
            }

            List<int> removed = null;
            foreach (var viewId in _cache.Keys)
            {
                if (!_seen.Contains(viewId))
                    (removed ??= new List<int>()).Add(viewId);
            }

            // Removed records are appended after the updates, in the same dirty list.
            if (removed == null) return;
            foreach (var viewId in removed)
            {
                _cache.Remove(viewId);
                _dirty.Add(new GhostBallSyncEntry { ViewId = viewId, Removed = true });
            }
        }

        private static bool Changed(GhostBallSyncEntry previous, GhostBallSyncEntry current, float lifetime)
        {
            // Two crossing checks catch boundaries that a small delta would miss: burn health
            // reaching zero, and the despawn counter coming within 1.5 of the lifetime. With a
            // lifetime of 10, moving from 8.45 to 8.5 is under the 0.1 delta but crosses 8.5, so
            // it is sent. Rotations must differ by 0.5 degrees.
            return (previous.Position - current.Position).sqrMagnitude >= 0.0001f ||
                   Quaternion.Angle(previous.Rotation, current.Rotation) >= 0.5f ||
                   Quaternion.Angle(previous.BodyRotation, current.BodyRotation) >= 0.5f ||
                   previous.ReadyToExplode != current.ReadyToExplode ||
                   previous.Exploding != current.Exploding ||
                   previous.HasTarget != current.HasTarget ||
                   previous.Burning != current.Burning ||
                   Mathf.Abs(previous.BurnHealth - current.BurnHealth) >= 0.1f ||
                   (previous.BurnHealth <= 0f) != (current.BurnHealth <= 0f) ||
                   Mathf.Abs(previous.TickUntilDespawn - current.TickUntilDespawn) >= 0.1f ||
                   (previous.TickUntilDespawn + 1.5f >= lifetime) != (current.TickUntilDespawn + 1.5f >= lifetime) ||
                   previous.PlayedBurnDeath != current.PlayedBurnDeath ||
                   previous.AuraPlaying != current.AuraPlaying ||
                   previous.FlamePlaying != current.FlamePlaying ||
                   previous.FlameDiePlaying != current.FlameDiePlaying;
        }

        public void PopulateDTO(EntityStateDTO dto)
        {
            dto.GhostBalls = _dirty.Count > 0 ? _dirty.ToArray() : null;
        }

        public void ClearCache()
        {
            _cache.Clear();
            _dirty.Clear();
            _seen.Clear();
        }
    }
}
