/*
 * Skips the pause menu's Update while Keybindings.InputBlocked is set, and clears the local
 * character's pause flag so a press made while blocked is dropped.
 */
using FFSPeak.Keybinds;
using HarmonyLib;

namespace FFSPeak.Patches;

[HarmonyPatch(typeof(PauseMenuHandler), "Update")]
internal static class KeybindingsPauseInputPatch
{
    private static bool Prefix()
    {
        if (!Keybindings.InputBlocked) return true;
        if (Character.localCharacter != null && Character.localCharacter.input != null)
            Character.localCharacter.input.pauseWasPressed = false;
        return false;
    }
}
