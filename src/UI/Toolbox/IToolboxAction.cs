/*
 * A button of the toolbox panel: its label, what a press does, and whether the button is shown,
 * shown dimmed or hidden right now. Actions register themselves with ToolboxActionRegistry.
 */
namespace FFSPeak.UI.Toolbox;

public interface IToolboxAction
{
    public enum State
    {
        Available,
        Unavailable,
        Hidden,
    }

    string ButtonText { get; }
    void Execute();
    State GetState();
}
