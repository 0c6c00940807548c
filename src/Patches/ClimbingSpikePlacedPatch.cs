/*
 * Detects when HammerClimbingSpike places a spike and raises OnClimbingSpikePlaced. The prefix
 * reads the private currentClimbingSpikeComponent through reflection into a static field. The
 * postfix counts it as a placement when that value was non-null before the call and is null after
 * it. It then reports the spike with a pose taken from the raycast hit.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(CharacterItems))]
    public class ClimbingSpikePlacedPatch
    {
        public static event System.Action<CharacterItems, ClimbingSpikeComponent, Vector3, Quaternion>? OnClimbingSpikePlaced;

        /// <summary>
        /// Shared static that links the prefix and postfix of one call. The postfix clears it on
        /// every path, including errors.
        /// </summary>
        private static ClimbingSpikeComponent? beforeSpike = null;
        private static FieldInfo currentClimbingSpikeComponentField = typeof(CharacterItems).GetField("currentClimbingSpikeComponent", BindingFlags.Instance | BindingFlags.NonPublic);

        [HarmonyPatch("HammerClimbingSpike")]
        [HarmonyPrefix]
        static void HammerClimbingSpike_Prefix(CharacterItems __instance)
        {
            try
            {
                beforeSpike = (ClimbingSpikeComponent)currentClimbingSpikeComponentField.GetValue(__instance);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(HammerClimbingSpike_Prefix)}: {e}");
            }
        }

        [HarmonyPatch("HammerClimbingSpike")]
        [HarmonyPostfix]
        static void HammerClimbingSpike_Postfix(CharacterItems __instance, in RaycastHit hit)
        {
            try
            {
                if (beforeSpike != null && (ClimbingSpikeComponent)currentClimbingSpikeComponentField.GetValue(__instance) == null)
                {
                    // Spawn position = point where the ray hit
                    Vector3 spawnPos = hit.point;
                    // The forward axis points into the surface, opposite the hit normal. For
                    // example, a wall with normal (1,0,0) gives a rotation facing -X, with world
                    // up kept as up.
                    Quaternion spawnRot = Quaternion.LookRotation(-hit.normal, Vector3.up);
                    OnClimbingSpikePlaced?.Invoke(__instance, beforeSpike, spawnPos, spawnRot);
                }
                beforeSpike = null;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(HammerClimbingSpike_Postfix)}: {e}");
                beforeSpike = null;
            }
        }
    }
}
