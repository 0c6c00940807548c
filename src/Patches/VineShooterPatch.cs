/*
 * After the original RPC runs, passes each force-built jungle vine to OnVineFired subscribers with
 * its from and to points, hang amount and mid point. The vine itself is left untouched.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace FFSPeak.Patches
{
    /// <summary>
    /// Wraps JungleVine.ForceBuildVine_RPC.
    /// </summary>
    [HarmonyPatch(typeof(JungleVine), nameof(JungleVine.ForceBuildVine_RPC))]
    public class VineShooterPatch
    {
        /// <summary>
        /// Raised after a jungle vine has been force-built.
        /// </summary>
        public static event Action<JungleVine, Vector3, Vector3, float, Vector3> OnVineFired;

        [HarmonyPostfix]
        public static void ForceBuildVine_RPC_Postfix(JungleVine __instance, Vector3 from, Vector3 to, float hang, Vector3 mid)
        {
            OnVineFired?.Invoke(__instance, from, to, hang, mid);
        }
    }
}
