/*
 * Carries the grown plant's position, rotation, prefab name, vine distance and view id, under the
 * magic_bean_grown event type.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Event for when a magic bean has grown in the world.
    /// Contains the data needed to spawn the plant on the receiving side.
    /// </summary>
    [System.Serializable]
    public class MagicBeanGrownDTO : BaseDTO
    {
        public const string EventType = "magic_bean_grown";

        public Vector3 Position;
        public Quaternion Rotation;
        public string PlantPrefabName;
        public float VineDistance;
        public int ViewId;
    }
}
