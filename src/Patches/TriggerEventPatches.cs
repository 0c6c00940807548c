/*
 * Keeps scripted trigger events in step across players and observers. On player machines, each
 * TriggerRelay RPC is reported through OnRelayTriggered as the relay's view ID, the child index
 * and that child's onlyOnce flag. On observers, a trigger entered by a remote player is let
 * through once per player and event, and the event's one-shot state is then cleared so the next
 * remote player can fire it too.
 */
using FFSPeak;
using FFSPeak.RemotePlayers;
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace FFSPeak.Patches
{
    [HarmonyPatch(typeof(TriggerRelay))]
    public class TriggerRelayPatch
    {
        public static event Action<int, int, bool> OnRelayTriggered;

        [HarmonyPostfix]
        [HarmonyPatch("RPCA_Trigger")]
        private static void RPCA_Trigger_Postfix(TriggerRelay __instance, int childID, PhotonView ___view)
        {
            try
            {
                if (!Plugin.IsPlayer)
                    return;

                // A relay without a view reports -1 and is dropped.
                int viewID = ___view?.ViewID ?? -1;
                if (viewID < 0)
                    return;

                // Get onlyonce flag from the child TriggerEvent
                bool onlyOnce = true;
                // An out-of-range child index, or a child without a TriggerEvent, is reported with
                // onlyOnce as true.
                if (childID >= 0 && childID < __instance.transform.childCount)
                {
                    var child = __instance.transform.GetChild(childID);
                    if (child != null && child.TryGetComponent<TriggerEvent>(out var te))
                        onlyOnce = te.onlyOnce;
                }

                OnRelayTriggered?.Invoke(viewID, childID, onlyOnce);
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(RPCA_Trigger_Postfix)}: {e}");
            }
        }
    }

    [HarmonyPatch(typeof(TriggerEvent), "OnTriggerEnter")]
    public class TriggerEventOnEnterPatch
    {
        [HarmonyPrefix]
        private static bool OnTriggerEnter_Prefix(TriggerEvent __instance, Collider other)
        {
            try
            {
                if (!Plugin.IsObserver)
                    return true;

                Character player = other.GetComponentInParent<Character>();

                // The local character and colliders with no character take the original path
                // untouched.
                if (player == null || player == Character.localCharacter)
                    return true;

                TriggerRelay relay = __instance.GetComponentInParent<TriggerRelay>();
                if (relay == null)
                    return true;

                var viewField = Traverse.Create(relay).Field<PhotonView>("view");
                PhotonView relayView = viewField.Value;
                if (relayView == null)
                    return true;

                int viewID = relayView.ViewID;
                // The relay's view ID plus this event's sibling index form the key. This is the
                // same pair the relay postfix reads back through GetChild(childID).
                int childID = __instance.transform.GetSiblingIndex();

                // Check if this event has already been triggered for this player
                var playerData = Singleton<RemotePlayerManager>.Instance?.GetDataFromRemoteCharacter(player);
                if (playerData != null && playerData.HasTriggeredEvent(viewID, childID))
                {
                    // Skip - already triggered for this player
                    return false;
                }

                // Record that this event has been triggered for this player
                GameUtils.instance.StartCoroutine(DelayedReset(__instance));
                // A remote player unknown to RemotePlayerManager is never recorded, so that player
                // is not blocked on later entries.
                playerData?.RecordTriggeredEvent(viewID, childID);

                // Clear the persistent hits list to allow re-triggering for other players
                var hitsField = Traverse.Create(__instance).Field<List<Character>>("hits");
                // Emptying hits, together with the delayed reset, lets this event fire again for a
                // different remote player.
                hitsField.Value.Clear();

                // Run original code
                return true;
            }
            catch (Exception e)
            {
                Plugin.Logger.LogError($"Error in {nameof(OnTriggerEnter_Prefix)}: {e}");
                return true;
            }
        }

        /// <summary>
        /// One second after a remote player triggers the event, clears hasActivated and
        /// hasTriggered and reactivates the object. It runs on GameUtils.instance rather than on
        /// the event, which keeps the coroutine alive if the event's object is deactivated in the
        /// meantime.
        /// </summary>
        private static IEnumerator DelayedReset(TriggerEvent instance)
        {
            yield return new WaitForSeconds(1f);

            // Reset state
            var traverse = Traverse.Create(instance);
            traverse.Field("hasActivated").SetValue(false);
            traverse.Field("hasTriggered").SetValue(false);

            // Reactivate the GameObject
            instance.gameObject.SetActive(true);
        }
    }
}
