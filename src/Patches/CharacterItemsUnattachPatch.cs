/*
 * Replaces CharacterItems.UnAttachItem with removal of the FixedJoint on each hand's rigidbody.
 * The private character field is read through a cached field reference. The private GetBodypartRig
 * is called by reflection for Hand_L and Hand_R. The original method never runs, whether the
 * removal succeeds or throws.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(CharacterItems), nameof(CharacterItems.UnAttachItem))]
    public static class CharacterItemsUnattachPatch
    {
        static readonly AccessTools.FieldRef<CharacterItems, Character> CharacterRef = AccessTools.FieldRefAccess<CharacterItems, Character>("character");
        static readonly MethodInfo GetBodypartRigMethod = AccessTools.Method(typeof(Character), "GetBodypartRig", [typeof(BodypartType)]);

        static bool Prefix(CharacterItems __instance)
        {
            try
            {
                // ✅ Access private character safely
                Character character = CharacterRef(__instance);

                // ✅ Destroy Joint_Hand_L / Joint_Hand_R safely
                bool TryDestroyJoint(BodypartType bodyPart)
                {
                    if (character == null) return false;

                    // Invoked through MethodInfo on every call and cast to Rigidbody. A hand
                    // without a rig is skipped.
                    Rigidbody bodypartRig = (Rigidbody)GetBodypartRigMethod.Invoke(character, [bodyPart]);
                    if (bodypartRig == null) return false;

                    // Only the first FixedJoint found on the hand object is destroyed, and Unity
                    // completes Destroy at the end of the frame.
                    if (!bodypartRig.gameObject.TryGetComponent(out FixedJoint fixedJoint)) return false;

                    GameObject.Destroy(fixedJoint); // Properly destroys the actual FixedJoint
                    return true;
                }

                if (character == null) return false;

                // ✅ Destroy Joint_Hand_L / Joint_Hand_R safely
                TryDestroyJoint(BodypartType.Hand_L);
                // Return values are ignored, so a hand with no joint does not stop the other hand
                // from being processed.
                TryDestroyJoint(BodypartType.Hand_R);
                return false; // Skip the original method
            }
            catch (Exception e)
            {
                // Logs only the message, without the stack trace.
                Plugin.Logger.LogError("UnAttachItem debug error: " + e.Message);
            }

            return false; // Skip the original method
        }
    }
}
