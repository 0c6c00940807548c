/*
 * Mirrors remote bee swarms and their beehives onto local objects. Apply handles the DTO's beehive
 * list first, then its swarm list. Each swarm view id maps to a pooled BeeSwarm held in a cache
 * entry. Each beehive instance id maps to a Beehive found by PhotonView, by nearness to a reported
 * position, or built from a spawner prefab. Apply writes the rigidbody pose and stores the target,
 * and Update snaps or eases the transform toward it each frame. Swarm entries are dropped on
 * deselection, while hives stay cached until ClearCache or Cleanup destroys the synthetic ones.
 */
using System.Collections.Generic;
using System.Reflection;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.RemotePlayers.Entities;

internal sealed class BeeSwarmReceiver : IEntityTypeReceiver
{
    /// <summary>
    /// Scales Time.deltaTime into the per-frame lerp fraction in Update. At 60 fps, 12 × 0.0167 ≈
    /// 0.2, so a swarm closes about a fifth of its remaining gap each frame.
    /// </summary>
    private const float LERP_SPEED = 12f;
    /// <summary>
    /// 3 × 3 = 9, so a hive 2.9 units away (8.41) matches and one 3.1 units away (9.61) does not.
    /// </summary>
    private const float BEEHIVE_MATCH_SQ = 3f * 3f; // sqrDistance threshold for position-based matching

    /// <summary>
    /// Per-swarm state pairing the local BeeSwarm with its rigidbody and the last received sync
    /// entry, which Update uses as its target.
    /// </summary>
    private sealed class BeeSwarmEntry
    {
        public readonly BeeSwarm Swarm;
        /// <summary>
        /// Uses Unity's overloaded null check, so a swarm destroyed elsewhere reads as dead and
        /// Apply builds a fresh entry for it.
        /// </summary>
        public bool IsAlive => Swarm != null;
        public string LastPlayerName { get; set; }
        /// <summary>
        /// Starts true so the first Update after creation places the swarm exactly instead of
        /// easing it in.
        /// </summary>
        public bool SnapNext { get; set; } = true;
        public Rigidbody Rig { get; }
        public BeeSwarmSyncEntry Target { get; set; }

        public BeeSwarmEntry(BeeSwarm swarm, Rigidbody rig)
        {
            Swarm = swarm;
            Rig = rig;
        }
    }

    /// <summary>
    /// Keyed by the swarm's network view id from the DTO.
    /// </summary>
    private readonly Dictionary<int, BeeSwarmEntry> _swarmCache = new();
    private readonly IInstanceProvider<BeeSwarm> _instances = new BeeSwarmInstanceProvider();
    /// <summary>
    /// Reads the swarm's private rb field by reflection. If the field lookup fails this is null,
    /// and Apply falls back to GetComponent&lt;Rigidbody&gt;.
    /// </summary>
    private static readonly FieldInfo BeeSwarmRbField = typeof(BeeSwarm).GetField("rb", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    // Beehive cache.
    private readonly Dictionary<int, Beehive> _beehiveCache = new();

    // Tracks synthetic beehives created by this receiver so they can be destroyed on cleanup.
    private readonly HashSet<int> _syntheticIds = new();

    /// <summary>
    /// Hives are handled before swarms, so a hive resolved from the Beehives list is already in the
    /// cache when a swarm entry refers to it.
    /// </summary>
    public void Apply(EntityStateDTO dto, string playerName)
    {
        // -- Beehives --------------------------------------------------
        if (dto.Beehives != null)
        {
            foreach (var hiveEntry in dto.Beehives)
            {
                // An instance id of zero or below marks no hive, matching the guard in
                // ResolveBeehive.
                if (hiveEntry == null || hiveEntry.InstanceId <= 0) continue;

                if (hiveEntry.Removed)
                {
                    // Only synthetic hives are destroyed. The && chain removes the id from
                    // _syntheticIds only when it is cached, and a hive found in the scene is just
                    // forgotten so the local game keeps it.
                    if (_beehiveCache.TryGetValue(hiveEntry.InstanceId, out var removed)
                        && _syntheticIds.Remove(hiveEntry.InstanceId)
                        && removed != null)
                        UnityEngine.Object.Destroy(removed.gameObject);
                    _beehiveCache.Remove(hiveEntry.InstanceId);
                    continue;
                }

                Beehive hive = ResolveBeehive(hiveEntry.InstanceId, hiveEntry.ViewId, hiveEntry.Position);
                if (hive == null) continue;

                ApplyBeehiveState(hive, hiveEntry.Enabled);
            }
        }

        if (dto.BeeSwarms == null) return;

        foreach (var entry in dto.BeeSwarms)
        {
            // A dispersing swarm is treated like a removed one: its pooled instance is released at
            // once rather than mirrored.
            if (entry.Removed || entry.Dispersing)
            {
                if (_swarmCache.TryGetValue(entry.ViewId, out _))
                {
                    _instances.Release(entry.ViewId);
                    _swarmCache.Remove(entry.ViewId);
                }
                continue;
            }

            // Builds a new entry both for unseen view ids and for cached entries whose swarm was
            // destroyed.
            if (!_swarmCache.TryGetValue(entry.ViewId, out var cached) || !cached.IsAlive)
            {
                var swarm = _instances.GetOrCreate(entry.ViewId);
                if (swarm == null) { Plugin.Logger.LogWarning("Failed to acquire BeeSwarm from pool."); continue; }
                var rig = BeeSwarmRbField?.GetValue(swarm) as Rigidbody ?? swarm.GetComponent<Rigidbody>();
                // The pose is set before activation so the swarm appears at the reported spot.
                swarm.transform.SetPositionAndRotation(entry.Position, entry.Rotation);
                swarm.gameObject.SetActive(true);

                cached = new BeeSwarmEntry(swarm, rig);
                _swarmCache[entry.ViewId] = cached;
            }

            // When the watched player changes, the next Update jumps to the new position instead
            // of sliding across from the old player's world.
            if (cached.LastPlayerName != null && cached.LastPlayerName != playerName)
                cached.SnapNext = true;

            // Swarm entries carry their own hive reference; an id of zero or below means the swarm
            // has no hive.
            if (entry.BeehiveInstanceId > 0)
            {
                var hive = ResolveBeehive(entry.BeehiveInstanceId, entry.BeehiveViewId, entry.BeehivePosition);
                if (hive != null)
                {
                    ApplyBeehiveState(hive, entry.BeehiveEnabled);
                    cached.Swarm.SetBeehive(hive);
                    // The hive never picks up the remote swarm on its own, so hand
                    // the reference back manually.
                    hive.currentBees = cached.Swarm;
                }
            }

            // Stores the entry as the Update target, while the rigidbody pose below is written
            // immediately on every packet.
            cached.Target = entry;
            cached.LastPlayerName = playerName;
            if (cached.Rig != null)
            {
                cached.Rig.position = entry.Position;  // keep RB in sync so it drives all children
                cached.Rig.rotation = entry.Rotation;
            }
            Plugin.Logger.LogDebug($"Updated beeswarm pos={entry.Position}, angry={entry.BeesAngry}, dispersing={entry.Dispersing}, hiveId={entry.BeehiveInstanceId}");
        }
    }

    public void Update()
    {
        foreach (var kvp in _swarmCache)
        {
            var e = kvp.Value;
            if (!e.IsAlive || e.Target == null) continue;

            if (e.SnapNext)
            {
                e.Swarm.transform.SetPositionAndRotation(e.Target.Position, e.Target.Rotation);
                // Zeroing both velocities after a snap keeps leftover physics motion from carrying
                // the swarm off the new pose.
                if (e.Rig != null) { e.Rig.linearVelocity = Vector3.zero; e.Rig.angularVelocity = Vector3.zero; }
                e.SnapNext = false;
            }
            else
            {
                // Lerp and Slerp clamp t to 1, so at a deltaTime of 1/12 s or more the swarm
                // reaches the target in a single frame.
                float t = LERP_SPEED * Time.deltaTime;
                e.Swarm.transform.SetPositionAndRotation(
                    Vector3.Lerp(e.Swarm.transform.position, e.Target.Position, t),
                    Quaternion.Slerp(e.Swarm.transform.rotation, e.Target.Rotation, t));
            }

            // Anger is copied every frame from the latest target, not only when a packet arrives.
            e.Swarm.beesAngry = e.Target.BeesAngry;
        }
    }

    /// <summary>
    /// Enabling activates the GameObject before the component, and disabling reverses that order.
    /// Each change is made only when the current state differs.
    /// </summary>
    private static void ApplyBeehiveState(Beehive hive, bool enabled)
    {
        if (enabled)
        {
            if (!hive.gameObject.activeSelf) hive.gameObject.SetActive(true);
            if (!hive.enabled) hive.enabled = true;
        }
        else
        {
            if (hive.enabled) hive.enabled = false;
            if (hive.gameObject.activeSelf) hive.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Releases every pooled swarm and forgets the entries, but keeps the hive cache and synthetic
    /// hives for the next player.
    /// </summary>
    public void PlayerUnselected()
    {
        _instances.ReleaseAll();
        _swarmCache.Clear();
    }

    /// <summary>
    /// Unlike PlayerUnselected, this calls Clear on the provider and destroys every synthetic hive
    /// still cached before emptying both hive collections.
    /// </summary>
    public void ClearCache()
    {
        _instances.Clear();
        _swarmCache.Clear();
        foreach (var synthId in _syntheticIds)
        {
            if (_beehiveCache.TryGetValue(synthId, out var hive) && hive != null)
                UnityEngine.Object.Destroy(hive.gameObject);
        }
        _syntheticIds.Clear();
        _beehiveCache.Clear();
    }

    /// <summary>
    /// Does the same work as ClearCache.
    /// </summary>
    public void Cleanup()
    {
        _instances.Clear();
        _swarmCache.Clear();
        foreach (var synthId in _syntheticIds)
        {
            if (_beehiveCache.TryGetValue(synthId, out var hive) && hive != null)
                UnityEngine.Object.Destroy(hive.gameObject);
        }
        _syntheticIds.Clear();
        _beehiveCache.Clear();
    }

    // -- Beehive resolution (viewID -> instanceID -> proximity) --

    private Beehive ResolveBeehive(int instanceId)
    {
        return ResolveBeehive(instanceId, 0, Vector3.zero);
    }

    /// <summary>
    /// Lookup order is cache, then PhotonView by view id, then proximity to the reported position,
    /// then a synthetic hive. Every hit is cached under the instance id. A cached hive that Unity
    /// reports as destroyed falls through and is replaced.
    /// </summary>
    private Beehive ResolveBeehive(int instanceId, int beehiveViewId, Vector3 approxPosition)
    {
        if (instanceId <= 0) return null;

        if (_beehiveCache.TryGetValue(instanceId, out var cached) && cached != null)
            return cached;

        if (beehiveViewId > 0)
        {
            // A view id of zero or below skips this PhotonView lookup.
            var pv = PhotonView.Find(beehiveViewId);
            var viaView = pv?.GetComponent<Beehive>();
            if (viaView != null)
            {
                _beehiveCache[instanceId] = viaView;
                return viaView;
            }
        }

        if (TryFindBeehiveByProximity(approxPosition, out var hive))
        {
            _beehiveCache[instanceId] = hive;
            return hive;
        }

        // CreateSyntheticBeehive caches its own result and returns null when no spawner has a
        // Beehive prefab.
        var synthetic = CreateSyntheticBeehive(instanceId, approxPosition);
        return synthetic;
    }

    /// <summary>
    /// Creates a synthetic <see cref="Beehive"/> on the remote client when no server-owned beehive
    /// was found locally (e.g. our client never spawned the server's copy). The new GameObject is
    /// instantiated from the prefab of the closest beehive spawner, its PhotonView is marked with
    /// <c>viewIsMine = false</c>, and it is stamped with the server's <c>instanceID</c>. Tracked by
    /// <see cref="_syntheticIds"/>; destroyed on cache clear / cleanup.
    /// </summary>
    private Beehive CreateSyntheticBeehive(int instanceId, Vector3 approxPosition)
    {
        if (_beehiveCache.TryGetValue(instanceId, out var cached) && cached != null)
            return cached;

        // Picks the spawner nearest approxPosition among those whose prefab carries a Beehive,
        // inactive ones included. With spawners 2 and 5 units away, the squared distances are 4
        // and 25, so the first wins. A zero approxPosition measures from the world origin.
        var spawners = UnityEngine.Object.FindObjectsByType<SingleItemSpawner>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        SingleItemSpawner source = null;
        float best = float.MaxValue;
        foreach (var s in spawners)
        {
            var prefab = s?.prefab;
            if (prefab == null || prefab.GetComponent<Beehive>() == null) continue;
            float sq = (s.transform.position - approxPosition).sqrMagnitude;
            if (source == null || sq < best) { source = s; best = sq; }
        }
        if (source == null) return null;

        // The local client may already have a Beehive at the chosen spawner. Fall back to
        // proximity matching before instantiating a synthetic, so we drive the existing
        // component instead of stacking duplicates.
        if (TryFindBeehiveByProximity(source.transform.position + Vector3.up * 0.1f, out var local))
        {
            _beehiveCache[instanceId] = local;
            return local;
        }

        // The hive is placed 0.1 units above the spawner, the same point the proximity check just
        // used.
        var go = UnityEngine.Object.Instantiate(source.prefab, source.transform.position + Vector3.up * 0.1f, source.transform.rotation);
        var hive = go.GetComponent<Beehive>();
        if (hive == null) { UnityEngine.Object.Destroy(go); return null; }

        // Clearing spawnBees and currentBees leaves the swarm link to Apply, which assigns
        // currentBees when a swarm entry names this hive.
        hive.spawnBees = false;
        hive.currentBees = null;
        // Stamps the sender's instance id so the local hive carries the same id as the DTO.
        hive.instanceID = instanceId;

        var pv = go.GetComponent<PhotonView>();
        // Marks the PhotonView as not locally owned through the reflected property on
        // RemotePlayer; this is skipped if that property is null.
        if (pv != null) RemotePlayer.ViewIsMineProperty?.SetValue(pv, false);

        _beehiveCache[instanceId] = hive;
        // Recorded as synthetic so that removal, ClearCache and Cleanup destroy it.
        _syntheticIds.Add(instanceId);
        Plugin.Logger.LogDebug($"Created synthetic beehive instanceID={instanceId}");
        return hive;
    }

    /// <summary>
    /// Returns true and sets <paramref name="result"/> to the first <see cref="Beehive"/>
    /// whose sqrDistance from <paramref name="pos"/> is within <see cref="BEEHIVE_MATCH_SQ"/>.
    /// Searches the runtime cache first, then falls back to a full scene scan for hives not yet
    /// cached.
    /// </summary>
    private bool TryFindBeehiveByProximity(Vector3 pos, out Beehive result)
    {
        result = null;
        // A zero position is taken to mean none was reported, so the search is skipped and
        // ResolveBeehive moves on to a synthetic hive.
        if (pos == Vector3.zero) return false;
        // Returns the first hive within range in iteration order, not the nearest; the scene scan
        // below follows the same rule.
        foreach (var hive in _beehiveCache.Values)
        {
            if (hive == null) continue;
            var dist = hive.transform.position - pos;
            if (dist.sqrMagnitude <= BEEHIVE_MATCH_SQ) { result = hive; return true; }
        }

        // Scene scan fallback for hives not in the cache yet.
        var allHives = UnityEngine.Object.FindObjectsByType<Beehive>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        foreach (var hive in allHives)
        {
            if (hive == null) continue;
            var dist = hive.transform.position - pos;
            if (dist.sqrMagnitude <= BEEHIVE_MATCH_SQ)
            {
                result = hive;
                return true;
            }
        }
        return false;
    }
}
