/*
 * Zombie pose, integer state and per-bodypart data keyed by view id, with a removal flag; state 6
 * is named dead and 0 sleeping.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Per-zombie snapshot used by <see cref="EntityStateDTO.Zombies"/>.
    /// </summary>
    [System.Serializable]
    public class ZombieSyncEntry
    {
        public const int STATE_DEAD = 6;

        public const int STATE_SLEEPING = 0;

        public int ViewId;

        public bool Removed;

        public Vector3 Position;
        public Quaternion Rotation;

        public int ZombieState;

        public BodypartData[] Bodyparts;
    }
}
