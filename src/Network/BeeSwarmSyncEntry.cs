/*
 * Swarm pose and anger and dispersal flags, plus a copy of its hive's instance id, view id,
 * position and enabled flag, so one entry describes both the swarm and its hive.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Per-swarm snapshot used by <see cref="EntityStateDTO.BeeSwarms"/>.
    /// </summary>
    [System.Serializable]
    public class BeeSwarmSyncEntry
    {
        public int ViewId;
        public bool Removed;
        public Vector3 Position;
        public Quaternion Rotation;
        public bool BeesAngry;
        public bool Dispersing;
        public int BeehiveInstanceId;
        public int BeehiveViewId;
        public Vector3 BeehivePosition;
        public bool BeehiveEnabled;
    }
}
