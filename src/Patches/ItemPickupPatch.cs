/*
 * Links a pickup request to the slot it lands in, so listeners learn which networked item was
 * picked up. RequestPickup_Prefix queues the item's ViewID and name under the requesting
 * character's ViewID. OnPickupAccepted_Prefix takes the oldest entry for that character and
 * compares its name with the prefab now in the slot. It then raises OnPickedUp with the tracked
 * ViewID, or with -1 when the names differ. Requests and acceptances are paired only by order, so
 * each acceptance uses up one request for its character.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;

namespace FFSPeak.Patches
{
    [HarmonyPatch]
    public class ItemPickupPatch
    {
        // Event for pickup
        public static event Action<int, Item, CharacterItems, byte> OnPickedUp;

        // Track pending pickups: Key=character ViewID, Value=queue of (itemViewId, itemName) tuples
        static readonly Dictionary<int, Queue<(int, string)>> pendingSlotAssignment = new();

        [HarmonyPatch(typeof(Item), "RequestPickup")]
        [HarmonyPrefix]
        static void RequestPickup_Prefix(Item __instance, PhotonView characterView)
        {
            try
            {
                if (__instance != null && characterView != null)
                {
                    // The character's ViewID is the key that OnPickupAccepted_Prefix later
                    // rebuilds from the Character on the same GameObject.
                    int characterViewId = characterView.ViewID;
                    int itemViewId = __instance.photonView.ViewID;
                    string itemName = __instance.name;

                    if (itemViewId != -1) // Only track valid network items
                    {
                        // Store pending pickup with FIFO queue
                        if (!pendingSlotAssignment.ContainsKey(characterViewId))
                        {
                            pendingSlotAssignment[characterViewId] = new Queue<(int, string)>();
                        }
                        pendingSlotAssignment[characterViewId].Enqueue((itemViewId, itemName));

                        Plugin.Logger.LogInfo($"Tracking pickup request: Character ViewID {characterViewId} -> Item ViewID {itemViewId}, Name: {itemName}");
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(RequestPickup_Prefix)}: {e}");
            }
        }

        [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.OnPickupAccepted))]
        [HarmonyPrefix]
        static void OnPickupAccepted_Prefix(CharacterItems __instance, byte slotID)
        {
            try
            {
                // The Character must sit on the same GameObject as CharacterItems; without it
                // nothing is dequeued.
                var character = __instance.GetComponent<Character>();
                var characterView = character?.refs?.view;
                if (characterView != null)
                {
                    int characterViewId = characterView.ViewID;

                    // Try to get the expected item from queue
                    if (pendingSlotAssignment.TryGetValue(characterViewId, out var queue) && queue.Count > 0)
                    {
                        // Dequeued before the slot is checked, so an empty slot still uses up the
                        // request and raises no event.
                        var expectedItem = queue.Dequeue();
                        int expectedItemViewId = expectedItem.Item1;
                        string expectedItemName = expectedItem.Item2;

                        // The compared name comes from the slot's prefab, not from the scene
                        // instance that was requested.
                        var itemSlot = character.player.GetItemSlot(slotID);
                        var item = itemSlot?.prefab;

                        if (item != null)
                        {
                            string actualItemName = item.name;

                            // Verify item names match (strip "(Clone)" suffix for comparison)
                            if (actualItemName == expectedItemName)
                            {
                                Plugin.Logger.LogInfo($"Pickup accepted: Item ViewID {expectedItemViewId}, Name {actualItemName}, Character {characterViewId}, Slot {slotID}");
                                OnPickedUp?.Invoke(expectedItemViewId, item, __instance, slotID);
                            }
                            else
                            {
                                // Replace removes every "(Clone)" and Trim drops surrounding
                                // spaces. For example, an expected "Lantern(Clone)" becomes
                                // "Lantern" and matches a prefab named "Lantern".
                                string baseName = expectedItemName.Replace("(Clone)", "").Trim();
                                if (actualItemName == baseName)
                                {
                                    Plugin.Logger.LogInfo($"Pickup accepted with name mismatch but base name match: Item ViewID {expectedItemViewId}, Expected Name {expectedItemName}, Actual Name {actualItemName}, Character {characterViewId}, Slot {slotID}");
                                    OnPickedUp?.Invoke(expectedItemViewId, item, __instance, slotID);
                                }
                                else
                                {
                                    // Listeners then receive -1 in place of the ViewID, and the
                                    // queued entry has already been consumed.
                                    Plugin.Logger.LogWarning($"Item name mismatch! Expected: {expectedItemName}, Got: {actualItemName}");
                                    // Still invoke, without a tracked ID
                                    OnPickedUp?.Invoke(-1, item, __instance, slotID);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(OnPickupAccepted_Prefix)}: {e}");
            }
        }
    }
}
