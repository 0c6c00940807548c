/*
 * Before a shelf shroom breaks, works out where and how its break object would be placed, then
 * raises OnShelfShroomBroken with that position, rotation and prefab name. The original Break
 * always runs afterwards, and a shroom that already broke raises nothing.
 */
using FFSPeak;
using HarmonyLib;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(ShelfShroom), "Break")]
    public class ShelfShroomPatch
    {
        public static event System.Action<ShelfShroom, Vector3, Quaternion, string> OnShelfShroomBroken;

        [HarmonyPrefix]
        public static bool Break_Prefix(ShelfShroom __instance, Collision coll, ref bool ___alreadyBroke, GameObject ___instantiateOnBreak, bool ___stickToNormal)
        {
            if (___alreadyBroke)
                return true;

            // Calculate rotation
            Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f);
            // The default rotation is this prefix's own Random.Range draw of a whole-degree yaw
            // from 0 to 359. Sticking to the normal replaces it with the first contact's normal as
            // up.
            if (___stickToNormal && coll.contacts.Length != 0)
            {
                rotation = Quaternion.LookRotation(Vector3.forward, coll.contacts[0].normal);
            }

            // Calculate position
            Vector3 position = coll.contacts.Length != 0 ? coll.contacts[0].point : __instance.transform.position;

            // Get prefab name
            string prefabName = ___instantiateOnBreak != null ? ___instantiateOnBreak.name : string.Empty;

            Plugin.Logger.LogInfo($"ShelfShroom Break_Prefix: contactPoint={position}, rotation={rotation}, prefabName={prefabName}");
            // Invoke event
            OnShelfShroomBroken?.Invoke(__instance, position, rotation, prefabName);

            return true;
        }
    }
}
