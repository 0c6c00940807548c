/*
 * Wind zone state keyed by view id: on or off, intensity, direction, active time, storm factor,
 * the storm visual's pose, and whether the local player is inside the zone.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Per-windzone snapshot used by <see cref="EntityStateDTO.WindZones"/>.
    /// </summary>
    [System.Serializable]
    public class WindZoneSyncEntry
    {
        public int ViewId;
        public bool WindActive;
        public float WindIntensity;
        public float HasBeenActiveFor;
        public float StormWindFactor;

        public bool LocalPlayerInsideBounds;

        public Vector3 WindDirection;
        public Vector3 StormVisualPosition;
        public Quaternion StormVisualRotation;
    }
}
