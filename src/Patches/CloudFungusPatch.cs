/*
 * Raises OnCloudFungusBroken before CloudFungus.Break runs, but only while the fungus's
 * alreadyBroke flag is still false, so repeated calls on a broken fungus report nothing.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(CloudFungus), nameof(CloudFungus.Break))]
    public static class CloudFungusPatch
    {
        public static event Action<CloudFungus>? OnCloudFungusBroken;

        [HarmonyPrefix]
        public static void Prefix(CloudFungus __instance, bool ___alreadyBroke, out bool __state)
        {
            // Determine if this call will actually process the break
            __state = !___alreadyBroke;

            if (__state)
            {
                OnCloudFungusBroken?.Invoke(__instance);
            }
        }
    }
}
