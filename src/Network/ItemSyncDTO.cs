/*
 * Holds the entity snapshot with one array per entity kind, reflection handles for private
 * GhostBall members, and the lobby messages: create, delete, join, level load, timing, per-level
 * player counts, lobby listings and errors. The spider and tumbleweed arrays carry JsonIgnore, so
 * Newtonsoft neither writes nor reads them. Nullable fields on the lobby and level-load messages
 * let a message leave a setting absent, which differs from sending 0 or false.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Peak;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace FFSPeak.Network
{
    [System.Serializable]
    public class EntityStateDTO : BaseDTO
    {
        /// <summary>
        /// Every array starts null until filled; entries mark departure with their own Removed
        /// flag, or Active set to false for mobs.
        /// </summary>
        public MobSyncEntry[] Mobs;
        public FrogTongueSyncEntry[] FrogTongues;
        [JsonIgnore] public SpiderSyncEntry[] Spiders;
        public ZombieSyncEntry[] Zombies;
        [JsonIgnore] public TumbleweedSyncEntry[] Tumbleweeds;
        public BeeSwarmSyncEntry[] BeeSwarms;
        public BeehiveSyncEntry[] Beehives;
        public WindZoneSyncEntry[] WindZones;

        public TornadoSyncEntry[] Tornadoes;

        public SwingingAxeSyncEntry[] SwingingAxes;

        public GhostFireSyncEntry[] GhostFires;
        public GhostBallSyncEntry[] GhostBalls;
    }

    /// <summary>
    /// The handles are looked up once, when the class is first used. Harmony's AccessTools returns
    /// null for a name that does not exist, so a missing game member appears as a null handle
    /// rather than an exception here.
    /// </summary>
    internal static class GhostBallFields
    {
        internal static readonly System.Reflection.FieldInfo Ready =
            HarmonyLib.AccessTools.Field(typeof(GhostBall), "_readyToExplode");

        internal static readonly System.Reflection.FieldInfo Exploding =
            HarmonyLib.AccessTools.Field(typeof(GhostBall), "exploding");

        internal static readonly System.Reflection.FieldInfo HasTarget =
            HarmonyLib.AccessTools.Field(typeof(GhostBall), "hasTarget");

        internal static readonly System.Reflection.FieldInfo Burning =
            HarmonyLib.AccessTools.Field(typeof(GhostBall), "burning");

        internal static readonly System.Reflection.FieldInfo BurnHealth =
            HarmonyLib.AccessTools.Field(typeof(GhostBall), "burnHealth");

        internal static readonly System.Reflection.FieldInfo DespawnTick =
            HarmonyLib.AccessTools.Field(typeof(GhostBall), "tickUntilDespawn");

        internal static readonly System.Reflection.FieldInfo PlayedBurnDeath =
            HarmonyLib.AccessTools.Field(typeof(GhostBall), "_playedBurnDeath");

        /// <summary>
        /// Unlike the other handles this one is a method, so it is invoked on a ball instance
        /// rather than read or written.
        /// </summary>
        internal static readonly System.Reflection.MethodInfo UpdateAnimations =
            HarmonyLib.AccessTools.Method(typeof(GhostBall), "UpdateAnimations");
    }

    [System.Serializable]
    public class LevelStatsDTO
    {
        public Dictionary<string, int> LevelPlayerCounts;
    }

    [Serializable]
    public class ErrorDTO
    {
        public string Reason;
        public string Subtype;
    }

    [System.Serializable]
    public class CreateLobbyDTO
    {
        public string LobbyCode;
        public string Password;
    }

    [System.Serializable]
    public class DeleteLobbyDTO
    {
        public string LobbyCode;
    }

    [System.Serializable]
    public class JoinLobbyDTO
    {
        public string LobbyCode;
        public string Password;
        /// <summary>
        /// Password defaults to null, which covers joining a lobby that has no password.
        /// </summary>
        public JoinLobbyDTO(string lobbyCode, string password = null)
        {
            LobbyCode = lobbyCode;
            Password = password;
        }
    }

    [System.Serializable]
    public class LobbyReferenceTimeDTO
    {
        /// <summary>
        /// A double keeps more digits than the float ReferenceTime in LoadLevelDTO; converting
        /// between the two drops precision.
        /// </summary>
        public double ReferenceTime { get; set; }
    }

    [System.Serializable]
    public class LobbyTimeDTO
    {
        public string LobbyCode;
        public float RemainingTime;
    }

    [System.Serializable]
    public class LobbyDTO
    {
        public string LobbyCode;
        /// <summary>
        /// The nullable settings are null when not given, which is distinct from level 0, false, or
        /// a limit of 0.
        /// </summary>
        public int? CurrentLevel;
        public bool? Freeze;
        public int PlayerCount;
        public int ObserverCount;
        public int? PlayerLimit;
        public float? TimeLimit;
        public List<string> SpawnDataLevels;
        public string Password;
    }

    [System.Serializable]
    public class LoadLevelDTO
    {
        /// <summary>
        /// LevelIndex is not nullable and always has a value, while every other setting here may be
        /// null.
        /// </summary>
        public int LevelIndex;
        public bool? Freeze;
        public int? PlayerLimit;
        public string LobbyCode;
        public float? TimeLimit;
        public float? RemainingTime;
        public string Password;
        public float? ReferenceTime;
    }
}
