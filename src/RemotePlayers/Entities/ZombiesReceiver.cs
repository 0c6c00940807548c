/*
 * Mirrors received mushroom zombie states onto local MushroomZombie copies taken from an instance
 * provider. Apply acquires, places or releases a copy for each entry and stores the entry as that
 * copy's target. Update moves the root toward the target each frame, and FixedUpdate moves the
 * kinematic body part rigidbodies. A copy becomes Ready only after the PrepareZombie coroutine has
 * waited a frame and switched off its own ragdoll, movement and animator. Each entry's Version is
 * bumped on acquire and release, so coroutines started for an earlier acquisition stop without
 * applying anything.
 */
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using Photon.Pun;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FFSPeak.RemotePlayers.Entities;

internal sealed class ZombiesReceiver : IEntityTypeReceiver
{
    /// <summary>
    /// Multiplied by the frame time, this gives the share of the remaining gap closed per step; for
    /// example, 12 × 0.02 s closes 0.24 of the gap.
    /// </summary>
    private const float LERP_SPEED = 12f;
    /// <summary>
    /// A zombie reported in this state is handled the same way as a removed one.
    /// </summary>
    private const int ZOMBIE_STATE_DEATH = 6;

    private readonly MonoBehaviour _coroutineRunner;
    private readonly IInstanceProvider<MushroomZombie> _instances = new ZombieInstanceProvider();

    /// <summary>
    /// _cache holds the copies currently driven by a view ID. _entries keeps one entry per
    /// component across releases, so a reused component is not prepared again.
    /// </summary>
    private readonly Dictionary<int, ZombieEntry> _cache = new();
    private readonly Dictionary<MushroomZombie, ZombieEntry> _entries = new();

    public ZombiesReceiver(MonoBehaviour coroutineRunner)
    {
        _coroutineRunner = coroutineRunner;
    }

    public void Apply(EntityStateDTO dto, string playerName)
    {
        if (dto.Zombies == null)
        {
            return;
        }

        foreach (var entry in dto.Zombies)
        {
            if (entry.Removed)
            {
                // Only cached IDs are released, so a removal for an ID that was never shown does
                // nothing.
                if (_cache.TryGetValue(entry.ViewId, out _))
                {
                    Release(entry.ViewId);
                }

                continue;
            }

            if (entry.ZombieState == ZOMBIE_STATE_DEATH)
            {
                if (_cache.TryGetValue(entry.ViewId, out _))
                {
                    Release(entry.ViewId);
                }

                continue;
            }

            // A copy is acquired when the ID is not cached or when its cached copy has been
            // destroyed.
            if (!_cache.TryGetValue(entry.ViewId, out var zombie) || !zombie.IsAlive)
            {
                var zombieComp = _instances.GetOrCreate(entry.ViewId);
                if (zombieComp == null)
                {
                    Plugin.Logger.LogWarning("Failed to acquire zombie from pool.");
                    continue;
                }

                // The root is placed at the received pose before the object is activated.
                zombieComp.transform.SetPositionAndRotation(entry.Position, entry.Rotation);
                zombieComp.gameObject.SetActive(true);

                if (!_entries.TryGetValue(zombieComp, out zombie))
                {
                    zombie = new ZombieEntry(zombieComp, zombieComp.GetComponent<Character>());
                    _entries[zombieComp] = zombie;
                    _coroutineRunner.StartCoroutine(PrepareZombie(zombieComp.gameObject, zombie));
                }
                else if (zombie.CachedParts != null)
                {
                    // A reused component already has its parts cached, so each rigidbody is moved
                    // to the root pose at once instead of staying where the component was last
                    // used.
                    foreach (var part in zombie.CachedParts)
                    {
                        if (part?.Rig != null)
                        {
                            part.Rig.position = entry.Position;
                            part.Rig.rotation = entry.Rotation;
                        }
                    }
                }

                // Bumping Version makes any SetStateWhenReady still waiting for an earlier
                // acquisition of this entry stop. SnapNext makes the next Update teleport the copy
                // instead of lerping it.
                zombie.Version++;
                zombie.SnapNext = true;
                _cache[entry.ViewId] = zombie;
                _coroutineRunner.StartCoroutine(SetStateWhenReady(zombie, entry.ViewId, zombie.Version));
            }

            // When a different player's data starts driving this copy, the next Update teleports
            // it instead of blending between the two players' poses.
            if (zombie.LastPlayerName != null && zombie.LastPlayerName != playerName)
            {
                zombie.SnapNext = true;
            }

            zombie.Target = entry;
            zombie.LastPlayerName = playerName;
        }
    }

    public void Update()
    {
        foreach (var (_, zombie) in _cache)
        {
            // Copies still being prepared, and copies with no target yet, are left alone.
            if (!zombie.IsAlive || !zombie.Ready || zombie.Target == null)
            {
                continue;
            }

            var t = zombie.Zombie.transform;

            if (zombie.SnapNext)
            {
                // A snap sets the root and each matching body part rigidbody straight to the
                // target pose; later frames go back to lerping.
                t.SetPositionAndRotation(zombie.Target.Position, zombie.Target.Rotation);

                if (zombie.Target.Bodyparts != null && zombie.BodypartDict != null)
                {
                    foreach (var bp in zombie.Target.Bodyparts)
                    {
                        if (zombie.BodypartDict.TryGetValue(bp.BodypartName, out var bodypart) && bodypart.Rig != null)
                        {
                            bodypart.Rig.position = bp.Position;
                            bodypart.Rig.rotation = bp.Rotation;
                        }
                    }
                }

                zombie.SnapNext = false;
            }
            else
            {
                // At 60 frames per second the step is about 12 × 0.0167 ≈ 0.2, so each frame
                // covers about a fifth of the remaining distance and angle. Lerp and Slerp clamp a
                // step above 1, which turns it into a direct jump.
                float step = LERP_SPEED * Time.deltaTime;
                t.SetPositionAndRotation(
                    Vector3.Lerp(t.position, zombie.Target.Position, step),
                    Quaternion.Slerp(t.rotation, zombie.Target.Rotation, step)
                );
            }

            // Each rigidbody's pose is copied onto its transform, so the transform shows that pose
            // in this frame.
            if (zombie.CachedParts != null)
            {
                foreach (var part in zombie.CachedParts)
                {
                    if (part?.Rig != null)
                    {
                        part.Rig.transform.position = part.Rig.position;
                        part.Rig.transform.rotation = part.Rig.rotation;
                    }
                }
            }
        }
    }

    public void FixedUpdate()
    {
        foreach (var (_, zombie) in _cache)
        {
            // Copies waiting to snap are skipped here, because the next Update sets their body
            // parts directly.
            if (!zombie.IsAlive || !zombie.Ready || zombie.SnapNext)
            {
                continue;
            }

            if (zombie.Target?.Bodyparts == null || zombie.BodypartDict == null)
            {
                continue;
            }

            float step = LERP_SPEED * Time.fixedDeltaTime;
            foreach (var bp in zombie.Target.Bodyparts)
            {
                if (zombie.BodypartDict.TryGetValue(bp.BodypartName, out var bodypart) && bodypart.Rig != null)
                {
                    // MovePosition and MoveRotation drive the rigidbodies made kinematic in
                    // PrepareZombie toward each received body part pose, using the same step rule
                    // as the root.
                    bodypart.Rig.MovePosition(Vector3.Lerp(bodypart.Rig.position, bp.Position, step));
                    bodypart.Rig.MoveRotation(Quaternion.Slerp(bodypart.Rig.rotation, bp.Rotation, step));
                }
            }
        }
    }

    public void ClearCache()
    {
        _instances.Clear();
        _cache.Clear();
        _entries.Clear();
    }

    public void PlayerUnselected()
    {
        // Each cached entry's Version is bumped and its target cleared, so pending coroutines
        // stop. The entries stay in _entries, so components reused later skip preparation.
        foreach (var zombie in _cache.Values)
        {
            zombie.Version++;
            zombie.Target = null;
            zombie.LastPlayerName = null;
        }

        _instances.ReleaseAll();
        _cache.Clear();
    }

    public void DisableActive()
    {
        PlayerUnselected();
    }

    public void Cleanup()
    {
        _instances.Clear();
        _cache.Clear();
        _entries.Clear();
    }

    private void Release(int viewId)
    {
        // Invalidates one cached entry the same way PlayerUnselected does for all of them, and
        // hands the ID back to the provider whether or not it was cached.
        if (_cache.TryGetValue(viewId, out var zombie))
        {
            zombie.Version++;
            zombie.Target = null;
            zombie.LastPlayerName = null;
            _cache.Remove(viewId);
        }

        _instances.Release(viewId);
    }

    private IEnumerator PrepareZombie(GameObject go, ZombieEntry entry)
    {
        // Waits one frame before touching the component.
        yield return null;

        // Stops if the copy was destroyed, or if its component now maps to a different entry after
        // a clear.
        if (!entry.IsAlive || !_entries.TryGetValue(entry.Zombie, out var current) || current != entry)
        {
            yield break;
        }

        go.name = "RemoteZombie";

        var zombieChar = entry.ZombieChar;
        // The ragdoll, movement and animator are switched off so the copy's own logic does not
        // move it away from the received poses.
        var ragdoll = zombieChar.GetComponent<CharacterRagdoll>();
        if (ragdoll != null)
        {
            ragdoll.enabled = false;
        }

        var movement = zombieChar.GetComponent<CharacterMovement>();
        if (movement != null)
        {
            movement.enabled = false;
        }

        var animator = zombieChar.refs?.rigCreator?.GetComponent<Animator>();
        if (animator != null)
        {
            animator.enabled = false;
        }

        if (zombieChar.refs?.ragdoll?.partList != null)
        {
            var partList = zombieChar.refs.ragdoll.partList;
            entry.CachedParts = new Bodypart[partList.Count];
            for (int i = 0; i < partList.Count; i++)
            {
                entry.CachedParts[i] = partList[i];
                if (partList[i].Rig != null)
                {
                    // Kinematic rigs are moved only by the writes in this class, not by the
                    // physics simulation.
                    partList[i].Rig.isKinematic = true;
                }
            }
            entry.BodypartDict = zombieChar.refs.ragdoll.partDict;
        }

        var photonView = go.GetComponent<PhotonView>();
        if (photonView != null)
        {
            // The PhotonView's ownership flag is set to false through a reflected property; the
            // call is skipped if that property is null.
            RemotePlayer.ViewIsMineProperty?.SetValue(photonView, false);
        }

        entry.Ready = true;
    }

    private IEnumerator SetStateWhenReady(ZombieEntry zombieEntry, int viewId, int version)
    {
        // Keeps waiting while the entry is not ready and is still the current, unchanged entry for
        // this ID. The wait ends as soon as the entry becomes ready or is released, destroyed or
        // reacquired.
        yield return new WaitWhile(() =>
            !zombieEntry.Ready && zombieEntry.IsAlive && zombieEntry.Version == version && _cache.TryGetValue(viewId, out var entry) && entry == zombieEntry);

        // After the wait, a changed version or cache slot means this run is stale, so nothing is
        // applied.
        if (zombieEntry.Version != version || !_cache.TryGetValue(viewId, out var current) || current != zombieEntry)
        {
            yield break;
        }

        var target = zombieEntry.Target;
        if (target == null)
        {
            yield break;
        }

        // Once preparation has built the lookup, the body parts are set straight to the latest
        // target pose.
        if (target.Bodyparts != null && zombieEntry.BodypartDict != null)
        {
            foreach (var bp in target.Bodyparts)
            {
                if (zombieEntry.BodypartDict.TryGetValue(bp.BodypartName, out var bodypart) && bodypart.Rig != null)
                {
                    bodypart.Rig.position = bp.Position;
                    bodypart.Rig.rotation = bp.Rotation;
                }
            }
        }
    }

    private sealed class ZombieEntry
    {
        public readonly MushroomZombie Zombie;
        public readonly Character ZombieChar;
        public Dictionary<BodypartType, Bodypart> BodypartDict { get; set; }
        public Bodypart[] CachedParts { get; set; }
        /// <summary>
        /// Unity's overloaded null check makes this false once either object has been destroyed.
        /// </summary>
        public bool IsAlive => Zombie != null && ZombieChar != null;
        public string LastPlayerName { get; set; }
        public bool Ready { get; set; }
        /// <summary>
        /// Starts true so the first Update after preparation teleports the copy.
        /// </summary>
        public bool SnapNext { get; set; } = true;
        public int Version { get; set; }
        public ZombieSyncEntry Target { get; set; }

        public ZombieEntry(MushroomZombie zombie, Character zombieChar)
        {
            Zombie = zombie;
            ZombieChar = zombieChar;
        }
    }
}
