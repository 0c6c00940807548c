/*
 * Lists the configurable shortcuts. FreeCam reads FreeCam and VoidToggle, and spectating checks
 * FollowPlayer, HideOthers and NameVisibility.
 */
using UnityEngine;

namespace FFSPeak.Keybinds
{
    public enum ShortcutAction
    {
        HeightBars,
        Fps,
        FreeCam,
        FollowPlayer,
        HideOthers,
        NameVisibility,
        PlayerAdministration,
        Messages,
        Lobby,
        AdminCommands,
        Toolbox,
        AdminConsole,
        VoidToggle,
    }
}
