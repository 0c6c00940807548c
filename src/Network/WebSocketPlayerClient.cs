/*
 * Owns a WebSocketClient, announces the player and current lobby on each connect, and forwards the
 * game's player, item, event and entity messages once the server has registered this client as a
 * player. Replies for registration, time sync, a full lobby and admin commands are handed to
 * Unity's main thread through UnityMainThreadDispatcher. Initialize must run before Connect or any
 * send, because they use the config and client it sets up. The last sent state and customization
 * and the latest items snapshot are kept so every reconnect resends them in a resume message. A
 * lobby-full reply stops all later connects.
 */
using BepInEx.Logging;
using FFSPeak.Items;
using FFSPeak.PlayerState;
using FFSPeak.PlayerState.Entities;
using FFSPeak.RemotePlayers;
using FFSPeak.UI.EventFeed;
using FFSPeak.Protocol.Protobuf;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace FFSPeak.Network
{
    public class WebSocketPlayerClient : MonoBehaviour
    {
        private NetworkConfig _config;
        private ManualLogSource _logger;
        private WebSocketClient _wsClient;
        private string _playerName;
        /// <summary>
        /// Set when a "registered" reply says clientType "player", cleared on every disconnect;
        /// most sends are dropped while false.
        /// </summary>
        private bool _isRegistered = false;
        /// <summary>
        /// Set by a lobby-full reply and never cleared in this class, so Connect stays a no-op
        /// afterwards.
        /// </summary>
        private bool _isRejected = false;

        // Latest personal state cached so a session resume can repopulate the server without waiting
        // for the next state or customization change.
        private PlayerStateDTO _lastState;
        private PlayerCustomizationDTO _lastCustomization;
        private JToken _lastItems;

        public bool IsConnected => _wsClient != null && _wsClient.IsConnected;
        /// <summary>
        /// Entity sends also need a live connection, unlike the JSON sends below, which check only
        /// the config and registration.
        /// </summary>
        public bool CanSendEntityState => _config != null && _config.EnableNetworking && _isRegistered && IsConnected;
        public bool CanSendPersistentPlayerState => CanSendEntityState;
        public WebSocketClient WsClient => _wsClient;

        public void Initialize(NetworkConfig config)
        {
            _config = config;
            _logger = Plugin.Logger;
            _playerName = Plugin.LocalPlayerName;
            string clientName = Plugin.LocalPlayerName;

            _wsClient = gameObject.AddComponent<WebSocketClient>();
            // The trailing slash is trimmed from the server URL before it is passed to the client.
            _wsClient.Initialize(_config.ServerUrl.TrimEnd('/'), _logger, clientName);

            _wsClient.OnConnected += OnConnected;
            _wsClient.OnDisconnected += OnDisconnected;

            // Handlers are bound by message type name; each callback gets the message payload as a
            // JToken.
            _wsClient.On("registered", OnRegistered);
            _wsClient.On("sync_time", OnTimeSyncReceived);
            _wsClient.On("lobby_full", OnLobbyFull);
            _wsClient.On("admin_player_command", OnAdminPlayerCommandReceived);

            _logger.LogMessage($"WebSocketPlayerClient initialized for player: {_playerName}");
        }

        public void Connect()
        {
            if (!_config.EnableNetworking) return;
            if (_isRejected)
            {
                _logger.LogWarning("Connection rejected (lobby full). Not reconnecting.");
                return;
            }
            _wsClient.Connect();
        }

        public void Disconnect()
        {
            _wsClient.Disconnect(false);
        }

        private void OnConnected()
        {
            string lobbyCode = Plugin.LobbyCode;
            _logger.LogMessage($"Connected to server, joining lobby {lobbyCode} then resuming as player {_playerName}...");

            // Resume goes first, carrying cached state, customization and items that are null
            // until each has been set; join_lobby follows with no password.
            _wsClient.Send("resume", new ResumeDTO(_playerName, lobbyCode, _lastState, _lastCustomization, _lastItems));
            _wsClient.Send("join_lobby", new JoinLobbyDTO(lobbyCode, null));
            // A new time-sync coroutine is started on the client at each connect.
            _wsClient.StartCoroutine(_wsClient.TimeSyncCoroutine());
        }

        private void OnDisconnected()
        {
            _logger.LogMessage("Disconnected from server");
            // Sends stop here until the server registers this client again after a reconnect.
            _isRegistered = false;
            if (_isRejected)
            {
                _logger.LogWarning("Will not reconnect: lobby full.");
            }
        }

        private void OnRegistered(JToken data)
        {
            try
            {
                // Fields are read before dispatch; missing ones become null.
                string clientType = data["clientType"]?.ToString();
                string playerName = data["playerName"]?.ToString();

                Singleton<UnityMainThreadDispatcher>.Instance.Enqueue(delegate
                {
                    try
                    {
                        // Replies for any other client type leave _isRegistered unchanged.
                        if (clientType == "player")
                        {
                            _isRegistered = true;

                            // Asks each sender, when present, for a full snapshot so the server
                            // gets current state right after registration.
                            FindAnyObjectByType<EntityStateSender>()?.RequestEntitySnapshot();
                            FindAnyObjectByType<PersistentPlayerStateSender>()?.RequestSnapshot();

                            _logger.LogMessage($"Successfully registered as player: {playerName}");
                        }
                    }
                    catch (System.Exception ex)
                    {
                        _logger.LogError($"Failed to process registration: {ex.Message}");
                    }
                });
            }
            catch (System.Exception ex)
            {
                _logger.LogError($"Failed to parse registration data: {ex.Message}");
            }
        }

        private void OnTimeSyncReceived(JToken data)
        {
            try
            {
                // A missing serverTime throws and is caught below, so no time update is queued.
                double serverTime = data["serverTime"].ToObject<double>();

                Singleton<UnityMainThreadDispatcher>.Instance.Enqueue(delegate
                {
                    NetworkManager.UpdateServerTime(serverTime);
                });
            }
            catch (System.Exception ex)
            {
                _logger.LogError($"Failed to process time sync: {ex.Message}");
            }
        }

        private void OnLobbyFull(JToken data)
        {
            // Missing fields default to a limit of 50 and a count of 0, so a bare reply shows
            // "0/50".
            int limit = data["Limit"]?.ToObject<int>() ?? 50;
            int count = data["Count"]?.ToObject<int>() ?? 0;
            _isRejected = true;
            // The rejection flag is set synchronously before the UI work is queued, so a Connect
            // call made meanwhile already returns early.
            _wsClient.SuppressReconnect();
            Singleton<UnityMainThreadDispatcher>.Instance.Enqueue(delegate
            {
                _logger.LogWarning($"Lobby is full ({count}/{limit} players). Connection rejected.");
                Singleton<EventFeedUIManager>.Instance?.ShowMessage($"Lobby is full! ({count}/{limit} players)", Color.red);
            });
        }

        // Called by WebSocketClient for every admin_player_command message.
        // The envelope is unpacked back into the typed DTO and handed off to the
        // RemotePlayerCommandExecutor on the Unity main thread (WebSocket callbacks
        // run off-thread).
        private void OnAdminPlayerCommandReceived(JToken data)
        {
            try
            {
                // A payload that converts to null is ignored without a log.
                AdminPlayerCommandEnvelopeDTO envelope = data.ToObject<AdminPlayerCommandEnvelopeDTO>();
                if (envelope == null) return;

                Singleton<UnityMainThreadDispatcher>.Instance.Enqueue(delegate
                {
                    try
                    {
                        if (RemotePlayerCommandExecutor.Instance == null)
                        {
                            _logger.LogWarning("admin_player_command received before RemotePlayerCommandExecutor was initialized");
                            return;
                        }
                        RemotePlayerCommandExecutor.Instance.Execute(envelope);
                    }
                    catch (System.Exception ex)
                    {
                        _logger.LogError($"Failed to execute admin_player_command: {ex.Message}");
                    }
                });
            }
            catch (System.Exception ex)
            {
                _logger.LogError($"Failed to parse admin_player_command: {ex.Message}");
            }
        }

        public void SendPlayerCustomization(PlayerCustomizationDTO playerCustomization)
        {
            // Like every JSON send here, the message is dropped silently, not queued, when
            // networking is disabled or the client is unregistered; dropped values are also not
            // cached for resume.
            if (!_config.EnableNetworking || !_isRegistered) return;
            _lastCustomization = playerCustomization;
            _wsClient.Send("player_customization", playerCustomization);
            _logger.LogInfo($"Sent player customization for {playerCustomization.PlayerName}");
        }

        public void SendPlayerState(PlayerStateDTO stateDTO)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _lastState = stateDTO;
            _wsClient.Send("player_state", stateDTO);
        }

        /// <summary>
        /// Stores the latest items snapshot so it can ride along on a session resume.
        /// </summary>
        public void SetItemsForResume(JToken itemsSnapshot)
        {
            // Stored unconditionally, even before registration, so the next resume carries it.
            _lastItems = itemsSnapshot;
        }

        public void SendItemChange(ItemChangeDTO itemChangeDTO)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("item_change", itemChangeDTO);
            _logger.LogInfo($"Sent item change for {itemChangeDTO.PlayerName}: ViewId {itemChangeDTO.ItemViewId}");
        }

        public void SendPlayerLeftJoined(PlayerLeftOrJoinedDTO joinedData)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("player_left_joined", joinedData);
            _logger.LogInfo($"Sent player left/joined event: {_playerName} in {joinedData.LevelName}");
        }

        public void SendItemState(ItemStateDTO itemStateDTO)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("item_state", itemStateDTO);
        }

        public void SendItemConstructed(ItemConstructedDTO itemConstructedDTO)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("item_constructed", itemConstructedDTO);
            _logger.LogInfo($"Sent item constructed: {itemConstructedDTO.ObjectName} by {itemConstructedDTO.PlayerName} at {itemConstructedDTO.Position}");
        }

        public void SendRopeSync(RopeSyncDTO ropeSyncDTO)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("rope_sync", ropeSyncDTO);
        }

        public void SendGameEvent(GameEventDTO gameEvent)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("game_event", gameEvent);
        }

        public void SendUnauthorizedMod(UnauthorizedModDTO unauthorizedMod)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("unauthorized_mod", unauthorizedMod);
        }

        public void SendPlayerEvent(PlayerEventDTO playerEvent)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("player_event", playerEvent);
        }

        public void SendCheckpointReached(CampfireReachedDTO checkpointReachedDTO)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("checkpoint_reached", checkpointReachedDTO);
            _logger.LogMessage($"Sent checkpoint reached: Checkpoint {checkpointReachedDTO.CheckpointIndex} by {checkpointReachedDTO.PlayerName}");
        }

        public void SendGlobalGameEvent(GlobalGameEventDTO globalGameEvent)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("global_game_event", globalGameEvent);
        }

        public void SendMobState(EntityStateDTO mobState)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("mob_state", mobState);
        }

        public void SendEntityState(EntityStateBatch batch)
        {
            if (!CanSendEntityState) return;
            // Serialized as a binary protobuf envelope with the EntityState field set; persistent
            // state uses the PersistentPlayerState field instead.
            _wsClient.SendBinary(new BinaryEnvelope { EntityState = batch });
        }

        public void SendPersistentPlayerState(EntityStateBatch batch)
        {
            if (!CanSendPersistentPlayerState) return;
            _wsClient.SendBinary(new BinaryEnvelope { PersistentPlayerState = batch });
        }

        public void SendCheckpointPositions(CheckpointPositionsDTO dto)
        {
            if (!_config.EnableNetworking || !_isRegistered) return;
            _wsClient.Send("checkpoint_positions", dto);
        }

        public void SubscribeLobbyInfo()
        {
            // Does nothing if Initialize has not created the client.
            _wsClient?.SubscribeLobbyInfo();
        }

        public void UnsubscribeLobbyInfo()
        {
            _wsClient?.UnsubscribeLobbyInfo();
        }

        public void SendJoinLobby(JoinLobbyDTO dto)
        {
            // Needs only a connection, not registration, so it works before the server registers
            // this client.
            if (!IsConnected) return;
            _wsClient.Send("join_lobby", dto);
            // Only whether a password was given is logged, never its value.
            _logger.LogMessage($"Sent join_lobby: {dto.LobbyCode}" + (string.IsNullOrEmpty(dto.Password) ? "" : " (with password)"));
        }

        private void OnDestroy()
        {
            // Detach our handlers from the client's events.
            if (_wsClient != null)
            {
                _wsClient.OnConnected -= OnConnected;
                _wsClient.OnDisconnected -= OnDisconnected;
            }
        }
    }
}
