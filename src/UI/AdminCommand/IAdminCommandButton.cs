/*
 * A button of the admin command panel: its current label and what a press does.
 */
namespace FFSPeak.UI.AdminCommand
{
    public interface IAdminCommandButton
    {
        string GetButtonText();
        void OnButtonPressed();
    }
}
