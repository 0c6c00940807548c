/*
 * Tumbleweed position, rotation and scale keyed by view id, with a removal flag.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Per-tumbleweed snapshot used by <see cref="EntityStateDTO.Tumbleweeds"/>.
    /// </summary>
    [System.Serializable]
    public class TumbleweedSyncEntry
    {
        public int ViewId;
        public bool Removed;
        public Vector3 Position;
        public Quaternion Rotation;
        public float Scale;
    }
}
