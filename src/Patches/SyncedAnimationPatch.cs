/*
 * Takes over SyncedAnimation.Update. On the master client, it publishes the animator's phase
 * through RPCA_SyncAnim at each five-second boundary of server time. The original Update is
 * skipped on every machine.
 */
using FFSPeak.Network;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(SyncedAnimation))]
    public class SyncedAnimationPatch
    {
        static readonly AccessTools.FieldRef<SyncedAnimation, PhotonView> _viewRef = AccessTools.FieldRefAccess<SyncedAnimation, PhotonView>("view");
        static readonly AccessTools.FieldRef<SyncedAnimation, Animator> _animRef = AccessTools.FieldRefAccess<SyncedAnimation, Animator>("anim");
        static readonly AccessTools.FieldRef<SyncedAnimation, float> _syncCounterRef = AccessTools.FieldRefAccess<SyncedAnimation, float>("syncCounter");

        /// <remarks>
        /// Every 5 seconds of server time the master client publishes the animator's
        /// normalised phase, as server time modulo <c>stateInfo.length</c>.
        /// </remarks>
        static readonly object[] _rpcArgs = new object[1];

        [HarmonyPrefix]
        [HarmonyPatch("Update")]
        static bool Update_Prefix(SyncedAnimation __instance)
        {
            if (!PhotonNetwork.IsMasterClient)
                return false;

            double serverTime = NetworkManager.ServerTime;
            // The sync fires on the single frame where server time has just passed a multiple of
            // 5. At 100.01 s with a 0.016 s frame, elapsed is 0.01, so the RPC goes out.
            float elapsed = (float)(serverTime % 5.0);

            if (elapsed >= 0f && elapsed < Time.deltaTime)
            {
                Animator anim = _animRef(__instance);
                AnimatorStateInfo stateInfo = anim.GetCurrentAnimatorStateInfo(0);
                float normalizedTime = 0f;
                // A 2.5 s clip at 100.01 s gives 0.01 / 2.5 = 0.004, and a zero-length state sends
                // 0.
                if (stateInfo.length > 0f)
                    normalizedTime = (float)(serverTime % stateInfo.length / stateInfo.length);

                // One argument array is shared across calls and refilled each time.
                _rpcArgs[0] = normalizedTime;

                _viewRef(__instance).RPC("RPCA_SyncAnim", RpcTarget.All, _rpcArgs);
            }

            _syncCounterRef(__instance) = elapsed;

            return false;
        }
    }
}
