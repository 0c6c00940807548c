/*
 * Describes an action on an item, given by view id, named by a string; Index defaults to -1 when
 * not set.
 */
namespace FFSPeak.Network
{
    /// <summary>
    /// Event for item-specific actions.
    /// </summary>
    [System.Serializable]
    public class ItemActionEventDTO : BaseDTO
    {
        public const string EventType = "item_action";
        public int ViewId;
        public string ActionType;
        public int Index = -1;
    }
}
