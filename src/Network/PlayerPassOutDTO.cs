/*
 * Empty BaseDTO subclass whose EventType constant names the pass-out event.
 */
using System;

namespace FFSPeak.Network;

[Serializable]
public class PlayerPassOutDTO : BaseDTO
{
    public const string EventType = "player_pass_out";
}
