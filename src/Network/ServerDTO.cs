/*
 * Holds plain data types for registration, server envelopes, unauthorized-mod reports and
 * triggered events. Alongside them is a single-instance component that routes an incoming admin
 * message to one of two on-screen displays.
 */
using System;
using ExitGames.Client.Photon;
using FFSPeak.Network;
using FFSPeak.UI;
using FFSPeak.UI.AdminMessage;
using FFSPeak.UI.EventFeed;
using UnityEngine;

namespace FFSPeak.Network
{
    [Serializable]
    public class RemoteMessageDTO
    {
        public string LobbyCode;

        public bool AllPlayers;

        public bool AllClients;

        public string TargetPlayerName;

        public string Message;
        public bool IsImportant;
        public int Duration;
        public Color MessageColor;
    }

    public class RemoteMessageHandler : MonoBehaviour
    {
        /// <summary>
        /// Keeps one handler. A later copy removes only its own component, leaving its GameObject
        /// alive, and the first Instance stays in place.
        /// </summary>
        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }

            Instance = this;
        }

        public static RemoteMessageHandler Instance { get; private set; }

        /// <summary>
        /// Drops the message when it is null, has blank text, or arrives before the local character
        /// exists. Important messages go to the admin overlay and others to the event feed; either
        /// is skipped silently when its UI manager is missing.
        /// </summary>
        public void Display(RemoteMessageDTO remoteMessage)
        {
            if (remoteMessage == null)
            {
                return;
            }

            Character? local_character = Character.localCharacter;
            if (local_character == null)
            {
                Plugin.Logger.LogWarning("remote_player_action received but local character is not available yet");
                return;
            }

            Plugin.Logger.LogMessage("Received admin message : " + remoteMessage.Message);

            // Exceptions from the UI are logged rather than rethrown, so one bad message does not
            // break the caller.
            try
            {
                if (string.IsNullOrWhiteSpace(remoteMessage.Message))
                {
                    Plugin.Logger.LogWarning("Received empty admin message");
                    return;
                }

                RemoteMessageDTO message = remoteMessage;
                if (message == null)
                    return;

                if (message.IsImportant)
                {
                    AdminMessageUIManager.Instance?.ShowMessage(
                        message.Message,
                        message.MessageColor,
                        message.Duration);
                }
                else
                {
                    EventFeedUIManager.Instance?.ShowMessage(
                        new SimpleEventMessage(
                            message.Message,
                            message.MessageColor,
                            message.Duration));
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Failed to handle remote message: {e.Message}");
            }
        }
    }

    public class RegistrationDTO
    {
        public string PlayerName;
        public string Type;

        public string? LobbyCode;
        public bool SupportsPlayerStateProtobuf;
        public bool SupportsMobStateProtobuf;
        public string? Key;
    }

    [Serializable]
    public class ServerMessageDTO
    {
        public string Data;
        public string? Subtype;
    }

    [Serializable]
    public class UnauthorizedModDTO : BaseDTO
    {
        /// <summary>
        /// EventType constants give each event DTO a fixed type string.
        /// </summary>
        public const string EventType = "unauthorized_mod";
        public string? ModName;
    }

    [Serializable]
    public class TriggeredEventDTO : BaseDTO
    {
        public const string EventType = "relay_triggered";
        public int PhotonViewId;
        public int ChildIndex;
    }
}
