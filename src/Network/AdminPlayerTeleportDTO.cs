/*
 * Admin teleport payload carrying the destination Position.
 */
using System;
using UnityEngine;

namespace FFSPeak.Network
{
    [Serializable]
    public class AdminPlayerTeleportDTO : BaseAdminPlayerCommandDTO
    {
        public Vector3 Position;
    }
}
