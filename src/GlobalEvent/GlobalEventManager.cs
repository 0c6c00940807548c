/*
 * Receives the global game events that the server relays from every player of the lobby (a death
 * or a pass-out) and posts each one to the event feed as one line.
 */
using FFSPeak.Network;
using FFSPeak.UI.EventFeed;
using UnityEngine;

namespace FFSPeak.GlobalEvent;

public class GlobalEventManager : Singleton<GlobalEventManager>
{
    public void HandleGlobalGameEvent(GlobalGameEventDTO globalGameEvent)
    {
        switch (globalGameEvent.EventType)
        {
            case PlayerDeathDTO.EventType:
                EventFeedUIManager.Instance?.ShowMessage($"{globalGameEvent.PlayerName} died", new Color(1f, 0.3f, 0.3f));
                break;
            case PlayerPassOutDTO.EventType:
                EventFeedUIManager.Instance?.ShowMessage($"{globalGameEvent.PlayerName} passed out", new Color(1f, 0.8f, 0.3f));
                break;
        }
    }
}
