/*
 * Narrows Character.CanDoInput: after the game's check allows input, input is withdrawn while
 * InputManager reports inputs disabled or while other code has set TextFieldFocused.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Character))]
    public class CharacterInputPatch
    {
        public static bool TextFieldFocused { get; set; } = false;

        [HarmonyPatch("CanDoInput")]
        [HarmonyPostfix]
        static void CanDoInput_Postfix(ref bool __result)
        {
            try
            {
                // A false result from the game is never turned into true.
                if (__result)
                {
                    __result = InputManager.InputsEnabled && !TextFieldFocused;
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(CanDoInput_Postfix)}: {e}");
            }
        }
    }
}
