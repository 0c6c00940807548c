/*
 * Whether a ghost fire identified by view id is lit or removed.
 */
namespace FFSPeak.Network
{
    /// <summary>
    /// Per-ghost-fire snapshot used by <see cref="EntityStateDTO.GhostFires"/>.
    /// </summary>
    [System.Serializable]
    public class GhostFireSyncEntry
    {
        public int ViewId;
        public bool IsLit;
        public bool Removed;
    }
}
