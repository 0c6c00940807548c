/*
 * Builds a top-left screen overlay showing how many players are in the current level, as
 * "count/limit" when Plugin.LobbyPlayerLimit has a value and as a bare count otherwise. Initialize
 * must run first: until CreateUI has built the text, UpdateDisplay and Show/Hide do nothing.
 * SetCurrentLevel and UpdateLevelStats each store their input and then redraw. The count shown is
 * read only from the latest stats dictionary, looked up by the current level name.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace FFSPeak.UI
{
    public class LevelPlayerCountUI : MonoBehaviour
    {
        private PEAKLib.UI.Elements.PeakText countText;
        private GameObject uiContainer;
        /// <summary>
        /// An empty string means "not in a level"; UpdateDisplay then shows "Not in level" instead
        /// of a count.
        /// </summary>
        private string currentLevel = "";
        /// <summary>
        /// Last count read for currentLevel; 0 when no level is set or the level is absent from the
        /// dictionary.
        /// </summary>
        private int _serverPlayerCount = 0;

        private BepInEx.Logging.ManualLogSource logger => Plugin.Logger;

        public void Initialize()
        {
            CreateUI();
            logger.LogMessage("LevelPlayerCountUI initialized");
        }

        public void SetCurrentLevel(string levelName)
        {
            // The count is not looked up again here, so the count from the last UpdateLevelStats
            // call stays on screen until new stats arrive.
            currentLevel = levelName;
            UpdateDisplay();
        }

        public void UpdateLevelStats(Dictionary<string, int> levelCounts)
        {
            // The empty check short-circuits before the lookup. Example: level "Shore" with
            // {"Shore": 3} gives 3; a dictionary without "Shore" gives 0.
            _serverPlayerCount = !string.IsNullOrEmpty(currentLevel) &&
                                  levelCounts.TryGetValue(currentLevel, out int sc) ? sc : 0;
            UpdateDisplay();
        }

        public void Show()
        {
            // Show and Hide do nothing before CreateUI has built the container.
            if (uiContainer != null)
            {
                uiContainer.SetActive(true);
            }
        }

        public void Hide()
        {
            if (uiContainer != null)
            {
                uiContainer.SetActive(false);
            }
        }

        private void CreateUI()
        {
            uiContainer = new GameObject("LevelPlayerCountUI");
            uiContainer.transform.SetParent(transform, false);

            // Add Canvas component
            var canvas = uiContainer.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Sorting order 100 draws this overlay above overlay canvases with a lower order.
            canvas.sortingOrder = 100;

            // Add CanvasScaler for proper scaling
            var canvasScaler = uiContainer.AddComponent<CanvasScaler>();
            canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            canvasScaler.referenceResolution = new Vector2(1920, 1080); // Standard reference resolution

            // Create main panel
            var panelObj = new GameObject("Panel");
            panelObj.transform.SetParent(uiContainer.transform, false);
            var panelRect = panelObj.AddComponent<RectTransform>();
            // Anchors and pivot all sit at the top-left corner, so the anchored position (20, -40)
            // puts the panel 20 units right of and 40 down from that corner. These are 1920x1080
            // reference units scaled by the CanvasScaler.
            panelRect.anchorMin = new Vector2(0, 1);
            panelRect.anchorMax = new Vector2(0, 1);
            panelRect.pivot = new Vector2(0, 1);
            panelRect.anchoredPosition = new Vector2(20, -40);
            panelRect.sizeDelta = new Vector2(220, 60);

            var panelImage = panelObj.AddComponent<Image>();
            panelImage.color = new Color(0, 0, 0, 0.7f);

            // Create count text
            var countTextObj = new GameObject("CountText");
            countTextObj.transform.SetParent(panelObj.transform, false);
            var countTextRect = countTextObj.AddComponent<RectTransform>();
            countTextRect.anchorMin = Vector2.zero;
            countTextRect.anchorMax = Vector2.one;
            // The text stretches over the panel inset by 10 on each side, leaving a 200x40 area
            // inside the 220x60 panel.
            countTextRect.offsetMin = new Vector2(10, 10);
            countTextRect.offsetMax = new Vector2(-10, -10);

            countText = countTextObj.AddComponent<PEAKLib.UI.Elements.PeakText>();
            // Auto sizing shrinks the text from 22 down to 18 when it does not fit the area.
            countText.TextMesh.enableAutoSizing = true;
            countText.TextMesh.fontSizeMin = 18;
            countText.TextMesh.fontSizeMax = 22;
            countText.TextMesh.fontSize = 22;
            countText.SetColor(Color.white);
            countText.TextMesh.alignment = TextAlignmentOptions.Center;
            countText.TextMesh.fontStyle = FontStyles.UpperCase;
            countText.TextMesh.outlineWidth = 0.1f;

            // Draws the initial text, which is "Not in level" because no level has been set yet.
            UpdateDisplay();
        }



        public void UpdateDisplay()
        {
            // Guards against calls made before CreateUI has created the text component.
            if (countText == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(currentLevel))
            {
                countText.SetText("Not in level");
                return;
            }

            int countToDisplay = _serverPlayerCount;

            // Example: a count of 3 with a limit of 8 gives "3/8"; with no limit it gives "3".
            string countString = Plugin.LobbyPlayerLimit.HasValue
                ? $"{countToDisplay}/{Plugin.LobbyPlayerLimit.Value}"
                : $"{countToDisplay}";

            // The <size=26> rich-text tag enlarges only the count line, and the UpperCase style
            // renders the whole label in capitals.
            countText.SetText($"Players in {currentLevel}:\n<size=26>{countString}</size>");
        }
    }
}
