/*
 * Raises OnDropped for items whose throw data arrived by RPC. RPC_SetThrownData_Postfix stores the
 * thrower's character ID and throw amount per item. The next time SetItemInstanceDataRPC runs for
 * that item, the stored pair is reported and removed. Items with no stored throw data raise
 * nothing.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Item))]
    public class ItemThrownPatch
    {
        // This event lets C# listeners catch item drops/throws
        public static event Action<Item, int, float>? OnDropped;

        // Store temporary values from RPC so we can use them in the RPC-inner function.
        static Dictionary<Item, (int characterID, float thrownAmount)> pendingThrows = new Dictionary<Item, (int, float)>();

        [HarmonyPatch("RPC_SetThrownData")]
        [HarmonyPostfix]
        static void RPC_SetThrownData_Postfix(Item __instance, int characterID, float thrownAmount)
        {
            try
            {
                // A second throw RPC before the instance data arrives overwrites the first pair,
                // so only the latest throw is reported.
                pendingThrows[__instance] = (characterID, thrownAmount);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(RPC_SetThrownData_Postfix)}: {e}");
            }
        }

        [HarmonyPatch("SetItemInstanceDataRPC")]
        [HarmonyPostfix]
        static void SetItemInstanceDataRPC_Postfix(Item __instance)
        {
            try
            {
                // Entries are keyed by the Item object itself, so data matches only when both RPCs
                // run on the same instance.
                if (pendingThrows.TryGetValue(__instance, out var data))
                {
                    // invoke event
                    OnDropped?.Invoke(__instance, data.characterID, data.thrownAmount);

                    pendingThrows.Remove(__instance);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(SetItemInstanceDataRPC_Postfix)}: {e}");
            }
        }
    }
}
