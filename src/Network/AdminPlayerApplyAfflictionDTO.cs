/*
 * Admin command payload naming an affliction to apply, with an amount and a duration.
 */
using System;

namespace FFSPeak.Network
{
    [Serializable]
    public class AdminPlayerApplyAfflictionDTO : BaseAdminPlayerCommandDTO
    {
        public string Affliction;
        public float Value;
        public float Duration;
    }
}
