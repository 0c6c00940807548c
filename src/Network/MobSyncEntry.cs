/*
 * One mob's state in an entity snapshot: view id, prefab, pose and an integer state, with 3 named
 * STATE_DEAD.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Per-mob snapshot used by <see cref="EntityStateDTO.Mobs"/>, identified by its ViewId.
    /// </summary>
    [System.Serializable]
    public class MobSyncEntry
    {
        public const int STATE_DEAD = 3;

        public int ViewId;
        public string PrefabName;
        public Vector3 Position;
        public Quaternion Rotation;

        public int MobState;

        /// <summary>False when this entry is a death tombstone.</summary>
        public bool Active;
    }
}
