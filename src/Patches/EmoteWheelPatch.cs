/*
 * Suspends the emote wheel while InputManager reports inputs disabled by skipping both its Update
 * and its Choose, so neither the per-frame update nor a choice runs.
 */
using HarmonyLib;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(EmoteWheel))]
    public class EmoteWheelPatch
    {
        [HarmonyPatch("Update")]
        [HarmonyPrefix]
        static bool Update_Prefix()
        {
            return InputManager.InputsEnabled;
        }

        [HarmonyPatch("Choose")]
        [HarmonyPrefix]
        static bool Choose_Prefix()
        {
            return InputManager.InputsEnabled;
        }
    }
}
