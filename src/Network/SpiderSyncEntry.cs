/*
 * Spider position, rotation and integer state keyed by view id, with a removal flag; state 0 is
 * named idle.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Per-spider snapshot used by <see cref="EntityStateDTO.Spiders"/>.
    /// </summary>
    [System.Serializable]
    public class SpiderSyncEntry
    {
        public const int STATE_IDLE = 0;

        public int ViewId;
        public bool Removed;
        public Vector3 Position;
        public Quaternion Rotation;
        public int SpiderState;
    }
}
