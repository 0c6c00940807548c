/*
 * Keeps item spawn data per level in two static stores: one filled from JSON files in the config
 * folder, and one per lobby code filled from network bulk messages together with each level's
 * content hash. LoadItemsFromFiles runs as a coroutine once ItemSpawnSync's plugin exists and
 * reads one file per baked scene. LoadItems applies a level's data, preferring the current lobby's
 * network copy over the local file. ProcessSpawnDataBulk decodes incoming levels and returns an
 * acknowledgement listing the hash it computed for each, using SHA-256 as lowercase hex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using FFSPeak.Network;
using ItemSpawnSync;
using ItemSpawnSync.Data;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;

namespace FFSPeak.Items
{
    public class AutoLoadItems
    {
        public static IEnumerator LoadItemsFromFiles()
        {
            Plugin.Logger.LogMessage("Will load item spawn data...");
            // Yields one frame per check until the ItemSpawnSync plugin is set, since loading from
            // file needs its instance.
            while (ItemSpawnSync.Plugin.Instance == null)
                yield return null;

            for (int i = 0; i < SingletonAsset<MapBaker>.Instance.ScenePaths.Length; i++)
            {
                string scenePath = SingletonAsset<MapBaker>.Instance.ScenePaths[i];
                string sceneName = Path.GetFileNameWithoutExtension(scenePath);
                // Path is FFSPeak/<scene>.json under the BepInEx config folder; a scene path
                // ending in Foo.unity maps to FFSPeak/Foo.json.
                string jsonPath = Path.Combine(Path.Combine(Paths.ConfigPath, "FFSPeak"), sceneName) + ".json";

                // Scenes with no file get no local entry at all.
                if (File.Exists(jsonPath))
                {
                    MapSpawnerData spawnerData = ItemSpawnSync.Plugin.Instance.LoadSpawnDataFromFile(jsonPath);
                    // Local data carries no lobby code or hash.
                    UpdateSpawnData(sceneName, spawnerData, SpawnDataSource.LocalFile, null, null);
                }
            }
            Plugin.Logger.LogMessage("Finished loading item spawn data");
        }

        public static void LoadItems(string mapName)
        {
            string lobbyCode = Plugin.LobbyCode;
            // A blank lobby code skips the lobby store entirely, so only local data can apply.
            if (!string.IsNullOrWhiteSpace(lobbyCode) &&
                lobbySpawnerData.TryGetValue(lobbyCode, out var lobbyData) &&
                lobbyData.TryGetValue(mapName, out var data))
            {
                Plugin.Logger.LogMessage($"Loading item spawn data for level {mapName} from lobby {lobbyCode}");
                ItemSpawnSync.Plugin.Instance.LoadSpawnDataInCurrentLevel(data, false);
                return;
            }

            // When neither store has the level, nothing is loaded and nothing is logged.
            if (localFileSpawnerData.TryGetValue(mapName, out var localData))
            {
                Plugin.Logger.LogMessage($"Loading local item spawn data for level {mapName}");
                ItemSpawnSync.Plugin.Instance.LoadSpawnDataInCurrentLevel(localData, false);
            }
        }

        /// <summary>
        /// Updates spawn data for a specific level from local file or network source.
        /// </summary>
        public static void UpdateSpawnData(string levelName, MapSpawnerData data, SpawnDataSource source, string lobbyCode = null, string networkHash = null)
        {
            // Local entries are keyed by level name alone, so a later load for the same level
            // replaces the earlier one.
            if (source == SpawnDataSource.LocalFile)
            {
                localFileSpawnerData[levelName] = data;
                Plugin.Logger.LogMessage($"Updated local spawn data for level {levelName}");
                return;
            }

            // Network data is keyed by lobby, so without a lobby code it cannot be stored and is
            // dropped.
            if (string.IsNullOrWhiteSpace(lobbyCode))
            {
                Plugin.Logger.LogWarning($"Skipping network spawn data update for {levelName}: missing lobby code.");
                return;
            }

            // The per-lobby dictionaries are created on first use.
            if (!lobbySpawnerData.TryGetValue(lobbyCode, out var lobbySceneData))
            {
                lobbySceneData = new Dictionary<string, MapSpawnerData>();
                lobbySpawnerData[lobbyCode] = lobbySceneData;
            }
            lobbySceneData[levelName] = data;

            if (!lobbySpawnerHashes.TryGetValue(lobbyCode, out var lobbyHashes))
            {
                lobbyHashes = new Dictionary<string, string>();
                lobbySpawnerHashes[lobbyCode] = lobbyHashes;
            }
            // The data above is stored even when the hash is blank, so a level can have lobby data
            // but no recorded hash.
            if (!string.IsNullOrWhiteSpace(networkHash))
                lobbyHashes[levelName] = networkHash;

            Plugin.Logger.LogMessage($"Updated spawn data for level {levelName} in lobby {lobbyCode}");
        }

        /// <summary>
        /// Calculates SHA256 hash of the given byte array.
        /// </summary>
        public static string CalculateHash(byte[] data)
        {
            // Each of the 32 hash bytes becomes two lowercase hex digits, giving a 64-character
            // string.
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(data);
                StringBuilder sb = new StringBuilder();
                foreach (byte b in hash)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Calculates SHA256 hash of the local spawn data file for the specified map.
        /// Returns null if the file doesn't exist.
        /// </summary>
        public static string CalculateHashForLevel(string levelName)
        {
            // Same path rule as LoadItemsFromFiles.
            string jsonPath = Path.Combine(Path.Combine(Paths.ConfigPath, "FFSPeak"), levelName) + ".json";
            if (!File.Exists(jsonPath))
                return null;

            // Hashes the raw file bytes, so a file matches a network copy exactly when its bytes
            // equal the decompressed payload hashed in ProcessSpawnDataBulk.
            byte[] fileData = File.ReadAllBytes(jsonPath);
            return CalculateHash(fileData);
        }

        /// <summary>
        /// Returns list of level names for which local spawn data is loaded.
        /// </summary>
        public static List<string> GetLoadedLocalFileLevels()
        {
            // A copy, so callers cannot alter the store's keys.
            return new List<string>(localFileSpawnerData.Keys);
        }

        /// <summary>
        /// Returns map of level names to hashes for network spawn data received in the current lobby.
        /// </summary>
        public static Dictionary<string, string> GetNetworkLoadedLevelHashesForCurrentLobby()
        {
            // Always a new dictionary: empty when there is no lobby code or no hashes, otherwise a
            // copy of that lobby's entries.
            string lobbyCode = Plugin.LobbyCode;
            if (string.IsNullOrWhiteSpace(lobbyCode))
                return new Dictionary<string, string>();

            if (lobbySpawnerHashes.TryGetValue(lobbyCode, out var hashes))
                return new Dictionary<string, string>(hashes);

            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Checks if spawn data exists for a specific level from any source.
        /// </summary>
        public static bool HasSpawnData(string levelName)
        {
            // Same precedence as LoadItems: lobby data first, then local file data.
            string lobbyCode = Plugin.LobbyCode;
            if (!string.IsNullOrWhiteSpace(lobbyCode) &&
                lobbySpawnerData.TryGetValue(lobbyCode, out var lobbyData) &&
                lobbyData.ContainsKey(levelName))
            {
                return true;
            }

            return localFileSpawnerData.ContainsKey(levelName);
        }

        /// <summary>
        /// Processes a bulk message containing multiple spawn data entries. Decompresses, decodes, and updates local spawn data dictionary.
        /// Returns an ACK DTO with received hashes for all levels.
        /// </summary>
        public static SpawnDataAckDTO ProcessSpawnDataBulk(SpawnDataBulkDTO bulkData)
        {
            // Exactly one ack entry per incoming level, in input order, whether it succeeded or
            // failed.
            var ackLevels = new List<SpawnDataAckLevelDTO>();

            foreach (var levelData in bulkData.Levels)
            {
                try
                {
                    // Payload is base64 text wrapping gzip-compressed UTF-8 JSON; it is unwrapped
                    // in that order.
                    byte[] compressedBytes = Convert.FromBase64String(levelData.DataBase64Gzip);
                    byte[] decompressedData;
                    using (var compressedStream = new MemoryStream(compressedBytes))
                    using (var gzipStream = new GZipStream(compressedStream, CompressionMode.Decompress))
                    using (var decompressedStream = new MemoryStream())
                    {
                        gzipStream.CopyTo(decompressedStream);
                        decompressedData = decompressedStream.ToArray();
                    }

                    // Compute hash of received data
                    string receivedHash = CalculateHash(decompressedData);
                    // The sender's hash is only logged; the data is stored and acknowledged with
                    // the computed hash whether or not the two match.
                    string expectedHash = levelData.Hash;
                    Plugin.Logger.LogMessage($"Spawn data hash for {levelData.LevelName}: expected={expectedHash}, computed={receivedHash}");

                    string jsonString = Encoding.UTF8.GetString(decompressedData);
                    MapSpawnerData data = JsonConvert.DeserializeObject<MapSpawnerData>(jsonString);
                    // JSON that deserializes to null is not stored, yet the level is still
                    // acknowledged with its hash.
                    if (data != null)
                    {
                        // A per-level lobby code overrides the bulk message's; if both are blank,
                        // UpdateSpawnData drops the data.
                        string lobbyCode = levelData.LobbyCode;
                        if (string.IsNullOrWhiteSpace(lobbyCode))
                            lobbyCode = bulkData.LobbyCode;

                        UpdateSpawnData(levelData.LevelName, data, SpawnDataSource.Network, lobbyCode, receivedHash);
                        if (string.IsNullOrWhiteSpace(lobbyCode))
                            Plugin.Logger.LogMessage($"Received and updated spawn data for level: {levelData.LevelName}");
                        else
                            Plugin.Logger.LogMessage($"Received and updated spawn data for level: {levelData.LevelName} in lobby: {lobbyCode}");
                    }

                    ackLevels.Add(new SpawnDataAckLevelDTO
                    {
                        LevelName = levelData.LevelName,
                        ReceivedHash = receivedHash
                    });
                }
                catch (Exception ex)
                {
                    // Report error with empty hash so server knows it failed
                    Plugin.Logger.LogError($"Error processing spawn data for {levelData.LevelName}: {ex.Message}");
                    // Bad base64, corrupt gzip and JSON errors all end here, and the loop moves on
                    // to the next level.
                    ackLevels.Add(new SpawnDataAckLevelDTO
                    {
                        LevelName = levelData.LevelName,
                        ReceivedHash = ""
                    });
                }
            }

            return new SpawnDataAckDTO { Levels = ackLevels.ToArray() };
        }

        /// <summary>
        /// Level name to data read from local JSON files.
        /// </summary>
        private static Dictionary<string, MapSpawnerData> localFileSpawnerData = new Dictionary<string, MapSpawnerData>();
        /// <summary>
        /// Lobby code, then level name, to data received over the network.
        /// </summary>
        private static Dictionary<string, Dictionary<string, MapSpawnerData>> lobbySpawnerData = new Dictionary<string, Dictionary<string, MapSpawnerData>>();
        /// <summary>
        /// Lobby code, then level name, to the SHA-256 of the received payload; it parallels
        /// lobbySpawnerData, but a level can have data without a hash here.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> lobbySpawnerHashes = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>
        /// Chooses which store UpdateSpawnData writes to.
        /// </summary>
        public enum SpawnDataSource
        {
            LocalFile,
            Network
        }
    }
}
