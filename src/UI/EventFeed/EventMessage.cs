/*
 * Drives one feed notice through its lifetime. Initialize fills in the cloned text and records the
 * starting colours. Each frame, Update advances a timer, fades the text and background over the
 * final fade window, and raises IsExpired once the lifetime is reached. The component never
 * destroys itself; EventFeedUI polls IsExpired and removes it.
 */
using PEAKLib.UI.Elements;
using UnityEngine;
using UnityEngine.UI;

namespace FFSPeak.UI.EventFeed
{
    public class EventMessage : MonoBehaviour
    {
        private float lifetime;
        private float fadeDuration;
        private float elapsedTime;
        private PeakText textComponent;
        private Image backgroundImage;
        /// <summary>
        /// Each frame's fade starts from these captured colours, so alpha never compounds across
        /// frames.
        /// </summary>
        private Color originalTextColor;
        private Color originalBgColor;

        public bool IsExpired { get; private set; }

        /// <summary>
        /// EventFeedUI calls this immediately after adding the component; lifetime and fadeDuration
        /// are in seconds.
        /// </summary>
        public void Initialize(string text, Color color, float lifetime, float fadeDuration)
        {
            this.lifetime = lifetime;
            this.fadeDuration = fadeDuration;
            this.elapsedTime = 0f;
            this.IsExpired = false;

            // Find components in children
            this.textComponent = GetComponentInChildren<PeakText>();
            this.backgroundImage = GetComponentInChildren<Image>();

            // Set up text
            if (textComponent != null)
            {
                textComponent.TextMesh.text = text;
                textComponent.TextMesh.color = color;
                this.originalTextColor = color;

                // Ensure prefab size is correct
                var rect = textComponent.GetComponent<RectTransform>();
                rect.sizeDelta = new Vector2(EventFeedUI.MESSAGE_WIDTH - 60, EventFeedUI.MESSAGE_HEIGHT);
            }

            // Store original background color
            if (backgroundImage != null)
            {
                originalBgColor = backgroundImage.color;
            }

            // Enable the GameObject if it's not all ready enabled
            gameObject.SetActive(true);
        }

        void Update()
        {
            elapsedTime += Time.deltaTime;

            // Start fading when approaching lifetime limit
            if (elapsedTime >= (lifetime - fadeDuration))
            {
                // Example with lifetime 5 and fade 0.5: fading begins at 4.5 s, and at 4.75 s
                // progress is 0.5 and alpha 0.5. Mathf.Lerp clamps progress to 0..1, so alpha
                // holds at 0 after 5 s.
                float fadeProgress = (elapsedTime - (lifetime - fadeDuration)) / fadeDuration;
                float alpha = Mathf.Lerp(1f, 0f, fadeProgress);

                // Update text alpha
                if (textComponent != null)
                {
                    var color = originalTextColor;
                    // Text alpha is set outright, replacing any alpha in the caller's colour,
                    // while the background's alpha is scaled from its starting value.
                    color.a = alpha;
                    textComponent.TextMesh.color = color;
                }

                // Update background alpha
                if (backgroundImage != null)
                {
                    var color = originalBgColor;
                    color.a = originalBgColor.a * alpha;
                    backgroundImage.color = color;
                }
            }

            // Mark as expired when lifetime is reached
            if (elapsedTime >= lifetime)
            {
                // Once set, IsExpired stays true; the timer keeps running until the owner destroys
                // the object.
                IsExpired = true;
            }
        }
    }
}
