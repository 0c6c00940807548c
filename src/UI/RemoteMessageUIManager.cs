/*
 * Owns the panel. On initialization it creates a child object carrying a RemoteMessageUI, then
 * forwards show, hide and toggle requests to it, doing nothing while it is missing.
 */
using FFSPeak.Network;
using FFSPeak.RemotePlayers;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.UI;

public class RemoteMessageUIManager : Singleton<RemoteMessageUIManager>
{
    private RemoteMessageUI ui;

    protected override void Initialize()
    {
        var go = new GameObject("RemoteMessageUI");
        go.transform.SetParent(transform, false);
        ui = go.AddComponent<RemoteMessageUI>();

        Plugin.Logger.LogMessage("RemoteMessageUIManager initialized");
    }

    public void Show() => ui?.Show();
    public void Hide() => ui?.Hide();
    public void Toggle() => ui?.Toggle();
}
