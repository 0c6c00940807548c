/*
 * Reports the attack state and tongue length of frog mobs this client owns, reading both from
 * non-public fields by reflection. Tick rebuilds the dirty list against a cache keyed by view id,
 * PopulateDTO copies that list, and ClearCache forces every frog to be resent. A frog that
 * disappears stays cached, and no removal is sent for it.
 */
using System.Collections.Generic;
using System.Reflection;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using UnityEngine;

namespace FFSPeak.PlayerState.Entities;
/// <summary>
/// Frog tongue state (attacking flag and tongue length) for owned frog mobs.
/// </summary>
internal sealed class FrogTongueSender : IEntityTypeSender
{
    private static readonly FieldInfo FrogTongueLengthField = typeof(FrogTongue).GetField("_tongueLength",
        BindingFlags.NonPublic | BindingFlags.Instance);

    private static readonly FieldInfo TargetCharacterField = typeof(FrogTongue).GetField("_targetCharacter",
        BindingFlags.NonPublic | BindingFlags.Instance);

    private readonly Dictionary<int, FrogTongueSyncEntry> _cache = new();

    private readonly IInstanceProvider<Mob> _instances = new MobInstanceProvider();
    private readonly List<FrogTongueSyncEntry> _dirty = new();
    public bool HasDirty => _dirty.Count > 0;

    public void Tick()
    {
        _dirty.Clear();

        // Without a mob manager nothing is scanned, and the dirty list stays empty.
        if (MobManager.instance == null)
            return;

        // Only mobs this client has authority over.
        foreach (var mob in _instances.GetInstances())
        {
            if (!_instances.IsOwned(mob)) continue;
            if (mob is not FrogTongue tongue) continue;

            var viewId = _instances.GetViewId(mob);

            // A non-null target character counts as attacking.
            var attacking = TargetCharacterField.GetValue(tongue) != null;
            var length = (float)FrogTongueLengthField.GetValue(tongue);

            // Only send when attacking state changes or length changes
            if (!_cache.TryGetValue(viewId, out var cached))
            {
                cached = new FrogTongueSyncEntry { ViewId = viewId };
                _cache[viewId] = cached;
            }
            else if (cached.FrogAttacking == attacking
                     && Mathf.Abs(cached.FrogTongueLength - length) <= 0.01f)
                continue;

            cached.FrogAttacking = attacking;
            cached.FrogTongueLength = length;
            _dirty.Add(cached);
        }
    }

    public void PopulateDTO(EntityStateDTO dto)
    {
        dto.FrogTongues = _dirty.Count > 0 ? _dirty.ToArray() : null;
    }

    public void ClearCache()
    {
        _cache.Clear();
        _dirty.Clear();
    }
}
