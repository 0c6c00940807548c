/*
 * Serializable containers for moving per-level spawn data. A bulk upload groups level entries
 * under a lobby, an acknowledgement pairs each level with the hash the receiver got, and a delete
 * names one level in a lobby.
 */
using System;

namespace FFSPeak.Network
{
    [Serializable]
    public class SpawnDataBulkDTO
    {
        public string LobbyCode;
        public SpawnDataLevelDTO[] Levels;
    }

    [Serializable]
    public class SpawnDataLevelDTO
    {
        public string LevelName;
        public string Hash;
        public string DataBase64Gzip;

        public string LobbyCode;
    }

    [Serializable]
    public class SpawnDataAckDTO
    {
        public SpawnDataAckLevelDTO[] Levels;
    }

    [Serializable]
    public class SpawnDataAckLevelDTO
    {
        public string LevelName;
        public string ReceivedHash;
    }

    [Serializable]
    public class SpawnDataDeleteDTO
    {
        public string LevelName;
        public string LobbyCode;
    }
}
