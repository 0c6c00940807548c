/*
 * Empty BaseDTO subclass whose EventType constant names the player death event.
 */
using System;

namespace FFSPeak.Network;

[Serializable]
public class PlayerDeathDTO : BaseDTO
{
    public const string EventType = "player_death";
}
