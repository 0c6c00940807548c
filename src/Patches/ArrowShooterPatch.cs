/*
 * Before the arrow visuals RPC runs, raises OnArrowShot with the shooter's view id, the target
 * position and whether a player was hit. Subscriber exceptions are logged, so the original method
 * still runs.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using UnityEngine;

namespace FFSPeak.Patches;

[HarmonyPatch(typeof(ArrowShooter))]
public class ArrowShooterPatch
{
    public static event Action<int, Vector3, bool> OnArrowShot;

    [HarmonyPrefix]
    [HarmonyPatch("FireArrowVisuals_RPC", MethodType.Normal)]
    private static void ShootArrow_Prefix(ArrowShooter __instance, Vector3 targetPos, bool hitPlayer)
    {
        try
        {
            OnArrowShot?.Invoke(__instance.photonView.ViewID, targetPos, hitPlayer);
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Error in {nameof(ShootArrow_Prefix)}: {ex}");
        }
    }
}
