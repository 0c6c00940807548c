/*
 * Keeps one WebSocket link to a server and routes incoming frames to handlers. Text frames are
 * JSON routed by their "type" field, and binary frames are protobuf envelopes routed by content
 * case. Outgoing messages go into a concurrent queue that a dedicated background thread drains,
 * sending either JSON text or raw protobuf bytes. Connect starts that thread and a main-thread
 * connect coroutine; once the socket opens, a receive loop on the thread pool reads frames until
 * the link ends, then hands Disconnect with reconnect back to the main thread, which retries with
 * a growing delay. Most handlers parse on the receive thread and pass game and UI work to
 * UnityMainThreadDispatcher. Initialize must run before Connect, because it sets the URL and
 * logger and registers the built-in handlers.
 */
using BepInEx.Logging;
using FFSPeak;
using FFSPeak.GlobalEvent;
using FFSPeak.Items;
using FFSPeak.Protocol.Protobuf;
using FFSPeak.RemotePlayers;
using FFSPeak.UI;
using FFSPeak.UI.EventFeed;
using Google.Protobuf;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace FFSPeak.Network
{
    /// <summary>
    /// A MonoBehaviour so it can run coroutines and receive OnApplicationQuit and OnDestroy. Its
    /// state is read and written from three places: the Unity main thread, the receive loop on a
    /// thread-pool thread, and the dedicated send thread.
    /// </summary>
    public class WebSocketClient : MonoBehaviour
    {
        // Error message handling
        private readonly Dictionary<string, List<Action<ErrorDTO>>> errorHandlers = new Dictionary<string, List<Action<ErrorDTO>>>();
        /// <summary>
        /// Server messages go to every handler registered for their Subtype, in registration order.
        /// Subtypes with no registered handler are dropped without a log.
        /// </summary>
        private readonly Dictionary<string, List<Action<ServerMessageDTO>>> serverMessageHandlers = new Dictionary<string, List<Action<ServerMessageDTO>>>();

        // Fast-path binary receive dispatch
        private readonly Dictionary<BinaryEnvelope.ContentOneofCase, Action<BinaryEnvelope>> _binaryEnvelopeHandlers =
            new Dictionary<BinaryEnvelope.ContentOneofCase, Action<BinaryEnvelope>>();
        /// <summary>
        /// Cancels the pending ReceiveAsync and SendAsync calls of the current connection. It is
        /// created only after a successful open, so it stays null until the first connection, and
        /// the send thread checks it for null before sending.
        /// </summary>
        private CancellationTokenSource cancellationToken;
        private ClientWebSocket client;
        /// <summary>
        /// Bounds the connect handshake to ten seconds. Disconnect also cancels it so that a
        /// connect still in progress is aborted.
        /// </summary>
        private CancellationTokenSource connectCancellationToken;
        /// <summary>
        /// Holds one multicast delegate per message type. On chains new handlers with +=, so every
        /// subscriber to a type runs, in registration order.
        /// </summary>
        private Dictionary<string, Action<JToken>> eventHandlers = new Dictionary<string, Action<JToken>>();
        /// <summary>
        /// ConnectCoroutine never leaves this flag and isConnecting both true. Together they gate
        /// Connect, Disconnect and the reconnect coroutine.
        /// </summary>
        private bool isConnected;
        private bool isConnecting;
        /// <summary>
        /// Raw handlers take priority over eventHandlers. When one exists for a type and "type"
        /// comes before "data", the data value is streamed straight to it and no JObject is built.
        /// Each type has at most one raw handler, and a later OnRaw call replaces it.
        /// </summary>
        private Dictionary<string, Action<JsonTextReader>> rawHandlers = new Dictionary<string, Action<JsonTextReader>>();
        /// <summary>
        /// Counts consecutive failed or dropped connections and serves as the backoff exponent. It
        /// is reset to zero on a successful open.
        /// </summary>
        private int reconnectAttempts;
        private const int maxReconnectDelaySeconds = 30;
        private string authToken;
        /// <summary>
        /// Seconds to add to local Time.realtimeSinceStartup to estimate server time. It is the
        /// median of the last complete batch of samples and stays 0 until the first batch finishes.
        /// </summary>
        public float ServerTimeOffset { get; private set; }
        private float _timeSyncT1;
        /// <summary>
        /// Holds the offsets of the current sync burst. It is cleared once a median is taken and at
        /// the start of each refresh burst.
        /// </summary>
        private List<float> _timeSyncSamples = new List<float>();
        private const int TimeSyncInitialPings = 3;  // Number of pings at startup
        private const float TimeSyncRefreshInterval = 30f;  // Seconds between subsequent syncs
        /// <summary>
        /// Requires both the local flag and the socket's own state. A socket the server has already
        /// closed therefore reads as disconnected before the receive loop has noticed.
        /// </summary>
        public bool IsConnected => isConnected && client != null && client.State == WebSocketState.Open;

        /// <summary>
        /// Guards handler registration and the binary handler lookup. It does not guard sendQueue,
        /// which is a concurrent queue.
        /// </summary>
        private object queueLock = new object();
        private ManualLogSource logger;

        public event Action OnConnected;
        public event Action OnDisconnected;
        public event Action<LoadLevelDTO> OnLoadLevel;
        public event Action<LobbyInfoDTO> OnLobbyInfo;
        public event Action<GlobalGameEventDTO> OnGlobalGameEvent;

        // Settings
        private string serverUrl;
        // Queued sends to decouple game thread from websocket writes
        private readonly ConcurrentQueue<(string type, object data)> sendQueue = new ConcurrentQueue<(string, object)>();
        /// <summary>
        /// Wakes the send thread as soon as an item is queued, instead of letting it wait out its
        /// 50 ms poll. It resets automatically, so one Set releases one wait.
        /// </summary>
        private readonly AutoResetEvent sendSignal = new AutoResetEvent(false);
        /// <summary>
        /// Marked volatile because the main thread writes it and the send thread reads it in its
        /// loop condition.
        /// </summary>
        private volatile bool sendThreadRunning;
        private Thread sendThread;
        // When true, a disconnect will not trigger a reconnect loop
        private bool _suppressReconnect;
        /// <summary>
        /// Nothing shown ever clears this flag. After this call, no disconnect on this instance
        /// schedules a reconnect.
        /// </summary>
        public void SuppressReconnect() => _suppressReconnect = true;

        /// <summary>
        /// The send thread starts before the already-connected check, so a Connect issued after a
        /// Disconnect resumes draining the queue. This holds even when a connection attempt is
        /// already in progress.
        /// </summary>
        public void Connect()
        {
            StartSendThread();
            if (isConnected || isConnecting)
            {
                logger.LogWarning("Already connected");
                return;
            }

            // The connect runs as a coroutine, so this call returns at once and success is
            // reported later through OnConnected.
            StartCoroutine(ConnectCoroutine());
        }

        /// <summary>
        /// Stops the send thread first, even when already disconnected; items still queued wait for
        /// the next Connect. Cancelling the token makes the receive loop's ReceiveAsync throw, and
        /// that loop then queues Disconnect(true). By the time it runs both flags are false, so it
        /// only stops the send thread again and skips the rest.
        /// </summary>
        public void Disconnect(bool tryToReconnect = false)
        {
            StopSendThread();
            if (!isConnected && !isConnecting) return;

            cancellationToken?.Cancel();
            // The connect source may already be disposed or unused, so any exception from
            // cancelling it is ignored.
            try { connectCancellationToken?.Cancel(); } catch { }
            isConnected = false;
            isConnecting = false;

            if (client != null)
            {
                try
                {
                    // Waits at most one second for the close handshake so teardown cannot hold the
                    // main thread for long. Any failure is ignored because the socket is disposed
                    // immediately afterwards.
                    client.CloseAsync(WebSocketCloseStatus.NormalClosure, "Client closing", CancellationToken.None).Wait(1000);
                }
                catch { }

                client.Dispose();
                client = null;
            }

            // OnDisconnected is raised through the dispatcher, so subscribers run on the main
            // thread. If no dispatcher instance exists, the event is not raised.
            UnityMainThreadDispatcher.Instance?.Enqueue(() =>
            {
                FFSPeak.Plugin.Logger.LogMessage("WebSocket client disconnected");
                OnDisconnected?.Invoke();
            });
            logger.LogMessage("Disconnected from server");
            // Only calls from the receive loop pass true. Quit, destroy and the default argument
            // never reconnect.
            if (tryToReconnect && !_suppressReconnect)
            {
                logger.LogMessage("Attempting to reconnect...");
                StartCoroutine(ReconnectCoroutine());
            }
        }

        public void Initialize(string serverUrl, ManualLogSource logger, string authToken = null)
        {
            this.serverUrl = serverUrl.Replace("https://", "wss://").Replace("http://", "ws://").TrimEnd('/');
            this.logger = logger;
            this.authToken = authToken;
            HeightBarsUIManager.Instance.Initialize();
            // Binary and JSON run states both end in RemotePlayerManager.OnPlayerRunState, so the
            // server may send either form.
            OnBinary(BinaryEnvelope.ContentOneofCase.PlayersRunStates, HandlePlayersRunStatesBinary);
            OnGlobalGameEvent += GlobalEventManager.Instance.HandleGlobalGameEvent;
            On("players_run_states", HandlePlayersRunStates);
            On("checkpoint_reached", HandleCheckpointReached);
            On("global_game_event", HandleGlobalGameEvent);
            On("load_level", HandleLoadLevel);
            On("spawn_data_bulk", HandleSpawnDataBulk);
            On("spawn_data_deleted", HandleSpawnDataDeleted);
            On("broadcast_message", HandleBroadcastMessage);
            On("time_sync_response", HandleTimeSyncResponse);
            On("lobby_info", HandleLobbyInfoReceived);
            On("error", HandleErrorMessageReceived);
            On("server_message", HandleServerMessageReceived);
            On("remote_message", HandleRemoteMessageReceived);
            On("lobby_time_remaining", HandleLobbyTimeRemaining);
            On("lobby_reference_time_set", HandleLobbyReferenceTimeSet);
        }

        /// <summary>
        /// The handler gets the reader positioned on the first token of the "data" value and must
        /// consume that value itself. It runs on the receive thread, and no JToken handler for the
        /// same type runs for that message.
        /// </summary>
        public void OnRaw(string eventType, Action<JsonTextReader> handler)
        {
            lock (queueLock)
            {
                rawHandlers[eventType] = handler;
            }
        }

        /// <summary>
        /// Unlike OnRaw and OnBinary, repeated registrations for one type accumulate rather than
        /// replace. Handlers are called on the receive thread.
        /// </summary>
        public void On(string eventType, Action<JToken> handler)
        {
            lock (queueLock)
            {
                if (!eventHandlers.ContainsKey(eventType))
                {
                    eventHandlers[eventType] = handler;
                }
                else
                {
                    eventHandlers[eventType] += handler;
                }
            }
        }

        /// <summary>
        /// Registers a handler for a specific binary envelope type.
        /// </summary>
        public void OnBinary(BinaryEnvelope.ContentOneofCase contentCase, Action<BinaryEnvelope> handler)
        {
            lock (queueLock)
            {
                // Only one handler per content case is kept; registering again replaces the
                // earlier one.
                _binaryEnvelopeHandlers[contentCase] = handler;
            }
        }

        /// <summary>
        /// Unlike Send, this drops the request with a warning when not connected instead of
        /// queueing it.
        /// </summary>
        public void SubscribeLobbyInfo()
        {
            if (!IsConnected)
            {
                logger.LogWarning("Cannot subscribe to lobby info: not connected");
                return;
            }
            
            // The empty anonymous object serializes as {}, so the server receives "data":{}.
            Send("subscribe_lobby_info", new { });
            logger.LogInfo("Subscribed to lobby info updates");
        }

        public void UnsubscribeLobbyInfo()
        {
            if (!IsConnected)
            {
                logger.LogWarning("Cannot unsubscribe from lobby info: not connected");
                return;
            }
            
            Send("unsubscribe_lobby_info", new { });
            logger.LogInfo("Unsubscribed from lobby info updates");
        }

        /// <summary>
        /// Never blocks the caller; it only enqueues the item and wakes the send thread. While the
        /// send thread runs and the socket is not open, that thread dequeues the item without
        /// sending it. Only while the thread is stopped do queued items wait for a later
        /// connection.
        /// </summary>
        public void Send(string messageType, object data = null)
        {
            sendQueue.Enqueue((messageType, data));
            sendSignal.Set();
            if (!IsConnected)
            {
                logger.LogWarning($"Queued '{messageType}' but not connected");
            }
        }

        /// <summary>
        /// The envelope is serialized to bytes on the calling thread. The null type with byte[]
        /// data is what sends the item down the binary path in SendThreadLoop.
        /// </summary>
        public void SendBinary(BinaryEnvelope envelope)
        {
            sendQueue.Enqueue((null, envelope.ToByteArray()));
            sendSignal.Set();
        }

        /// <summary>
        /// Closes without reconnecting. If OnDestroy follows, its Disconnect finds both flags false
        /// and returns after stopping the send thread.
        /// </summary>
        protected void OnApplicationQuit()
        {
            Disconnect();
        }

        protected void OnDestroy()
        {
            Disconnect();
        }

        /// <summary>
        /// Runs on the main thread and polls the connect task each frame through WaitUntil, so the
        /// game never blocks on the handshake.
        /// </summary>
        private IEnumerator ConnectCoroutine()
        {
            logger.LogMessage($"Connecting to {serverUrl}...");
            if (isConnected || isConnecting)
                yield break;
            isConnecting = true;
            client = new ClientWebSocket();
            // Headers must be set before ConnectAsync because they are sent with the handshake
            // request. A failure to set one is logged, and the connection is still attempted
            // without it.
            if (!string.IsNullOrEmpty(authToken))
            {
                logger.LogMessage("Using Authorization key...");
                try
                {
                    client.Options.SetRequestHeader("Authorization", "Bearer " + authToken);
                }
                catch (Exception ex)
                {
                    logger.LogWarning($"Failed to set auth header: {ex.Message}");
                }
            }
            connectCancellationToken = new CancellationTokenSource();
            connectCancellationToken.CancelAfter(TimeSpan.FromSeconds(10));
            Task connectTask = client.ConnectAsync(new Uri(serverUrl), connectCancellationToken.Token);

            yield return new WaitUntil(() => connectTask.IsCompleted);

            // A timeout cancels the task rather than faulting it. That case is caught by the state
            // check instead and reported as "State=" with the socket's state.
            if (connectTask.IsFaulted || client.State != WebSocketState.Open)
            {
                string reason = connectTask.IsFaulted
                    ? connectTask.Exception?.GetBaseException().Message
                    : $"State={client.State}";
                logger.LogError($"Connection failed: {reason}. Will retry with backoff...");
                isConnecting = false;
                client.Dispose();
                client = null;
                // A failed connect schedules the backoff retry directly rather than going through
                // Disconnect, so OnDisconnected is not raised.
                StartCoroutine(ReconnectCoroutine());
                yield break;
            }

            // Each connection gets a fresh token source before isConnected is set, so the send
            // thread never sees an open socket with a stale token.
            cancellationToken = new CancellationTokenSource();
            isConnected = true;
            isConnecting = false;
            reconnectAttempts = 0;
            logger.LogMessage("Connected to WebSocket server!");
            UnityMainThreadDispatcher.Instance?.Enqueue(() => OnConnected?.Invoke());

            // The receive loop runs on a thread-pool thread. Every handler it calls therefore runs
            // off the main thread unless that handler dispatches its own work.
            Task.Run(() => ReceiveLoop());
        }

        /// <summary>
        /// The delay doubles with each attempt, in seconds: 2, 4, 8, 16. It is capped at 30 from
        /// the fifth attempt, since 2^5 = 32. After the wait, the check lets a connection made in
        /// the meantime win, so no second connect starts.
        /// </summary>
        private IEnumerator ReconnectCoroutine()
        {
            reconnectAttempts++;
            int delay = (int)Math.Min(Math.Pow(2, reconnectAttempts), maxReconnectDelaySeconds);
            logger.LogMessage($"Reconnect attempt {reconnectAttempts} in {delay} seconds...");
            yield return new WaitForSeconds(delay);
            if (!isConnected && !isConnecting)
            {
                Connect();
            }
        }

        /// <summary>
        /// Register a handler for error messages of a specific subtype
        /// </summary>
        public void RegisterErrorHandler(string messageType, Action<ErrorDTO> handler)
        {
            // A subtype's list is created on its first registration. Registering the same delegate
            // twice keeps both entries, so it runs twice per error.
            lock (errorHandlers)
            {
                if (!errorHandlers.TryGetValue(messageType, out var handlers))
                {
                    handlers = new List<Action<ErrorDTO>>();
                    errorHandlers[messageType] = handlers;
                }
                handlers.Add(handler);
            }
        }

        /// <summary>
        /// Unregister a handler for error messages
        /// </summary>
        public void UnregisterErrorHandler(string messageType, Action<ErrorDTO> handler)
        {
            lock (errorHandlers)
            {
                if (errorHandlers.TryGetValue(messageType, out var handlers))
                {
                    // List.Remove drops only the first matching entry. An emptied list stays in
                    // the dictionary, which is harmless because iterating it calls nothing.
                    handlers.Remove(handler);
                }
            }
        }

        /// <summary>
        /// Register a handler for server messages of a specific subtype
        /// </summary>
        public void RegisterServerMessageHandler(string subtype, Action<ServerMessageDTO> handler)
        {
            // Same rules as error handlers: a list per subtype is created on demand, and duplicate
            // registrations are kept and each invoked.
            lock (serverMessageHandlers)
            {
                if (!serverMessageHandlers.TryGetValue(subtype, out var handlers))
                {
                    handlers = new List<Action<ServerMessageDTO>>();
                    serverMessageHandlers[subtype] = handlers;
                }
                handlers.Add(handler);
            }
        }

        /// <summary>
        /// Unregister a handler for server messages
        /// </summary>
        public void UnregisterServerMessageHandler(string subtype, Action<ServerMessageDTO> handler)
        {
            lock (serverMessageHandlers)
            {
                if (serverMessageHandlers.TryGetValue(subtype, out var handlers))
                {
                    // Removes the first matching delegate only. Unknown subtypes and unregistered
                    // handlers are ignored.
                    handlers.Remove(handler);
                }
            }
        }

        #region Received Data Handlers

        /// <summary>
        /// Like most handlers here, it parses on the receive thread inside try/catch, so a
        /// malformed payload is logged and dropped without ending the receive loop. Then it hands
        /// the UI update to the main thread.
        /// </summary>
        private void HandleLobbyTimeRemaining(JToken data)
        {
            try
            {
                var lobbyTime = data.ToObject<LobbyTimeDTO>();
                if (lobbyTime != null)
                {
                    UnityMainThreadDispatcher.Instance?.Enqueue(() =>
                    {
                        HeightBarsUIManager.Instance?.UpdateTimer(lobbyTime.RemainingTime);
                    });
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling lobby_time_remaining: {ex.Message}");
            }
        }

        /// <summary>
        /// On the main thread, OnLoadLevel subscribers run first, then the input freeze state is
        /// applied, then the optional reference time.
        /// </summary>
        private void HandleLoadLevel(JToken data)
        {
            try
            {
                var loadLevelData = data.ToObject<LoadLevelDTO>();
                if (loadLevelData != null)
                {
                    logger.LogMessage($"Received load_level command: {loadLevelData.LevelIndex}. Should Disable Inputs ? {loadLevelData.Freeze}, Player Limit: {loadLevelData.PlayerLimit}");
                    UnityMainThreadDispatcher.Instance?.Enqueue(() =>
                    {
                        OnLoadLevel?.Invoke(loadLevelData);
                        // Only a Freeze equal to true freezes input; every other case unfreezes
                        // it. Each load_level therefore sets the input state explicitly.
                        if (loadLevelData?.Freeze == true) InputManager.Instance.Freeze(); else InputManager.Instance.Unfreeze();
                        // When ReferenceTime is absent, the current time reference is left as it
                        // is.
                        if (loadLevelData.ReferenceTime.HasValue)
                        {
                            NetworkManager.SetTimeReference(loadLevelData.ReferenceTime.Value);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling load_level: {ex.Message}");
            }
        }

        /// <summary>
        /// This handler is not dispatched: OnPlayerRunState is called directly on the receive
        /// thread. The data must be a JSON array; a null token is ignored.
        /// </summary>
        private void HandlePlayersRunStates(JToken data)
        {
            try
            {
                if (data != null)
                {
                    var stateDTOs = data.ToObject<PlayerRunStateDTO[]>();
                    var remotePlayerManager = RemotePlayerManager.Instance;

                    foreach (var stateDTO in stateDTOs)
                    {
                        remotePlayerManager.OnPlayerRunState(stateDTO);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling players_run_states: {ex.Message}");
            }
        }

        /// <summary>
        /// Builds the same DTO as the JSON path so RemotePlayerManager sees one shape. A missing
        /// Position becomes (0, 0, 0), and the batch's LobbyCode is stamped onto every state. Like
        /// the JSON path, it calls RemotePlayerManager on the receive thread.
        /// </summary>
        private void HandlePlayersRunStatesBinary(BinaryEnvelope envelope)
        {
            try
            {
                var batch = envelope.PlayersRunStates;
                // A null batch, for example from an envelope carrying another content case, ends
                // the call with nothing processed.
                if (batch?.RunStates == null) return;

                foreach (var proto in batch.RunStates)
                {
                    var stateDTO = new PlayerRunStateDTO
                    {
                        PlayerName = proto.PlayerName,
                        LevelName = proto.LevelName,
                        Position = new Vector3(
                            proto.Position?.X ?? 0f,
                            proto.Position?.Y ?? 0f,
                            proto.Position?.Z ?? 0f),
                        LastCheckpoint = proto.LastCheckpoint,
                        MaxHeight = proto.MaxHeight,
                        IsDead = proto.IsDead,
                        IsFinished = proto.IsFinished,
                        FinishedRemainingTime = proto.FinishedRemainingTime,
                        LobbyCode = batch.LobbyCode
                    };
                    RemotePlayerManager.Instance.OnPlayerRunState(stateDTO);
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling binary players_run_states: {ex.Message}");
            }
        }

        /// <summary>
        /// The DTO is captured by the lambda and shown in the event feed on the main thread. If
        /// EventFeedUIManager has no instance, the message is skipped.
        /// </summary>
        private void HandleCheckpointReached(JToken data)
        {
            try
            {
                var checkpointData = data.ToObject<CampfireReachedDTO>();
                if (checkpointData != null)
                {
                    UnityMainThreadDispatcher.Instance?.Enqueue(() =>
                    {
                        EventFeedUIManager.Instance?.ShowMessage(
                            new CheckpointReachedMessage(
                                checkpointData.PlayerName,
                                checkpointData.CheckpointIndex));
                    });
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling checkpoint_reached: {ex.Message}");
            }
        }

        /// <summary>
        /// The inner try is needed because the lambda runs later on the main thread, where the
        /// outer catch no longer applies. It keeps one failing subscriber from throwing into the
        /// dispatcher.
        /// </summary>
        private void HandleGlobalGameEvent(JToken token)
        {
            try
            {
                var eventData = token.ToObject<GlobalGameEventDTO>();
                if (eventData != null)
                {
                    UnityMainThreadDispatcher.Instance?.Enqueue(() =>
                    {
                        try
                        {
                            OnGlobalGameEvent?.Invoke(eventData);
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"Failed to handle global_game_event: {ex.Message}");
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling global_game_event: {ex.Message}");
            }
        }

        /// <summary>
        /// A null payload is logged and dropped.
        /// </summary>
        private void HandleRemoteMessageReceived(JToken data)
        {
            try
            {
                var message = data.ToObject<RemoteMessageDTO>();
                if (message == null)
                {
                    logger.LogWarning("Received remote message with no data");
                    return;
                }

                UnityMainThreadDispatcher.Instance.Enqueue(() =>
                {
                    try
                    {
                        // The handler instance is checked when the lambda runs rather than at
                        // receive time. A message that arrives before it exists is logged and
                        // discarded.
                        if (RemoteMessageHandler.Instance == null)
                        {
                            logger.LogWarning("remote_message received before RemoteMessageHandler was initialized");
                            return;
                        }

                        RemoteMessageHandler.Instance.Display(message);
                    }
                    catch (Exception ex)
                    {
                        logger.LogError($"Failed to display remote_message: {ex.Message}");
                    }
                });
            }
            catch (Exception ex)
            {
                logger.LogError($"Failed to parse remote_message: {ex.Message}");
            }
        }

        /// <summary>
        /// An empty color falls back to white. A missing or non-positive lifetime becomes 3
        /// seconds; for example, 0 gives 3 and 5 gives 5.
        /// </summary>
        private void HandleBroadcastMessage(JToken data)
        {
            try
            {
                var msg = data.ToObject<BroadcastMessageDTO>();
                if (msg == null) return;

                UnityMainThreadDispatcher.Instance?.Enqueue(() =>
                {
                    Color color = Color.white;
                    if (!string.IsNullOrEmpty(msg.Color))
                    {
                        ColorUtility.TryParseHtmlString(msg.Color, out color);
                    }

                    float lifetime = msg.Lifetime > 0f ? msg.Lifetime : 3f;

                    EventFeedUIManager.Instance?.ShowMessage(
                        new SimpleEventMessage(msg.Message, color, lifetime));
                });
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling broadcast_message: {ex.Message}");
            }
        }

        /// <summary>
        /// On the main thread, each level's expected hash first goes to the lobby UI. Then the bulk
        /// data is applied through AutoLoadItems. An acknowledgement is queued only when the
        /// returned ack lists at least one level.
        /// </summary>
        private void HandleSpawnDataBulk(JToken data)
        {
            try
            {
                var bulkData = data.ToObject<SpawnDataBulkDTO>();
                if (bulkData != null && bulkData.Levels != null)
                {
                    logger.LogInfo($"Received spawn_data_bulk for {bulkData.Levels.Length} levels. Processing...");
                    UnityMainThreadDispatcher.Instance.Enqueue(() =>
                    {
                        try
                        {
                            // Update UI hash indicators on main thread
                            foreach (var level in bulkData.Levels)
                            {
                                logger.LogMessage($"Spawn data expected hash for {level.LevelName}: {level.Hash}");
                                LobbyManagerUIManager.Instance?.OnSpawnDataReceived(level.LevelName, level.Hash);
                            }

                            var ackData = AutoLoadItems.ProcessSpawnDataBulk(bulkData);
                            if (ackData != null && ackData.Levels != null && ackData.Levels.Length > 0)
                            {
                                logger.LogMessage($"Processed spawn data for {ackData.Levels.Length} levels, sending acknowledgment to server");
                                // Called on the main thread; it only enqueues, and the send thread
                                // delivers the message.
                                Send("spawn_data_ack", ackData);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.LogError($"Error processing spawn_data_bulk: {ex.Message}");
                        }
                    });
                }
                else
                {
                    logger.LogWarning("spawn_data_bulk message received with no data");
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling spawn_data_bulk: {ex.Message}");
            }
        }

        /// <summary>
        /// Reads LevelName directly from the token without a DTO. A missing, null or empty name
        /// ignores the message.
        /// </summary>
        private void HandleSpawnDataDeleted(JToken data)
        {
            try
            {
                string levelName = data?["LevelName"]?.Value<string>();
                if (!string.IsNullOrEmpty(levelName))
                {
                    logger.LogMessage($"Received spawn_data_deleted notification for {levelName}");
                    UnityMainThreadDispatcher.Instance.Enqueue(() =>
                    {
                        LobbyManagerUIManager.Instance?.OnSpawnDataDeleted(levelName);
                    });
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling spawn_data_deleted: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns before parsing when nobody is subscribed. The event is checked again at invoke
        /// time because subscribers can leave before the main thread runs the lambda.
        /// </summary>
        private void HandleLobbyInfoReceived(JToken data)
        {
            try
            {
                if (OnLobbyInfo == null) return;
                var lobbyInfo = data.ToObject<LobbyInfoDTO>();
                if (lobbyInfo != null)
                {
                    UnityMainThreadDispatcher.Instance.Enqueue(() =>
                    {
                        OnLobbyInfo?.Invoke(lobbyInfo);
                    });
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling lobby_info: {ex.Message}");
            }
        }

        private void HandleLobbyReferenceTimeSet(JToken data)
        {
            try
            {
                // A missing ReferenceTime field gives 0, and that 0 is still applied as the
                // reference.
                float referenceTime = data?["ReferenceTime"]?.Value<float>() ?? 0f;
                logger.LogMessage($"Received lobby_reference_time_set: {referenceTime}");
                UnityMainThreadDispatcher.Instance.Enqueue(() =>
                {
                    NetworkManager.SetTimeReference(referenceTime);
                });
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling lobby_reference_time_set: {ex.Message}");
            }
        }

        /// <summary>
        /// The subtype's handler list is read under the lock but iterated later on the main thread.
        /// Errors whose subtype has no list are dropped. A null Subtype makes the dictionary lookup
        /// throw, which the catch logs.
        /// </summary>
        private void HandleErrorMessageReceived(JToken data)
        {
            try
            {
                var error = data.ToObject<ErrorDTO>();
                if (error == null) return;

                List<Action<ErrorDTO>> handlers = null;
                lock (errorHandlers)
                {
                    if (errorHandlers.TryGetValue(error.Subtype, out var handlerList))
                    {
                        handlers = handlerList;
                    }
                }

                if (handlers != null)
                {
                    UnityMainThreadDispatcher.Instance.Enqueue(() =>
                    {
                        foreach (var handler in handlers.ToArray())
                        {
                            handler(error);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling error message: {ex.Message}");
            }
        }

        /// <summary>
        /// Same routing as errors: the list is found by Subtype, then every handler runs on the
        /// main thread. A null Subtype throws in the lookup and is logged.
        /// </summary>
        private void HandleServerMessageReceived(JToken data)
        {
            try
            {
                var message = data.ToObject<ServerMessageDTO>();
                if (message == null) return;

                List<Action<ServerMessageDTO>> handlers = null;
                lock (serverMessageHandlers)
                {
                    if (serverMessageHandlers.TryGetValue(message.Subtype, out var handlerList))
                    {
                        handlers = handlerList;
                    }
                }

                if (handlers != null)
                {
                    UnityMainThreadDispatcher.Instance.Enqueue(() =>
                    {
                        foreach (var handler in handlers)
                        {
                            handler(message);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error handling server message: {ex.Message}");
            }
        }

        #endregion

        #region Time Sync

        /// <summary>
        /// Defers the whole calculation to the main thread, where Time.realtimeSinceStartup is read
        /// as the arrival time. That makes _timeSyncSamples main-thread-only state.
        /// </summary>
        private void HandleTimeSyncResponse(JToken data)
        {
            UnityMainThreadDispatcher.Instance.Enqueue(() =>
            {
                ProcessTimeSyncResponse(data);
            });
        }

        /// <summary>
        /// Uses t1, the client send time echoed back, and t2, the server time. For example, t1 =
        /// 100.0 and arrival t4 = 100.2 give an RTT of 0.2 and a half of 0.1. With t2 = 5000.15,
        /// the offset is 5000.15 − 100.1 = 4900.05. A missing field reads as 0.
        /// </summary>
        private void ProcessTimeSyncResponse(JToken data)
        {
            float t1 = data["t1"]?.Value<float>() ?? 0f;
            double t2 = data["t2"]?.Value<double>() ?? 0.0;
            float t4 = Time.realtimeSinceStartup;

            float rtt = t4 - t1;
            float halfRtt = rtt / 2f;
            // offset = (t2) - (t1 + RTT/2) — assumes server receives at approximately the midpoint
            float offset = (float)((t2) - (t1 + halfRtt));

            _timeSyncSamples.Add(offset);
            logger.LogMessage($"Time sync sample: RTT={rtt * 1000f:F1}ms, offset={offset:F3}s ({_timeSyncSamples.Count}/{TimeSyncInitialPings})");

            // Samples are cleared whenever this fires, so it always sees exactly
            // TimeSyncInitialPings of them. With three sorted samples [0.9, 1.0, 1.4], index 3 / 2
            // = 1 picks 1.0.
            if (_timeSyncSamples.Count >= TimeSyncInitialPings)
            {
                // Pick median to reject outliers (packet jitter)
                _timeSyncSamples.Sort();
                ServerTimeOffset = _timeSyncSamples[_timeSyncSamples.Count / 2];
                _timeSyncSamples.Clear();
                logger.LogMessage($"Time sync complete: ServerTimeOffset={ServerTimeOffset:F3}s");
            }
        }

        /// <summary>
        /// t1 is taken when the ping is queued, not when it leaves the send thread. Queue delay is
        /// therefore counted in the RTT.
        /// </summary>
        public void SendTimeSyncPing()
        {
            _timeSyncT1 = Time.realtimeSinceStartup;
            Send("time_sync_request", new { t1 = _timeSyncT1 });
        }

        /// <summary>
        /// Not started by this class; a caller must pass it to StartCoroutine. It waits for a
        /// connection, pauses 0.5 s, then sends three pings 0.3 s apart. After that it repeats the
        /// burst every 30 s while connected and never ends on its own.
        /// </summary>
        public IEnumerator TimeSyncCoroutine()
        {
            yield return new WaitUntil(() => IsConnected);
            yield return new WaitForSeconds(0.5f);

            // Initial burst: pings with short delay to get quick median
            for (int i = 0; i < TimeSyncInitialPings; i++)
            {
                SendTimeSyncPing();
                yield return new WaitForSeconds(0.3f);
            }

            // Periodic refresh to correct for clock drift
            while (true)
            {
                yield return new WaitForSeconds(TimeSyncRefreshInterval);
                if (IsConnected)
                {
                    // Drops leftover samples from a burst whose responses did not all arrive, so a
                    // new median never mixes bursts.
                    _timeSyncSamples.Clear();
                    for (int i = 0; i < TimeSyncInitialPings; i++)
                    {
                        SendTimeSyncPing();
                        yield return new WaitForSeconds(0.3f);
                    }
                }
            }
        }
        #endregion

        #region Receive Loop

        /// <summary>
        /// Reads the message in two passes. A streaming pass looks at top-level properties, and
        /// "type" must come before "data" for a raw handler to be used. Otherwise the whole text is
        /// parsed into a JObject, and the JToken handler gets "data", or the full object when there
        /// is no "data". For example, {"type":"x","foo":1} passes the whole object.
        /// </summary>
        private void ParseAndInvokeMessage(string message)
        {
            try
            {
                string messageType = null;
                bool rawHandlerDispatched = false;

                using (var jsonReader = new JsonTextReader(new StringReader(message)))
                {
                    if (jsonReader.Read() && jsonReader.TokenType == JsonToken.StartObject)
                    {
                        while (jsonReader.Read() && jsonReader.TokenType != JsonToken.EndObject)
                        {
                            if (jsonReader.TokenType == JsonToken.PropertyName)
                            {
                                string propertyName = (string)jsonReader.Value;
                                if (propertyName == "type")
                                {
                                    // Advances to the value after the property name and reads it
                                    // as a string. A type that is not a string throws, and the
                                    // catch below logs it.
                                    jsonReader.Read();
                                    messageType = (string)jsonReader.Value;
                                }
                                else if (propertyName == "data" && messageType != null && rawHandlers.TryGetValue(messageType, out var rawHandler))
                                {
                                    jsonReader.Read(); // move to StartObject/StartArray
                                    rawHandler(jsonReader);
                                    rawHandlerDispatched = true;
                                    break;
                                }
                                else
                                {
                                    // Skipping from a property name moves past that property's
                                    // whole value, including any nested object or array. The next
                                    // Read then lands on the next property.
                                    jsonReader.Skip();
                                }
                            }
                        }
                    }
                }

                if (rawHandlerDispatched) return;

                // Reached when no raw handler took the message; the full text is parsed again from
                // the start.
                var jsonObject = JObject.Parse(message);
                if (messageType == null)
                {
                    messageType = jsonObject["type"]?.ToString();
                }
                if (string.IsNullOrEmpty(messageType))
                {
                    logger.LogWarning("Received message without type");
                    return;
                }
                var dataToken = jsonObject["data"] ?? jsonObject;
                // Types with no registered handler are dropped without a log.
                if (eventHandlers.TryGetValue(messageType, out var handler) && handler != null)
                {
                    handler(dataToken);
                }
            }
            catch (Exception ex)
            {
                logger.LogError($"Error parsing message: {ex.Message}");
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It reuses one 1 MB receive buffer and collects frames
        /// until EndOfMessage: text through a StringBuilder, binary through a MemoryStream. A chunk
        /// counter is used only to log messages that needed several frames.
        /// </summary>
        private async void ReceiveLoop()
        {
            byte[] buffer = new byte[1024 * 1024]; // 1MB initial buffer
            var segment = new ArraySegment<byte>(buffer);
            var messageBuilder = new StringBuilder();
            var utf8Decoder = Encoding.UTF8.GetDecoder();
            var binaryBuilder = new System.IO.MemoryStream();
            int chunkCount = 0;

            try
            {
                // Stops as soon as Disconnect clears isConnected or the socket leaves the Open
                // state, without waiting for another frame.
                while (isConnected && client.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await client.ReceiveAsync(segment, cancellationToken.Token);

                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        logger.LogMessage("Server closed connection");
                        break;
                    }

                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        binaryBuilder.Write(buffer, 0, result.Count);
                        chunkCount++;

                        if (result.EndOfMessage)
                        {
                            // GetBuffer returns the whole underlying array, which can be longer
                            // than the data. The segment is therefore limited to the stream's
                            // Length.
                            var bytes = new ArraySegment<byte>(binaryBuilder.GetBuffer(), 0, (int)binaryBuilder.Length);
                            int totalSize = bytes.Count;

                            if (chunkCount > 1)
                            {
                                logger.LogWarning($"Large binary message received in {chunkCount} chunks, total size: {totalSize:N0} bytes ({totalSize / 1024.0:F2} KB)");
                            }

                            // Shrinking the length neither clears nor replaces the underlying
                            // array. The segment taken above still holds this message when it is
                            // parsed below.
                            binaryBuilder.SetLength(0);
                            chunkCount = 0;

                            if (bytes.Count > 0)
                            {
                                try
                                {
                                    // The handler is looked up under queueLock but called outside
                                    // it, on this receive thread.
                                    var binaryEnvelope = BinaryEnvelope.Parser.ParseFrom(bytes);
                                    if (binaryEnvelope != null)
                                    {
                                        Action<BinaryEnvelope> handler;
                                        lock (queueLock)
                                        {
                                            _binaryEnvelopeHandlers.TryGetValue(binaryEnvelope.ContentCase, out handler);
                                        }
                                        if (handler != null)
                                        {
                                            handler(binaryEnvelope);
                                        }
                                        else
                                        {
                                            logger.LogWarning($"Binary envelope had no registered handler for content case: {binaryEnvelope.ContentCase}");
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // This catch also covers exceptions thrown by the handler
                                    // itself, which are logged as a parse failure.
                                    FFSPeak.Plugin.Logger.LogWarning($"Failed to parse binary envelope");
                                }
                            }
                        }
                    }
                    else
                    {
                        // Text message (MessageType == Text)
                        char[] chars = new char[utf8Decoder.GetCharCount(buffer, 0, result.Count, result.EndOfMessage)];
                        utf8Decoder.GetChars(buffer, 0, result.Count, chars, 0, result.EndOfMessage);
                        messageBuilder.Append(chars);
                        chunkCount++;

                        if (result.EndOfMessage)
                        {
                            string message = messageBuilder.ToString();
                            int messageLength = message.Length;

                            if (chunkCount > 1)
                            {
                                logger.LogWarning($"Large message received in {chunkCount} chunks, total size: {messageLength:N0} chars ({messageLength / 1024.0:F2} KB)");
                            }
                            else if (messageLength > 100000)
                            {
                                logger.LogWarning($"Large message received: {messageLength:N0} chars ({messageLength / 1024.0:F2} KB)");
                            }

                            messageBuilder.Clear();
                            chunkCount = 0;

                            // Parsing and handler calls happen on this thread before the next
                            // ReceiveAsync, so a slow handler delays every later message.
                            ParseAndInvokeMessage(message);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // When Disconnect caused the exception through cancellation, isConnected is
                // already false and nothing is logged.
                if (isConnected)
                {
                    logger.LogError($"Receive error: {ex.Message}");
                }
            }
            finally
            {
                // Always runs, handing teardown to the main thread with reconnect requested. Only
                // server closes and receive errors reach a full Disconnect here, because a local
                // Disconnect has already cleared both flags.
                UnityMainThreadDispatcher.Instance?.Enqueue(() => Disconnect(tryToReconnect: true));
            }
        }
        #endregion

        #region Send Thread helpers
        /// <summary>
        /// The flag makes repeat calls no-ops. It is a background thread, so it does not keep the
        /// process alive on exit.
        /// </summary>
        private void StartSendThread()
        {
            if (sendThreadRunning) return;
            sendThreadRunning = true;
            sendThread = new Thread(SendThreadLoop) { IsBackground = true };
            sendThread.Start();
        }

        /// <summary>
        /// The signal wakes a thread blocked in WaitOne so it sees the cleared flag at once. The
        /// join waits at most 500 ms, and the reference is dropped either way.
        /// </summary>
        private void StopSendThread()
        {
            sendThreadRunning = false;
            sendSignal.Set();
            try { sendThread?.Join(500); } catch { }
            sendThread = null;
        }

        /// <summary>
        /// Handles one item at a time and blocks on each SendAsync, so messages leave in queue
        /// order and never overlap. An item dequeued while the socket is not open is discarded.
        /// </summary>
        private void SendThreadLoop()
        {
            // Cached serializer for all envelopes (reduces per-send reflection overhead)
            var serializer = JsonSerializer.CreateDefault(jsonSettings);

            while (sendThreadRunning)
            {
                if (sendQueue.TryDequeue(out var item))
                {
                    // Any byte[] payload takes the binary path, including one passed through Send,
                    // and its type string is not sent.
                    if (item.data is byte[] binaryPayload)
                    {
                        // Binary send path — bypass text/JSON entirely
                        try
                        {
                            if (client != null && client.State == WebSocketState.Open && cancellationToken != null)
                            {
                                client.SendAsync(new ArraySegment<byte>(binaryPayload), WebSocketMessageType.Binary, true, cancellationToken.Token).Wait();
                            }
                        }
                        catch (Exception ex)
                        {
                            logger?.LogWarning($"Binary send failed: {ex.Message}");
                        }
                        continue;
                    }

                    string json = null;
                    try
                    {
                        // Payloads of this kind build their JSON with the cached serializer before
                        // the envelope around them is serialized.
                        if (item.data is IDeferredJsonPayloadEnvelope deferredEnvelope)
                        {
                            deferredEnvelope.MaterializeJsonPayload(serializer);
                        }

                        // Produces the {"type":…, "data":…} shape that ParseAndInvokeMessage reads
                        // on the other side. Null data is written as "data":null.
                        var envelope = new { type = item.type, data = item.data };
                        json = JsonConvert.SerializeObject(envelope, jsonSettings);
                    }
                    catch (Exception ex)
                    {
                        logger?.LogWarning($"Serialization failed for '{item.type}': {ex.Message}");
                        // A serialization failure drops only this message; the loop goes on with
                        // the next one.
                        continue;
                    }

                    try
                    {
                        if (client != null && client.State == WebSocketState.Open && cancellationToken != null)
                        {
                            var bytes = Encoding.UTF8.GetBytes(json);
                            var segment = new ArraySegment<byte>(bytes);
                            client.SendAsync(segment, WebSocketMessageType.Text, true, cancellationToken.Token).Wait();
                        }
                    }
                    catch (Exception ex)
                    {
                        logger?.LogWarning($"Background send failed: {ex.Message}");
                    }
                }
                else
                {
                    // With an empty queue, the thread sleeps until signalled or for at most 50 ms,
                    // then checks the running flag again.
                    sendSignal.WaitOne(50);
                }
            }
        }
        #endregion

        /// <summary>
        /// Shared by every outgoing JSON message. Reference loops are ignored rather than throwing,
        /// output has no indentation, and UnityFieldContractResolver decides which members are
        /// written.
        /// </summary>
        public static readonly JsonSerializerSettings jsonSettings = new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            Formatting = Formatting.None,
            ContractResolver = new UnityFieldContractResolver()
        };
    }
}
