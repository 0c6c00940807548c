/*
 * After a rescue hook's RPCA_RescueWall runs, passes its hit-nothing flag and target position on
 * to subscribers through the static OnRescueWall event.
 */
using FFSPeak;
using HarmonyLib;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(RescueHook))]
    public class RescueHookPatch
    {
        public static event System.Action<RescueHook, bool, Vector3> OnRescueWall;

        [HarmonyPostfix]
        [HarmonyPatch("RPCA_RescueWall")]
        public static void RPCA_RescueWall_Postfix(RescueHook __instance, bool hitNothing, Vector3 targetPos)
        {
            OnRescueWall?.Invoke(__instance, hitNothing, targetPos);
        }
    }
}
