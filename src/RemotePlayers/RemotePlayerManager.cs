/*
 * Keeps one RemotePlayerData per player name for the current lobby and feeds it from network
 * handlers, most of which drop messages from other lobbies and messages about the local player.
 * Incoming player states create entries on demand. On an observer in a map scene, they also start
 * a coroutine that spawns a visual character and links it back to its entry by name. Selecting a
 * player by name drives the highlight, the camera target, hide-others filtering and a network
 * notice. Update reads hotkeys and, on throttled timers, pushes camera distance and world-item
 * visibility to the tracked players.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using FFSPeak.CameraSystem;
using FFSPeak.Keybinds;
using FFSPeak.Network;
using FFSPeak.Patches;
using FFSPeak.UI.AdminConsole;
using FFSPeak.UI.EventFeed;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.RemotePlayers;

public class RemotePlayerManager : Singleton<RemotePlayerManager>
{
    /// <summary>
    /// The NameVisibility hotkey in Update cycles these in order: All to CloseOnly to None, then
    /// back to All.
    /// </summary>
    public enum PlayerNameVisibilityMode : int
    {
        All,
        CloseOnly,
        None,
    }
    
    /// <summary>
    /// Interval in seconds between camera-distance passes in Update. Update resets its timer to
    /// zero rather than subtracting the interval, so any overshoot is dropped and the real period
    /// runs slightly longer than this value.
    /// </summary>
    public const float DISTANCE_UPDATE_INTERVAL = 0.1f;
    public const float ITEM_VISIBILITY_UPDATE_INTERVAL = 0.2f;
    public const float STALE_PLAYER_TIMEOUT_SECONDS = 30.0f;

    /// <summary>
    /// When true, UpdatePlayersVisibility shows only the selected player, and Update's periodic
    /// passes touch only that player.
    /// </summary>
    public bool HideOthersActive { get; set; } = false;
    public Player? LocalPlayer { get; private set; } = null;
    
    private float distanceUpdateTimer = 0f;
    /// <summary>
    /// Cached once in Initialize and used only to decide whether OnPlayerState spawns visuals;
    /// Update reads Plugin.IsObserver directly instead.
    /// </summary>
    private bool isObserver = false;
    private float itemVisibilityUpdateTimer = 0f;

    /// <summary>
    /// Keyed by player name. Entries are added only by GetOrCreatePlayer, and each one is also
    /// appended to remotePlayersList, so both collections must be changed together.
    /// </summary>
    private ConcurrentDictionary<string, RemotePlayerData> remotePlayers = [];
    /// <summary>
    /// Mirrors the dictionary's values so that Update can walk players by index. RemoveRemotePlayer
    /// and Clear keep it in step.
    /// </summary>
    private readonly List<RemotePlayerData> remotePlayersList = [];
    private BepInEx.Logging.ManualLogSource logger;
    
    public PlayerNameVisibilityMode PlayerNameVisibility { get; set; } = PlayerNameVisibilityMode.All;

    /// <summary>
    /// Cached entry for selectedPlayerName. It can be null while a name is still selected, for
    /// example when the player had no entry yet or was removed. Update re-resolves it lazily while
    /// hide-others is on.
    /// </summary>
    private RemotePlayerData? selectedPlayerData = null;
    private string? selectedPlayerName = null;
    
    /// <summary>
    /// Waits until the end of the frame so that this write lands after the frame's other Update and
    /// LateUpdate code. An empty or null selection leaves the text as it was.
    /// </summary>
    private IEnumerator UpdateSpectatingNameTextNextFrame()
    {
        yield return new WaitForEndOfFrame();
        if (!string.IsNullOrEmpty(selectedPlayerName))
        {
            var guiManager = GUIManager.instance;
            guiManager.spectatingNameText.text = selectedPlayerName;
        }
    }

    public string? SelectedPlayerName
    {
        get => selectedPlayerName;
        set
        {
            // Assigning the same name again does nothing, so no repeat network send, event or
            // visibility pass happens.
            if (selectedPlayerName != value)
            {
                Plugin.Logger.LogInfo($"Changing selected player: {selectedPlayerName} → {value}");
                
                // The old entry is found again by name, so if that player was already removed,
                // GetPlayer returns null and nothing is unhighlighted.
                if (selectedPlayerName != null)
                {
                    Plugin.Logger.LogInfo($"Deselecting previous player: {selectedPlayerName}");
                    var prevPlayerData = GetPlayer(selectedPlayerName);
                    prevPlayerData?.SetSelected(false);
                } 
                
                selectedPlayerName = value;

                if (selectedPlayerName != null)
                {
                    Plugin.Logger.LogInfo($"Selecting new player: {selectedPlayerName}");
                    var newPlayerData = GetPlayer(selectedPlayerName);
                    if (newPlayerData != null)
                    {
                        newPlayerData.SetSelected(true);
                        selectedPlayerData = newPlayerData;
                    }
                    else
                    {
                        selectedPlayerData = null;
                    }
                } 
                else 
                {
                    selectedPlayerData = null;
                }

                Plugin.Logger.LogInfo($"Selected player changed: {selectedPlayerName}");
                // Subscribers get the new name, or null on a clear, after the cached data is
                // updated but before the network send, visibility pass and camera change.
                OnSelectedPlayerChanged?.Invoke(selectedPlayerName);
                Plugin.Logger.LogInfo($"Invoked OnSelectedPlayerChanged event for: {selectedPlayerName}");
                
                NetworkManager.ObserverNetworkManager?.SendSelectPlayer(selectedPlayerName);
                
                // The name may be null here. With hide-others on, no entry's name equals null, so
                // every spawned visual is hidden.
                Singleton<RemotePlayerManager>.Instance.UpdatePlayersVisibility(selectedPlayerName!);

                // The camera target becomes null when the selection has no spawned visual.
                MainCameraMovement.specCharacter = selectedPlayerData?.VisualPlayer?.CharacterComponent;
                Plugin.Logger.LogInfo($"Updated MainCameraMovement.specCharacter to: {MainCameraMovement.specCharacter?.name}");

                StartCoroutine(UpdateSpectatingNameTextNextFrame());
            }
        }
    }

    public event Action<string?>? OnSelectedPlayerChanged;

    private string? localPlayerName => Plugin.LocalPlayerName;

    /// <summary>
    /// Set by GetOrCreatePlayer when the created name matches the local name. This only happens
    /// through paths that don't filter out the local player, such as OnPlayerRunState,
    /// HandlePlayerJoined and HandleUnauthorizedMod.
    /// </summary>
    public RemotePlayerData? LocalPlayerData {get; private set; } = null;

    /// <summary>
    /// Holds names that have a spawn coroutine in flight. OnPlayerState uses it to avoid starting a
    /// second spawn, and the visibility passes skip these half-linked players. The spawn callback
    /// removes the name after linking or discarding the visual.
    /// </summary>
    internal HashSet<string> SpawningRemotePlayers { get; set; } = new HashSet<string>();

    /// <summary>
    /// Holds the last customization received for each name, so it can be applied once the visual
    /// appears. Clear does not empty it, so a player who is spawned again gets the stored look
    /// back.
    /// </summary>
    Dictionary<string, PlayerCustomizationDTO> waitingCustomizations = [];

    /// <summary>
    /// Destroys every spawned visual, empties both collections, then resets the campfire progress
    /// cache and rebuilds the campfire cache, in that order. The selection fields are left
    /// untouched.
    /// </summary>
    public void Clear()
    {
        foreach (var remotePlayer in remotePlayers.Values)
        {
            if (remotePlayer?.VisualPlayer != null)
            {
                UnityEngine.Object.Destroy(remotePlayer.VisualPlayer.gameObject);
            }
        }
        remotePlayers.Clear();
        remotePlayersList.Clear();
        RemotePlayerData.ResetCampfireProgressCache();
        RemotePlayerData.RebuildCampfireCache();
        Plugin.Logger.LogMessage("RemotePlayerManager cleared all remote players");
    }

    public IEnumerable<RemotePlayerData> GetAllPlayers() => remotePlayers.Values;

    /// <summary>
    /// Linear scan matching the visual's Character component. Entries without a visual can never
    /// match, and a null character returns immediately.
    /// </summary>
    public RemotePlayerData? GetDataFromRemoteCharacter(Character character)
    {
        if (character == null) return null;
        
        foreach (var playerData in remotePlayers.Values)
        {
            if (playerData?.VisualPlayer != null && playerData.VisualPlayer.CharacterComponent == character)
            {
                return playerData;
            }
        }
        
        return null; 
    }

    /// <summary>
    /// Same scan as GetDataFromRemoteCharacter, but it returns the visual component instead of the
    /// data entry.
    /// </summary>
    public RemotePlayer? GetFromRemoteCharacter(Character character)
    {
        if (character == null) return null;
        
        foreach (var playerData in remotePlayers.Values)
        {
            if (playerData?.VisualPlayer != null && playerData.VisualPlayer.CharacterComponent == character)
            {
                return playerData.VisualPlayer;
            }
        }
        return null; 
    }

    /// <summary>
    /// The handlers rely on this to register players on first contact. A null name makes the
    /// concurrent dictionary throw ArgumentNullException, which the callers' catch blocks log.
    /// </summary>
    public RemotePlayerData? GetOrCreatePlayer(string playerName)
    {        
        if (!remotePlayers.TryGetValue(playerName, out var player))
        {           
            player = new RemotePlayerData(playerName);
            remotePlayers[playerName] = player;
            remotePlayersList.Add(player);
            
            // The local player's entry is remembered separately but is still stored and counted
            // like any other entry.
            if (playerName == localPlayerName)
            {
                LocalPlayerData = player;
            }
        }
        
        return player;
    }

    public RemotePlayerData? GetPlayer(string playerName)
    {
        if (!remotePlayers.TryGetValue(playerName, out var player))
        {
            return null;
        }
        
        return player;
    }

    /// <summary>
    /// Counts every entry, including players with no spawned visual and any local entry.
    /// </summary>
    public int GetRemotePlayerCount()
    {
        return remotePlayers.Count;
    }

    /// <summary>
    /// A join message creates or resets the entry. A leave message only clears the level, so the
    /// entry and its visual stay until OnPlayerDisconnect removes them.
    /// </summary>
    public void HandlePlayerJoined(PlayerLeftOrJoinedDTO? joined)
    {
        try
        {
            if (joined == null) return;

            if (joined.LobbyCode != Plugin.LobbyCode) return;

            if (joined.Joined)
            {
                var playerData = GetOrCreatePlayer(joined.PlayerName);
                if (playerData == null) return;

                // OnGameEvent compares affliction events against this level, so it must be set
                // before such events arrive.
                playerData.CurrentLevel = joined.LevelName;
                playerData.ResetStateTiming();
                playerData.ClearAfflictionVisuals();
                playerData.ClearTriggeredEvents();
                playerData.VisualPlayer?.ClearAllItems();

                logger.LogMessage($"Player {joined.PlayerName} joined level '{joined.LevelName}'.");
                EventFeedUIManager.Instance?.ShowMessage($"{joined.PlayerName} joined {joined.LevelName}", Color.green);
            }
            else
            {
                // Uses TryGetValue rather than GetOrCreatePlayer, so a leave message for an
                // unknown name creates no entry.
                if (remotePlayers.TryGetValue(joined.PlayerName, out var playerData))
                {
                    playerData.CurrentLevel = null;
                    playerData.ClearAfflictionVisuals();
                }
                EventFeedUIManager.Instance?.ShowMessage($"{joined.PlayerName} left {joined.LevelName}", Color.yellow);
            }
        }
        catch (Exception ex)
        {
            logger.LogError($"Error handling player_left_joined for {joined?.PlayerName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Affliction and relay events are handled on the data entry. Every other event type goes to
    /// the visual and is silently dropped if none has spawned yet.
    /// </summary>
    public void OnGameEvent(GameEventDTO? gameEvent)
    {
        try
        {
            if (gameEvent == null) return;
            if (gameEvent.LobbyCode != Plugin.LobbyCode) return;
            var playerName = gameEvent.PlayerName;

            if (playerName == localPlayerName) return;

            var playerData = GetOrCreatePlayer(playerName);
            if (playerData == null) return;

            if (gameEvent.EventType == "affliction_applied" || gameEvent.EventType == "affliction_removed")
            {
                // An empty level accepts events from any level. For example, with CurrentLevel
                // "A", an event for level "B" is dropped, while a player with no level recorded
                // takes it.
                if (!string.IsNullOrEmpty(playerData.CurrentLevel) && gameEvent.LevelName != playerData.CurrentLevel)
                {
                    return; // Still ignore if we know the player is in a different level
                }
                
                // A null Data yields null here and is skipped. Data that isn't a JToken throws
                // InvalidCastException, which the catch below logs.
                var afflictionDto = ((Newtonsoft.Json.Linq.JToken)gameEvent.Data)?.ToObject<AfflictionVisualEventDTO>();
                if (afflictionDto != null)
                {
                    playerData.ApplyAfflictionVisualChange(afflictionDto.AfflictionType, gameEvent.EventType == "affliction_removed");
                }
                return;
            }
            else if (gameEvent.EventType == "relay_triggered")
            {
                var triggeredEventDTO = ((Newtonsoft.Json.Linq.JToken)gameEvent.Data)?.ToObject<TriggeredEventDTO>();
                if (triggeredEventDTO != null)
                {
                    // The trigger is recorded one second later by a coroutine on
                    // GameUtils.instance rather than on this manager.
                    GameUtils.instance.StartCoroutine(DelayedRecordTriggerEvent(playerData, triggeredEventDTO.PhotonViewId, triggeredEventDTO.ChildIndex));
                }
                return;
            }

            playerData.VisualPlayer?.HandleGameEvent(gameEvent);
        }
        catch (Exception ex)
        {
            logger.LogError($"Error processing game event ({gameEvent?.EventType}) for {gameEvent?.PlayerName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Item changes only reach the visual, so they are lost for players who have no visual yet.
    /// </summary>
    public void OnItemChange(ItemChangeDTO? itemChange)
    {
        try
        {
            if (itemChange == null) return;
            if (itemChange.LobbyCode != Plugin.LobbyCode) return;
            var playerName = itemChange.PlayerName;

            if (playerName == localPlayerName) return;

            var playerData = GetOrCreatePlayer(playerName);
            if (playerData == null) return;

            playerData.VisualPlayer?.HandleItemChange(itemChange);
        }
        catch (Exception ex)
        {
            logger.LogError($"Error processing item change for {itemChange.PlayerName}: {ex.Message}\n {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Constructed items go straight to the player's WorldItemTracker, whether or not a visual
    /// exists.
    /// </summary>
    public void OnItemConstructed(ItemConstructedDTO? itemConstructed)
    {
        try
        {
            if (itemConstructed == null) return;
            if (itemConstructed.LobbyCode != Plugin.LobbyCode) return;
            var playerName = itemConstructed.PlayerName;

            if (playerName == localPlayerName) return;

            var playerData = GetOrCreatePlayer(playerName);
            if (playerData == null) return;

            playerData.WorldItemTracker.HandleItemConstructed(itemConstructed);
        }
        catch (Exception ex)
        {
            logger.LogError($"Error processing item constructed for {itemConstructed.PlayerName}: {ex.Message}");
        }
    }

    public void OnItemState(ItemStateDTO? itemState)
    {
        try
        {
            if (itemState == null) return;
            if (itemState.LobbyCode != Plugin.LobbyCode) return;
            var playerName = itemState.PlayerName;

            if (playerName == localPlayerName) return;

            var playerData = GetOrCreatePlayer(playerName);
            if (playerData == null) return;

            playerData.WorldItemTracker.HandleItemState(itemState);
        }
        catch (Exception ex)
        {
            logger.LogError($"Error processing item state for {itemState.PlayerName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Each state goes through OnPlayerState with its own try block, so one bad entry doesn't stop
    /// the rest of the batch.
    /// </summary>
    public void OnNearbyPlayersReceived(PlayerStateDTO[]? players)
    {
        if (players == null || players.Length <= 0) return;

        logger.LogDebug($"Processing {players.Length} nearby players");
        foreach (var playerState in players)
        {            
            OnPlayerState(playerState);
        }
    }

    /// <summary>
    /// Unlike most handlers, this one does no lobby check before storing the customization.
    /// </summary>
    public void OnPlayerCustomization(PlayerCustomizationDTO? customization)
    {
        if (customization == null) return;
        var playerName = customization.PlayerName;
        if (playerName == localPlayerName) return;

        SetRemotePlayerCustomization(customization);
    }

    public void OnPlayerDisconnect(string? playerName)
    {
        try
        {
            if (String.IsNullOrEmpty(playerName) || playerName == localPlayerName) return;

            logger.LogMessage($"Handling player disconnect notification: {playerName}");
            RemoveRemotePlayer(playerName);
        }
        catch (Exception ex)
        {
            logger.LogError($"Error processing player disconnect for {playerName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Only events from the currently selected player are acted on. They are replayed locally: an
    /// eruption is spawned, or a relay child is triggered.
    /// </summary>
    public void OnPlayerEvent(PlayerEventDTO? playerEvent)
    {
        try
        {
            if (playerEvent == null || playerEvent.Data == null) return;
            if (playerEvent.LobbyCode != Plugin.LobbyCode) return;

            if (string.IsNullOrEmpty(SelectedPlayerName) || playerEvent.PlayerName != SelectedPlayerName) return;

            if (playerEvent.EventType == "eruption_spawned")
            {
                var spawnedEruptionDTO = ((Newtonsoft.Json.Linq.JToken)playerEvent.Data).ToObject<EruptionSpawnedDTO>();
                HandleEruptionSpawned(spawnedEruptionDTO);
            }
            else if (playerEvent.EventType == "relay_triggered")
            {
                var triggeredEventDTO = ((Newtonsoft.Json.Linq.JToken)playerEvent.Data).ToObject<TriggeredEventDTO>();
                HandleSelectedRelayTriggered(triggeredEventDTO);
            }
            else
            {
                logger.LogDebug($"Ignored unknown player event type: {playerEvent.EventType}");
            }
        }
        catch (Exception ex)
        {
            logger.LogError($"Error processing player event ({playerEvent?.EventType}) for {playerEvent?.PlayerName}: {ex.Message}");
        }
    }

    /// <summary>
    /// This handler has no local-player filter, so it can create the entry that becomes
    /// LocalPlayerData.
    /// </summary>
    public void OnPlayerRunState(PlayerRunStateDTO? runState)
    {
        try
        {
            if (runState == null) return;
            
            Plugin.Logger.LogInfo($"Received player run state for lobby: {runState.LobbyCode}");
            if (runState.LobbyCode != Plugin.LobbyCode) return;
            var playerName = runState.PlayerName;

            var playerData = GetOrCreatePlayer(playerName);
            if (playerData == null) return;

            playerData.UpdateFromRunState(runState);
        }
        catch (Exception ex)
        {
            logger.LogError($"Error processing player run state update for {runState.PlayerName}: {ex.Message} {ex.StackTrace}");
        }
    }

    /// <summary>
    /// Every state updates the entry. A visual is spawned only on an observer, for a player with no
    /// visual, no spawn already pending, and only while a map scene is loaded.
    /// </summary>
    public void OnPlayerState(PlayerStateDTO? playerState)
    {
        try
        {
            if (playerState == null) return;
            if (playerState.LobbyCode != Plugin.LobbyCode) return;
            var playerName = playerState.PlayerName;

            if (playerName == localPlayerName) return;

            var playerData = GetOrCreatePlayer(playerName);
            if (playerData == null) return;

            playerData.UpdateFromState(playerState);

            if (isObserver && playerData.VisualPlayer == null && !SpawningRemotePlayers.Contains(playerName))
            {
                // Returns without marking the player as spawning, so a later state that arrives on
                // a map scene tries again.
                if (!Plugin.IsOnMapScene) return;
                
                // The name is marked before the coroutine starts, so another state that arrives
                // before the spawn finishes cannot start a second one.
                SpawningRemotePlayers.Add(playerName);
                // LatestState was just stored by UpdateFromState above, which is what the
                // null-forgiving operator depends on.
                StartCoroutine(SpawnRemotePlayer(playerData.LatestState!));
            }
        }
        catch (Exception ex)
        {
            logger.LogError($"Error processing player state update for {playerState.PlayerName}: {ex.Message}");
        }
    }

    /// <summary>
    /// The empty-name check stops the dictionary from throwing on a null key.
    /// </summary>
    public void OnPersistentPlayerState(Protocol.Protobuf.EntityStateBatch? batch)
    {
        if (batch == null || batch.LobbyCode != Plugin.LobbyCode || string.IsNullOrEmpty(batch.PlayerName) || batch.PlayerName == localPlayerName) return;
        GetOrCreatePlayer(batch.PlayerName)?.ApplyPersistentState(batch);
    }

    public void OnRopeSync(RopeSyncDTO? ropeSync)
    {
        try
        {
            if (ropeSync == null) return;
            if (ropeSync.LobbyCode != Plugin.LobbyCode) return;
            var playerName = ropeSync.PlayerName;

            if (playerName == localPlayerName) return;

            var playerData = GetOrCreatePlayer(playerName);
            if (playerData == null) return;
            playerData.WorldItemTracker.HandleRopeSync(ropeSync);
        }
        catch (Exception ex)
        {
            logger.LogError($"Error processing rope sync for {ropeSync.PlayerName}: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes the entry from both collections and destroys its visual. A removed selected player
    /// keeps selectedPlayerName, and only the cached data is cleared.
    /// </summary>
    public void RemoveRemotePlayer(string playerName)
    {
        if (remotePlayers.TryRemove(playerName, out var player))
        {
            logger.LogMessage($"Removing remote player: {playerName}");
            remotePlayersList.Remove(player);
            if (ReferenceEquals(selectedPlayerData, player))
            {
                selectedPlayerData = null;
            }
            if (player.VisualPlayer != null)
            {
                UnityEngine.Object.Destroy(player.VisualPlayer.gameObject);
            }
        }
    }

    /// <summary>
    /// Hotkeys are read only on an observer, and not at all while a text field has focus, so typing
    /// cannot trigger them. The timed passes below run on every client.
    /// </summary>
    public void Update() 
    {
        if (Plugin.IsObserver && !CharacterInputPatch.TextFieldFocused)
        {
            // Hide-others can only be toggled while someone is selected.
            if (Keybindings.IsPressed(ShortcutAction.HideOthers) && !string.IsNullOrEmpty(SelectedPlayerName))
            {
                HideOthersActive = !HideOthersActive;
                
                UpdatePlayersVisibility(SelectedPlayerName);
            }

            if (Keybindings.IsPressed(ShortcutAction.NameVisibility))
            {
                PlayerNameVisibility = PlayerNameVisibility switch
                {
                    PlayerNameVisibilityMode.All => PlayerNameVisibilityMode.CloseOnly,
                    PlayerNameVisibilityMode.CloseOnly => PlayerNameVisibilityMode.None,
                    PlayerNameVisibilityMode.None => PlayerNameVisibilityMode.All,
                    _ => PlayerNameVisibility
                };
                UpdatePlayersNamesVisibility(PlayerNameVisibility);
            }

            // Holding either Ctrl key suppresses this, so a Ctrl combination on the same key
            // doesn't also toggle following.
            if (Keybindings.IsPressed(ShortcutAction.FollowPlayer) &&
                !UnityEngine.Input.GetKey(KeyCode.LeftControl) &&
                !UnityEngine.Input.GetKey(KeyCode.RightControl) &&
                !string.IsNullOrEmpty(SelectedPlayerName))
            {
                var playerData = GetPlayer(SelectedPlayerName);
                if (playerData != null && playerData.VisualPlayer != null)
                {
                    SpectatorCameraController.Instance.ToggleSpec(playerData.VisualPlayer);
                }
            }
        }   

        distanceUpdateTimer += Time.deltaTime;
        itemVisibilityUpdateTimer += Time.deltaTime;

        // Both timers keep accumulating across frames. A frame where neither is due returns early
        // without doing any work.
        var updateDistances = distanceUpdateTimer >= DISTANCE_UPDATE_INTERVAL;
        var updateItemVisibility = itemVisibilityUpdateTimer >= ITEM_VISIBILITY_UPDATE_INTERVAL;

        if (!updateDistances && !updateItemVisibility) return;

        if (updateDistances)
        {
            distanceUpdateTimer = 0f;
        }
        if (updateItemVisibility)
        {
            itemVisibilityUpdateTimer = 0f;
        }

        // The camera position is read only when a distance pass is due, because the
        // item-visibility pass doesn't use it.
        var camPosition = Vector3.zero;
        if (updateDistances)
        {
            camPosition = FreeCam.Instance.CameraPosition;
        }

        var playerCount = remotePlayersList.Count;

        // With hide-others on, only the selected player is updated. If the cached data is missing,
        // it is looked up again by name, which picks up players created after the selection.
        if (HideOthersActive)
        {
            var selected = selectedPlayerData;
            if (selected == null)
            {
                if (!string.IsNullOrEmpty(selectedPlayerName))
                {
                    selected = GetPlayer(selectedPlayerName);
                    selectedPlayerData = selected;
                }
            }

            // The timers were already reset above, so a tick with no resolvable selection is
            // skipped, not retried on the next frame.
            if (selected == null) 
                return;

            if (updateDistances)
                selected.VisualPlayer?.HandleDistanceFromCamera(camPosition);

            if (updateItemVisibility)
                selected.WorldItemTracker?.UpdateObjectVisibility();
        }
        else
        {
            // Walks the mirror list by index, using the count taken before the loop.
            for (int i = 0; i < playerCount; i++)
            {
                var playerData = remotePlayersList[i];
                if (updateDistances)
                {
                    playerData.VisualPlayer?.HandleDistanceFromCamera(camPosition);
                }
                if (updateItemVisibility)
                {
                    playerData.WorldItemTracker?.UpdateObjectVisibility();
                }
            }
        }
    }

    /// <summary>
    /// Skips players still spawning or without a visual. For example, with hide-others on and "A"
    /// selected, A is shown and B is hidden; with it off, every player is shown.
    /// </summary>
    public void UpdatePlayersVisibility(string selectedPlayerName)
    {
        foreach (var playerData in remotePlayers.Values)
        {
            if (playerData != null && !SpawningRemotePlayers.Contains(playerData.PlayerName) && playerData.VisualPlayer != null)
            {
                var showPlayer = !HideOthersActive || playerData.PlayerName == selectedPlayerName;
                playerData.ChangePlayerVisibility(showPlayer);
            }
        }
    }

    /// <summary>
    /// Applies the mode to every linked visual, skipping players still spawning.
    /// </summary>
    public void UpdatePlayersNamesVisibility(PlayerNameVisibilityMode visibilityMode)
    {
        foreach (var playerData in remotePlayers.Values)
        {
            if (playerData != null && !SpawningRemotePlayers.Contains(playerData.PlayerName) && playerData.VisualPlayer != null)
            {
                playerData.ChangePlayerNameVisibility(visibilityMode);
            }
        }
    }

    /// <summary>
    /// The logger must be assigned here before any handler logs. The local Player is filled in
    /// later by the polling coroutine.
    /// </summary>
    protected override void Initialize()
    {
        logger = Plugin.Logger;
        StartCoroutine(GetPlayerWhenReady());

        this.isObserver = Plugin.IsObserver;

        logger.LogMessage($"{nameof(RemotePlayerManager)} initialized (Observer: {isObserver})");
    }

    /// <summary>
    /// Needs both an entry and a visual. With no stored customization, TryGetValue leaves null, and
    /// null is passed on.
    /// </summary>
    private void CustomizePlayer(string playerName)
    {
        if (!remotePlayers.TryGetValue(playerName, out var playerData))
            return;
        if (playerData.VisualPlayer == null)
            return;

        waitingCustomizations.TryGetValue(playerName, out var customization);

        playerData.VisualPlayer.ApplyPlayerCustomization(customization);
    }

    private IEnumerator DelayedRecordTriggerEvent(RemotePlayerData playerData, int photonViewId, int childIndex)
    {
        yield return new WaitForSeconds(1f);
        playerData.RecordTriggeredEvent(photonViewId, childIndex);
    }

    /// <summary>
    /// Replays a relay trigger in the observer's world after bounds checks. For example, with three
    /// child objects, index 2 triggers and index 3 is rejected.
    /// </summary>
    private void HandleSelectedRelayTriggered(TriggeredEventDTO? dto)
    {
        if (dto == null || dto.PhotonViewId <= 0 || dto.ChildIndex < 0) return;
        if (dto.LobbyCode != Plugin.LobbyCode) return;

        var view = PhotonView.Find(dto.PhotonViewId);
        var relay = view != null ? view.GetComponent<TriggerRelay>() : null;
        if (relay == null) return;
        if (dto.ChildIndex >= relay.transform.childCount) return;

        relay.RPCA_Trigger(dto.ChildIndex);
    }

    /// <summary>
    /// Checks once per frame until the game's local player exists, then stores it in LocalPlayer.
    /// </summary>
    private IEnumerator GetPlayerWhenReady()
    {
        while (Player.localPlayer == null)
        {
            yield return null;
        }

        Plugin.Logger.LogMessage($"Local player found: {Player.localPlayer.name}");
        LocalPlayer = Player.localPlayer;
    }

    /// <summary>
    /// Clears the tracked players, destroying their visuals, before the base class teardown runs.
    /// </summary>
    protected override void OnDestroy()
    {
        Clear();
        base.OnDestroy();
    }

    /// <summary>
    /// Uses the first EruptionSpawner found in the scene as the source of the prefab. The eruption
    /// is placed at the reported position with its forward axis pointing along world up.
    /// </summary>
    private void HandleEruptionSpawned(EruptionSpawnedDTO? data)
    {
        if (data == null) return;
        if (data.LobbyCode != Plugin.LobbyCode) return;

        var spawner = UnityEngine.Object.FindFirstObjectByType<EruptionSpawner>();
        if (spawner == null || spawner.eruption == null)
        {
            logger.LogWarning("Cannot spawn observer eruption: EruptionSpawner or eruption prefab not found.");
            return;
        }

        UnityEngine.Object.Instantiate(spawner.eruption, data.Position, Quaternion.LookRotation(UnityEngine.Vector3.up));
    }

    private void RemoveStalePlayers()
    {
    }

    /// <summary>
    /// The customization is stored first, so that if no visual exists yet, the spawn callback can
    /// still apply it later through CustomizePlayer.
    /// </summary>
    private void SetRemotePlayerCustomization(PlayerCustomizationDTO customization)
    {
        var playerName = customization.PlayerName;

        waitingCustomizations[playerName] = customization;

        CustomizePlayer(playerName);
    }

    /// <summary>
    /// The callback finds the entry again by name. If the player was removed during the spawn, the
    /// new visual is destroyed. Otherwise the state captured when the spawn began is applied again,
    /// then the stored customization and the hide-others visibility.
    /// </summary>
    private IEnumerator SpawnRemotePlayer(PlayerStateDTO playerState)
    {
        string playerName = playerState.PlayerName;

        yield return RemotePlayer.SpawnRemotePlayer(playerState, (remotePlayer) =>
        {            
            if (remotePlayer == null)
            {
                logger.LogWarning($"Failed to spawn remote player: {playerName}");
                SpawningRemotePlayers.Remove(playerName);
                return;
            }

            if (remotePlayers.TryGetValue(playerName, out var playerData))
            {
                playerData.VisualPlayer = remotePlayer;
                playerData.UpdateFromState(playerState);
                CustomizePlayer(playerName);
                logger.LogMessage($"Spawned visual representation for: {playerName} (Total tracked: {remotePlayers.Count})");
                playerData.ChangePlayerVisibility(!HideOthersActive || playerName == selectedPlayerName);
            }
            else
            {
                logger.LogWarning($"Player data not found when trying to link visual player: {playerName}");
                UnityEngine.Object.Destroy(remotePlayer.gameObject);
            }

            SpawningRemotePlayers.Remove(playerName);
        });
    }

    /// <summary>
    /// There is no lobby filter here, and an entry is created if none exists. The DTO is then
    /// written to the admin console as indented JSON.
    /// </summary>
    internal void HandleUnauthorizedMod(UnauthorizedModDTO? dto)
    {
        if (dto == null || string.IsNullOrEmpty(dto.PlayerName)) return;
        var player = GetOrCreatePlayer(dto.PlayerName);
        if (player == null) return;
        var logText = UnityEngine.JsonUtility.ToJson(dto, true);
        AdminConsoleUIManager.Instance.AddMessage($"Unauthorized mod detected for player {dto.PlayerName}:\n{logText}");
    }

}
