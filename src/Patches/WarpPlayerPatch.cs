/*
 * Intercepts Character.WarpPlayer. Characters registered with RemotePlayerManager are not moved;
 * instead they are unstuck on every machine and optionally shown a poof effect. All other
 * characters warp normally.
 */
using FFSPeak;
using HarmonyLib;
using System;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Character), nameof(Character.WarpPlayer))]
    public static class WarpPlayerPatch
    {
        private static bool Prefix(Character __instance, Vector3 position, bool poof)
        {
            try
            {
                if (__instance == null)
                    return true;

                Plugin.Logger.LogInfo($"WarpPlayer called for {__instance.name} to position {position}, poof: {poof}");

                var remoteManager = Singleton<RemotePlayers.RemotePlayerManager>.Instance;
                if (remoteManager != null && remoteManager.GetFromRemoteCharacter(__instance) != null)
                {
                    Plugin.Logger.LogMessage($"Warping remote player to {position}, poof: {poof}");
                    __instance.refs.view.RPC("RPCA_Unstick", Photon.Pun.RpcTarget.All);
                    if (poof)
                        __instance.PlayPoofVFX(position);
                    // Returning false means the requested position is never applied to a remote
                    // character.
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                // Any failure logs only the message and falls back to the original warp.
                Plugin.Logger.LogError($"WarpPlayerPatch error: {ex.Message}");
                return true;
            }
        }
    }
}
