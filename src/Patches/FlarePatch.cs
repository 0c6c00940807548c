/*
 * Takes over Flare.TriggerHelicopter: the game's method is always skipped, and instead the call is
 * logged and OnHelicopterTriggered is raised for listeners.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Flare))]
    public class FlarePatch
    {
        public static event Action? OnHelicopterTriggered;

        [HarmonyPatch("TriggerHelicopter")]
        [HarmonyPrefix]
        static bool TriggerHelicopter_Prefix(Flare __instance)
        {
            // Skip original method
            try
            {
                Plugin.Logger.LogMessage("Helicopter triggered by flare (suppressed)");
                OnHelicopterTriggered?.Invoke();
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(TriggerHelicopter_Prefix)}: {e}");
            }
            // Returning false outside the try keeps the original skipped even when a listener
            // throws.
            return false;
        }
    }
}
