/*
 * Admin kick command; it carries only the shared targeting fields.
 */
using System;

namespace FFSPeak.Network
{
    [Serializable]
    public class AdminPlayerKickDTO : BaseAdminPlayerCommandDTO
    {
    }
}
