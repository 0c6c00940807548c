/*
 * Watches a planted magic bean on the master client and, on the frame its remaining plant time is
 * no more than this frame's deltaTime, raises OnGrowVine with the bean's position, a vine rotation
 * and a vine length read through reflection. The prefix always returns true, so the original
 * Update still runs and the patch only observes.
 */
using FFSPeak.PlayerState;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Reflection;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(MagicBean), "Update")]
    public class MagicBeanPatch
    {
        protected static MethodInfo GetVineDistanceMethod = typeof(MagicBean).GetMethod("GetVineDistance", BindingFlags.NonPublic | BindingFlags.Instance);

        protected static FieldInfo averageNormalField = typeof(MagicBean).GetField("averageNormal", BindingFlags.NonPublic | BindingFlags.Instance);

        public static event Action<MagicBean, Vector3, Quaternion, float> OnGrowVine;

        [HarmonyPrefix]
        public static bool Update_Prefix(MagicBean __instance)
        {
            PhotonView photonView = __instance.photonView;
            if (!photonView.IsMine) return true;
            if (__instance.item.itemState == ItemState.Held) return true;

            if (PhotonNetwork.IsMasterClient && __instance.isPlanted && __instance.timeToPlant <= Time.deltaTime)
            {
                Vector3 averageNormal = (Vector3)averageNormalField.GetValue(__instance);
                float distance = (float)GetVineDistanceMethod.Invoke(__instance, new object[] { __instance.transform.position, averageNormal });
                // Forward is the averaged normal crossed with world X, and up is the normal
                // itself. A normal of (0,1,0) gives a forward of (0,0,-1), while a normal along X
                // gives a zero forward.
                Quaternion rotation = Quaternion.LookRotation(Vector3.Cross(averageNormal, Vector3.right), averageNormal);
                OnGrowVine?.Invoke(__instance, __instance.transform.position, rotation, distance);
            }
            return true;
        }
    }
}
