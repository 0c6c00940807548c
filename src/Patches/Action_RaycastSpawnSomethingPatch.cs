/*
 * After the game's raycast spawn action runs, this postfix recomputes the spawn point. It then
 * raises an event with the spawned prefab's name and that position.
 */
using HarmonyLib;
using Peak;
using System;
using UnityEngine;

namespace FFSPeak.Patches;

[HarmonyPatch(typeof(Action_RaycastSpawnSomething))]
public class Action_RaycastSpawnSomethingPatch
{
    public static event Action<string, Vector3> OnRaycastSpawnSomething;

    /// <summary>
    /// On a hit, the point is backed off toward the camera by backOffFromHitDistance. On a miss, it
    /// sits along the camera's forward from the ray origin at maxDistance minus that backoff, e.g.
    /// 10 and 1 give 9 units.
    /// </summary>
    [HarmonyPatch("RunAction")]
    [HarmonyPostfix]
    public static void RunAction(Action_RaycastSpawnSomething __instance)
    {
        // Derive the spawn position the same way the patched method does,
        // from its own raycast result.
        Vector3 position = __instance.hitRecentRaycast
            ? __instance.raycastResult.point - MainCamera.instance.transform.forward * __instance.backOffFromHitDistance
            : __instance.rayOrigin.position + MainCamera.instance.transform.forward * (__instance.maxDistance - __instance.backOffFromHitDistance);
        string prefabName = __instance.prefabToSpawn.name;

        OnRaycastSpawnSomething?.Invoke(prefabName, position);
    }
}
