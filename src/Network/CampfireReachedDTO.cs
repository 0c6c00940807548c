/*
 * Adds only the reached checkpoint's index to the shared event fields.
 */
using System;

namespace FFSPeak.Network
{
    /// <summary>
    /// Event for when a player reaches a campfire/checkpoint.
    /// </summary>
    [Serializable]
    public class CampfireReachedDTO : BaseDTO
    {
        public int CheckpointIndex;
    }
}
