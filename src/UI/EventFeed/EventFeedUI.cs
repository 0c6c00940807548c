/*
 * Builds a screen-space overlay canvas in the top-right corner and shows up to five short text
 * notices stacked downward, newest on top. Awake builds the container and one inactive template
 * object. Each AddMessage clones the template, attaches an EventMessage that fades itself and
 * raises IsExpired, and re-stacks the list. Every frame, Update drops expired or destroyed entries
 * and re-stacks what remains. The activeMessages list is kept oldest first, and both eviction and
 * stacking rely on that order.
 */
using BepInEx.Logging;
using PEAKLib.UI.Elements;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FFSPeak.UI.EventFeed
{
    public class EventFeedUI : MonoBehaviour
    {
        /// <summary>
        /// Used only by the two-argument overload; the interface overload passes the message's own
        /// lifetime instead.
        /// </summary>
        private const float DEFAULT_LIFETIME = 5f;
        /// <summary>
        /// The last half second of each message's lifetime is spent fading; EventMessage derives
        /// the alpha from it.
        /// </summary>
        private const float FADE_DURATION = 0.5f;
        private const int MAX_MESSAGES = 5;
        /// <summary>
        /// Public because EventMessage sizes its text from these; MESSAGE_HEIGHT plus
        /// MESSAGE_SPACING gives the 47-unit step between stacked messages.
        /// </summary>
        public const float MESSAGE_HEIGHT = 42f;
        public const float MESSAGE_WIDTH = 350f;

        private const float MESSAGE_SPACING = 5f; // Vertical spacing between messages

        /// <summary>
        /// Ordered oldest first: new messages are appended, so index 0 is the one evicted at
        /// capacity and the last index is drawn at the top.
        /// </summary>
        private List<EventMessage> activeMessages = new List<EventMessage>();
        private GameObject uiContainer;
        private GameObject messagePrefab;
        private GameObject messagesObj;

        public void Awake()
        {
            CreateUI();
        }

        /// <summary>
        /// A null message is ignored. Otherwise its text, colour and lifetime are read once here,
        /// so later changes to the source object do not affect the notice shown.
        /// </summary>
        public void AddMessage(IEventFeedMessage message)
        {
            if (message == null)
            {
                return;
            }
            AddMessage(message.GetMessageText(), message.GetMessageColor(), message.GetLifetime());
        }

        public void AddMessage(string text, Color color)
        {
            AddMessage(text, color, DEFAULT_LIFETIME);
        }

        public void AddMessage(string text, Color color, float lifetime)
        {
            // Remove oldest message if at capacity
            if (activeMessages.Count >= MAX_MESSAGES)
            {
                // With five shown, adding a sixth destroys index 0, the oldest, before the new one
                // is created, so the count stays at MAX_MESSAGES.
                var oldest = activeMessages[0];
                activeMessages.RemoveAt(0);
                Destroy(oldest.gameObject);
            }

            // Create new message GameObject
            var messageObj = Instantiate(messagePrefab, messagesObj.transform);
            // The template is kept inactive, so its clones start inactive and must be switched on
            // here.
            messageObj.SetActive(true);

            // Add EventMessage component
            var eventMessage = messageObj.AddComponent<EventMessage>();
            // Initialize runs after the component is attached to the clone, since it looks up the
            // clone's own PeakText and Image among its children.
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
            uiContainer = new GameObject("EventFeedContainer");
            // Passing false keeps the new object's local layout values rather than adjusting them
            // to preserve its world position.
            uiContainer.transform.SetParent(transform, false);

            // Add Canvas component
            var canvas = uiContainer.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100; // Ensure it renders on top

            // Create messages child object
            messagesObj = new GameObject("Messages");
            messagesObj.transform.SetParent(uiContainer.transform, false);
            var messagesRect = messagesObj.AddComponent<RectTransform>();
            // With anchor and pivot at the top-right corner and an offset of 20 units in from each
            // edge, this is the point that every message's top-right corner hangs from.
            messagesRect.anchorMin = new Vector2(1f, 1f);
            messagesRect.anchorMax = new Vector2(1f, 1f);
            messagesRect.pivot = new Vector2(1f, 1f);
            messagesRect.anchoredPosition = new Vector2(-20f, -20f);
            messagesRect.sizeDelta = new Vector2(200, 200); // width and height of message area


            // Create message prefab
            CreateMessagePrefab();

            Plugin.Logger.LogMessage("EventFeedUI initialized");
        }

        /// <summary>
        /// Builds one inactive template: a 350 by 42 rect pinned at its top-right, a stretched
        /// semi-transparent background and a stretched text child; AddMessage clones it for each
        /// notice.
        /// </summary>
        private void CreateMessagePrefab()
        {
            // Create message prefab
            messagePrefab = new GameObject("MessagePrefab");
            var messageRect = messagePrefab.AddComponent<RectTransform>();
            messageRect.sizeDelta = new Vector2(MESSAGE_WIDTH, MESSAGE_HEIGHT);
            messageRect.anchorMin = new Vector2(1f, 1f);
            messageRect.anchorMax = new Vector2(1f, 1f);
            messageRect.pivot = new Vector2(1f, 1f);

            // Create background
            var background = new GameObject("Background");
            background.transform.SetParent(messagePrefab.transform, false);
            var bgRect = background.AddComponent<RectTransform>();
            bgRect.anchorMin = Vector2.zero;
            bgRect.anchorMax = Vector2.one;
            // With anchors at 0 and 1 and a zero sizeDelta, the background exactly fills the
            // message rect.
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
            // Auto-sizing is off, so TextMeshPro uses the fixed 16-point size and ignores the min
            // and max.
            textComponent.TextMesh.enableAutoSizing = false;
            textComponent.TextMesh.fontSizeMin = 14f;
            textComponent.TextMesh.fontSizeMax = 18f;
            textComponent.TextMesh.fontSize = 16f;
            textComponent.SetColor(Color.white);
            textComponent.TextMesh.alignment = TextAlignmentOptions.Right;
            textComponent.TextMesh.outlineWidth = 0.1f;
            textComponent.TextMesh.fontStyle = FontStyles.UpperCase;
            // Text beyond two visible lines is cut with an ellipsis instead of spilling out of the
            // 42-unit box.
            textComponent.TextMesh.overflowMode = TextOverflowModes.Ellipsis;
            textComponent.TextMesh.textWrappingMode = TextWrappingModes.PreserveWhitespace;
            textComponent.TextMesh.maxVisibleLines = 2;

            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.anchoredPosition = Vector2.zero;

            // The template sits under this component's own object rather than under the canvas,
            // and because it is inactive it is never drawn.
            messagePrefab.transform.SetParent(transform, false);
            Plugin.Logger.LogInfo("Message prefab created");

            messagePrefab.SetActive(false);
        }

        private void RepositionMessages()
        {
            // Example: with three messages, the newest gets y 0, the middle one -47 and the oldest
            // -94; null entries are skipped without leaving a gap.
            float currentY = 0f;

            // Iterate in reverse to put newest at top
            for (int i = activeMessages.Count - 1; i >= 0; i--)
            {
                if (activeMessages[i] != null)
                {
                    var rectTransform = activeMessages[i].GetComponent<RectTransform>();
                    rectTransform.anchoredPosition = new Vector2(0, -currentY);
                    currentY += MESSAGE_HEIGHT + MESSAGE_SPACING;
                }
            }
        }

        public void Update()
        {
            // Cleanup expired messages (iterate backwards for safe removal)
            for (int i = activeMessages.Count - 1; i >= 0; i--)
            {
                // The == null test also catches message objects destroyed elsewhere, because Unity
                // reports destroyed objects as equal to null.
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
                // Re-stacking closes the gaps left by expired messages; it runs every frame while
                // any message is shown.
                RepositionMessages();
            }
        }
    }
}
