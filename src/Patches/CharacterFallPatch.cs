/*
 * Cancels Character.Fall for any character whose PhotonView has ViewID 0 and lets the game's fall
 * logic run for all other characters.
 */
using HarmonyLib;
using System.Reflection.Emit;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Character), nameof(Character.Fall))]
    public class CharacterFallPatch
    {
        [HarmonyPrefix]
        static bool Fall_Prefix(Character __instance)
        {

            return __instance.refs.view.ViewID != 0;
        }
    }
}
