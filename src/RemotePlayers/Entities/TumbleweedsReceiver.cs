/*
 * Mirrors the selected player's tumbleweeds through TumbleweedInstanceProvider. Each instance
 * stores its target position, rotation and scale on a TumbleweedTarget component added to it.
 * Apply places a new instance directly at its first report and only retargets existing ones.
 * Entries that cannot get an instance wait in a pending map capped at 2048 and are retried every
 * Update. Update then eases each active tumbleweed toward its stored target, and a removal or a
 * scale at or below DEAD_SCALE releases the instance.
 */
using System.Collections.Generic;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using UnityEngine;
namespace FFSPeak.RemotePlayers.Entities
{
    internal sealed class TumbleweedsReceiver : IEntityTypeReceiver
    {
        public void Apply(EntityStateDTO dto, string playerName)
        {
            if (dto.Tumbleweeds == null)
            {
                return;
            }
            foreach (TumbleweedSyncEntry tumbleweed in dto.Tumbleweeds)
            {
                if (!ApplyEntry(tumbleweed))
                {
                    // Once 2048 view ids are waiting, new ids are dropped, but waiting ids still
                    // receive their latest entry.
                    if (_pending.Count < 2048 || _pending.ContainsKey(tumbleweed.ViewId))
                    {
                        _pending[tumbleweed.ViewId] = tumbleweed;
                    }
                }
                else
                {
                    _pending.Remove(tumbleweed.ViewId);
                }
            }
        }
        public void Update()
        {
            List<int> list = null;
            // Successful retries are collected and removed after the loop, because the dictionary
            // cannot change during enumeration.
            foreach (var (item2, item) in _pending)
            {
                if (ApplyEntry(item))
                {
                    (list ?? (list = new List<int>())).Add(item2);
                }
            }
            if (list != null)
            {
                foreach (int item3 in list)
                {
                    _pending.Remove(item3);
                }
            }
            foreach (var (_, tumbleWeed) in _active)
            {
                // Destroyed or hidden tumbleweeds, and any without a target component, are left
                // where they are.
                if (!(tumbleWeed == null) && tumbleWeed.gameObject.activeSelf)
                {
                    TumbleweedTarget component = tumbleWeed.GetComponent<TumbleweedTarget>();
                    if (component != null)
                    {
                        // At 30 fps t = 12 × 0.033 ≈ 0.4, so about 40% of the gap in position,
                        // rotation and scale closes each frame.
                        float t = LERP_SPEED * Time.deltaTime;
                        tumbleWeed.transform.SetPositionAndRotation(Vector3.Lerp(tumbleWeed.transform.position, component.TargetPosition, t), Quaternion.Slerp(tumbleWeed.transform.rotation, component.TargetRotation, t));
                        tumbleWeed.transform.localScale = Vector3.Lerp(tumbleWeed.transform.localScale, Vector3.one * component.TargetScale, t);
                    }
                }
            }
        }
        /// <summary>
        /// ClearCache and Cleanup call the provider's Clear, while PlayerUnselected calls
        /// ReleaseAll; snapshots go through PlayerUnselected.
        /// </summary>
        public void ClearCache()
        {
            _instances.Clear();
            _active.Clear();
            _pending.Clear();
        }
        public void PlayerUnselected()
        {
            _instances.ReleaseAll();
            _active.Clear();
            _pending.Clear();
        }
        public void DisableActive()
        {
            PlayerUnselected();
        }
        public void Cleanup()
        {
            _instances.Clear();
            _active.Clear();
            _pending.Clear();
        }
        private bool ApplyEntry(TumbleweedSyncEntry entry)
        {
            // Removed and dead-scale entries count as handled even when nothing was active, so
            // they never enter the pending map. A scale of exactly 0.01 is already treated as
            // dead.
            if (entry.Removed || entry.Scale <= DEAD_SCALE)
            {
                _instances.Release(entry.ViewId);
                _active.Remove(entry.ViewId);
                return true;
            }
            // A new binding, or one whose instance was destroyed, gets an instance placed exactly
            // at the reported transform. A null from the provider returns false, and the caller
            // then queues the entry.
            if (!_active.TryGetValue(entry.ViewId, out TumbleWeed tumbleweed) || tumbleweed == null)
            {
                tumbleweed = _instances.GetOrCreate(entry.ViewId);
                if (tumbleweed == null)
                {
                    return false;
                }
                _active[entry.ViewId] = tumbleweed;
                tumbleweed.transform.SetPositionAndRotation(entry.Position, entry.Rotation);
                tumbleweed.transform.localScale = Vector3.one * entry.Scale;
                TumbleweedTarget tumbleweedTarget = tumbleweed.GetComponent<TumbleweedTarget>();
                if (tumbleweedTarget == null)
                {
                    tumbleweedTarget = tumbleweed.gameObject.AddComponent<TumbleweedTarget>();
                }
                tumbleweedTarget.TargetPosition = entry.Position;
                tumbleweedTarget.TargetRotation = entry.Rotation;
                tumbleweedTarget.TargetScale = entry.Scale;
                tumbleweed.gameObject.SetActive(true);
            }
            else
            {
                // An existing instance is reactivated and retargeted only; its transform is left
                // to Update's easing.
                tumbleweed.gameObject.SetActive(true);
                TumbleweedTarget tumbleweedTarget = tumbleweed.GetComponent<TumbleweedTarget>();
                if (tumbleweedTarget == null)
                {
                    tumbleweedTarget = tumbleweed.gameObject.AddComponent<TumbleweedTarget>();
                }
                tumbleweedTarget.TargetPosition = entry.Position;
                tumbleweedTarget.TargetRotation = entry.Rotation;
                tumbleweedTarget.TargetScale = entry.Scale;
            }
            return true;
        }
        private readonly IInstanceProvider<TumbleWeed> _instances = new TumbleweedInstanceProvider();
        private readonly Dictionary<int, TumbleWeed> _active = new Dictionary<int, TumbleWeed>();
        private readonly Dictionary<int, TumbleweedSyncEntry> _pending = new Dictionary<int, TumbleweedSyncEntry>();
        private const float LERP_SPEED = 12f;
        /// <summary>
        /// Public threshold: a reported scale at or below this means the tumbleweed is gone.
        /// </summary>
        public const float DEAD_SCALE = 0.01f;
    }
}
