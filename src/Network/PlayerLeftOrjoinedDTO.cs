/*
 * Reports a player joining when Joined is true, or leaving otherwise.
 */
using System;

namespace FFSPeak.Network;

[Serializable]
public class PlayerLeftOrJoinedDTO : BaseDTO
{
    public bool Joined;
}
