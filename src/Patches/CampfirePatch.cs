/*
 * Logs each campfire lighting and raises OnCampfireLit as a prefix of the campfire's Light_Rpc, so
 * listeners see the campfire before the lighting code runs.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Campfire))]
    public class CampfirePatch
    {
        // Event to notify when a campfire is lit
        public static event Action<Campfire>? OnCampfireLit;

        [HarmonyPrefix]
        [HarmonyPatch("Light_Rpc", MethodType.Normal)]
        private static void Light_Rpc_Postfix(Campfire __instance)
        {
            // Errors from logging or listeners are caught here, so the original Light_Rpc still
            // runs afterwards.
            try
            {
                Plugin.Logger.LogMessage($"Campfire lit : {__instance.name} at position {__instance.transform.position}");

                OnCampfireLit?.Invoke(__instance);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(Light_Rpc_Postfix)}: {e}");
            }
        }
    }
}
