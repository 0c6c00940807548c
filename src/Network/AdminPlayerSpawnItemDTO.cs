/*
 * Admin spawn-item payload: an item name plus either Position or the player's own position.
 */
using System;
using UnityEngine;

namespace FFSPeak.Network
{
    [Serializable]
    public class AdminPlayerSpawnItemDTO : BaseAdminPlayerCommandDTO
    {
        public string ItemName;
        public Vector3 Position;
        public bool SpawnAtPlayerPosition;
    }
}
