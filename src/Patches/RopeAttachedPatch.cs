/*
 * After a rope's AttachToAnchor_Rpc runs, raises OnRopeAttachedToAnchor with the attaching
 * character, the rope, the anchor and the rope length, then logs who attached it. The event fires
 * only when the rope ended up Anchored and the anchor view carries a RopeAnchor. Any exception is
 * logged and swallowed, so the RPC itself is not disturbed.
 */
using FFSPeak;
using HarmonyLib;
using Photon.Pun;
using System;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(Rope))]
    public class RopeAttachedPatch
    {
        public static event Action<Character, Rope, RopeAnchor, float> OnRopeAttachedToAnchor;

        [HarmonyPostfix]
        [HarmonyPatch("AttachToAnchor_Rpc")]
        private static void AttachToAnchor_Rpc_Postfix(Rope __instance, PhotonView anchorView, float ropeLength) 
        { 
            try
            {
                RopeAnchor anchor = anchorView.GetComponent<RopeAnchor>();
                if (__instance.attachmenState == Rope.ATTACHMENT.Anchored && anchor != null)
                {
                    // Both checks below resolve to the local character, and only on the machine
                    // that owns the anchor view. Every other machine reports null, which is logged
                    // as Unknown.
                    Character character = null;

                    if (anchorView != null && anchorView.Owner != null && 
                        Character.localCharacter != null && 
                        Character.localCharacter.refs.view.Owner.ActorNumber == anchorView.Owner.ActorNumber)
                    {
                        character = Character.localCharacter;
                    }

                    if (character == null && anchorView != null && anchorView.IsMine)
                    {
                        character = Character.localCharacter;
                    }

                    OnRopeAttachedToAnchor?.Invoke(character, __instance, anchor, ropeLength);
                    string characterName = character != null ? character.refs.view.Owner.NickName : "Unknown";
                    Plugin.Logger.LogInfo($"Rope attached to anchor by {characterName} with length {ropeLength}");
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(AttachToAnchor_Rpc_Postfix)}: {e}");
            }
        }
    }
}
