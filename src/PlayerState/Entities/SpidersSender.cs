/*
 * Reports owned spiders with a positive view id when they are new or their state or position
 * changed. For each cached spider no longer seen, it sends a separate entry marked Removed and
 * drops it from the cache. PopulateDTO copies the dirty list out, or sets null when nothing
 * changed.
 */
using FFSPeak.Network;
using System.Collections.Generic;

namespace FFSPeak.PlayerState.Entities;

using InstanceProviders;

internal sealed class SpidersSender : IEntityTypeSender
{
    private readonly IInstanceProvider<Spider> _instances = new SpiderInstanceProvider();
    private readonly Dictionary<int, SpiderSyncEntry> _cache = [];
    private readonly List<SpiderSyncEntry> _dirty = [];
    private readonly HashSet<int> _seen = [];

    public bool HasDirty => _dirty.Count > 0;

    public void Tick()
    {
        _dirty.Clear();
        if (SpiderManager.instance == null) return;

        _seen.Clear();
        foreach (var spider in _instances.GetInstances())
        {
            if (!_instances.IsOwned(spider)) continue;

            int viewId = _instances.GetViewId(spider);
            // Non-positive ids are neither cached nor reported.
            if (viewId <= 0) continue;
            _seen.Add(viewId);

            int state = (int)spider.spiderState;
            // Position and rotation come from the child spider object's transform.
            var pos = spider.spider.transform.position;

            if (!_cache.TryGetValue(viewId, out var entry))
            {
                entry = new SpiderSyncEntry { ViewId = viewId };
                _cache[viewId] = entry;
            }
            else
            {
                bool sameState = state == entry.SpiderState;
                // In state 0 position counts as unchanged, so the spider is resent only when its
                // state changes. For example, switching from 0 to 3 sends once, then each move
                // over 0.01 units in state 3 sends again.
                bool samePos = state == 0 || (pos - entry.Position).sqrMagnitude < 0.0001f;
                if (sameState && samePos) continue;
            }

            entry.Position = pos;
            entry.Rotation = spider.spider.transform.rotation;
            entry.SpiderState = state;
            _dirty.Add(entry);
        }

        List<int>? removed = null;
        foreach (var viewId in _cache.Keys)
        {
            if (_seen.Contains(viewId)) continue;
            // Removal uses a fresh entry carrying only the view id and the Removed flag.
            _dirty.Add(new SpiderSyncEntry { ViewId = viewId, Removed = true });
            (removed ??= []).Add(viewId);
        }
        // Deferred because the cache keys were being enumerated above.
        if (removed != null)
            foreach (var vid in removed) _cache.Remove(vid);
    }

    public void PopulateDTO(EntityStateDTO dto) => dto.Spiders = _dirty.Count > 0 ? [.. _dirty] : null;
    public void ClearCache() { _cache.Clear(); _dirty.Clear(); _seen.Clear(); }
}
