/*
 * Reports what a Breakable spawns when it breaks. The prefix opens a capture list only when the
 * object has not broken yet. While Break runs, the PhotonNetwork.Instantiate postfix appends each
 * spawned Item to that list. The Breakable postfix then pairs the list entries by index with the
 * configured spawn prefabs and points, raises OnBreakableBroken and clears the list. The list is
 * thread-static, so it only collects Instantiate calls made on the same thread during Break.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Breakable), nameof(Breakable.Break))]
    public static class BreakablePatch
    {
        /// <summary>
        /// Null when no break is being captured. Prefix sets it, PhotonNetworkInstantiatePatch
        /// fills it, and every path through Postfix resets it.
        /// </summary>
        [ThreadStatic] internal static List<Item>? _captured;

        // name, position, rotation, instance (null if empty slot or PhotonNetwork.Instantiate returned null)
        public static event Action<Breakable, List<(string name, Vector3 position, Quaternion rotation, Item item)>>? OnBreakableBroken;

        [HarmonyPrefix]
        public static void Prefix(bool ___alreadyBroke, out bool __state)
        {
            // __state tells Postfix whether this call is the first break. A repeated Break on an
            // already broken object opens no list and raises no event.
            __state = !___alreadyBroke;
            if (__state) _captured = [];
        }

        [HarmonyPostfix]
        public static void Postfix(
            Breakable __instance,
            bool __state,
            List<GameObject> ___instantiateOnBreak,
            List<Transform> ___instantiatePoints)
        {
            // With no subscribers the list is still dropped, so later Instantiate calls made
            // outside a break are not collected.
            if (!__state || OnBreakableBroken == null)
            {
                _captured = null;
                return;
            }

            List<(string, Vector3, Quaternion, Item)> pos = [];
            int count = ___instantiateOnBreak?.Count ?? 0;
            for (int i = 0; i < count; i++)
            {
                if (___instantiateOnBreak[i] == null) continue;
                // Falls back to the breakable's own transform when the point list is shorter than
                // the prefab list or its entry is null. For example, 3 prefabs and 2 points put
                // the third spawn at the breakable itself.
                bool hasPoint = ___instantiatePoints != null && i < ___instantiatePoints.Count && ___instantiatePoints[i] != null;
                Vector3 pos3 = hasPoint
                    ? ___instantiatePoints[i].position
                    : __instance.transform.position;
                Quaternion rot = hasPoint
                    ? ___instantiatePoints[i].rotation
                    : __instance.transform.rotation;
                int viewId = _captured != null && i < _captured.Count && _captured[i] != null
                    ? _captured[i].photonView.ViewID
                    : -1;
                // Captured items are matched to prefabs by index. A null prefab skipped above
                // still takes up its index, and prefabs past the captured count get a null item.
                pos.Add((___instantiateOnBreak[i].name, pos3, rot, _captured != null && i < _captured.Count ? _captured[i] : null));
            }

            _captured = null;
            OnBreakableBroken(__instance, pos);
        }
    }

    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.Instantiate),
        [typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte), typeof(object[])])]
    public static class PhotonNetworkInstantiatePatch
    {
        [HarmonyPostfix]
        public static void Postfix(GameObject __result)
        {
            // Acts only between a Breakable prefix and postfix. An object without an Item
            // component still adds an entry, which keeps the indexes aligned.
            if (BreakablePatch._captured == null || __result == null) return;
            BreakablePatch._captured.Add(__result.GetComponent<Item>());
        }
    }
}
