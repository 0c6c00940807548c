/*
 * Holds the single administrator announcement overlay. Initialize, an override of the Singleton
 * base, creates a child object carrying AdminMessageUI once. ShowMessage and SetDisplay forward to
 * that overlay and do nothing before it exists. ShowMessage defaults to a 5-second lifetime.
 */
using BepInEx.Logging;
using UnityEngine;

namespace FFSPeak.UI.AdminMessage
{
    public class AdminMessageUIManager : Singleton<AdminMessageUIManager>
    {
        private readonly ManualLogSource logger = Plugin.Logger;
        public AdminMessageUI Ui { get; private set; }

        protected override void Initialize()
        {
            // A repeated call keeps the existing overlay and only logs a warning.
            if (Ui != null)
            {
                logger.LogWarning("AdminMessageUI already initialized");
                return;
            }

            // Create the UI component
            GameObject uiObject = new GameObject("AdminMessageUI");
            uiObject.transform.SetParent(transform, false);

            Ui = uiObject.AddComponent<AdminMessageUI>();

            logger.LogMessage("AdminMessageUIManager initialized");
        }

        public void ShowMessage(string message, Color color, float lifetime = 5f)
        {
            Ui?.AddMessage(message, color, lifetime);
        }

        public void SetDisplay(bool show)
        {
            if (show)
            {
                Ui?.Show();
            }
            else
            {
                Ui?.Hide();
            }
        }
    }
}
