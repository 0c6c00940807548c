/*
 * On machines that are not players, takes over spike-trap triggering so that a character entering
 * fires SpikeTrapRPC for everyone, and skips the original. Players keep the game's own handler.
 */
using FFSPeak;
using FFSPeak.InstanceProviders;
using HarmonyLib;
using Peak;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(SpikeTrap), "OnTriggerEnter")]
    public static class SpikeTrap_OnTriggerEnter_Patch
    {
        /// <summary>
        /// Replaces the original SpikeTrap.OnTriggerEnter on machines that are not players:
        /// when a character enters and the trap is not already attacking, the trap RPC is
        /// sent to everyone if a sphere cast down onto the trap hits its own collider.
        /// </summary>
        private static bool Prefix(SpikeTrap __instance, Collider other)
        {
            // Players keep the original path, unchanged.
            if (Plugin.IsPlayer) return true;

            // The private _isAttacking flag is read by reflection on every entry; a missing or
            // non-bool value counts as not attacking.
            bool isAttacking = HarmonyLib.AccessTools.Field(typeof(SpikeTrap), "_isAttacking")
                .GetValue(__instance) as bool? ?? false;

            if (other.enabled
                && CharacterRagdoll.TryGetCharacterFromCollider(other, out Character character)
                && !isAttacking)
            {
                RaycastHit hitInfo = default;
                // Casts a sphere of radius 0.5 from one unit above the trap straight down for up
                // to 5 units against the terrain mask. It fires only if the first hit is the
                // trap's own selfCollider.
                if (Physics.SphereCast(
                        __instance.transform.position + Vector3.up,
                        0.5f,
                        Vector3.down,
                        out hitInfo,
                        5f,
                        HelperFunctions.terrainMapMask)
                    && hitInfo.collider == __instance.selfCollider)
                {
                    __instance.view.RPC("SpikeTrapRPC", RpcTarget.All);
                }
            }

            return false;
        }
    }
}
