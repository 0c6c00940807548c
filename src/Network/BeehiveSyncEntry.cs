/*
 * Hive position and enabled flag, carrying both a view id and a separate instance id.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Per-beehive snapshot used by <see cref="EntityStateDTO.Beehives"/>.
    /// </summary>
    [System.Serializable]
    public class BeehiveSyncEntry
    {
        public int InstanceId;
        public int ViewId;
        public bool Removed;
        public Vector3 Position;
        public bool Enabled;
    }
}
