/*
 * Each tick, this class scans owned mobs and builds a list of those whose position, internal state
 * or active flag changed since the last tick. It also adds an entry marked inactive for each mob
 * that has disappeared. Tick must run before PopulateDTO, which copies that list into the outgoing
 * DTO. ClearCache drops all stored values, so the next Tick reports every mob as new.
 */
using FFSPeak.Network;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FFSPeak.PlayerState.Entities;

using InstanceProviders;

internal sealed class MobsSender : IEntityTypeSender
{
    /// <summary>
    /// Reflects only the latest Tick, because Tick empties the dirty list first.
    /// </summary>
    public bool HasDirty => _dirty.Count > 0;
    /// <summary>
    /// Keyed by view id, holding the last values reported for each owned mob. The same entry
    /// objects are added to the dirty list, so changing one changes the other.
    /// </summary>
    private readonly Dictionary<int, MobSyncEntry> _cache = [];
    private readonly List<MobSyncEntry> _dirty = [];
    private readonly IInstanceProvider<Mob> _instances = new MobInstanceProvider();
    /// <summary>
    /// Reused every tick: ids seen this tick, and cache keys to delete after the removal pass.
    /// </summary>
    private List<int> _checkedIds = [];
    private List<int> _notCheckedIds = [];
    /// <summary>
    /// If this lookup fails the field is null, and every mob then reports state 0.
    /// </summary>
    private static readonly FieldInfo MobStateField = typeof(Mob).GetField("_mobState", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Strips the "(Clone)" suffix Unity adds to instantiated objects, e.g. "Mob(Clone)" becomes
    /// "Mob". Names without the suffix pass through unchanged.
    /// </summary>
    private static string? GetPrefabName(Mob mob)
    {
        if (mob == null) return null;
        var raw = mob.gameObject.name;
        if (raw != null && raw.EndsWith("(Clone)"))
            raw = raw[..^"(Clone)".Length].TrimEnd();
        return raw;
    }

    public void Tick()
    {
        _dirty.Clear();
        // Without the mob manager the cache is left untouched, so no removals are sent on that
        // tick.
        if (MobManager.instance == null) return;

        _checkedIds.Clear();
        _notCheckedIds.Clear();

        foreach (var mob in _instances.GetInstances())
        {
            // A mob that stops being owned is missing from the checked ids and is sent as inactive
            // below.
            if (!_instances.IsOwned(mob))
                continue;

            var currentViewId = _instances.GetViewId(mob);
            // Recorded before the change check, so unchanged mobs still count as present in the
            // removal pass.
            _checkedIds.Add(currentViewId);

            // 3) Gather current state **first**
            int state = MobStateField != null
                ? (int)MobStateField.GetValue(mob)!
                : 0;
            var pos = mob.transform.position;

            // 4) See if it existed before; if not, create & store full entry
            if (!_cache.TryGetValue(currentViewId, out var entry))
            {
                // New mobs skip the comparison and always become dirty. The prefab name is set
                // only here.
                entry = new MobSyncEntry
                {
                    ViewId = currentViewId,
                    PrefabName = GetPrefabName(mob), // store the name
                };
                _cache[currentViewId] = entry;
            }
            else
            {
                // 5) Compare current vs. cached
                bool samePos = (pos - entry.Position).sqrMagnitude < 0.0001f;
                bool sameState = (state == entry.MobState);
                bool sameActive = (mob.gameObject.activeInHierarchy == entry.Active);

                // If everything is unchanged, skip
                if (samePos && sameState && sameActive)
                    continue;
            }
            // 6) Update the entry with new data
            entry.Position = pos;
            entry.Rotation = mob.transform.rotation;
            entry.MobState = state;
            entry.Active = mob.gameObject.activeInHierarchy;

            _dirty.Add(entry);
        }

        // Handle removed mobs
        foreach (var kvp in _cache)
        {
            if (!_checkedIds.Contains(kvp.Key))
            {
                // Removal is signalled by clearing Active on the cached entry.
                kvp.Value.Active = false;
                _dirty.Add(kvp.Value);
                _notCheckedIds.Add(kvp.Key);
            }
        }

        // Deferred to a second loop because removing keys while enumerating a Dictionary throws.
        foreach (var notCheckedId in _notCheckedIds)
        {
            _cache.Remove(notCheckedId);
        }
    }

    /// <summary>
    /// Sets null rather than an empty array when nothing changed.
    /// </summary>
    public void PopulateDTO(EntityStateDTO dto) => dto.Mobs =
        _dirty.Count > 0 ? [.. _dirty] : null;

    public void ClearCache()
    {
        _cache.Clear();
        _dirty.Clear();
    }
}
