/*
 * Every event deriving from it carries sender name, timestamp, lobby code and level name;
 * LevelName starts empty rather than null.
 */
using System;

namespace FFSPeak.Network
{
    /// <summary>
    /// Base class for all data transfer objects
    /// Contains common fields that every DTO should have
    /// </summary>
    [Serializable]
    public abstract class BaseDTO
    {
        public string PlayerName;
        public float Timestamp;
        public string LobbyCode;
        public string LevelName = "";
    }
}
