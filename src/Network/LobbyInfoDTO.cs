/*
 * A list of lobbies together with one float timestamp.
 */
using System.Collections.Generic;

namespace FFSPeak.Network
{
    [System.Serializable]
    public class LobbyInfoDTO
    {
        public List<LobbyDTO> Lobbies;
        public float Timestamp;
    }
}
