/*
 * Connects a spectator to the lobby server and turns what the server sends into C# events for the
 * game. Initialize must run first: it builds the shared serializer, picks the auth token, adds a
 * WebSocketClient to this GameObject and binds each JSON, raw-reader and protobuf message type to
 * a handler. Connect then opens the link, and OnConnected joins Plugin.LobbyCode and registers as
 * an observer. Each handler parses its message where the socket client calls it, then queues the
 * event on UnityMainThreadDispatcher so subscribers run on the game thread. SendSelectPlayer and
 * the entity-state handler share _entitySelectionToken, which filters entity batches down to the
 * latest selection.
 */
using System;
using System.IO;
using System.IO.Compression;
using BepInEx.Logging;
using FFSPeak.Items;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using FFSPeak.Protocol.Protobuf;
using FFSPeak.Network;

namespace FFSPeak.Network
{
    /// <summary>
    /// WebSocketObserverClient - Observer client for receiving positions and gamestate from PEAK mod clients
    /// </summary>
    public class WebSocketObserverClient : MonoBehaviour
    {
        /// <summary>
        /// Set only by Initialize. Connect reads EnableNetworking from it, so calling Connect
        /// before Initialize throws a NullReferenceException.
        /// </summary>
        private NetworkConfig _config;
        private ManualLogSource _logger;

        /// <summary>
        /// Created by Initialize as a component on the same GameObject and null until then. That is
        /// why IsConnected is false and every Send method returns early before initialization.
        /// </summary>
        private WebSocketClient? _wsClient;
        /// <summary>
        /// Built from WebSocketClient.jsonSettings, so admin payloads serialized here and player
        /// states populated from raw readers use the same settings as the socket client's own
        /// messages.
        /// </summary>
        private JsonSerializer _jsonSerializer = null!;

        /// <summary>
        /// The observer key from config, or the local player name when no key is set. It is given
        /// to WebSocketClient.Initialize and also sent as Key in register_observer.
        /// </summary>
        private string _authToken = null!;
        /// <summary>
        /// Holds the token from the most recent SendSelectPlayer call. An entity-state batch is
        /// raised only when its SelectionToken equals this value at dispatch time, so batches
        /// tagged for an earlier selection are dropped once the followed player changes.
        /// </summary>
        private string _entitySelectionToken = string.Empty;

        /// <summary>
        /// Every event below is raised from a callback queued on UnityMainThreadDispatcher, never
        /// directly inside the socket handler, so subscribers run on the thread that drains that
        /// queue.
        /// </summary>
        public event Action<PlayerStateDTO[], PlayerCustomizationDTO[]>? OnInitialState;
        public event Action<ItemChangeDTO>? OnItemChange;
        public event Action<PlayerCustomizationDTO>? OnPlayerCustomization;
        public event Action<PlayerStateDTO>? OnPlayerState;
        public event Action<LevelStatsDTO>? OnLevelStats;
        public event Action<string>? OnPlayerDisconnect;
        public event Action<ItemConstructedDTO>? OnItemConstructed;
        public event Action<ItemStateDTO>? OnItemState;
        public event Action<RopeSyncDTO>? OnRopeSync;
        public event Action<GameEventDTO>? OnGameEvent;
        public event Action<PlayerEventDTO>? OnPlayerEvent;
        public event Action<PlayerLeftOrJoinedDTO>? OnPlayerLeftJoined;
        public event Action<EntityStateDTO>? OnMobState;
        public event Action<EntityStateBatch>? OnEntityState;
        public event Action<EntityStateBatch>? OnPersistentPlayerState;

        public bool IsConnected => _wsClient != null && _wsClient.IsConnected;
        public WebSocketClient? WsClient => _wsClient;

        public void Connect()
        {
            // When networking is disabled nothing happens. Otherwise the socket client opens the
            // link, and its OnConnected event then drives the lobby join and the registration.
            if (!_config.EnableNetworking)
            {
                return;
            }

            _wsClient?.Connect();
        }

        public void SendAdminCommand(string command, object? args = null)
        {
            // When not connected the command is dropped without a log. The anonymous object's
            // members command and args are written through the socket client's serializer.
            if (!IsConnected) return;
            _wsClient?.Send("admin_command", new { command, args });
        }

        public void SendRemoteMessage(RemoteMessageDTO dto)
        {
            if (!IsConnected) return;
            _wsClient?.Send("remote_message", dto);
        }

        public void SendAdminPlayerCommand(string subcommand, BaseAdminPlayerCommandDTO payload)
        {
            if (!IsConnected) return;

            // Both checks run before anything is built: an empty or whitespace subcommand, or a
            // null payload, is logged as a warning and nothing is sent.
            if (string.IsNullOrWhiteSpace(subcommand))
            {
                _logger.LogWarning("Cannot send admin_player_command: subcommand is empty");
                return;
            }

            if (payload == null)
            {
                _logger.LogWarning("Cannot send admin_player_command: payload is null");
                return;
            }

            // JToken.FromObject serializes the payload by its runtime type, so the properties of a
            // class derived from BaseAdminPlayerCommandDTO also go into Data, using the shared
            // serializer's settings.
            var envelope = new AdminPlayerCommandEnvelopeDTO
            {
                Subcommand = subcommand,
                Data = JToken.FromObject(payload, _jsonSerializer)
            };

            _wsClient?.Send("admin_player_command", envelope);
            
            // Used only for the log. With AllPlayers true it reads "All"; with AllPlayers false
            // and TargetPlayerName "P1" it reads "for player P1".
            string targetInfo = payload.AllPlayers ? "All" : payload.TargetPlayerName;
            _logger.LogMessage($"Sent admin_player_command: {subcommand} for player {targetInfo}");
        }

        public void SendJoinLobby(JoinLobbyDTO dto)
        {
            if (!IsConnected) return;
            _wsClient?.Send("join_lobby", dto);
            // The password is never logged. The log shows only whether a non-empty one was
            // supplied.
            _logger.LogMessage($"Sent join_lobby: {dto.LobbyCode}{(string.IsNullOrEmpty(dto.Password) ? "" : " (with password)")}");
        }

        public void SendSelectPlayer(string playerName)
        {
            if (!IsConnected)
            {
                return;
            }

            // Each call makes a fresh 32-hex-digit token; the "N" format drops the hyphens. It is
            // stored before sending, so batches for the previous selection stop matching even
            // before the server answers.
            _entitySelectionToken = Guid.NewGuid().ToString("N");

            _wsClient?.Send("observer_select_player", new
            {
                playerName,
                selectionToken = _entitySelectionToken
            });
        }

        /// <summary>
        /// Send checkpoint positions to server for caching
        /// </summary>
        public void SendCheckpointPositions(CheckpointPositionsDTO dto)
        {
            // When not connected it is dropped silently, unlike the spawn data methods, which log
            // a warning.
            if (!IsConnected) return;
            _wsClient?.Send("checkpoint_positions", dto);
        }

        /// <summary>
        /// Upload complete level spawn data to server
        /// </summary>
        public void SendSpawnDataUpload(string levelName, byte[] uncompressedData, string lobbyCode = null)
        {
            if (!IsConnected)
            {
                _logger.LogWarning("Cannot upload spawn data: not connected");
                return;
            }

            // Any failure while hashing, compressing or sending is caught and logged with the
            // level name. The caller gets no exception and no success flag.
            try
            {
                // Calculate hash of uncompressed data locally
                string hash = AutoLoadItems.CalculateHash(uncompressedData);

                // Compress data
                byte[] compressedData;
                // The hash above is taken from the uncompressed bytes, so it does not depend on
                // the gzip output.
                using (var memoryStream = new MemoryStream())
                {
                    // leaveOpen is true, so disposing the gzip stream leaves the MemoryStream
                    // readable; disposing it is what writes the final compressed block and footer.
                    // Reading the MemoryStream inside this inner using would yield incomplete gzip
                    // data.
                    using (var gzipStream = new GZipStream(memoryStream, CompressionMode.Compress, true))
                    {
                        gzipStream.Write(uncompressedData, 0, uncompressedData.Length);
                    }
                    // ToArray copies every written byte, whatever the stream position.
                    compressedData = memoryStream.ToArray();
                }

                // Base64 lets the compressed bytes travel in a JSON string field, at 4 characters
                // per 3 bytes: 300 compressed bytes become a 400-character string.
                string dataB64Gzip = Convert.ToBase64String(compressedData);

                _logger.LogInfo($"Spawn data upload debug for {levelName}: hash={hash}, bytes={uncompressedData.Length}, compressed={compressedData.Length}");

                // LobbyCode may be null, which is the default, and is passed on unchanged.
                var dto = new SpawnDataLevelDTO
                {
                    LevelName = levelName,
                    Hash = hash,
                    DataBase64Gzip = dataB64Gzip,
                    LobbyCode = lobbyCode
                };

                _wsClient?.Send("spawn_data_upload", dto);
                _logger.LogMessage($"Uploaded spawn data for level: {levelName} (hash: {hash.Substring(0, 8)}...)");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error uploading spawn data for {levelName}: {ex.Message}");
            }
        }

        /// <summary>
        /// Send request to server to delete spawn data for a specific level
        /// </summary>
        public void SendSpawnDataDelete(string levelName, string lobbyCode = null)
        {
            if (!IsConnected)
            {
                _logger.LogWarning("Cannot delete spawn data: not connected");
                return;
            }

            try
            {
                // Unlike the upload, this request carries no hash or data, only the level name and
                // the optional lobby code.
                var dto = new SpawnDataDeleteDTO
                {
                    LevelName = levelName,
                    LobbyCode = lobbyCode
                };

                _wsClient?.Send("spawn_data_delete", dto);
                _logger.LogMessage($"Sent delete request for spawn data: {levelName}");
            }
            catch (Exception ex)
            {
                _logger.LogError($"Error deleting spawn data for {levelName}: {ex.Message}");
            }
        }

        public void Disconnect()
        {
            // Runs whatever IsConnected says, and does nothing before Initialize because _wsClient
            // is still null.
            _wsClient?.Disconnect();
        }

        /// <summary>
        /// Ask the server to resend the persistent player state to this observer.
        /// </summary>
        public void RequestPersistentPlayerState()
        {
            // The request carries a null payload and is skipped entirely when not connected.
            if (IsConnected)
            {
                _wsClient?.Send("persistent_player_state_resync", null);
            }
        }

        public void Initialize(NetworkConfig config)
        {
            // Must run before Connect or any Send. Each call adds another WebSocketClient
            // component to the GameObject and replaces _wsClient with it.
            this._config = config;
            _logger = Plugin.Logger;

            _jsonSerializer = JsonSerializer.Create(WebSocketClient.jsonSettings);

            // Get auth token from observer key or use default
            _authToken = config.ObserverKey ?? Plugin.LocalPlayerName;

            // Create WebSocket client component on this GameObject
            _wsClient = gameObject.AddComponent<WebSocketClient>();
            // TrimEnd removes every trailing slash, so a URL ending in "//" reaches the socket
            // client with neither slash.
            _wsClient.Initialize(_config.ServerUrl.TrimEnd('/'), _logger, _authToken);

            // Register event handlers
            _wsClient.OnConnected += OnConnected;
            // Only these two C# events are detached again in OnDestroy.
            _wsClient.OnDisconnected += OnDisconnected;
            
            // Three binding styles are used. On<JToken> passes a parsed token. OnRaw passes a
            // JsonTextReader for player_state, so the state can be populated straight into a
            // pooled DTO. OnBinary routes protobuf envelopes by oneof case. Player and mob state
            // each have a JSON and a protobuf path that end in the same event.
            _wsClient.On("registered", OnRegistered);
            _wsClient.On("initial_state", OnInitialStateReceived);
            _wsClient.OnRaw("player_state", OnPlayerStateUpdateReceived);
            _wsClient.OnBinary(BinaryEnvelope.ContentOneofCase.PlayerState, OnPlayerStateBinaryReceived);
            _wsClient.OnBinary(BinaryEnvelope.ContentOneofCase.MobState, OnMobStateBinaryReceived);
            _wsClient.OnBinary(BinaryEnvelope.ContentOneofCase.EntityState, OnEntityStateBinaryReceived);
            _wsClient.OnBinary(BinaryEnvelope.ContentOneofCase.PersistentPlayerState, OnPersistentPlayerStateBinaryReceived);
            _wsClient.On("player_customization", OnPlayerCustomizationUpdateReceived);
            _wsClient.On("item_change", OnItemChangeReceived);
            _wsClient.On("level_stats", OnLevelStatsReceived);
            _wsClient.On("sync_time", OnTimeSyncReceived);
            _wsClient.On("player_disconnect", OnPlayerDisconnectReceived);
            _wsClient.On("item_state", OnItemStateReceived);
            _wsClient.On("item_constructed", OnItemConstructedReceived);
            _wsClient.On("rope_sync", OnRopeSyncReceived);
            _wsClient.On("game_event", OnGameEventReceived);
            _wsClient.On("player_event", OnPlayerEventReceived);
            _wsClient.On("player_left_joined", OnPlayerLeftJoinedReceived);
            _wsClient.On("mob_state", OnMobStateReceived);
            _wsClient.On("error", OnError);
            _wsClient.On("lobby_joined", OnLobbyJoined);
            _wsClient.On("unauthorized_mod", OnUnauthorizedModReceived);

            // Logged once all bindings are in place.
            _logger.LogMessage("WebSocketObserverClient initialized");
        }

        public void SubscribeLobbyInfo()
        {
            _wsClient?.SubscribeLobbyInfo();
        }

        public void UnsubscribeLobbyInfo()
        {
            _wsClient?.UnsubscribeLobbyInfo();
        }

        private void OnConnected()
        {
            // The lobby code is read from Plugin at connect time, so a change to Plugin.LobbyCode
            // applies on the next connection.
            string lobbyCode = Plugin.LobbyCode;
            _logger.LogMessage($"Connected to server, joining lobby {lobbyCode} then registering as observer...");
            // join_lobby goes out before register_observer, without a password, and both carry the
            // same lobby code.
            _wsClient?.Send("join_lobby", new JoinLobbyDTO(lobbyCode, null));
            // Advertises protobuf support for player and mob state. OnRegistered logs the flags
            // that the server's reply carries.
            _wsClient?.Send("register_observer", new RegistrationDTO
            {
                PlayerName = Plugin.LocalPlayerName,
                Type = "observer",
                Key = _authToken,
                LobbyCode = lobbyCode,
                SupportsPlayerStateProtobuf = true,
                SupportsMobStateProtobuf = true
            });
        }

        protected void OnDestroy()
        {
            if (_wsClient != null)
            {
                // Detaching means the socket client's events no longer call into this destroyed
                // component.
                _wsClient.OnConnected -= OnConnected;
                _wsClient.OnDisconnected -= OnDisconnected;
            }
        }

        private void OnDisconnected()
        {
            _logger.LogMessage("Disconnected from server");
        }

        private void OnInitialStateReceived(JToken data)
        {
            try
            {
                // A missing or non-array player_states or player_customizations field becomes an
                // empty array rather than an error.
                var player_states = data["player_states"];
                var playerStatesArray = player_states as JArray;
                var states = playerStatesArray != null
                    ? playerStatesArray.ToObject<PlayerStateDTO[]>()
                    : new PlayerStateDTO[0];
                
                var player_customizations = data["player_customizations"];
                var customizationsArray = player_customizations as JArray;
                var customizations = customizationsArray != null
                    ? customizationsArray.ToObject<PlayerCustomizationDTO[]>()
                    : new PlayerCustomizationDTO[0];

                _logger.LogMessage($"Received initial state: {states.Length} states, {customizations.Length} customizations");

                // OnInitialState fires first with both arrays. Then each customization is raised
                // again on its own through OnPlayerCustomization, each in its own try, so one
                // failing subscriber does not stop the rest. An exception from an OnInitialState
                // subscriber is not caught inside this callback.
                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    OnInitialState?.Invoke(states, customizations);

                    foreach (var c in customizations)
                    {
                        try
                        {
                            OnPlayerCustomization?.Invoke(c);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError($"Failed to apply initial customization for {c?.PlayerName}: {ex.Message}");
                        }
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse initial state: {e.Message}");
            }
        }

        /// <summary>
        /// Same shape as the handlers below it: the DTO is built from the token here, and the event
        /// is raised later on the main thread. Parse errors and subscriber errors are caught and
        /// logged separately.
        /// </summary>
        private void OnItemChangeReceived(JToken data)
        {
            try
            {
                var itemChange = data.ToObject<ItemChangeDTO>();

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        OnItemChange?.Invoke(itemChange);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke item change handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse item change: {e.Message}");
            }
        }

        private void OnPlayerCustomizationUpdateReceived(JToken data)
        {
            try
            {
                var customization = data.ToObject<PlayerCustomizationDTO>();

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        // Logging happens inside the queued callback, so it runs on the main
                        // thread just before the subscribers.
                        _logger.LogInfo($"Received customization update for {customization.PlayerName}");
                        OnPlayerCustomization?.Invoke(customization);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke customization handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse customization update: {e.Message}");
            }
        }

        private void OnPlayerStateUpdateReceived(JsonTextReader reader)
        {
            // Pooled DTO and action objects avoid an allocation for each frequent state message.
            var state = PlayerStateDTOObserverPool.Rent();
            var action = PlayerStateActionPool.Rent();

            bool queued = false;
            try
            {
                // Populate overwrites only the fields present in the JSON. Fields absent from the
                // message keep whatever values the rented instance already held.
                _jsonSerializer.Populate(reader, state);
                action.State = state;
                // This copies the delegate as it is now. Subscribers added to OnPlayerState after
                // this point do not get this update, and with no subscribers the stored handler is
                // null.
                action.Handler = OnPlayerState;

                // Once queued, this method no longer returns the state or the action to their
                // pools.
                UnityMainThreadDispatcher.Instance.EnqueueDiscardable(action);
                queued = true;
            }
            catch (Exception e)
            {
                // The rented objects go back to their pools only when they never reached the
                // dispatcher.
                if (!queued)
                {
                    PlayerStateDTOObserverPool.Return(state);
                    PlayerStateActionPool.Return(action);
                }
                _logger.LogError($"Failed to parse player state update: {e.Message}");
            }
        }

        private void OnRegistered(JToken data)
        {
            // Only the observer client type is acted on; any other reply is ignored.
            var clientType = data["clientType"]?.ToString();
            if (clientType == "observer")
            {
                // A missing negotiation flag counts as false. Both flags are used only in the log.
                bool playerProtobufNegotiated = data["playerStateProtobuf"]?.ToObject<bool>() ?? false;
                bool mobProtobufNegotiated = data["mobStateProtobuf"]?.ToObject<bool>() ?? false;
                _logger.LogMessage($"Successfully registered as observer (player_state protobuf={playerProtobufNegotiated}, mob_state protobuf={mobProtobufNegotiated})");

                // The selected player is read on the main thread, and if set it is sent again with
                // a new token, so a selection made before registration reaches the server.
                UnityMainThreadDispatcher.Instance.Enqueue(() =>
                {
                    var selectedPlayer = FFSPeak.RemotePlayers.RemotePlayerManager.Instance?.SelectedPlayerName;
                    if (!string.IsNullOrEmpty(selectedPlayer))
                    {
                        SendSelectPlayer(selectedPlayer);
                    }
                });
            }
        }

        private void OnEntityStateBinaryReceived(BinaryEnvelope envelope)
        {
            var batch = envelope.EntityState;
            // Batches pass only with ProtocolVersion 1. A null batch or any other version is
            // dropped without a log.
            if (batch == null || batch.ProtocolVersion != 1) return;

            UnityMainThreadDispatcher.Instance.Enqueue(() =>
            {
                // The token is compared when the callback runs, not on receipt, so a selection
                // change in between also drops the batch.
                if (batch.SelectionToken == _entitySelectionToken)
                {
                    OnEntityState?.Invoke(batch);
                }
            });
        }

        private void OnPersistentPlayerStateBinaryReceived(BinaryEnvelope envelope)
        {
            var batch = envelope.PersistentPlayerState;
            // Same version rule as entity state. There is no selection-token filter, so every
            // version-1 batch reaches subscribers.
            if (batch == null || batch.ProtocolVersion != 1) return;

            UnityMainThreadDispatcher.Instance.Enqueue(() =>
            {
                OnPersistentPlayerState?.Invoke(batch);
            });
        }

        private void OnMobStateBinaryReceived(BinaryEnvelope envelope)
        {
            var mob = envelope.MobState;
            if (mob == null)
            {
                return;
            }

            EntityStateDTO stateDto;
            try
            {
                // The mapper runs before queueing, so a mapping failure is logged here and nothing
                // is raised.
                stateDto = MobStateProtobufMapper.FromProtobuf(mob, null);
                UnityMainThreadDispatcher.Instance.Enqueue(() =>
                {
                    try
                    {
                        OnMobState?.Invoke(stateDto);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke protobuf mob state handler: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError($"Failed to parse protobuf mob state: {ex.Message}");
            }
        }

        private void OnPlayerStateBinaryReceived(BinaryEnvelope envelope)
        {
            var proto = envelope.PlayerState;
            if (proto == null)
            {
                return;
            }

            // Same pooled flow as the JSON player_state path. The mapper fills the rented DTO
            // instead of the serializer.
            PlayerStateDTO stateDto = PlayerStateDTOObserverPool.Rent();
            var action = PlayerStateActionPool.Rent();

            bool queued = false;
            try
            {
                PlayerStateProtobufMapper.FromProtobuf(proto, stateDto);
                action.State = stateDto;
                action.Handler = OnPlayerState;

                UnityMainThreadDispatcher.Instance.EnqueueDiscardable(action);
                queued = true;
            }
            catch (Exception ex)
            {
                if (!queued)
                {
                    PlayerStateDTOObserverPool.Return(stateDto);
                    PlayerStateActionPool.Return(action);
                }
                _logger.LogError($"Failed to parse protobuf player state update: {ex.Message}");
            }
        }

        private void OnTimeSyncReceived(JToken data)
        {
            try
            {
                // If serverTime is missing, the indexer yields null and the ToObject call throws,
                // which ends up in the catch below.
                double serverTime = data["serverTime"].ToObject<double>();
                
                // The null-conditional on Instance means that with no dispatcher the update is
                // dropped silently.
                UnityMainThreadDispatcher.Instance?.Enqueue(() => {
                    NetworkManager.UpdateServerTime(serverTime);
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to process time sync: {e.Message}");
            }
        }

        private void OnLevelStatsReceived(JToken data)
        {
            try
            {
                var dto = data.ToObject<LevelStatsDTO>();

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        _logger.LogDebug($"Received level stats: {dto.LevelPlayerCounts.Count} levels");
                        OnLevelStats?.Invoke(dto);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke level stats handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse level stats: {e.Message}");
            }
        }

        private void OnPlayerDisconnectReceived(JToken data)
        {
            try
            {
                // The name key is "PlayerName" and the reason key is lowercase "reason". A missing
                // reason defaults to "disconnected" and is used only in the log; subscribers get
                // just the name.
                var player_name = data["PlayerName"]?.ToString();
                var reason = data["reason"]?.ToString() ?? "disconnected";

                // A message without a name is rejected before anything is queued.
                if (string.IsNullOrEmpty(player_name))
                {
                    _logger.LogWarning("Received player_disconnect without PlayerName");
                    return;
                }

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        _logger.LogMessage($"Player disconnected: {player_name} (reason: {reason})");
                        OnPlayerDisconnect?.Invoke(player_name);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke player disconnect handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse player disconnect: {e.Message}");
            }
        }

        private void OnUnauthorizedModReceived(JToken token)
        {
            UnauthorizedModDTO? dto;
            try
            {
                // The raw token is logged before parsing, so even a malformed event leaves a
                // trace.
                _logger.LogWarning($"Received unauthorized_mod event {token.ToString(Formatting.None)}");
                dto = token.ToObject<UnauthorizedModDTO>();
                if (dto == null)
                {
                    _logger.LogWarning("Received unauthorized_mod event but failed to parse DTO");
                    return;
                }

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        _logger.LogWarning($"Received unauthorized mod event: {dto.ModName} from {dto.PlayerName} in level {dto.LevelName}");
                        // Forwarded straight to RemotePlayerManager instead of through an event.
                        // If Instance is null, the exception is caught and logged just below.
                        FFSPeak.RemotePlayers.RemotePlayerManager.Instance.HandleUnauthorizedMod(dto);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to handle unauthorized mod event: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse unauthorized_mod event: {e.Message}");
            }
        }

        private void OnItemConstructedReceived(JToken data)
        {
            try
            {
                var itemConstructed = data.ToObject<ItemConstructedDTO>();

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        OnItemConstructed?.Invoke(itemConstructed);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke item constructed handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse item constructed: {e.Message}");
            }
        }

        private void OnItemStateReceived(JToken data)
        {
            try
            {
                var itemState = data.ToObject<ItemStateDTO>();

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        OnItemState?.Invoke(itemState);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke item state handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse item state: {e.Message}");
            }
        }

        private void OnRopeSyncReceived(JToken data)
        {
            try
            {
                var ropeSync = data.ToObject<RopeSyncDTO>();

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        OnRopeSync?.Invoke(ropeSync);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke rope sync handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse rope sync: {e.Message}");
            }
        }

        private void OnGameEventReceived(JToken data)
        {
            try
            {
                var gameEvent = data.ToObject<GameEventDTO>();

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        OnGameEvent?.Invoke(gameEvent);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke game event handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse game event: {e.Message}");
            }
        }

        private void OnPlayerEventReceived(JToken data)
        {
            try
            {
                var playerEvent = data.ToObject<PlayerEventDTO>();

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        OnPlayerEvent?.Invoke(playerEvent);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke player event handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse player event: {e.Message}");
            }
        }

        private void OnPlayerLeftJoinedReceived(JToken data)
        {
            try
            {
                var joined = data.ToObject<PlayerLeftOrJoinedDTO>();

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        OnPlayerLeftJoined?.Invoke(joined);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke player left/joined handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse player left/joined: {e.Message}");
            }
        }

        private void OnMobStateReceived(JToken data)
        {
            try
            {
                // Goes to the same OnMobState event as the protobuf path. A JSON null gives a null
                // DTO, which is passed to subscribers unchanged.
                EntityStateDTO? state = data.ToObject<EntityStateDTO>();
                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    try
                    {
                        OnMobState?.Invoke(state);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError($"Failed to invoke mob state handler: {ex.Message}");
                    }
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to parse mob state: {e.Message}");
            }
        }

        private void OnError(JToken data)
        {
            try
            {
                var error = data.ToObject<ErrorDTO>();

                // A JSON null error is logged at once, with nothing queued.
                if (error == null)
                {
                    _logger.LogError("Received null error from server");
                    return;
                }

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    // Server errors are only logged, never raised as an event.
                    _logger.LogError($"Server error: {error.Reason} (subtype: {error.Subtype})");
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to process error: {e.Message}");
            }
        }

        private void OnLobbyJoined(JToken data)
        {
            try
            {
                var resp = data;
                // A missing lobbyCode gives null, which the log shows as empty. Nothing else
                // happens on lobby_joined.
                var lobbyCode = resp["lobbyCode"]?.ToString();

                UnityMainThreadDispatcher.Instance.Enqueue(() => {
                    _logger.LogMessage($"Successfully joined lobby: {lobbyCode}");
                });
            }
            catch (Exception e)
            {
                _logger.LogError($"Failed to process lobby_joined: {e.Message}");
            }
        }
    }

}
