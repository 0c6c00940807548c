/*
 * Carries only the eruption's world position, besides the shared event fields and its event-type
 * constant.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Event broadcast when an eruption is spawned.
    /// </summary>
    [System.Serializable]
    public class EruptionSpawnedDTO : BaseDTO
    {
        public const string EventType = "eruption_spawned";
        public Vector3 Position;
    }
}
