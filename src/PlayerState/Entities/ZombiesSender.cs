/*
 * Reports owned mushroom zombies when they are new or their state changed, and sends a Removed
 * entry for each cached zombie that is missing. Outside states 0 and 6, a zombie is resent every
 * tick along with a snapshot of each ragdoll part's type, position and rotation. That snapshot is
 * read through the non-public character field. Bodypart arrays are kept per view id and refilled
 * in place.
 */
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using FFSPeak.Patches;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FFSPeak.PlayerState.Entities;

internal sealed class ZombiesSender : IEntityTypeSender
{
    private static readonly FieldInfo ZombieCharacterField =
        typeof(MushroomZombie).GetField("character", BindingFlags.Instance | BindingFlags.NonPublic)!;
    private readonly Dictionary<int, ZombieSyncEntry> _cache = [];
    /// <summary>
    /// Bodypart arrays reused across ticks for each zombie, dropped together with its cache entry.
    /// </summary>
    private readonly Dictionary<int, BodypartData[]> _bodypartCache = [];
    private readonly List<ZombieSyncEntry> _dirty = [];
    private readonly HashSet<int> _seenThisTick = [];
    private readonly IInstanceProvider<MushroomZombie> _instances = new ZombieInstanceProvider();
    public bool HasDirty => _dirty.Count > 0;

    public void Tick()
    {
        _dirty.Clear();

        if (ZombieManager.Instance == null) return;
        _seenThisTick.Clear();

        foreach (var zombie in _instances.GetInstances())
        {
            if (!_instances.IsOwned(zombie))
                continue;
            // The id is used as given, with no check on its value.
            var viewId = _instances.GetViewId(zombie);

            _seenThisTick.Add(viewId);
            int state = (int)zombie._currentState;
            var pos = zombie.transform.position;

            if (!_cache.TryGetValue(viewId, out var entry))
            {
                entry = new ZombieSyncEntry { ViewId = viewId };
                _cache[viewId] = entry;
            }
            else
            {
                bool sameState = state == entry.ZombieState;
                // In states 0 and 6 a zombie is sent only on a state change. In any other state it
                // is sent every tick, e.g. a zombie standing still in state 2 is resent with fresh
                // bodyparts each tick.
                bool samePos = state == 0 || state == 6;
                if (sameState && samePos) continue;
            }

            entry.Position = pos;
            entry.Rotation = zombie.transform.rotation;
            entry.ZombieState = state;

            if (state != 6 && state != 0)
            {
                // If any step (field, refs, ragdoll, part list) is null, parts is null and the
                // entry goes out without bodyparts.
                var character = ZombieCharacterField?.GetValue(zombie) as Character;
                var parts = character?.refs?.ragdoll?.partList;
                if (parts != null)
                {
                    // Cache BodypartData[] per zombie, reuse slots if same count
                    if (!_bodypartCache.TryGetValue(viewId, out var arr) || arr.Length != parts.Count)
                    {
                        arr = new BodypartData[parts.Count];
                        for (int i = 0; i < parts.Count; i++)
                            arr[i] = new BodypartData();
                        _bodypartCache[viewId] = arr;
                    }

                    for (int i = 0; i < parts.Count; i++)
                    {
                        arr[i].BodypartName = parts[i].partType;
                        arr[i].Position = parts[i].Rig.position;
                        arr[i].Rotation = parts[i].Rig.rotation;
                    }

                    // The entry refers to the cached array, so a later refill changes the array
                    // already attached to earlier entries.
                    entry.Bodyparts = arr;
                }
                else
                {
                    entry.Bodyparts = null;
                }
            }
            else
            {
                entry.Bodyparts = null;
            }

            _dirty.Add(entry);
        }

        // Emit removal for zombies missing this tick
        List<int>? removed = null;
        foreach (var vid in _cache.Keys)
        {
            if (!_seenThisTick.Contains(vid))
                (removed ??= []).Add(vid);
        }
        if (removed != null)
        {
            foreach (var vid in removed)
            {
                // Removal entries carry only the view id and the Removed flag.
                _dirty.Add(new ZombieSyncEntry { ViewId = vid, Removed = true });
                _cache.Remove(vid);
                _bodypartCache.Remove(vid);
            }
        }
    }

    public void PopulateDTO(EntityStateDTO dto) =>
        dto.Zombies = _dirty.Count > 0 ? [.. _dirty] : null;

    public void ClearCache()
    {
        _cache.Clear();
        _bodypartCache.Clear();
        _dirty.Clear();
        _seenThisTick.Clear();
    }
}
