/*
 * Logs a warning and a full stack trace whenever Unity's Quaternion.LookRotation(forward, up) gets
 * a forward of zero or shorter than 0.0001. The vector is left unchanged and the call always goes
 * ahead.
 */
using FFSPeak;
using HarmonyLib;
using System.Diagnostics;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Quaternion), nameof(Quaternion.LookRotation), new[] { typeof(Vector3), typeof(Vector3) })]
    public class QuaternionLookRotationPatch
    {
        [HarmonyPrefix]
        public static void Prefix(ref Vector3 forward)
        {
            if (forward == Vector3.zero || forward.magnitude < 0.0001f)
            {
                Plugin.Logger.LogWarning($"Quaternion.LookRotation called with zero forward vector!");
                Plugin.Logger.LogWarning($"Stack trace:\n{new StackTrace(true)}");
            }
        }
    }
}
