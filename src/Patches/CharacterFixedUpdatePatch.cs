/*
 * Replaces the character's FixedUpdate with two steps: the game's private UpdateVariablesFixed,
 * then, for living characters, writing Center through the LastLivingPosition setter. Both steps
 * are bound once into delegates when the class initializes. If the first delegate is missing, or
 * anything throws, the prefix returns true and the original FixedUpdate runs instead.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace FFSPeak.Patches
{
    /// <summary>
    /// Replaces Character.FixedUpdate with the variable update
    /// and the last living position tracking only.
    /// </summary>
    [HarmonyPatch(typeof(Character), "FixedUpdate")]
    public static class CharacterFixedUpdatePatch
    {
        // Cached delegates
        private static readonly Action<Character> UpdateVariablesFixed = AccessTools.MethodDelegate<Action<Character>>(
                AccessTools.Method(typeof(Character), "UpdateVariablesFixed"));

        /// <summary>
        /// Left null whenever UpdateVariablesFixed is null, so it is bound only once the variable
        /// update delegate exists.
        /// </summary>
        private static readonly Action<Character, Vector3> SetLastLivingPosition = UpdateVariablesFixed is not null ? AccessTools.MethodDelegate<Action<Character, Vector3>>(AccessTools.PropertySetter(typeof(Character), "LastLivingPosition")) : null;

        private static bool Prefix(Character __instance)
        {
            try
            {
                if (UpdateVariablesFixed is null)
                {
                    Plugin.Logger.LogError($"{nameof(Character)}.FixedUpdate patch: {nameof(UpdateVariablesFixed)} delegate could not be created");
                    return true; // Let the game's code run
                }

                // Call our cached delegate (no reflection overhead at runtime)
                UpdateVariablesFixed(__instance);

                // A dead character keeps the last living position recorded before death, because
                // the setter is skipped.
                if (__instance.data.dead) return false;
                if (SetLastLivingPosition is null)
                {
                    Plugin.Logger.LogError($"{nameof(Character)}.FixedUpdate patch: LastLivingPosition delegate could not be created");
                    // Still returns false, so the original stays skipped and only the variable
                    // update has run this step.
                    return false;
                }

                // Continue with the rest of the code
                SetLastLivingPosition(__instance, __instance.Center);
                return false; // Skip the original method
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"{nameof(Character)}.FixedUpdate patch error: {e}");
                // Returning true hands the whole step to the game's own FixedUpdate.
                return true; // Let the game's code run
            }
        }
    }
}
