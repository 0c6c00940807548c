/*
 * Admin payload that turns invincibility on or off for a Duration.
 */
using System;

namespace FFSPeak.Network
{
    [Serializable]
    public class AdminPlayerToggleInvincibilityDTO : BaseAdminPlayerCommandDTO
    {
        public bool Enabled;
        public float Duration;
    }
}
