/*
 * Records an arrow shot: the shooter's view id, the target point, and whether a player was hit.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Event for when an arrow is shot.
    /// </summary>
    [System.Serializable]
    public class ArrowShotDTO : BaseDTO
    {
        public const string EventType = "arrow_shot";

        public int ViewId;
        public Vector3 TargetPosition;
        public bool HitPlayer;
    }
}
