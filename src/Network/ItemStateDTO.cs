/*
 * Full snapshot of one item: view id, prefab, pose, linear and angular velocity, and instance
 * data, which starts as an empty wrapper instead of null.
 */
using UnityEngine;

namespace FFSPeak.Network
{
    /// <summary>
    /// Complete item state, including instance data
    /// </summary>
    [System.Serializable]
    public class ItemStateDTO : BaseDTO
    {
        public int ItemViewId;
        public string PrefabName;
        public Vector3 Position;
        public Quaternion Rotation;
        public Vector3 Velocity;
        public Vector3 AngularVelocity;
        
        public ItemInstanceDataWrapper InstanceData = new ItemInstanceDataWrapper();
    }
}
