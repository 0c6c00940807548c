/*
 * Tornado position and uniform scale keyed by view id. Unlike the other sync entries it derives
 * from BaseDTO, so each tornado entry also carries player name, timestamp, lobby code and level
 * name.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Per-tornado snapshot used by <see cref="EntityStateDTO.Tornadoes"/>.
    /// </summary>
    [System.Serializable]
    public class TornadoSyncEntry : BaseDTO
    {
        public int ViewId;

        /// <summary>True on the final tombstone after a tornado is destroyed.</summary>
        public bool Removed;

        /// <summary>World position of the tornado root.</summary>
        public Vector3 Position;

        /// <summary>Uniform scale of the tornado root.</summary>
        public float Scale;
    }
}
