/*
 * Holds a frog's removal and attack flags and its tongue length, keyed by view id.
 */
namespace FFSPeak.Network
{
    /// <summary>
    /// Per-frog tongue snapshot used by <see cref="EntityStateDTO.FrogTongues"/>.
    /// </summary> 
    [System.Serializable]
    public class FrogTongueSyncEntry
    {
        public int ViewId;
        public bool Removed;
        public bool FrogAttacking;
        public float FrogTongueLength;
    }
}
