/*
 * Reports every tornado the provider returns, with no ownership check, when it is new or its
 * position or scale changed. It then sends a Removed entry for each cached tornado that is no
 * longer returned. While the TornadoTracker singleton is absent, Tick clears the dirty list and
 * leaves the cache untouched.
 */
using FFSPeak.Network;
using System.Collections.Generic;
using UnityEngine;

using FFSPeak.Patches;

namespace FFSPeak.PlayerState.Entities;

using InstanceProviders;

internal sealed class TornadoesSender : IEntityTypeSender
{
    private readonly IInstanceProvider<Tornado> _instances = new TornadoInstanceProvider();
    private readonly Dictionary<int, TornadoSyncEntry> _cache = [];
    private readonly List<TornadoSyncEntry> _dirty = [];
    private readonly HashSet<int> _seenThisTick = [];

    public bool HasDirty => _dirty.Count > 0;

    public void Tick()
    {
        _dirty.Clear();

        if (Singleton<TornadoTracker>.Instance == null) return;

        _seenThisTick.Clear();

        foreach (var tornado in _instances.GetInstances())
        {
            // Every id from the provider is cached here, with no filter on its value.
            int viewId = _instances.GetViewId(tornado);
            _seenThisTick.Add(viewId);

            var pos = tornado.transform.position;
            // Only the x component of local scale is read and compared.
            float scale = tornado.transform.localScale.x;

            if (!_cache.TryGetValue(viewId, out var entry))
            {
                entry = new TornadoSyncEntry { ViewId = viewId };
                _cache[viewId] = entry;
            }
            else
            {
                bool samePos = (pos - entry.Position).sqrMagnitude < 0.0001f;
                // Scale changes of 0.001 or less are ignored, e.g. 1.0 to 1.0008 sends nothing.
                bool sameScale = Mathf.Abs(scale - entry.Scale) <= 0.001f;
                if (samePos && sameScale)
                    continue;
            }

            entry.Position = pos;
            entry.Scale = scale;

            _dirty.Add(entry);
        }

        // Keys are gathered first and removed afterwards, because the cache is being enumerated.
        List<int>? removals = null;
        foreach (var viewId in _cache.Keys)
        {
            if (_seenThisTick.Contains(viewId))
                continue;

            (removals ??= []).Add(viewId);
        }

        if (removals != null)
        {
            foreach (var vid in removals)
            {
                _dirty.Add(new TornadoSyncEntry { ViewId = vid, Removed = true });
                _cache.Remove(vid);
            }
        }
    }

    public void PopulateDTO(EntityStateDTO dto) => dto.Tornadoes = _dirty.Count > 0 ? [.. _dirty] : null;

    public void ClearCache()
    {
        _cache.Clear();
        _dirty.Clear();
        _seenThisTick.Clear();
    }
}
