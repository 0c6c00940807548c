/*
 * Runs the player side: Initialize creates one WebSocketPlayerClient on this object, connects it,
 * makes sure a RemotePlayerCommandExecutor exists and prepares the height bars UI. The client is
 * held in a static field, and every send method is static and null-conditional. Game code can
 * therefore report state, items, ropes, checkpoints, events and lobby actions without a reference
 * to this component. Calls made before Initialize are dropped without error.
 */
using System.Collections.Concurrent;
using BepInEx.Logging;
using FFSPeak.UI;
using JetBrains.Annotations;
using Photon.Pun;
using TMPro;
using UnityEngine;

namespace FFSPeak.Network;

public class PlayerNetworkManager : MonoBehaviour
{
    /// <summary>
    /// Per-component marker set by Initialize; it guards repeat calls on this component only, while
    /// wsClient is shared across instances.
    /// </summary>
    PlayerNetworkManager instance;

    ManualLogSource logger;

    string playerName;

    /// <summary>
    /// Static so the static Send methods can reach it; Initialize on another component replaces it.
    /// </summary>
    [CanBeNull] private static WebSocketPlayerClient wsClient = null;

    [CanBeNull]
    public static WebSocketPlayerClient WsClient
    {
        get { return wsClient; }
    }

    public void FetchNearbyPlayers(Vector3 position)
    {
    }

    public void Initialize(NetworkConfig config)
    {
        if (instance != null)
        {
            logger.LogWarning("PlayerNetworkManager is already initialized.");
            return;
        }

        instance = this;
        logger = Plugin.Logger;
        playerName = Plugin.LocalPlayerName;

        // Create WebSocket player client
        wsClient = gameObject.AddComponent<WebSocketPlayerClient>();
        wsClient.Initialize(config);
        wsClient.Connect();

        // Adds the command executor here only when no instance exists, avoiding a second copy.
        if (RemotePlayerCommandExecutor.Instance == null)
            gameObject.AddComponent<RemotePlayerCommandExecutor>();
        // HeightBarsUIManager.Instance must already exist at this point.
        HeightBarsUIManager.Instance.Initialize();

        logger.LogMessage("WebSocket player client initialized and connected");
    }

    public static void SendItemChange(ItemChangeDTO itemChange)
    {
        wsClient?.SendItemChange(itemChange);
    }

    public static void SendPlayerCustomization(PlayerCustomizationDTO playerCustomization)
    {
        wsClient?.SendPlayerCustomization(playerCustomization);
    }

    public static void SendPlayerState(PlayerStateDTO state)
    {
        wsClient?.SendPlayerState(state);
    }
    
    public static void SendPlayerLeftJoined(PlayerLeftOrJoinedDTO joined)
    {
        wsClient?.SendPlayerLeftJoined(joined);
    }

    public static void SendUnauthorizedModDetected(UnauthorizedModDTO unauthorizedMod)
    {
        wsClient?.SendUnauthorizedMod(unauthorizedMod);
    }

    public static void SendItemState(ItemStateDTO itemState)
    {
        wsClient?.SendItemState(itemState);
    }

    public static void SendItemConstructed(ItemConstructedDTO itemConstructed)
    {
        wsClient?.SendItemConstructed(itemConstructed);
    }

    public static void SendRopeSync(RopeSyncDTO ropeSync)
    {
        wsClient?.SendRopeSync(ropeSync);
    }

    public static void SendCheckpointReached(CampfireReachedDTO checkpointReached)
    {
        wsClient?.SendCheckpointReached(checkpointReached);
    }

    public static void SendGlobalGameEvent(GlobalGameEventDTO globalGameEvent)
    {
        wsClient?.SendGlobalGameEvent(globalGameEvent);
    }
    
    public static void SendGameEvent(GameEventDTO gameEvent)
    {
        wsClient?.SendGameEvent(gameEvent);
    }

    public static void SendPlayerEvent(PlayerEventDTO playerEvent)
    {
        wsClient?.SendPlayerEvent(playerEvent);
    }

    public static void SendMobState(EntityStateDTO mobState)
    {
        wsClient?.SendMobState(mobState);
    }

    /// <summary>
    /// Entity state goes out as a protobuf batch, while mob state uses the EntityStateDTO form.
    /// </summary>
    public static void SendEntityState(FFSPeak.Protocol.Protobuf.EntityStateBatch batch)
    {
        wsClient?.SendEntityState(batch);
    }


    public static void SendCheckpointPositions(CheckpointPositionsDTO dto)
    {
        wsClient?.SendCheckpointPositions(dto);
    }

    public static void SendJoinLobby(JoinLobbyDTO dto)
    {
        wsClient?.SendJoinLobby(dto);
    }
}
