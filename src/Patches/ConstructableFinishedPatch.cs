/*
 * Raises OnConstructableFinished after Constructable.FinishConstruction, passing a character and
 * the GameObject the call returned. The event fires only when the constructable still has a
 * current preview and an item after the call. Listeners get the item's holder, or the local
 * character when nobody holds it.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Constructable))]
    public class ConstructableFinishedPatch
    {
        public static event Action<Character, GameObject>? OnConstructableFinished;

        [HarmonyPatch(nameof(Constructable.FinishConstruction))]
        [HarmonyPostfix]
        private static void FinishConstruction_Postfix(Constructable __instance, GameObject __result)
        {
            try
            {
                // Only fire actual finish construction
                if (__instance.currentPreview != null && __instance.item != null)
                {
                    // Prefer holder character, fallback to local player
                    Character caster = __instance.item.holderCharacter;
                    if (caster == null)
                    {
                        caster = Character.localCharacter;
                    }
                    // Caster stays null when there is neither a holder nor a local character.
                    OnConstructableFinished?.Invoke(caster, __result);
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(FinishConstruction_Postfix)}: {e}");
            }
        }
    }
}
