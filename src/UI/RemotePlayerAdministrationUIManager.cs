/*
 * Owns one RemotePlayerAdministrationUI, created as a child object during Initialize. Show, Hide
 * and Toggle forward to it. Before Initialize runs, the field is null, so those three calls do
 * nothing.
 */
using UnityEngine;

namespace FFSPeak.UI;

/// <summary>
/// Top-level Singleton that manages the remote player administration UI.
/// This is a global component that persists across level changes.
/// </summary>
public class RemotePlayerAdministrationUIManager : Singleton<RemotePlayerAdministrationUIManager>
{
    private RemotePlayerAdministrationUI? ui;

    protected override void Initialize()
    {
        GameObject uiObject = new GameObject("RemotePlayerAdministrationUI");
        uiObject.transform.SetParent(transform, false);
        ui = uiObject.AddComponent<RemotePlayerAdministrationUI>();
        
        Plugin.Logger.LogMessage("RemotePlayerAdministrationUIManager initialized");
    }

    public void Show() => ui?.Show();
    public void Hide() => ui?.Hide();
    public void Toggle() => ui?.Toggle();
}
