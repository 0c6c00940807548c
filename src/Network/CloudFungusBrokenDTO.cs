/*
 * Identifies a broken cloud fungus by network view id and prefab name, under the
 * cloud_fungus_broken type.
 */
namespace FFSPeak.Network
{
    /// <summary>
    /// Event for when a cloud fungus item is broken.
    /// </summary>
    [System.Serializable]
    public class CloudFungusBrokenDTO : BaseDTO
    {
        public const string EventType = "cloud_fungus_broken";

        public int ViewId;
        public string PrefabName;
    }
}
