/*
 * For observers, this replaces the antlion's target search. It picks the nearest ready, living
 * remote player within range and skips the original method. In every other mode the original runs
 * unchanged.
 */
using FFSPeak.RemotePlayers;
using HarmonyLib;
using Photon.Pun;
using System.Reflection;
using UnityEngine;

namespace FFSPeak.Patches;

[HarmonyPatch(typeof(Antlion), nameof(Antlion.GetClosestTarget))]
public static class AntlionGetClosestTargetPatch
{
    private static readonly MethodInfo ClampSinceGroundedMethod =
        typeof(Character).GetMethod("ClampSinceGrounded", BindingFlags.Instance | BindingFlags.NonPublic);

    [HarmonyPrefix]
    private static bool Prefix(
        Antlion __instance,
        Character ___closestTarget,
        float ___activeFor,
        PhotonView ___view)
    {
        if (Plugin.IsPlayer) return true;
        // The takeover happens only when not a player and an observer.
        if (!Plugin.IsObserver) return true;

        // The range widens from 12 to 16 while a target is held, so a player 14 units away is
        // chosen only if some target is already held.
        float scanRadius = ___closestTarget != null ? 16f : 12f;
        float nearest = scanRadius;
        Character? chosen = null;

        var manager = Singleton<RemotePlayerManager>.Instance;
        if (manager != null)
        {
            foreach (var data in manager.GetAllPlayers())
            {
                var visual = data.VisualPlayer;
                if (visual == null || !visual.IsSpawnedAndReady || data.IsDead) continue;

                var c = visual.CharacterComponent;
                float dist = Vector3.Distance(__instance.transform.position, c.Center);
                if (dist < scanRadius)
                    ClampSinceGroundedMethod?.Invoke(c, new object[] { 1f + Mathf.Clamp01(___activeFor / 3f) });
                if (dist < nearest) { nearest = dist; chosen = c; }
            }
        }

        // Only owned antlions update the shared target.
        if (chosen != ___closestTarget && ___view.IsMine)
            ___view.RPC("RPCA_SetClosestTarget", RpcTarget.All,
                chosen != null ? chosen.refs.view.ViewID : -1);
        // Returning false skips the original method. When no one is in range, -1 is sent as the
        // target.
        return false;
    }
}
