/*
 * Before RPCAddItemToCharacterBackpack runs, logs the two slot IDs and raises
 * OnItemAddedToBackpack with the player's view, the item prefab in the inventory slot and both
 * IDs. Errors are logged and swallowed, and the original always runs.
 */
using FFSPeak;
using HarmonyLib;
using Photon.Pun;
using System;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(CharacterBackpackHandler))]
    public class RPCAddItemToCharacterBackpackPatch
    {
        public static event Action<PhotonView, Item, byte, byte> OnItemAddedToBackpack;

        [HarmonyPrefix]
        [HarmonyPatch("RPCAddItemToCharacterBackpack")]
        private static void RPCAddItemToCharacterBackpack_Prefix(CharacterBackpackHandler __instance, PhotonView playerView, byte inventorySlotID, byte backpackSlotID)
        {
            try
            {
                Plugin.Logger.LogInfo($"RPCAddItemToCharacterBackpackPatch: inventorySlotID={inventorySlotID}, backpackSlotID={backpackSlotID}");
                // A null view, a missing Player component or an empty slot all end as null here,
                // and then no event is raised.
                ItemSlot itemSlot = playerView?.GetComponent<Player>()?.GetItemSlot(inventorySlotID);
                if (itemSlot != null && itemSlot.prefab != null)
                {
                    OnItemAddedToBackpack?.Invoke(playerView, itemSlot.prefab, inventorySlotID, backpackSlotID);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(RPCAddItemToCharacterBackpack_Prefix)}: {e}");
            }
        }
    }
}
