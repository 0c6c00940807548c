/*
 * Before a placed backpack's RPCAddItemToBackpack runs, raises OnItemStashedInBackpack with the
 * player's view, the item prefab in the chosen inventory slot, both slot IDs and the backpack.
 * Because this is a prefix, it sees the backpack slot before the original fills it.
 */
using FFSPeak;
using HarmonyLib;
using Photon.Pun;
using System;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Backpack))]
    public class RPCAddItemToBackpackPatch
    {
        public static event Action<PhotonView, Item, byte, byte, Backpack> OnItemStashedInBackpack;

        [HarmonyPrefix]
        [HarmonyPatch("RPCAddItemToBackpack")]
        private static void RPCAddItemToBackpack_Prefix(Backpack __instance, PhotonView playerView, byte slotID, byte backpackSlotID)
        {
            try
            {
                BackpackData data = __instance.GetData<BackpackData>(DataEntryKey.BackpackData);
                ItemSlot playerSlot = playerView.GetComponent<Player>().GetItemSlot(slotID);

                // Fires only for a target slot that is in range and still empty. With four
                // backpack slots, a backpackSlotID of 4 is skipped.
                if (playerSlot != null &&
                    (int)backpackSlotID < data.itemSlots.Length &&
                    data.itemSlots[backpackSlotID].IsEmpty())
                {
                    OnItemStashedInBackpack?.Invoke(playerView, playerSlot.prefab, slotID, backpackSlotID, __instance);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(RPCAddItemToBackpack_Prefix)}: {e}");
            }
        }
    }
}
