/*
 * Base for administrator command buttons: subclasses supply the label and press action and call
 * SendCommand, which logs the command and hands it to the observer network manager.
 */
using BepInEx.Logging;
using FFSPeak.Network;

namespace FFSPeak.UI.AdminCommand
{
    public abstract class AdminCommandButtonBase : IAdminCommandButton
    {
        protected ManualLogSource Logger => Plugin.Logger;

        public abstract string GetButtonText();
        public abstract void OnButtonPressed();

        protected void SendCommand(string command, object args = null)
        {
            Plugin.Logger.LogMessage($"Sending admin command: {command}");
            // If there is no observer network manager, the command is only logged and not sent.
            NetworkManager.ObserverNetworkManager?.SendAdminCommand(command, args);
        }
    }
}
