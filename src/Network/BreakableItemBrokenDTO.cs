/*
 * Names the broken object by view id and lists every item spawned from it, each with its own
 * prefab name, view id, position and rotation.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Event for when a breakable item breaks and spawns items.
    /// </summary>
    [System.Serializable]
    public class BreakableItemBrokenDTO : BaseDTO
    {
        public const string EventType = "breakable_broken";

        public int ViewId;

        [System.Serializable]
        public class SpawnedItem
        {
            public string PrefabName;
            public int ViewId;
            public Vector3 Position;
            public Quaternion Rotation;
        }

        public SpawnedItem[] SpawnedItems;
    }
}
