/*
 * Carries an affliction type as an int for applied or removed events, named by the two event-type
 * strings defined here.
 */
namespace FFSPeak.Network
{
    /// <summary>
    /// Visual-only payload describing an affliction that was applied or removed.
    /// </summary>
    [System.Serializable]
    public class AfflictionVisualEventDTO
    {
        public const string AppliedEventType = "affliction_applied";
        public const string RemovedEventType = "affliction_removed";

        public int AfflictionType;
    }
}
