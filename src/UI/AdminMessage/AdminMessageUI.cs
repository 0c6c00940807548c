/*
 * Shows administrator announcements as large boxes centred near the top of the screen, at most two
 * at a time with the newest on top. It follows the same cycle as the event feed. Awake builds a
 * screen-space canvas and an inactive template once. AddMessage clones the template and attaches
 * an AdminMessage that fades itself and flags its expiry. Update removes expired entries and
 * re-stacks the rest. activeMessages is kept oldest first, and both eviction and stacking depend
 * on that order.
 */
using BepInEx.Logging;
using PEAKLib.UI.Elements;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FFSPeak.UI.AdminMessage
{
    public class AdminMessageUI : MonoBehaviour
    {
        private const float DEFAULT_LIFETIME = 5f;
        private const float FADE_DURATION = 0.5f;
        /// <summary>
        /// Only two slots, so a third message evicts the oldest one.
        /// </summary>
        private const int MAX_MESSAGES = 2;
        /// <summary>
        /// Public because other code reads them; the template uses both values, and
        /// RepositionMessages steps by MESSAGE_HEIGHT.
        /// </summary>
        public const float MESSAGE_HEIGHT = 84f;
        public const float MESSAGE_WIDTH = 500f;

        private const float MESSAGE_SPACING = 5f; // Vertical spacing between messages

        /// <summary>
        /// Ordered oldest first; appends go to the end, so index 0 is the one evicted and the last
        /// index is drawn at the top.
        /// </summary>
        private List<AdminMessage> activeMessages = new List<AdminMessage>();
        private GameObject uiContainer;
        private GameObject messagePrefab;
        private GameObject messagesObj;

        public void Awake()
        {
            CreateUI();
        }

        /// <summary>
        /// Falls back to the 5-second DEFAULT_LIFETIME.
        /// </summary>
        public void AddMessage(string text, Color color)
        {
            AddMessage(text, color, DEFAULT_LIFETIME);
        }

        public void AddMessage(string text, Color color, float lifetime)
        {
            // Remove oldest message if at capacity
            if (activeMessages.Count >= MAX_MESSAGES)
            {
                // With two shown, adding a third destroys index 0 before the new clone is made.
                var oldest = activeMessages[0];
                activeMessages.RemoveAt(0);
                Destroy(oldest.gameObject);
            }

            // Create new message GameObject
            var messageObj = Instantiate(messagePrefab, messagesObj.transform);
            // Clones of the inactive template start inactive, so each one is switched on here.
            messageObj.SetActive(true);

            // Add AdminMessage component
            var eventMessage = messageObj.AddComponent<AdminMessage>();
            // Initialize centres and sizes the text, overriding the template's right alignment.
            eventMessage.Initialize(text, color, lifetime, FADE_DURATION);

            // Add to active messages list
            activeMessages.Add(eventMessage);

            // Reposition all messages
            RepositionMessages();
        }

        public void Hide()
        {
            uiContainer?.SetActive(false);
        }
        public void Show()
        {
            uiContainer?.SetActive(true);
        }

        private void CreateUI()
        {
            // Create main container
            uiContainer = new GameObject("AdminMessageContainer");
            uiContainer.transform.SetParent(transform, false);

            // Add Canvas component
            var canvas = uiContainer.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100; // Ensure it renders on top

            // Create messages child object
            messagesObj = new GameObject("Messages");
            messagesObj.transform.SetParent(uiContainer.transform, false);
            var messagesRect = messagesObj.AddComponent<RectTransform>();
            // Anchored at the top centre and 20 units down, the messages area is exactly one
            // message wide and tall.
            messagesRect.anchorMin = new Vector2(0.5f, 1f);
            messagesRect.anchorMax = new Vector2(0.5f, 1f);
            messagesRect.pivot = new Vector2(0.5f, 1f);
            messagesRect.anchoredPosition = new Vector2(0f, -20f);
            messagesRect.sizeDelta = new Vector2(MESSAGE_WIDTH, MESSAGE_HEIGHT);


            // Create message prefab
            CreateMessagePrefab();

            Plugin.Logger.LogMessage("AdminMessageUI initialized");
        }

        /// <summary>
        /// Builds one inactive template: a 500 by 84 rect, a stretched semi-transparent background
        /// and a stretched text child of up to five lines.
        /// </summary>
        private void CreateMessagePrefab()
        {
            // Create message prefab
            messagePrefab = new GameObject("AdminMessagePrefab");
            var messageRect = messagePrefab.AddComponent<RectTransform>();
            messageRect.sizeDelta = new Vector2(MESSAGE_WIDTH, MESSAGE_HEIGHT);
            // Inside the 500-wide messages area, a 500-wide message pinned and pivoted at its
            // top-right with x 0 lines up exactly with the centred area.
            messageRect.anchorMin = new Vector2(1f, 1f);
            messageRect.anchorMax = new Vector2(1f, 1f);
            messageRect.pivot = new Vector2(1f, 1f);

            // Create background
            var background = new GameObject("Background");
            background.transform.SetParent(messagePrefab.transform, false);
            var bgRect = background.AddComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            // Zero sizeDelta with anchors at 0 and 1 makes the background fill the whole message.
            bgRect.sizeDelta = Vector2.zero;

            // Add background image
            var bgImage = background.AddComponent<Image>();
            bgImage.color = new Color(0f, 0f, 0f, 0.7f); // Semi-transparent black

            // Create text element
            var textObj = new GameObject("Text");
            textObj.transform.SetParent(messagePrefab.transform, false);
            var textRect = textObj.AddComponent<RectTransform>();

            // Add PeakText component and configure it
            var textComponent = textObj.AddComponent<PeakText>();
            // Auto-sizing is off, so the fixed 32-point size applies and the min and max are
            // ignored.
            textComponent.TextMesh.enableAutoSizing = false;
            textComponent.TextMesh.fontSizeMin = 28f;
            textComponent.TextMesh.fontSizeMax = 36f;
            textComponent.TextMesh.fontSize = 32f;
            textComponent.SetColor(Color.white);
            textComponent.TextMesh.alignment = TextAlignmentOptions.Right;
            textComponent.TextMesh.outlineWidth = 0.1f;
            textComponent.TextMesh.fontStyle = FontStyles.UpperCase;
            textComponent.TextMesh.overflowMode = TextOverflowModes.Ellipsis;
            textComponent.TextMesh.textWrappingMode = TextWrappingModes.PreserveWhitespace;
            // Up to five lines are shown, and any overflow beyond them is cut with an ellipsis.
            textComponent.TextMesh.maxVisibleLines = 5;

            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;

            textRect.anchoredPosition = Vector2.zero;

            // The template stays under this object rather than the canvas, and being inactive it
            // is never drawn.
            messagePrefab.transform.SetParent(transform, false);
            Plugin.Logger.LogInfo("Message prefab created");

            messagePrefab.SetActive(false);
        }

        private void RepositionMessages()
        {
            float currentY = 0f;

            // Iterate in reverse to put newest at top
            for (int i = activeMessages.Count - 1; i >= 0; i--)
            {
                if (activeMessages[i] != null)
                {
                    var rectTransform = activeMessages[i].GetComponent<RectTransform>();
                    rectTransform.anchoredPosition = new Vector2(0, -currentY);
                    // The step is the 84-unit height plus a literal 5: with two messages, the
                    // newest sits at y 0 and the older one at -89.
                    currentY += (AdminMessageUI.MESSAGE_HEIGHT + 5);
                }
            }
        }

        public void Update()
        {
            // Cleanup expired messages (iterate backwards for safe removal)
            for (int i = activeMessages.Count - 1; i >= 0; i--)
            {
                // Unity's == null also matches objects destroyed elsewhere, so those are dropped
                // without another Destroy call.
                if (activeMessages[i] == null || activeMessages[i].IsExpired)
                {
                    if (activeMessages[i] != null)
                    {
                        Destroy(activeMessages[i].gameObject);
                    }
                    activeMessages.RemoveAt(i);
                }
            }

            // Reposition remaining messages
            if (activeMessages.Count > 0)
            {
                // Runs every frame while any announcement remains, closing the gaps left by
                // removals.
                RepositionMessages();
            }
        }
    }
}
