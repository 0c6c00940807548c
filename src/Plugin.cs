/*
 * Serves as the mod's entry point and scene-driven coordinator. Awake binds configuration and
 * applies command-line overrides for role, server URL and port. It also installs Harmony patches,
 * loads the asset bundle and hooks Unity's scene load and unload events. OnSceneLoaded then drives
 * everything by scene name: the title scene reruns mod checks, the airport scene captures the
 * Photon nickname, starts the WebSocket network manager and shows lobby panels, and a Level_ scene
 * starts MapSceneLoaded, which waits for the run to begin before wiring player-state senders,
 * items, free camera and the LevelLoaded event. Static flags such as IsInLobby, IsOnMapScene,
 * LoadingLevel and MapSceneReady carry state between these handlers and the server-driven
 * HandleLoadLevel path.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using FFSPeak.CameraSystem;
using FFSPeak.Items;
using FFSPeak.Keybinds;
using FFSPeak.Network;
using FFSPeak.Patches;
using FFSPeak.PlayerState;
using FFSPeak.RemotePlayers;
using FFSPeak.UI;
using FFSPeak.UI.AdminCommand;
using FFSPeak.UI.AdminConsole;
using FFSPeak.UI.EventFeed;
using FFSPeak.Utils;
using HarmonyLib;
using ItemSpawnSync.Patches;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using Paths = BepInEx.Paths;

namespace FFSPeak
{
    /// <summary>
    /// BepInEx loads this plugin only inside the game's process and only when both hard
    /// dependencies are present. The version string in BepInPlugin is repeated in the Version
    /// property below, so changing the version means editing both places.
    /// </summary>
    [BepInDependency("com.github.alnolia.Peak-ItemSpawnSync", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.github.PEAKModding.PEAKLib.UI", BepInDependency.DependencyFlags.HardDependency)]
    [BepInProcess("PEAK.exe")]
    [BepInPlugin(Plugin.Id, "FFSPeak", "0.9.4")]
    public class Plugin : BaseUnityPlugin
    {

        /// <summary>
        /// The config-backed static properties in this class dereference Instance, so reading them
        /// before Awake has assigned Instance throws a NullReferenceException.
        /// </summary>
        public static bool AutoOpenLuggages => Instance.autoOpenLuggages.Value;
        /// <summary>
        /// Set true only when an Airport scene loads and no unauthorized mods are found. It is
        /// cleared when a non-airport scene loads or when the last Airport scene unloads.
        /// HandleLoadLevel only auto-starts a level while this is true.
        /// </summary>
        public static bool IsInLobby { get; private set; } = false;
        /// <summary>
        /// Tracks whether a Level_ scene is currently loaded. OnSceneLoaded uses it as a guard, so
        /// MapSceneLoaded starts once per map entry. The Title and Airport branches read it before
        /// it is reset, so there it means "was on a map until this load".
        /// </summary>
        public static bool IsOnMapScene { get; private set; } = false;
        public static AssetBundle FfsPeakAssets { get; private set; }
        public static Plugin Instance { get; private set; }
        public static bool IsObserver => Instance.isObserver.Value;
        public static bool IsPlayer => Instance.isPlayer.Value;
        public static event Action<string> LevelLoaded;
        /// <summary>
        /// Guards against starting AutoStartGameInAirport twice. It is set by HandleLoadLevel and
        /// reset in that coroutine's finally block, and also whenever a non-level scene loads.
        /// </summary>
        public static bool LoadingLevel { get; set; } = false;
        /// <summary>
        /// Sent to the server as the lobby to join. It starts from the LobbyCode config entry in
        /// Awake and is overwritten by the server's lobby_join_result reply in OnLobbyJoined.
        /// </summary>
        public static string LobbyCode { get; set; } = "000000";
        /// <summary>
        /// Stays null until the server issues a load command. HandleLoadLevel stores the index here
        /// even when the client is not in the lobby or is already loading, so the value can outlive
        /// the auto-start attempt.
        /// </summary>
        public static int? LevelToLoad { get; set; }
        public static int? LobbyPlayerLimit { get; set; }
        /// <summary>
        /// Combined with the AutoLoadItems config entry in ShouldLoadItems. Observers set it back
        /// to true each time the airport loads.
        /// </summary>
        public static bool LoadItemsOnNextMapLoad { get; set; } = true;

        /// <summary>
        /// Fallback name made from "UnknownPlayer" plus the first 10 characters of a new GUID.
        /// TryCapturePlayerName replaces it once Photon reports a nickname, so messages sent before
        /// that carry this placeholder.
        /// </summary>
        public static string LocalPlayerName { get; private set; } = "UnknownPlayer" + System.Guid.NewGuid().ToString().Substring(0, 10);
        /// <summary>
        /// Becomes true only at the end of MapSceneLoaded, after items are loaded and disabled. It
        /// is cleared in OnSceneUnloaded once no Level_ scene remains.
        /// </summary>
        public static bool MapSceneReady { get; set; } = false;

        /// <summary>
        /// Items load on map entry only when the AutoLoadItems config entry and the
        /// LoadItemsOnNextMapLoad flag are both true.
        /// </summary>
        public static bool ShouldLoadItems => Instance.autoLoadItems.Value && LoadItemsOnNextMapLoad;
        public static bool ScoreLoggingEnabled => Instance.scoreLoggingEnabled.Value;
        public static string ScoreLoggingFolderPath => Instance.scoreLoggingFolderPath.Value;
        public static float ScoreLoggingInterval => Instance.scoreLoggingInterval.Value;

        //Static
        public const string Id = "com.github.alnolia.FFSPeak";

        public static ManualLogSource Logger { get; set; }


        public static string Name => "FFSPeak";
        /// <summary>
        /// Caches the first Level_ scene name found by GetMapName. It is reset to null when the
        /// Airport scene loads, so the next map is looked up fresh.
        /// </summary>
        public static string SceneName { get; private set; } = null;


        public static bool AutoOpenAdminConsole => Instance.autoOpenAdminConsole.Value;

        private readonly Harmony harmony = new Harmony("com.garrifen.ffspeak");

        /// <summary>
        /// Looked up once by reflection because RunManager keeps runStarted private. MapSceneLoaded
        /// reads it to tell when a run has really begun; if the field is renamed, GetField returns
        /// null and that read fails.
        /// </summary>
        private static FieldInfo runStartedInfo = typeof(RunManager).GetField("runStarted", BindingFlags.NonPublic | BindingFlags.Instance);
        private ConfigEntry<bool> autoLoadItems;
        private ConfigEntry<bool> autoOpenLuggages;
        private ConfigEntry<bool> isObserver;
        private ConfigEntry<bool> isPlayer;
        private ConfigEntry<bool> loadFromFile;
        private ConfigEntry<bool> saveSpawnDataToLocalFile;
        private ConfigEntry<string> lobbyCode;
        /// <summary>
        /// Stays null for players, and for observers whose key file is missing. Whatever value it
        /// holds is passed to the network manager as ObserverKey.
        /// </summary>
        private String observerKey;
        private ConfigEntry<string> observerKeyFile;
        private ConfigEntry<string> serverUrl;
        public string ServerUrl => serverUrl.Value;
        
        private ConfigEntry<bool> autoOpenAdminConsole;

        private ConfigEntry<KeyboardShortcut> adminConsoleShortcut;
        // Score Logging

        private ConfigEntry<bool> scoreLoggingEnabled;
        private ConfigEntry<string> scoreLoggingFolderPath;
        private ConfigEntry<float> scoreLoggingInterval;

        public static string Version => "0.9.4";

        // Helper: try to get a named symbol value from args supporting "-name=value", "--name=value", "-name value", "--name value"

        private static string TryGetArgValue(string[] args, params string[] names)
        {
            if (args == null || args.Length == 0 || names == null || names.Length == 0) return null;

            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (string.IsNullOrEmpty(a)) continue;

                foreach (var name in names)
                {
                    if (string.IsNullOrEmpty(name)) continue;

                    // exact flag: -port or --port
                    if (string.Equals(a, name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (i + 1 < args.Length) return args[i + 1];
                    }

                    // forms: -port=7777 or --port=7777
                    string prefix = name + "=";
                    if (a.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return a.Substring(prefix.Length);
                    }
                }
            }
            return null;
        }


        /// <summary>
        /// Returns the cached name if one exists. Otherwise it scans all loaded scenes for the
        /// first name containing "Level_", caches it and returns it. It returns null while no level
        /// is loaded, for example in the airport.
        /// </summary>
        public static string GetMapName()
        {
            if (SceneName != null) return SceneName;
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.name.Contains("Level_"))
                {
                    SceneName = scene.name;
                    return scene.name;
                }
            }
            return null;
        }


        /// <summary>
        /// Called on a server load-level command. A negative index clears LevelToLoad and returns,
        /// but LobbyPlayerLimit keeps the value just assigned. A non-negative index starts
        /// AutoStartGameInAirport only while in the lobby and not already loading. For observers it
        /// also records the index on the admin command panel.
        /// </summary>
        public static void HandleLoadLevel(int levelIndex = -1, int? playerLimit = 50)
        {
            Logger.LogMessage($"Received load level command from server: levelIndex={levelIndex}, playerLimit={playerLimit}");
            LevelToLoad = levelIndex;
            LobbyPlayerLimit = playerLimit;
            if (levelIndex < 0)
            {
                Logger.LogMessage("Level load cleared by server");
                LevelToLoad = null;
                return;
            }
            if (IsInLobby && !LoadingLevel)
            {
                LoadingLevel = true;
                Instance.StartCoroutine(AutoStartGameInAirport(levelIndex));
                if (IsObserver)
                {
                    AdminCommandUIManager.Instance.LoadedLevelIndex = levelIndex;
                }
            }
        }

        /// <summary>
        /// Polls once per frame until Photon has a local player with a non-empty nickname, then
        /// adopts that nickname. Instances that are observers but not players get "_Obs" appended,
        /// so the server can tell them apart from the player of the same account. Started each time
        /// the Airport scene loads.
        /// </summary>
        public static IEnumerator TryCapturePlayerName()
        {
            while (PhotonNetwork.LocalPlayer == null || string.IsNullOrEmpty(PhotonNetwork.LocalPlayer.NickName))
            {
                yield return null;
            }
            try
            {
                LocalPlayerName = PhotonNetwork.LocalPlayer.NickName;
                if (IsObserver && !IsPlayer)
                {
                    LocalPlayerName += "_Obs";
                }
                Logger.LogMessage("Captured player name from Photon: " + LocalPlayerName);
            }
            catch (Exception e)
            {
                Logger.LogWarning("Error capturing player name: " + e.Message);
            }
        }

        /// <summary>
        /// Polls the configured shortcuts every frame. The FPS display is available to everyone,
        /// while the admin panels respond only for observers.
        /// </summary>
        public void Update()
        {
            if (Keybindings.IsPressed(ShortcutAction.Fps))
            {
                FPSUI.Instance.ToggleShow();
            }
            if (IsObserver)
            {
                if (Keybindings.IsPressed(ShortcutAction.PlayerAdministration))
                {
                    RemotePlayerAdministrationUIManager.Instance.Toggle();
                }
                if (Keybindings.IsPressed(ShortcutAction.Messages))
                {
                    RemoteMessageUIManager.Instance.Toggle();
                }
                if (Keybindings.IsPressed(ShortcutAction.Lobby))
                {
                    LobbyManagerUIManager.Instance.Toggle();
                }
                if (Keybindings.IsPressed(ShortcutAction.AdminCommands))
                {
                    AdminCommandUIManager.Instance.ToggleDisplay();
                }
                if (Keybindings.IsPressed(ShortcutAction.Toolbox))
                {
                    ToolboxUIManager.Instance.ToggleDisplay();
                }
                if (Keybindings.IsPressed(ShortcutAction.AdminConsole))
                {
                    AdminConsoleUIManager.Instance.Toggle();
                }
                // Ctrl+S toggles score logging by writing the config entry, so the new setting
                // stays in the config rather than only in memory. Switching it on also calls
                // LogScores at once. Switching it off only flips the flag that ScoreLoggingEnabled
                // reads.
                if (Input.GetKeyDown(KeyCode.S) && Input.GetKey(KeyCode.LeftControl))
                {
                    scoreLoggingEnabled.Value = !scoreLoggingEnabled.Value;
                    if (scoreLoggingEnabled.Value)
                    {
                        ScoreLogger.Instance.LogScores();
                    }
                }
                
            }
        }

        /// <summary>
        /// The order matters here: Instance and Logger must be set first because the static
        /// properties and later calls use them. Config entries must be bound before command-line
        /// overrides can write into them. Harmony patches and scene hooks come after the role is
        /// final.
        /// </summary>
        protected void Awake()
        {
            Instance = this;
            Logger = base.Logger;

            // Determine network mode first
            isObserver = Config.Bind("General", "IsObserver", false, "Should this instance act as an observer?");
            isPlayer = Config.Bind("General", "IsPlayer", true, "Should this instance act as a player?");
            // Server URL configuration (prefer Server URL as the primary connection target)
            serverUrl = Config.Bind<string>("General", "ServerUrl", "ws://localhost:4000", "The WebSocket server URL to connect to.");
            lobbyCode = Config.Bind<string>("General", "LobbyCode", "000000", "Lobby code (6 chars A-Z0-9) used to isolate instances. Same code = same lobby.");

            autoLoadItems = Config.Bind<bool>("Items", "AutoLoadItems", true, "Should automatically load items when joining a map?");
            loadFromFile = Config.Bind<bool>("Items", "LoadFromFile", true, "Load item data from files");
            saveSpawnDataToLocalFile = Config.Bind<bool>("Items", "SaveSpawnDataToLocalFile", true, "Save spawn data to local file when saving through the shortcut");

            autoOpenLuggages = Config.Bind<bool>("AdminCommands", "AutoOpenLuggages", false, "Automatically open all luggages for observers when a level is loaded (for easier spectating)");

            autoOpenAdminConsole = Config.Bind<bool>("AdminCommands", "AutoOpenAdminConsole", false, "Automatically open the admin console when the game starts");
            adminConsoleShortcut = Config.Bind<KeyboardShortcut>("AdminCommands", "AdminConsoleShortcut", new KeyboardShortcut(KeyCode.F1, KeyCode.LeftControl), "Keyboard shortcut to open the admin console");
            Keybindings.Initialize(Config, adminConsoleShortcut);

            scoreLoggingEnabled = Config.Bind("ScoreLogging", "ScoreLoggingEnabled", false, "Enable score logging to a file");
            scoreLoggingFolderPath = Config.Bind("ScoreLogging", "ScoreLoggingFolderPath", "Scores", "File path for score logging (relative to the peak application)");
            scoreLoggingInterval = Config.Bind("ScoreLogging", "ScoreLoggingInterval", 5f, "Interval in seconds for logging scores to the file");

            // Checking -player after -observer means that when both flags are given, the instance
            // ends up as a player only. These overrides are written into the config entries, not
            // just held in memory.
            string[] args = Environment.GetCommandLineArgs();
            if (args.Contains("-observer"))
            {
                isObserver.Value = true;
                isPlayer.Value = false;
            }
            if (args.Contains("-player"))
            {
                isPlayer.Value = true;
                isObserver.Value = false;
            }
            // Override Server URL from command line if provided
            string argUrl = TryGetArgValue(args, "-serverurl", "--server-url", "--serverurl", "-url", "--url");
            if (!string.IsNullOrWhiteSpace(argUrl))
            {
                serverUrl.Value = argUrl.Trim();
                Logger.LogMessage("Overriding server URL from command line: " + serverUrl.Value);
            }

            // Override port from command line if provided
            string argPort = TryGetArgValue(args, "-port", "--port", "-wsport", "--ws-port", "--wsport");
            if (!string.IsNullOrWhiteSpace(argPort))
            {
                if (int.TryParse(argPort, NumberStyles.Integer, CultureInfo.InvariantCulture, out var portNum) &&
                    portNum > 0 && portNum <= 65535)
                {
                    try
                    {
                        var current = new Uri(serverUrl.Value);
                        var builder = new UriBuilder(current) { Port = portNum };
                        serverUrl.Value = builder.Uri.ToString().TrimEnd('/');
                        Logger.LogMessage($"Overriding server port from command line: {portNum} -> {serverUrl.Value}");
                    }
                    catch (Exception ex)
                    {
                        Logger.LogWarning($"Could not apply command line port override '{argPort}' to server URL '{serverUrl.Value}': {ex.Message}");
                    }
                }
                else
                {
                    Logger.LogWarning($"Ignoring invalid port value from command line: '{argPort}'");
                }
            }

            Logger.LogMessage($"Plugin {Name} is loaded!");
            Logger.LogMessage($"Network Mode - Player: {IsPlayer}, Observer: {IsObserver}");

            harmony.PatchAll(Assembly.GetExecutingAssembly());
            ItemActionBase_RunAction_Patch.ApplyPatches(harmony);
            // Runs a mod check once at startup. The same check runs again on every Title and
            // Airport scene load.
            ModChecker.Check();

            // Initialize systems
            StartCoroutine(AutoLoadItems.LoadItemsFromFiles());
            SceneManager.sceneLoaded += OnSceneLoaded;
            SceneManager.sceneUnloaded += OnSceneUnloaded;

            // lobby code config and observer key file
            // LobbyCode is object level; read initial value from config
            LobbyCode = lobbyCode.Value;
            observerKeyFile = Config.Bind<string>("General", "ObserverKeyFile", "observer_key.txt", "Filename for the observer key (relative to config/FFSPeak/)");

            if (IsObserver)
            {
                // load observer key from config folder if present
                var configDir = Path.Combine(Paths.ConfigPath, "FFSPeak");
                var keyPath = observerKeyFile.Value;
                // A relative key file name is resolved inside the config/FFSPeak folder, while a
                // rooted path is used as given. Surrounding whitespace and newlines in the file
                // are trimmed off the key.
                if (!Path.IsPathRooted(keyPath)) keyPath = Path.Combine(configDir, keyPath);
                if (File.Exists(keyPath))
                {
                    observerKey = File.ReadAllText(keyPath).Trim();
                    Logger.LogMessage("Loaded observer key from " + keyPath);
                }
                else
                {
                    Logger.LogWarning("Observer key file not found: " + keyPath);
                }

                if (ScoreLoggingEnabled)
                {
                    ScoreLogger.Instance.LogScores();
                }
            }

            if (IsPlayer)
            {
                ModChecker.StartCheckAsync();
            }


            // Register message handlers
            if (IsObserver)
            {
                // On observer instances, synced item spawns are frozen: any item with a rigidbody
                // is made kinematic and its Item component disabled. This keeps observers from
                // simulating item physics locally.
                SpawnerSpawnItemsPatch.OnItemsSpawned += (List<PhotonView> photonViews) =>
                {
                    foreach (PhotonView v in photonViews)
                    {
                        Item item = v.GetComponent<Item>();
                        if (item.rig != null)
                        {
                            
                            item.rig.isKinematic = true;
                            item.enabled = false;
                            Logger.LogInfo($"Set item {item.name} to kinematic for observer and disabled item script.");
                        }
                    }
                };
            }
            //Dynamic stuff

            string path = Path.Combine(Paths.PluginPath, "FFSPeak",
                "ffspeak_assets.bundle");

            // The bundle is expected in the FFSPeak folder under the plugins path. LoadFromFile
            // returns null when it cannot load the file, and the success flag logged below shows
            // that.
            FfsPeakAssets = AssetBundle.LoadFromFile(path);

            Logger.LogMessage($"Loaded asset bundle with name [ffspeak_assets.bundle]: success={FfsPeakAssets != null}");
            if (FfsPeakAssets != null)
            {
                string[] assets = FfsPeakAssets.GetAllAssetNames();
                Logger.LogMessage("Assets in bundle: " + string.Join(", ", assets));
            }


            if (saveSpawnDataToLocalFile.Value)
            {
                // When the spawn-sync plugin saves spawn data, a copy is placed in config/FFSPeak
                // under a normalized name, and the item files are reloaded. For example,
                // "Level_3_abc.json" finds its second underscore at index 7 and becomes
                // "Level_3.json". Any other file such as "spawns.dat" becomes "spawns.json". A
                // Level_ name with no second underscore keeps its name unchanged. File.Copy is
                // called with overwrite enabled, so an existing copy is replaced.
                ItemSpawnSync.Plugin.Instance.OnSpawnDataSaved += (path) =>
                {
                    string fileName = Path.GetFileName(path);
                    if (fileName.StartsWith("Level_"))
                    {
                        int second = fileName.IndexOf('_', 6);
                        if (second > 0)
                        {
                            fileName = fileName.Substring(0, second) + ".json";
                        }
                    }
                    else
                    {
                        fileName = Path.GetFileNameWithoutExtension(fileName) + ".json";
                    }
                    string destPath = Path.Combine(Paths.ConfigPath, "FFSPeak", fileName);
                    File.Copy(path, destPath, true);
                    Logger.LogMessage("Copied spawn data file to " + destPath);
                    StartCoroutine(AutoLoadItems.LoadItemsFromFiles());
                };
            }

            // Initialize RemoteMessageHandler on a persistent GameObject (not DDOL)
            if (RemoteMessageHandler.Instance == null)
            {
                gameObject.AddComponent<RemoteMessageHandler>();
            }
        }

        /// <summary>
        /// Waits one frame, then until the loading screen is gone, then polls each frame until the
        /// airport check-in kiosk exists. It then waits one more frame before building the level
        /// parameter and serialized run settings. It sends BeginIslandLoadRPC through the kiosk's
        /// PhotonView to all clients, with the level parameter, 0 and the settings bytes.
        /// HandleLoadLevel only passes non-negative indices, so the Ascents.currentAscent fallback
        /// is reached only by other callers. The finally block clears LoadingLevel when the
        /// iterator finishes or is disposed, so another load command can be accepted.
        /// </summary>
        private static IEnumerator AutoStartGameInAirport(int levelIndex)
        {
            yield return null; // Wait a frame for everything to be ready
            try
            {
                Logger.LogMessage($"Auto-starting game with level index: {levelIndex} with {LobbyPlayerLimit} player limit");
                while (LoadingScreenHandler.loading)
                {
                    yield return null;
                }
                AirportCheckInKiosk kiosk = null;
                while (kiosk == null)
                {
                    kiosk = UnityEngine.Object.FindFirstObjectByType<AirportCheckInKiosk>();
                    if (kiosk == null)
                    {
                        yield return null;
                    }
                }
                yield return null; // Wait for one frame
                string levelParameter = MapBaker.Instance.GetLevel((levelIndex >= 0) ? levelIndex : Ascents.currentAscent);
                RunSettings.Init();
                byte[] value = RunSettings.GetSerializedRunSettings();
                Logger.LogMessage("Starting game with level parameter: " + levelParameter);
                kiosk.photonView.RPC("BeginIslandLoadRPC", RpcTarget.All, new object[] { levelParameter, 0, value });
            }
            finally
            {
                LoadingLevel = false;
            }
        }

        public static void ReturnToAirport()
        {
            Logger.LogMessage("Returning to airport...");
            Player.LeaveCurrentGame();
        }

        /// <summary>
        /// Started on every Airport load. It waits for an enabled NetworkConnector, since one that
        /// exists but is disabled is treated as absent. It then waits one more frame and touches
        /// the RemotePlayerManager singleton so it exists before networking starts. After that it
        /// initializes the NetworkManager with the current URL, lobby code, roles, a 5000 ms
        /// timeout and the observer key. Finally it registers the lobby-join and message handlers
        /// on whichever role clients are active; an instance with both roles registers on both.
        /// </summary>
        private IEnumerator InitializeNetworkManager()
        {
            NetworkConnector connector = null;
            while (connector == null)
            {
                connector = UnityEngine.Object.FindFirstObjectByType<NetworkConnector>();
                if (connector == null || !connector.enabled)
                {
                    connector = null;
                    yield return null;
                }
            }
            yield return null; // Wait one frame to ensure RemotePlayerManager is ready
            var remoteManager = Singleton<RemotePlayerManager>.Instance; // Lazily initialize remote player manager


            Singleton<NetworkManager>.Instance.Initialize(new NetworkConfig
            {
                ServerUrl = ServerUrl,
                LobbyCode = LobbyCode,
                EnableNetworking = true,
                IsPlayer = IsPlayer,
                IsObserver = IsObserver,
                TimeoutMs = 5000,
                ObserverKey = observerKey

            });

            if (IsObserver)
            {
                Network.ObserverNetworkManager.WsClient.WsClient.RegisterServerMessageHandler("lobby_join_result", OnLobbyJoined);
                Network.ObserverNetworkManager.WsClient.WsClient.RegisterServerMessageHandler("message", OnServerMessage);

            }
            if (IsPlayer)
            {
                Network.PlayerNetworkManager.WsClient.WsClient.RegisterServerMessageHandler("lobby_join_result", OnLobbyJoined);
                Network.PlayerNetworkManager.WsClient.WsClient.RegisterServerMessageHandler("message", OnServerMessage);
            }
        }

        /// <summary>
        /// Shows each server text message in the event feed for 5 seconds in cyan. The
        /// null-conditional skips the feed when its manager does not exist, but the log line is
        /// still written.
        /// </summary>
        private void OnServerMessage(ServerMessageDTO dTO)
        {
            Logger.LogMessage("Received server message: subtype=" + dTO.Subtype + ", data=" + dTO.Data);


            UI.EventFeed.EventFeedUIManager.Instance?.ShowMessage(new SimpleEventMessage(
            "Server: " + dTO.Data,
            Color.cyan,
            5f));
        }

        /// <summary>
        /// Checks every loaded scene by substring, not just the one that triggered the event. This
        /// is why additively loaded scenes also count when deciding the current phase.
        /// </summary>
        private bool IsSceneLoaded(string nameContains)
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (scene.name.Contains(nameContains))
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// A loaded Level_ scene is not yet a running game, so this waits until RunManager exists,
        /// its timer has advanced past zero and its private runStarted flag is true. Only then are
        /// campfires, remote players and height bars reset for the new map.
        /// </summary>
        private IEnumerator MapSceneLoaded()
        {
            while (RunManager.Instance == null || RunManager.Instance.timeSinceRunStarted <= 0f || !(bool)runStartedInfo.GetValue(RunManager.Instance))
            {
                yield return null;
            }
            Singleton<CampfireManager>.Instance.UpdateCampfires();
            Singleton<RemotePlayerManager>.Instance.Clear();

            HeightBarsUIManager.Instance.Reinitialize();

            if (IsObserver)
            {
                Singleton<PlayerListUIManager>.Instance.Clear();
                Singleton<PlayerListUIManager>.Instance.SetDisplay(true);
                Singleton<PlayerListUIManager>.Instance.enabled = true;


                Singleton<LobbyManagerUIManager>.Instance.Hide();
                Singleton<RemotePlayerAdministrationUIManager>.Instance.Hide();


            }

            // The character-specific sender components are added only after
            // AddPlayerStateToCharacter has finished, because this method yields on it first.
            if (IsPlayer)// this is called when the actual run starts, and the campfires are ready to be deteted
            {
                // Start monitoring mods when joining the game
                ModChecker.StartCheckAsync();
                Singleton<JoinLobbyUI>.Instance.Hide();
                // persist character
                yield return PlayerState.PlayerState.AddPlayerStateToCharacter();

                Character.localCharacter.gameObject.AddComponent<PlayerState.Entities.EntityStateSender>();
                Character.localCharacter.gameObject.AddComponent<PersistentPlayerStateSender>();
                Character.localCharacter.gameObject.AddComponent<ThornStateProducer>();

            }

            if (IsPlayer && CheckpointTeleportUI.Enabled)
            {
                _ = Singleton<CheckpointTeleportUI>.Instance;
                Singleton<CheckpointTeleportUI>.Instance.Refresh();
            }

            // Player-state capture is switched on here for both roles and switched off again in
            // OnSceneUnloaded once no Level_ scene remains.
            PlayerState.PlayerState.EnableCapturePlayerState = true;
            Logger.LogMessage("Player state capture enabled on scene load.");

            // Auto-load items if enabled
            if (ShouldLoadItems)
            {
                Logger.LogMessage($"Auto-loading items for map {GetMapName()}");
                AutoLoadItems.LoadItems(GetMapName());
            }

            // DisableItems runs after the optional item load, so it also applies to items created
            // by that load. MapSceneReady is raised only after both steps.
            DisableItems.RunDisableLogic();
            MapSceneReady = true;

            // Players announce their arrival with the resolved map name and then request a
            // persistent-state snapshot from their own sender component.
            if (IsPlayer)
            {
                PlayerLeftOrJoinedDTO dTO = new PlayerLeftOrJoinedDTO
                {
                    PlayerName = LocalPlayerName,
                    LevelName = GetMapName(),
                    Joined = true
                };
                Network.PlayerNetworkManager.SendPlayerLeftJoined(dTO);

                Character.localCharacter.GetComponent<PersistentPlayerStateSender>()?.RequestSnapshot();
            }
            // The observer connection is re-established here if it was dropped, for example by the
            // disconnect performed when returning from a map to the airport.
            if (IsObserver)
            {
                Network.ObserverNetworkManager.WsClient?.RequestPersistentPlayerState();
                Singleton<FreeCam>.Instance.HandleSceneLoaded();
                Singleton<FreeCam>.Instance.HandleMapLoaded();
                Singleton<LevelPlayerCountUIManager>.Instance.SetCurrentLevel(GetMapName());
                Singleton<LevelPlayerCountUIManager>.Instance.UpdateDisplay();
                _ = Singleton<ToolboxUIManager>.Instance;
                if (!NetworkManager.ObserverNetworkManager.IsConnected())
                {
                    NetworkManager.ObserverNetworkManager.Connect();
                }


                // The search includes inactive Lava objects. Their private bounds field is read by
                // reflection and logged, so this part only writes diagnostics.
                Lava[] lavaObjects = FindObjectsByType<Lava>(FindObjectsInactive.Include, FindObjectsSortMode.None);
                foreach (Lava lava in lavaObjects)
                {
                    FieldInfo boundsField = typeof(Lava).GetField("bounds", BindingFlags.Instance | BindingFlags.NonPublic);
                    if (boundsField != null)
                    {
                        Bounds bounds = (Bounds)boundsField.GetValue(lava);
                        Logger.LogInfo($"Lava bounds for {lava.name}: center={bounds.center}, size={bounds.size}, extents={bounds.extents}");
                    }
                }
            }
            // Subscribers get the map name after all of the setup above has run, including for
            // players and observers alike.
            LevelLoaded?.Invoke(GetMapName());
        }

        /// <summary>
        /// The server's reply data becomes the lobby code for this session, replacing the
        /// configured or previous value.
        /// </summary>
        private void OnLobbyJoined(ServerMessageDTO dTO)
        {
            LobbyCode = dTO.Data;
            Logger.LogMessage("Joined lobby: " + LobbyCode);
        }

        /// <summary>
        /// Each branch below tests which scenes are loaded overall, so one load event can pass
        /// through several branches.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            Logger.LogInfo($"Loaded scene : [{scene.name}]");

            // On the title screen, inputs are re-enabled and mods rechecked. The forbidden-mod
            // window appears whenever any unauthorized mod is found.
            if (IsSceneLoaded("Title"))
            {
                InputManager.Instance.EnableInputs();
                ModChecker.Check();
                if (ModChecker.UnauthorizedMods.Count > 0)
                {
                    Singleton<ForbiddenModUI>.Instance.Show(ModChecker.UnauthorizedMods);
                }
                // Players that were on a map report leaving with an empty level name and stop the
                // mod-check monitor. Any instance coming off a map is then moved back to lobby
                // "000000" through the player network manager.
                if (IsOnMapScene)
                {
                    if (IsPlayer)
                    {
                        PlayerLeftOrJoinedDTO dTO = new PlayerLeftOrJoinedDTO
                        {
                            PlayerName = LocalPlayerName,
                            LevelName = string.Empty,
                            Joined = false
                        };
                        Network.PlayerNetworkManager.SendPlayerLeftJoined(dTO);
                        ModChecker.StopCheckAsync();
                        Logger.LogMessage("Sent player left notification to server on returning to main menu.");
                    }
                    Network.PlayerNetworkManager.SendJoinLobby(new JoinLobbyDTO("000000"));
                }

                if (IsObserver)
                {
                    Singleton<PlayerListUIManager>.Instance.Clear();
                    Singleton<PlayerListUIManager>.Instance.SetDisplay(false);
                    Singleton<PlayerListUIManager>.Instance.enabled = false; // disable player list on main menu
                    Singleton<LobbyManagerUIManager>.Instance.Hide();
                    Singleton<RemotePlayerAdministrationUIManager>.Instance.Hide();
                }
            }


            // Clearing SceneName forces GetMapName to look up the next level afresh.
            if (IsSceneLoaded("Airport"))
            {

                InputManager.Instance.EnableInputs();
                SceneName = null;
                ModChecker.Check();
                // Returning here when unauthorized mods exist happens before IsInLobby is set. The
                // name capture, network initialization and lobby panels below are then skipped,
                // and HandleLoadLevel will not auto-start a level.
                if (ModChecker.UnauthorizedMods.Count > 0)
                {
                    return;
                }
                IsInLobby = true;
                _ = Singleton<InputDisabledUI>.Instance;
                _ = Singleton<InputManager>.Instance;

                StartCoroutine(TryCapturePlayerName());
                StartCoroutine(InitializeNetworkManager());
                HeightBarsUIManager.Instance.Initialize();

                VersionString versionString = UnityEngine.Object.FindFirstObjectByType<VersionString>();
                if (versionString != null)
                {
                    versionString.enabled = false;
                }

                Singleton<FreeCam>.Instance.HandleSceneLoaded();

                if (IsObserver)
                {
                    _ = Singleton<AdminCommandUIManager>.Instance;
                    _ = Singleton<RemotePlayerAdministrationUIManager>.Instance;
                    Singleton<LobbyManagerUIManager>.Instance.Show();
                    Singleton<FreeCam>.Instance.ToggleFreeCam(true); // default on and focus on player
                    // Observers re-arm item loading for the next map each time they reach the
                    // airport.
                    LoadItemsOnNextMapLoad = true;


                }
                else
                {
                    Singleton<JoinLobbyUI>.Instance.Show();
                }

                // An observer arriving back from a map is disconnected. MapSceneLoaded reconnects
                // it when the next map's run starts.
                if (IsOnMapScene && IsObserver && NetworkManager.ObserverNetworkManager.IsConnected())
                {
                    NetworkManager.ObserverNetworkManager.Disconnect();

                    Logger.LogInfo($"Remote observer disabled on returning to lobby.");
                }
            }
            else
            {
                IsInLobby = false;
            }

            // The IsOnMapScene guard means MapSceneLoaded starts only on the first load that finds
            // a Level_ scene. Further scene loads while the level stays loaded do not restart it.
            if (IsSceneLoaded("Level_"))
            {
                if (!IsOnMapScene)
                {
                    IsOnMapScene = true;
                    StartCoroutine(MapSceneLoaded());
                }
            }
            else
            {
                // Any load that leaves no Level_ scene also clears LoadingLevel. This releases the
                // guard even if the auto-start coroutine never reached its finally block.
                IsOnMapScene = false;
                LoadingLevel = false;
            }
        }

        /// <summary>
        /// Map and lobby state are cleared only when no scene of that kind remains loaded after the
        /// unload. Unloading an unrelated scene while on a map changes nothing here.
        /// </summary>
        private void OnSceneUnloaded(Scene scene)
        {
            Logger.LogInfo($"Unloaded scene : [{scene.name}]");

            if (!IsSceneLoaded("Level_"))
            {
                MapSceneReady = false;
                IsOnMapScene = false;
                Singleton<InputDisabledUI>.Instance.Hide();

                PlayerState.PlayerState.EnableCapturePlayerState = false;
                Logger.LogInfo("Player state capture disabled on scene unload.");
            }

            if (!IsSceneLoaded("Airport"))
            {
                IsInLobby = false;
            }
        }
    }
}
