/*
 * Finds per-tick changes in owned bee swarms and in every beehive, and keeps last-sent values so
 * only new, changed or vanished items reach the outgoing lists. Tick rebuilds both dirty lists
 * from scratch. It diffs against a swarm cache keyed by view id and a hive cache keyed by instance
 * id, then appends Removed entries for cached keys not seen this tick. PopulateDTO copies the
 * lists into the DTO, and ClearCache forgets everything so the next tick reports every item as
 * new.
 */
using System.Collections.Generic;
using System.Reflection;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using UnityEngine;

namespace FFSPeak.PlayerState.Entities;
/// <summary>
/// Bee swarms and beehives. Uses IInstanceProvider&lt;BeeSwarm&gt;.
/// </summary>
internal sealed class BeeSwarmsSender : IEntityTypeSender
{
    /// <summary>
    /// If reflection finds no such field, dispersing is treated as false for every swarm.
    /// </summary>
    private static readonly FieldInfo BeeSwarmDispersingField = typeof(BeeSwarm).GetField("dispersing", BindingFlags.NonPublic | BindingFlags.Instance);

    private readonly Dictionary<int, BeeSwarmSyncEntry> _beeSwarmCache = new();
    private readonly Dictionary<int, BeehiveSyncEntry> _beehiveEnabledCache = new();
    private readonly HashSet<int> _beeSwarmSeenThisTick = new();
    private readonly HashSet<int> _beehiveSeenThisTick = new();
    private readonly List<BeeSwarmSyncEntry> _dirtyBeeSwarms = new();
    private readonly List<BeehiveSyncEntry> _dirtyBeehives = new();
    private readonly IInstanceProvider<BeeSwarm> _instances = new BeeSwarmInstanceProvider();
    public bool HasDirty => _dirtyBeeSwarms.Count > 0 || _dirtyBeehives.Count > 0;

    public void Tick()
    {
        _dirtyBeeSwarms.Clear();
        var swarmTracker = Singleton<BeeSwarmTracker>.Instance;
        // Without a tracker the swarm pass is skipped but hives below are still scanned, and the
        // swarm cache is left as it is, so no swarm removals are reported.
        if (swarmTracker != null)
        {
            _beeSwarmSeenThisTick.Clear();
            foreach (var swarm in _instances.GetInstances())
            {
                if (!_instances.IsOwned(swarm)) continue;
                var viewId = _instances.GetViewId(swarm);
                _beeSwarmSeenThisTick.Add(viewId);
                var go = swarm.transform;
                var pos = go.position;
                var rot = go.rotation;
                var angry = swarm.beesAngry;
                var dispersing = BeeSwarmDispersingField != null && (bool)BeeSwarmDispersingField.GetValue(swarm);
                var instanceId = 0;
                var viewIdOut = 0;
                var beehivePos = pos;
                var beehiveEnabled = false;
                // The hive comes from the direct reference first, else from a lookup by the stored
                // id when that id is positive. With no hive found, the hive values keep their
                // defaults: zero view id, the swarm's own position and disabled.
                var beehive = swarm.beehive;
                if (beehive != null)
                    instanceId = beehive.instanceID;
                else if (swarm.beehiveID > 0)
                {
                    instanceId = swarm.beehiveID;
                    beehive = Beehive.GetBeehive(instanceId);
                }
                if (beehive != null)
                {
                    beehiveEnabled = beehive.enabled && beehive.gameObject.activeSelf;
                    beehivePos = beehive.transform.position;
                    var bpv = beehive.photonView;
                    if (bpv != null)
                        viewIdOut = bpv.ViewID;
                }
                // A first sighting always becomes dirty, and later sightings only when some value
                // passes its threshold.
                if (!_beeSwarmCache.TryGetValue(viewId, out var cached))
                {
                    cached = new BeeSwarmSyncEntry { ViewId = viewId };
                    _beeSwarmCache[viewId] = cached;
                }
                else
                {
                    // A threshold of 0.0001 on squared distance means a move of at least 0.01
                    // units.
                    var moved = (pos - cached.Position).sqrMagnitude >= 0.0001f;
                    // The absolute dot product is 1 for both q and -q, so a sign flip is ignored.
                    // For a small angle θ, 1-|dot| ≈ θ²/8 in radians, so 0.0005 is about 3.6
                    // degrees.
                    var rotDelta = 1f - Mathf.Abs(Quaternion.Dot(rot, cached.Rotation));
                    var rotChanged = rotDelta > 0.0005f;
                    var stateChanged = angry != cached.BeesAngry;
                    var dispChanged = dispersing != cached.Dispersing;
                    var hiveIdChanged = instanceId != cached.BeehiveInstanceId;
                    var hiveViewIdChanged = viewIdOut != cached.BeehiveViewId;
                    var hiveMoved = (beehivePos - cached.BeehivePosition).sqrMagnitude >= 0.0001f;
                    var hiveEnChanged = beehiveEnabled != cached.BeehiveEnabled;
                    if (!moved && !rotChanged && !stateChanged && !dispChanged
                        && !hiveIdChanged && !hiveViewIdChanged && !hiveMoved && !hiveEnChanged)
                        continue;
                }
                cached.Position = pos;
                cached.Rotation = rot;
                cached.BeesAngry = angry;
                cached.Dispersing = dispersing;
                cached.BeehiveInstanceId = instanceId;
                cached.BeehiveViewId = viewIdOut;
                cached.BeehivePosition = beehivePos;
                cached.BeehiveEnabled = beehiveEnabled;
                _dirtyBeeSwarms.Add(cached);
                // A dispersing swarm is queued and then dropped from the cache. If it is still
                // present on the next tick, it counts as new and is sent again each tick while it
                // disperses.
                if (dispersing)
                    _beeSwarmCache.Remove(viewId);
            }
            // Keys are gathered first and removed afterwards, because a Dictionary cannot be
            // changed while its keys are enumerated.
            List<int> deadSwarms = null;
            foreach (var viewId in _beeSwarmCache.Keys)
            {
                if (!_beeSwarmSeenThisTick.Contains(viewId))
                    (deadSwarms ??= new List<int>()).Add(viewId);
            }
            if (deadSwarms != null)
            {
                foreach (var viewId in deadSwarms)
                {
                    _dirtyBeeSwarms.Add(new BeeSwarmSyncEntry { ViewId = viewId, Removed = true });
                    _beeSwarmCache.Remove(viewId);
                }
            }
        }
        _dirtyBeehives.Clear();
        _beehiveSeenThisTick.Clear();
        // Hives are diffed whether or not this client owns them. A zero or negative instance id is
        // skipped and never cached.
        foreach (var hive in Beehive.ALL_BEEHIVES)
        {
            if (hive == null) continue;
            var instanceId = hive.instanceID;
            if (instanceId <= 0) continue;
            _beehiveSeenThisTick.Add(instanceId);
            var enabled = hive.enabled && hive.gameObject.activeSelf;
            var viewId = hive.photonView != null ? hive.photonView.ViewID : 0;
            var pos = hive.transform.position;
            // Any change in enabled state, a different view id or a move of 0.01 units or more
            // replaces the cached entry with a fresh one.
            if (_beehiveEnabledCache.TryGetValue(instanceId, out var prev)
                && prev.Enabled == enabled && prev.ViewId == viewId
                && (prev.Position - pos).sqrMagnitude < 0.0001f)
                continue;
            var entry = new BeehiveSyncEntry
            {
                InstanceId = instanceId,
                ViewId = viewId,
                Position = pos,
                Enabled = enabled
            };
            _beehiveEnabledCache[instanceId] = entry;
            _dirtyBeehives.Add(entry);
        }
        List<int> deadHives = null;
        foreach (var (instanceId, _) in _beehiveEnabledCache)
        {
            if (!_beehiveSeenThisTick.Contains(instanceId))
                (deadHives ??= new List<int>()).Add(instanceId);
        }
        if (deadHives != null)
        {
            foreach (var instanceId in deadHives)
            {
                // The Removed record carries the last known view id and position, and Enabled is
                // left at its default.
                var last = _beehiveEnabledCache[instanceId];
                _dirtyBeehives.Add(new BeehiveSyncEntry
                {
                    InstanceId = instanceId,
                    ViewId = last.ViewId,
                    Position = last.Position,
                    Removed = true
                });
                _beehiveEnabledCache.Remove(instanceId);
            }
        }
    }

    public void PopulateDTO(EntityStateDTO dto)
    {
        // Empty lists become null rather than empty arrays.
        dto.BeeSwarms = _dirtyBeeSwarms.Count > 0 ? _dirtyBeeSwarms.ToArray() : null;
        dto.Beehives = _dirtyBeehives.Count > 0 ? _dirtyBeehives.ToArray() : null;
    }

    /// <summary>
    /// Emptying both caches makes the next Tick report every current swarm and hive as new, which a
    /// snapshot relies on.
    /// </summary>
    public void ClearCache()
    {
        _beeSwarmCache.Clear();
        _beehiveEnabledCache.Clear();
        _beehiveSeenThisTick.Clear();
        _beeSwarmSeenThisTick.Clear();
        _dirtyBeeSwarms.Clear();
        _dirtyBeehives.Clear();
    }
}
