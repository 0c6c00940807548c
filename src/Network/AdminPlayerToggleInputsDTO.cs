/*
 * Admin payload that switches a target's inputs off or on through Disabled.
 */
using System;

namespace FFSPeak.Network
{
    [Serializable]
    public class AdminPlayerToggleInputsDTO : BaseAdminPlayerCommandDTO
    {
        public bool Disabled;
    }
}
