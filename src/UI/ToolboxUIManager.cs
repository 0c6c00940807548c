/*
 * Creates the toolbox UI once under this object, after making sure the action registry is
 * populated. Also exposes show, hide and toggle wrappers around it.
 */
using BepInEx.Logging;
using FFSPeak.UI.Toolbox;
using UnityEngine;

namespace FFSPeak.UI;

/// <summary>
/// Top-level Singleton that manages the toolbox UI.
/// This is a global component that persists across level changes.
/// </summary>
public class ToolboxUIManager : Singleton<ToolboxUIManager>
{
    private ManualLogSource logger = Plugin.Logger;
    public ToolboxUI? Ui { get; private set; }

    protected override void Initialize()
    {
        // A second Initialize call only logs a warning, so the UI and its Keybindings subscription
        // are not duplicated.
        if (Ui != null)
        {
            logger.LogWarning("ToolboxUI already initialized");
            return;
        }

        // Initialize toolbox action registry
        ToolboxActionRegistry.Initialize();

        var uiObject = new GameObject("ToolboxUI");
        uiObject.transform.SetParent(transform, false);
        Ui = uiObject.AddComponent<ToolboxUI>();
        Ui.Initialize();
        logger.LogMessage("ToolboxUIManager initialized");

        // The panel starts visible; the toolbox shortcut hides it.
        SetDisplay(true);
    }

    public void SetDisplay(bool show)
    {
        if (show) Ui?.Show();
        else Ui?.Hide();
    }

    public void ToggleDisplay()
    {
        if (Ui != null)
        {
            if (Ui.IsVisible) Ui.Hide();
            else Ui.Show();
        }
    }

}
