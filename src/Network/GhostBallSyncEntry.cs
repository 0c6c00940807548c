/*
 * Ghost ball pose, a separate body rotation, explosion and burn state, despawn countdown, and
 * which effects are playing. Several of these fields share names with private GhostBall fields
 * that GhostBallFields reaches through reflection.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Per-ghost-ball snapshot used by <see cref="EntityStateDTO.GhostBalls"/>.
    /// </summary>
    [System.Serializable]
    public class GhostBallSyncEntry
    {
        public int ViewId;
        public bool Removed;
        public Vector3 Position;
        public Quaternion Rotation;
        public Quaternion BodyRotation;
        public bool ReadyToExplode;
        public bool Exploding;
        public bool HasTarget;
        public bool Burning;
        public float BurnHealth;
        public float TickUntilDespawn;
        public bool PlayedBurnDeath;
        public bool AuraPlaying;
        public bool FlamePlaying;
        public bool FlameDiePlaying;
    }
}
