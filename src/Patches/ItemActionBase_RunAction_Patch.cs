/*
 * Raises OnItemActionRun after RunAction for a fixed set of item action types. ApplyPatches must
 * be called with a Harmony instance to install the shared Postfix on each type's RunAction; later
 * calls do nothing. The postfix hands listeners the action and the item read from ItemActionBase's
 * private item field.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FFSPeak.Patches
{
    public static class ItemActionBase_RunAction_Patch
    {
        /// <summary>
        /// Looked up on ItemActionBase itself, so the same FieldInfo reads the item for every
        /// patched subtype.
        /// </summary>
        public static readonly FieldInfo itemField = typeof(ItemActionBase).GetField(
            "item",
            BindingFlags.Instance | BindingFlags.NonPublic);

        public static event Action<Item, ItemActionBase> OnItemActionRun;

        // Apply patches dynamically
        private static readonly Type[] TypesToPatch =
        {
            typeof(Action_Balloon),
            typeof(Action_ApplyInfiniteStamina),
            typeof(Action_ModifyStatus),
            typeof(Action_Numb),
            typeof(Action_Parasol),
            typeof(Action_LightLantern),
            typeof(Action_LightCandle),
            typeof(Action_Flare),
            typeof(Action_PlayItemAnimation),
            typeof(Action_PlayAnimation),
            typeof(Peak.Action_Antizooka),
            typeof(Peak.Action_LightRocketPack),
        };

        static bool patchesApplied = false;

        public static void ApplyPatches(Harmony harmony)
        {
            if (patchesApplied) return;

            foreach (var type in TypesToPatch)
            {
                // Types where no RunAction is found are skipped without any log.
                var original = type.GetMethod("RunAction", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (original != null)
                {
                    harmony.Patch(original, postfix: new HarmonyMethod(typeof(ItemActionBase_RunAction_Patch), "Postfix"));
                }
            }
            patchesApplied = true;
        }

        // Postfix
        public static void Postfix(object __instance)
        {
            var action = __instance as ItemActionBase;
            // The event can carry a null item when the field was not found or holds nothing.
            var item = itemField?.GetValue(__instance) as Item;

            // invoke the event
            OnItemActionRun?.Invoke(item, action);
        }
    }
}
