/*
 * Attaches a KeybindingsMenu to the pause menu's controls page each time the page is enabled,
 * unless one is already there, and initializes it with the page.
 */
using FFSPeak.UI;
using HarmonyLib;
using UnityEngine;

namespace FFSPeak.Patches;

[HarmonyPatch(typeof(PauseMenuControlsPage), "OnEnable")]
internal static class KeybindingsMenuPatch
{
    private static void Postfix(PauseMenuControlsPage __instance)
    {
        if (__instance.GetComponent<KeybindingsMenu>() != null) return;

        KeybindingsMenu menu = null;
        try
        {
            menu = __instance.gameObject.AddComponent<KeybindingsMenu>();
            menu.Initialize(__instance);
        }
        catch (System.Exception e)
        {
            // A failed Initialize removes the half-set-up component, so the next OnEnable tries
            // again from scratch.
            if (menu != null) Object.Destroy(menu);
            Plugin.Logger.LogWarning($"Could not initialize FFSPeak keybindings menu: {e}");
        }
    }
}
