/*
 * Admin command that clears afflictions; it carries only the shared targeting fields.
 */
using System;

namespace FFSPeak.Network
{
    [Serializable]
    public class AdminPlayerClearAfflictionsDTO : BaseAdminPlayerCommandDTO
    {
    }
}
