/*
 * Grows the GUI's player-name list to 250 entries so that more players can have on-screen names. A
 * postfix on GUIManager.Awake adds one UIPlayerNamesExpander to the manager's object. That
 * component's Start waits frame by frame until GUIManager.instance and its playerNames exist, then
 * swaps in a larger array whose extra entries are clones of the first.
 */
using FFSPeak;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace FFSPeak.Patches
{
    public class UIPlayerNamesExpander : MonoBehaviour
    {
        private bool hasExpanded = false;

        private System.Collections.IEnumerator Start()
        {
            // Wait for GUIManager to be ready
            while (GUIManager.instance == null || GUIManager.instance.playerNames == null)
            {
                yield return null;
            }

            ExpandPlayerNameArray(GUIManager.instance.playerNames);
        }

        private void ExpandPlayerNameArray(UIPlayerNames instance)
        {
            // hasExpanded is set only after a successful expansion; an array that already has 250
            // or more entries is left as it is.
            if (hasExpanded || instance.playerNameText == null)
                return;

            if (instance.playerNameText.Length < 250)
            {
                Plugin.Logger.LogInfo($"Expanding UIPlayerNames.playerNameText array from {instance.playerNameText.Length} to 250");

                // Create a new larger array (250 to handle 200+ players)
                PlayerName[] newArray = new PlayerName[250];

                // Copy existing elements
                PlayerName templatePlayerName = instance.playerNameText[0];

                // Existing entries keep their indices. With 8 entries, indices 0 to 7 are copied
                // and 242 clones fill 8 to 249, each parented beside the template.
                for (int i = 0; i < instance.playerNameText.Length; i++)
                {
                    newArray[i] = instance.playerNameText[i];
                }

                // Fill remaining slots by duplicating the first element from within the array
                for (int i = instance.playerNameText.Length; i < 250; i++)
                {
                    GameObject go = Instantiate(templatePlayerName.gameObject, templatePlayerName.transform.parent);
                    newArray[i] = go.GetComponent<PlayerName>();
                }

                // Update the original instance's array
                instance.playerNameText = newArray;

                Plugin.Logger.LogMessage($"Successfully expanded playerNameText array to {instance.playerNameText.Length} elements");
                hasExpanded = true;
            }
        }
    }

    [HarmonyPatch(typeof(GUIManager), "Awake")]
    public class GUIManagerPatch
    {
        [HarmonyPostfix]
        public static void Postfix(GUIManager __instance)
        {
            // Add our expander component
            if (__instance.gameObject.GetComponent<UIPlayerNamesExpander>() == null)
            {
                __instance.gameObject.AddComponent<UIPlayerNamesExpander>();
                Plugin.Logger.LogInfo("Added UIPlayerNamesExpander component");
            }
        }
    }
}
