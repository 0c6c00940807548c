/*
 * Axe position, cycle offset, and active and removed flags; unlike the other sync entries it has
 * no view id field.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Per-axe snapshot used by <see cref="EntityStateDTO.SwingingAxes"/>.
    /// </summary>
    [System.Serializable]
    public class SwingingAxeSyncEntry
    {
        public Vector3 Position;
        public float CycleOffset;
        public bool Active;
        public bool Removed;
    }
}
