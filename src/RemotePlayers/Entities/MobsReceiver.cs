/*
 * Mirrors the selected remote player's mobs locally. Apply turns each incoming MobSyncEntry into a
 * cached MobEntry keyed by view id, and asks a MobInstanceProvider for a Mob when none is cached,
 * the cached Mob was destroyed, or its prefab name differs. Apply only records the target. Update
 * then snaps an entry onto it once, and FixedUpdate eases the rigidbody toward later targets.
 * ApplySnapshot first drops cached view ids that are absent from the snapshot, then runs Apply.
 * The private rigidbody and the mob state are reached by reflection, and each Mob's own component
 * is disabled so that only received state moves it.
 */
using System.Collections.Generic;
using System.Reflection;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using UnityEngine;
namespace FFSPeak.RemotePlayers.Entities
{
    internal sealed class MobsReceiver : Singleton<MobsReceiver>, IEntityTypeReceiver
    {
        /// <summary>
        /// Succeeds only when a cache entry exists for the view id and its Mob still exists. A
        /// destroyed Unity object compares equal to null, so an entry whose Mob was destroyed
        /// reports false.
        /// </summary>
        public bool TryGetMob(int viewId, out Mob mob)
        {
            if (_cache.TryGetValue(viewId, out MobEntry entry) && entry.Mob != null)
            {
                mob = entry.Mob;
                return true;
            }
            mob = null;
            return false;
        }
        public void Apply(EntityStateDTO dto, string playerName)
        {
            if (dto.Mobs == null)
            {
                return;
            }
            foreach (MobSyncEntry entry in dto.Mobs)
            {
                // A fresh instance is needed when nothing is cached, the cached Mob was destroyed,
                // or the prefab name changed, e.g. view id 7 cached under one prefab and now
                // reported under another. The stale entry is removed first so that a failed
                // acquire leaves nothing behind.
                if (!_cache.TryGetValue(entry.ViewId, out MobEntry mobEntry) || !mobEntry.IsAlive || mobEntry.PrefabName != entry.PrefabName)
                {
                    _cache.Remove(entry.ViewId);
                    Mob mob = _instances.GetOrCreate(entry.ViewId, entry.PrefabName, entry.Position, entry.Rotation);
                    // Pooled status is read from the provider after GetOrCreate, so it reflects
                    // how this instance was obtained.
                    mobEntry = CreateEntry(mob, entry.PrefabName, _instances.IsPooled(entry.ViewId));
                    if (mobEntry == null)
                    {
                        Plugin.Logger.LogWarning($"Failed to acquire Mob for PrefabName '{entry.PrefabName}' and ViewId={entry.ViewId}. Skipping this entry.");
                        continue;
                    }
                }
                _cache[entry.ViewId] = mobEntry;
                // An inactive report for a pooled mob hands the instance back to the provider and
                // forgets it. A non-pooled mob stays cached and only has its visuals hidden on the
                // next line.
                if (!entry.Active && mobEntry.IsPooled)
                {
                    _instances.Release(entry.ViewId);
                    _cache.Remove(entry.ViewId);
                    continue;
                }
                mobEntry.Mob.visuals.gameObject.SetActive(entry.Active);
                // A change of reporting player flags a one-time snap, so the mob jumps to the new
                // player's position instead of gliding from the old one. The first report needs no
                // flag because SnapNext starts true.
                if (mobEntry.LastPlayerName != null && mobEntry.LastPlayerName != playerName)
                {
                    mobEntry.SnapNext = true;
                }
                mobEntry.Target = entry;
                mobEntry.LastPlayerName = playerName;
            }
        }
        public void ApplySnapshot(EntityStateDTO dto, string playerName)
        {
            // Collects every view id in the snapshot. A null mob list gives an empty set, so every
            // cached mob is dropped.
            HashSet<int> hashSet = new HashSet<int>();
            if (dto.Mobs != null)
            {
                foreach (MobSyncEntry mob2 in dto.Mobs)
                {
                    hashSet.Add(mob2.ViewId);
                }
            }
            List<int> list = null;
            foreach (var (key, mobEntry) in _cache)
            {
                if (!hashSet.Contains(key))
                {
                    // Non-pooled mobs also have their visuals hidden before Release. Keys go into
                    // a list and are removed afterwards, because a Dictionary cannot be modified
                    // while it is being enumerated.
                    if (!mobEntry.IsPooled && mobEntry.Mob != null && mobEntry.Mob.visuals != null)
                    {
                        mobEntry.Mob.visuals.gameObject.SetActive(false);
                    }
                    _instances.Release(key);
                    (list ?? (list = new List<int>())).Add(key);
                }
            }
            if (list != null)
            {
                foreach (int item in list)
                {
                    _cache.Remove(item);
                }
            }
            // Surviving entries are updated and new ones created through the regular Apply path.
            Apply(dto, playerName);
        }
        /// <summary>
        /// Runs every frame to carry out pending snaps. Position, rotation and, when the property
        /// was found, mob state are set directly, and velocities are zeroed so that physics does
        /// not carry the old motion on. Entries whose SnapNext is false are left to FixedUpdate.
        /// </summary>
        public void Update()
        {
            foreach (var (_, mobEntry) in _cache)
            {
                if (mobEntry.Target != null && mobEntry.SnapNext)
                {
                    mobEntry.Mob.transform.SetPositionAndRotation(mobEntry.Target.Position, mobEntry.Target.Rotation);
                    MobStateProperty?.SetValue(mobEntry.Mob, mobEntry.Target.MobState);
                    if (mobEntry.Rig != null)
                    {
                        mobEntry.Rig.linearVelocity = Vector3.zero;
                        mobEntry.Rig.angularVelocity = Vector3.zero;
                    }
                    mobEntry.SnapNext = false;
                }
            }
        }
        /// <summary>
        /// Moves each rigidbody a fraction t of the remaining gap per physics step. With LERP_SPEED
        /// 12 and a 0.02 s fixed step, t = 0.24, so about a quarter of the gap closes each step.
        /// Entries still waiting for a snap, or without a Rigidbody, are skipped, so a mob with no
        /// rigidbody moves only when it is snapped.
        /// </summary>
        public void FixedUpdate()
        {
            foreach (var (_, mobEntry) in _cache)
            {
                if (mobEntry.Target != null && !mobEntry.SnapNext && !(mobEntry.Rig == null))
                {
                    float t = LERP_SPEED * Time.fixedDeltaTime;
                    mobEntry.Rig.MovePosition(Vector3.Lerp(mobEntry.Rig.position, mobEntry.Target.Position, t));
                    mobEntry.Rig.MoveRotation(Quaternion.Slerp(mobEntry.Rig.rotation, mobEntry.Target.Rotation, t));
                }
            }
        }
        /// <summary>
        /// Only pooled mobs are released and forgotten. Non-pooled entries stay cached with their
        /// last player name, so their next report from a different player triggers a snap.
        /// </summary>
        public void PlayerUnselected()
        {
            List<int> list = null;
            foreach (var (item, mobEntry) in _cache)
            {
                if (mobEntry.IsPooled)
                {
                    _instances.Release(item);
                    (list ?? (list = new List<int>())).Add(item);
                }
            }
            if (list != null)
            {
                foreach (int item2 in list)
                {
                    _cache.Remove(item2);
                }
            }
        }
        /// <summary>
        /// Empties both the provider and the cache; it runs on level loads and, through Cleanup, on
        /// destruction.
        /// </summary>
        public void ClearCache()
        {
            _instances.Clear();
            _cache.Clear();
        }
        public void Cleanup()
        {
            ClearCache();
        }
        /// <summary>
        /// Disables the Mob component so that its own logic no longer drives it. It turns on
        /// rigidbody interpolation to smooth the MovePosition steps between physics ticks, and
        /// zeroes velocity on pooled instances so that leftover motion does not carry over. It
        /// returns null when no Mob was supplied, which Apply logs and skips.
        /// </summary>
        private MobEntry CreateEntry(Mob mob, string prefabName, bool isPooled)
        {
            if (mob == null)
            {
                return null;
            }
            mob.enabled = false;
            Rigidbody rigidbody = RigField?.GetValue(mob) as Rigidbody;
            if (rigidbody != null)
            {
                rigidbody.interpolation = RigidbodyInterpolation.Interpolate;
                if (isPooled)
                {
                    rigidbody.linearVelocity = Vector3.zero;
                    rigidbody.angularVelocity = Vector3.zero;
                }
            }
            return new MobEntry(mob, prefabName, isPooled)
            {
                Rig = rigidbody
            };
        }
        private readonly Dictionary<int, MobEntry> _cache = new Dictionary<int, MobEntry>();
        private readonly MobInstanceProvider _instances = new MobInstanceProvider();
        private const float LERP_SPEED = 12f;
        /// <summary>
        /// Reflection handles for the private rig field and the mobState property. If either is not
        /// found it is null, and the rigidbody or state step is then skipped.
        /// </summary>
        private static readonly FieldInfo RigField = typeof(Mob).GetField("rig", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly PropertyInfo MobStateProperty = typeof(Mob).GetProperty("mobState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        private class MobEntry
        {
            public readonly Mob Mob;
            public bool IsAlive => Mob != null;
            public bool IsPooled { get; }
            public string LastPlayerName { get; set; }
            public string PrefabName { get; }
            public Rigidbody Rig { get; set; }
            public MobSyncEntry Target { get; set; }
            /// <summary>
            /// Starts true so that the first Update places a newly acquired mob exactly on its
            /// first reported state.
            /// </summary>
            public bool SnapNext { get; set; } = true;
            public MobEntry(Mob mob, string prefabName, bool isPooled)
            {
                Mob = mob;
                PrefabName = prefabName;
                IsPooled = isPooled;
            }
        }
    }
}
