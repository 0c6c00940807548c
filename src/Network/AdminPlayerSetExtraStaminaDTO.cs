/*
 * Admin command payload that sets a target's extra stamina to Value.
 */
using System;

namespace FFSPeak.Network
{
    [Serializable]
    public class AdminPlayerSetExtraStaminaDTO : BaseAdminPlayerCommandDTO
    {
        public float Value;
    }
}
