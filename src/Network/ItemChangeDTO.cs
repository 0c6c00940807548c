/*
 * Describes how an item moves between the world, inventory slots and backpacks: the reason as an
 * enum, the item's pose and velocity, throw charge and slot ids. A second type describes a
 * constructed object by name, prefix and pose.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Data transfer object for item state changes across the network
    /// </summary>
    [System.Serializable]
    public class ItemChangeDTO : BaseDTO
    {
        /// <summary>
        /// Members take the implicit values 0 to 8 in order, so if the enum is sent as a number,
        /// inserting or reordering members changes what receivers read.
        /// </summary>
        public enum Reason
        {
            PickedUp,
            Dropped,
            Stashed,
            InBackpack,
            Consumed,
            InExternalBackpack,
            FromExternalBackpack,
            Equipped,
            SlotEmptied,
            Stored,
            Backpack
        }

        public int ItemViewId;
        public Vector3 Position;
        public Vector3 LinearVelocity;
        public string PrefabName;
        public Quaternion Rotation;
        public ItemInstanceDataWrapper InstanceData = new ItemInstanceDataWrapper();
        public Reason Action;
        public float ThrowChargeLevel;
        public int FromSlotID;
        public int ToSlotID;
        /// <summary>
        /// Both backpack view ids default to -1 when not set, rather than 0.
        /// </summary>
        public int BackpackViewId = -1;
        public int PreviousBackpackViewId = -1;
    }
    
    [System.Serializable]
    public class ItemConstructedDTO : BaseDTO
    {
        public string ObjectName;
        public string Prefix;
        public Vector3 Position;
        public Quaternion Rotation;
        /// <summary>
        /// Angle is null unless a sender sets it, which keeps "no angle" distinct from 0.
        /// </summary>
        public float? Angle = null;
    }
}
