/*
 * Runs the spectator side: it creates one WebSocketObserverClient, connects it, and routes each
 * incoming message type to a handler on RemotePlayerManager or RemotePlayerEntities, or to the
 * player count UI for level stats. The client lives in a static field, so it is shared by every
 * instance and survives a second Initialize call, which only reconnects. The remaining public
 * methods pass connection control and outgoing spectator, admin, lobby and spawn-data messages
 * straight to that client.
 */
using BepInEx.Logging;
using FFSPeak.RemotePlayers;
using FFSPeak.RemotePlayers.Entities;
using FFSPeak.UI;
using JetBrains.Annotations;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.Network;

public class ObserverNetworkManager : MonoBehaviour
{
    ManualLogSource logger;
    /// <summary>
    /// Static, so IsInitialized and IsConnected report on the shared client even from another
    /// instance of this component.
    /// </summary>
    [CanBeNull] private static WebSocketObserverClient wsClient = null;

    [CanBeNull]
    public static WebSocketObserverClient WsClient
    {
        get { return wsClient; }
    }

    public void Initialize(NetworkConfig config)
    {
        // A repeat call skips event wiring, so handlers are never subscribed twice; it only
        // reconnects if the link is down.
        if (wsClient != null)
        {
            logger.LogWarning("ObserverNetworkManager is already initialized.");
            if (!wsClient.IsConnected) wsClient.Connect();
            return;
        }

        logger = Plugin.Logger;
        // Runs before the client is created and connected.
        FFSPeak.RemotePlayers.ThornStateFeature.Register();

        wsClient = gameObject.AddComponent<WebSocketObserverClient>();
        wsClient.Initialize(config);
        wsClient.Connect();

        // Subscribe to WebSocket events
        wsClient.OnPlayerState += RemotePlayerManager.Instance.OnPlayerState;
        wsClient.OnPlayerCustomization += RemotePlayerManager.Instance.OnPlayerCustomization;
        wsClient.OnItemChange += RemotePlayerManager.Instance.OnItemChange;
        wsClient.OnLevelStats += OnLevelStats;
        wsClient.OnPlayerDisconnect += RemotePlayerManager.Instance.OnPlayerDisconnect;
        wsClient.OnItemConstructed += RemotePlayerManager.Instance.OnItemConstructed;
        wsClient.OnItemState += RemotePlayerManager.Instance.OnItemState;
        wsClient.OnRopeSync += RemotePlayerManager.Instance.OnRopeSync;
        wsClient.OnGameEvent += RemotePlayerManager.Instance.OnGameEvent;
        wsClient.OnPlayerEvent += RemotePlayerManager.Instance.OnPlayerEvent;
        // Join and leave notices both go to HandlePlayerJoined.
        wsClient.OnPlayerLeftJoined += RemotePlayerManager.Instance.HandlePlayerJoined;
        wsClient.OnMobState += RemotePlayerEntities.Instance.OnMobState;
        wsClient.OnEntityState += RemotePlayerEntities.Instance.OnEntityState;
        wsClient.OnPersistentPlayerState += RemotePlayerManager.Instance.OnPersistentPlayerState;

        logger.LogMessage("WebSocket observer client initialized and connected");
    }

    public bool IsInitialized()
    {
        return wsClient != null;
    }

    public bool IsConnected()
    {
        return wsClient != null && wsClient.IsConnected;
    }

    public void Connect()
    {
        if (wsClient == null)
        {
            Plugin.Logger.LogWarning("ObserverNetworkManager Connect called before initialization.");
            return;
        }

        // Already connected, so the client's Connect is not called again.
        if (wsClient.IsConnected) return;

        wsClient.Connect();
    }

    public void Disconnect()
    {
        if (wsClient == null)
        {
            Plugin.Logger.LogWarning("ObserverNetworkManager Disconnect called before initialization.");
            return;
        }

        if (!wsClient.IsConnected) return;
        wsClient.Disconnect();
    }

    /// <summary>
    /// The caller passes raw bytes; lobbyCode stays null unless given and is passed through as is.
    /// </summary>
    public void SendSpawnDataUpload(string levelName, byte[] uncompressedData, string lobbyCode = null)
    {
        if (wsClient == null)
        {
            Plugin.Logger.LogWarning("ObserverNetworkManager SendSpawnDataUpload called before initialization.");
            return;
        }

        wsClient.SendSpawnDataUpload(levelName, uncompressedData, lobbyCode);
    }

    public void SendSpawnDataDelete(string levelName, string lobbyCode = null)
    {
        if (wsClient == null)
        {
            Plugin.Logger.LogWarning("ObserverNetworkManager SendSpawnDataDelete called before initialization.");
            return;
        }

        wsClient.SendSpawnDataDelete(levelName, lobbyCode);
    }

    /// <summary>
    /// Only the per-level player counts from the stats message reach the UI.
    /// </summary>
    private void OnLevelStats(LevelStatsDTO levelStats)
    {
        LevelPlayerCountUIManager.Instance.UpdateLevelStats(levelStats.LevelPlayerCounts);
    }

    public void SendAdminCommand(string command, object args = null)
    {
        // Unlike the spawn-data methods, these senders drop the message without a warning when the
        // client is not yet created.
        wsClient?.SendAdminCommand(command, args);
    }

    public void SendAdminPlayerCommand(string subcommand, BaseAdminPlayerCommandDTO payload)
    {
        wsClient?.SendAdminPlayerCommand(subcommand, payload);
    }

    public void SendRemoteMessage(RemoteMessageDTO dto)
    {
        wsClient?.SendRemoteMessage(dto);
    }
    
    public void SendSelectPlayer(string playerName)
    {
        wsClient?.SendSelectPlayer(playerName);
    }

    public void SendCheckpointPositions(CheckpointPositionsDTO dto)
    {
        wsClient?.SendCheckpointPositions(dto);
    }

    public void SendJoinLobby(JoinLobbyDTO dto)
    {
        wsClient?.SendJoinLobby(dto);
    }
}
