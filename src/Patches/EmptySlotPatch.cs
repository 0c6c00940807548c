/*
 * After Player.EmptySlot, raises OnSlotEmptied with the player and the slot number. The event is
 * skipped when no slot was given or the player has no slot for that number.
 */
using System;
using HarmonyLib;
using Zorro.Core;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Player))]
    public class EmptySlotPatch
    {
        public static event Action<Player, byte>? OnSlotEmptied;

        [HarmonyPostfix]
        [HarmonyPatch(nameof(Player.EmptySlot))]
        private static void EmptySlot_Postfix(Player __instance, Optionable<byte> slot)
        {
            try
            {
                if (slot.IsNone) return;

                // Value is read only after IsNone has ruled out the empty case.
                byte slotId = slot.Value;
                ItemSlot itemSlot = __instance.GetItemSlot(slotId);
                if (itemSlot == null) return;

                OnSlotEmptied?.Invoke(__instance, slotId);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(EmptySlot_Postfix)}: {e}");
            }
        }
    }
}
