/*
 * Reports the lit state of ghost fires that have a positive view id. An entry is sent when a fire
 * is first seen or its lit flag flips, and a Removed entry when the instance provider stops
 * returning it. The cache stores only the last lit flag per view id.
 */
using System.Collections.Generic;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using UnityEngine;

namespace FFSPeak.PlayerState.Entities
{
    internal sealed class GhostFireSender : IEntityTypeSender
    {
        public bool HasDirty => _dirty.Count > 0;

        private readonly IInstanceProvider<GhostFire> _instances = new GhostFireInstanceProvider();
        private readonly Dictionary<int, bool> _cache = new();
        private readonly List<GhostFireSyncEntry> _dirty = new();
        private readonly HashSet<int> _seenThisTick = new();

        public void Tick()
        {
            _dirty.Clear();
            _seenThisTick.Clear();

            foreach (var ghostFire in _instances.GetInstances())
            {
                if (ghostFire == null) continue;
                var viewId = _instances.GetViewId(ghostFire);
                if (viewId <= 0) continue;
                _seenThisTick.Add(viewId);
                var lit = ghostFire.isLit;
                // Only the lit flag is compared, so other changes never make a fire dirty.
                if (_cache.TryGetValue(viewId, out var cachedLit) && cachedLit == lit) continue;

                _cache[viewId] = lit;
                _dirty.Add(new GhostFireSyncEntry
                {
                    ViewId = viewId,
                    IsLit = lit
                });
            }

            List<int> deadIds = null;
            // Ids are collected first because the cache cannot be changed while its keys are
            // enumerated.
            foreach (var viewId in _cache.Keys)
            {
                if (!_seenThisTick.Contains(viewId))
                    (deadIds ??= new List<int>()).Add(viewId);
            }
            if (deadIds != null)
            {
                foreach (var viewId in deadIds)
                {
                    _dirty.Add(new GhostFireSyncEntry { ViewId = viewId, Removed = true });
                    _cache.Remove(viewId);
                }
            }
        }

        public void PopulateDTO(EntityStateDTO dto)
        {
            dto.GhostFires = _dirty.Count > 0 ? _dirty.ToArray() : null;
        }

        public void ClearCache()
        {
            _cache.Clear();
            _dirty.Clear();
            _seenThisTick.Clear();
            // ClearCache here also calls Clear on the instance provider, not only on this sender's
            // own collections.
            _instances.Clear();
        }
    }
}
