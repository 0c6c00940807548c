/*
 * Overrides swinging axes already in the scene with the selected player's state, but only when the
 * plugin runs as an observer and not as a player. Axes are identified by position. Incoming
 * entries are stored as desired state per position, and Update finds the axe at each position,
 * saves its original active flag and cycle offset the first time it is touched, then writes the
 * reported values. Removals, snapshots that omit a position, and unselecting all put the saved
 * originals back.
 */
using System.Collections.Generic;
using FFSPeak.InstanceProviders;
using FFSPeak.Network;
using UnityEngine;
namespace FFSPeak.RemotePlayers.Entities
{
    internal sealed class SwingingAxesReceiver : IEntityTypeReceiver
    {
        public void Apply(EntityStateDTO dto, string playerName)
        {
            if (!Plugin.IsObserver || Plugin.IsPlayer || dto.SwingingAxes == null)
            {
                return;
            }
            foreach (SwingingAxeSyncEntry entry in dto.SwingingAxes)
            {
                if (entry != null)
                {
                    if (entry.Removed)
                    {
                        // A removal stops overriding that position and restores the axe's saved
                        // values, if a baseline was ever taken.
                        _desired.Remove(entry.Position);
                        if (_baselines.TryGetValue(entry.Position, out Baseline baseline))
                        {
                            Restore(baseline);
                            _baselines.Remove(entry.Position);
                        }
                    }
                    else
                    {
                        _desired[entry.Position] = entry;
                    }
                }
            }
            // Pushes the new desired state to the axes at once instead of waiting for the next
            // frame.
            Update();
        }
        public void ApplySnapshot(EntityStateDTO dto, string playerName)
        {
            // Collects the positions the snapshot keeps. Removed entries are left out, so their
            // axes are restored below.
            HashSet<Vector3> hashSet = new HashSet<Vector3>();
            if (dto.SwingingAxes != null)
            {
                foreach (SwingingAxeSyncEntry axe in dto.SwingingAxes)
                {
                    if (axe != null && !axe.Removed)
                    {
                        hashSet.Add(axe.Position);
                    }
                }
            }
            List<Vector3> list = new List<Vector3>();
            foreach (var (key, baseline) in _baselines)
            {
                if (!hashSet.Contains(key))
                {
                    Restore(baseline);
                    list.Add(key);
                }
            }
            foreach (Vector3 item in list)
            {
                _baselines.Remove(item);
            }
            // Desired state is rebuilt from the snapshot alone. Baselines for kept positions
            // survive, so the original values are not replaced by already overridden ones.
            _desired.Clear();
            Apply(dto, playerName);
        }
        /// <summary>
        /// Also runs every frame and rewrites the desired values, so each axe keeps the reported
        /// cycle offset and active flag. A position whose axe is not found is tried again on a
        /// later frame.
        /// </summary>
        public void Update()
        {
            if (!Plugin.IsObserver || Plugin.IsPlayer)
            {
                return;
            }
            foreach (var (position, swingingAxeSyncEntry) in _desired)
            {
                SwingingAxe instance = SwingingAxeInstanceProvider.Find(position)?.Instance;
                if (instance != null)
                {
                    // A baseline is taken only for a new position, or when a different axe now
                    // sits there, so it captures the values from before the first override.
                    if (!_baselines.TryGetValue(position, out Baseline baseline) || baseline.Axe != instance)
                    {
                        baseline = new Baseline
                        {
                            Axe = instance,
                            Active = instance.gameObject.activeSelf,
                            CycleOffset = instance.cycleOffset
                        };
                        _baselines[position] = baseline;
                    }
                    instance.cycleOffset = swingingAxeSyncEntry.CycleOffset;
                    if (instance.gameObject.activeSelf != swingingAxeSyncEntry.Active)
                    {
                        instance.gameObject.SetActive(swingingAxeSyncEntry.Active);
                    }
                }
            }
        }
        public void PlayerUnselected()
        {
            foreach (Baseline baseline in _baselines.Values)
            {
                Restore(baseline);
            }
            _baselines.Clear();
            _desired.Clear();
        }
        /// <summary>
        /// Writes back the saved values; a destroyed axe is skipped.
        /// </summary>
        private static void Restore(Baseline baseline)
        {
            if (baseline.Axe != null)
            {
                baseline.Axe.cycleOffset = baseline.CycleOffset;
                if (baseline.Axe.gameObject.activeSelf != baseline.Active)
                {
                    baseline.Axe.gameObject.SetActive(baseline.Active);
                }
            }
        }
        public void ClearCache()
        {
            PlayerUnselected();
        }
        public void Cleanup()
        {
            PlayerUnselected();
        }
        /// <summary>
        /// Both maps are keyed by exact Vector3 value, so an entry matches an axe only when every
        /// component is equal.
        /// </summary>
        private readonly Dictionary<Vector3, SwingingAxeSyncEntry> _desired = new Dictionary<Vector3, SwingingAxeSyncEntry>();
        private readonly Dictionary<Vector3, Baseline> _baselines = new Dictionary<Vector3, Baseline>();
        private sealed class Baseline
        {
            public SwingingAxe Axe;
            public bool Active;
            public float CycleOffset;
        }
    }
}
