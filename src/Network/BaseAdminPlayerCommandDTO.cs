/*
 * Targeting fields inherited by the admin player command payloads: a lobby code, a player name and
 * an all-players flag.
 */
using System;

namespace FFSPeak.Network
{
    [Serializable]
    public class BaseAdminPlayerCommandDTO
    {
        public string LobbyCode;
        public string TargetPlayerName;
        public bool AllPlayers;
    }
}
