/*
 * Contract for senders that tick, report dirty state, fill DTOs and clear caches.
 */
using FFSPeak.Network;

namespace FFSPeak.PlayerState.Entities
{
    internal interface IEntityTypeSender
    {
        bool HasDirty { get; }
        void Tick();
        void PopulateDTO(EntityStateDTO dto);
        void ClearCache();
    }
}
