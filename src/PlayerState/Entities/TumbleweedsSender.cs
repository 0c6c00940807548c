/*
 * Sends owned tumbleweeds with positive view ids when they first appear, move or change scale. It
 * then sends a Removed entry with zero scale for each cached one no longer present. Each change
 * builds a fresh entry that replaces the cached one, so entries already handed to a DTO are not
 * changed here later.
 */
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using FFSPeak.Patches;
using System.Collections.Generic;
using UnityEngine;

namespace FFSPeak.PlayerState.Entities;

internal sealed class TumbleweedsSender : IEntityTypeSender
{
    private readonly IInstanceProvider<TumbleWeed> _instances = new TumbleweedInstanceProvider();
    private readonly Dictionary<int, TumbleweedSyncEntry> _cache = [];
    private readonly List<TumbleweedSyncEntry> _dirty = [];
    private readonly HashSet<int> _seen = [];

    public bool HasDirty => _dirty.Count > 0;

    public void Tick()
    {
        _dirty.Clear();
        if (Singleton<TumbleweedTracker>.Instance == null) return;

        _seen.Clear();
        foreach (var tumbleweed in _instances.GetInstances())
        {
            if (!_instances.IsOwned(tumbleweed)) continue;
            int viewId = _instances.GetViewId(tumbleweed);
            if (viewId <= 0) continue;
            _seen.Add(viewId);

            var pos = tumbleweed.transform.position;
            float scale = tumbleweed.transform.localScale.x;
            // Rotation is not compared, so spinning in place alone sends nothing.
            if (_cache.TryGetValue(viewId, out var old))
            {
                bool samePos = (pos - old.Position).sqrMagnitude < 0.0001f;
                // Scale is taken from local x only, and changes of 0.001 or less are ignored.
                bool sameScale = Mathf.Abs(scale - old.Scale) <= 0.001f;
                if (samePos && sameScale) continue;
            }

            var entry = new TumbleweedSyncEntry
            {
                ViewId = viewId,
                Position = pos,
                Rotation = tumbleweed.transform.rotation,
                Scale = scale,
            };
            _cache[viewId] = entry;
            _dirty.Add(entry);
        }

        List<int>? removed = null;
        foreach (var kvp in _cache)
        {
            if (_seen.Contains(kvp.Key)) continue;
            // Removal entries carry only the view id, zero scale and the Removed flag.
            _dirty.Add(new TumbleweedSyncEntry { ViewId = kvp.Key, Scale = 0f, Removed = true });
            (removed ??= []).Add(kvp.Key);
        }
        // Deferred because the cache was being enumerated above.
        if (removed != null)
            foreach (var viewId in removed) _cache.Remove(viewId);
    }

    public void PopulateDTO(EntityStateDTO dto) => dto.Tumbleweeds = _dirty.Count > 0 ? [.. _dirty] : null;
    public void ClearCache() { _cache.Clear(); _dirty.Clear(); _seen.Clear(); }
}
