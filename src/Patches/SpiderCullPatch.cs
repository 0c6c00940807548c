/*
 * In observer mode, replaces Spider.SetCulled with a distance check against the free camera. The
 * spider's object is turned on within 50 units on the ground plane and off beyond that; other
 * machines run the original.
 */
using FFSPeak.CameraSystem;
using FFSPeak.Network;
using HarmonyLib;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Spider), "SetCulled")]
    public static class SpiderCullPatch
    {
        private const float OBSERVER_CULL_DISTANCE = 50f;

        [HarmonyPrefix]
        private static bool Prefix(Spider __instance)
        {
            if (!Plugin.IsObserver)
                return true;

            __instance.isCulled = true;

            // In observer mode, use free cam position
            Vector3 playerPos = Singleton<FreeCam>.Instance != null ? Singleton<FreeCam>.Instance.CameraPosition : Vector3.zero;

            // Height is ignored: a camera at (0,100,0) and a trigger at (30,0,40) are 50 apart, so
            // the spider stays active. With no free camera, the origin is used instead.
            Vector2 playerPos2D = new Vector2(playerPos.x, playerPos.z);
            Vector2 triggerPos2D = new Vector2(__instance.spiderTriggerTransform.position.x, __instance.spiderTriggerTransform.position.z);

            // Cull if farther away than the defined distance
            bool shouldBeActive = Vector2.Distance(playerPos2D, triggerPos2D) <= OBSERVER_CULL_DISTANCE;

            __instance.gameObject.SetActive(shouldBeActive);

            // Skip original method
            return false;
        }
    }
}
