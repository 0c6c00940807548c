/*
 * Makes Interaction.canInteract report false, without running the game's getter, for an observer
 * whose free camera is on. In every other case, and after any error, the game's getter decides.
 */
using System;
using FFSPeak.CameraSystem;
using HarmonyLib;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Interaction))]
    public class InteractionCanInteractPatch
    {
        [HarmonyPatch("canInteract", MethodType.Getter)]
        [HarmonyPrefix]
        static bool Prefix(ref bool __result)
        {
            try
            {
                if (Plugin.IsObserver && FreeCam.Instance != null && FreeCam.Instance.IsFreeCamEnabled)
                {
                    __result = false;
                    return false; // skip original getter
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in InteractionCanInteractPatch: {e}");
            }

            return true; // continue to original getter
        }
    }
}
