/*
 * Creates the admin console under its own object on Initialize and forwards Show, Hide, Toggle and
 * AddMessage to it; each call does nothing if the console does not exist.
 */
using BepInEx.Logging;
using UnityEngine;

namespace FFSPeak.UI.AdminConsole
{
    public class AdminConsoleUIManager : Singleton<AdminConsoleUIManager>
    {
        private AdminConsoleUI ui;

        protected override void Initialize()
        {
            var uiObject = new GameObject("AdminConsoleUI");
            uiObject.transform.SetParent(transform, false);

            ui = uiObject.AddComponent<AdminConsoleUI>();

            Plugin.Logger.LogInfo("AdminConsoleUIManager initialized");
        }

        public void Show() => ui?.Show();
        public void Hide() => ui?.Hide();
        public void Toggle() => ui?.Toggle();

        public void AddMessage(string message)
        {
            // When Plugin.AutoOpenAdminConsole is set, the console is shown before the line is
            // added, so each incoming line opens it.
            if (Plugin.AutoOpenAdminConsole)
            {
                Show();
            }

            ui?.AddMessage(message);
        }
    }
}
