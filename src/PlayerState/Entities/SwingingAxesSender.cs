/*
 * Tracks swinging axes keyed by world position rather than view id. An entry is sent when an axe
 * first appears or when its active flag or cycle offset changes. A position the provider marks
 * ambiguous yields one Removed entry, only if it was cached, and is skipped from then on.
 */
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using System.Collections.Generic;
using UnityEngine;

namespace FFSPeak.PlayerState.Entities;

internal sealed class SwingingAxesSender : IEntityTypeSender
{
    /// <summary>
    /// Vector3 keys compare component by component, so an axe hits its cache entry only if it
    /// reports the same position each tick.
    /// </summary>
    private readonly Dictionary<Vector3, SwingingAxeSyncEntry> _cache = [];
    private readonly List<SwingingAxeSyncEntry> _dirty = [];

    public bool HasDirty => _dirty.Count > 0;

    public void Tick()
    {
        _dirty.Clear();

        foreach (var entry in SwingingAxeInstanceProvider.GetInstances())
        {
            if (entry.Ambiguous)
            {
                // Several axes share this position: send a Removed entry once
                // so receivers drop any cached entry there, then skip it.
                if (_cache.Remove(entry.Position))
                    _dirty.Add(new SwingingAxeSyncEntry
                    {
                        Position = entry.Position,
                        Removed = true,
                    });
                continue;
            }

            var instance = entry.Instance;
            // A missing instance is reported as inactive, keeping the last cycle offset stored on
            // the provider's entry.
            bool active = instance != null && instance.gameObject.activeSelf;
            if (instance != null)
            {
                // Written back onto the provider's entry, so the last known offset is still
                // available once the instance is gone.
                entry.LastCycleOffset = instance.cycleOffset;
            }

            if (!_cache.TryGetValue(entry.Position, out var cached)
                || cached.Active != active
                || cached.CycleOffset != entry.LastCycleOffset)
            {
                // Each change builds a new entry that replaces the cached one.
                var dto = new SwingingAxeSyncEntry
                {
                    Position = entry.Position,
                    CycleOffset = entry.LastCycleOffset,
                    Active = active,
                };
                _cache[entry.Position] = dto;
                _dirty.Add(dto);
            }
        }
    }

    public void PopulateDTO(EntityStateDTO dto) =>
        dto.SwingingAxes = _dirty.Count > 0 ? [.. _dirty] : null;

    public void ClearCache()
    {
        _cache.Clear();
        _dirty.Clear();
    }
}
