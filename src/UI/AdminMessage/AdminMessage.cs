/*
 * Carries one administrator announcement from display to expiry. Initialize sets the text, centred
 * in a 500 by 84 box, and records the starting colours. Each frame, Update advances a timer, fades
 * the text and background over the final fade window, and sets IsExpired at the end of the
 * lifetime. Removal is left to AdminMessageUI, which polls IsExpired.
 */
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FFSPeak.UI.AdminMessage
{
    public class AdminMessage : MonoBehaviour
    {
        private float lifetime;
        private float fadeDuration;
        private float elapsedTime;
        private PeakText textComponent;
        private Image backgroundImage;
        private Color originalTextColor;
        private Color originalBgColor;

        public bool IsExpired { get; private set; }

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

                // Centre alignment here replaces the template's right alignment for every
                // announcement.
                textComponent.TextMesh.alignment = TextAlignmentOptions.Center;
                this.originalTextColor = color;

                // Ensure prefab size is correct
                var rect = textComponent.GetComponent<RectTransform>();
                // These values equal AdminMessageUI's MESSAGE_WIDTH and MESSAGE_HEIGHT but are
                // written out as numbers, so changing the constants does not change them.
                rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
                rect.sizeDelta = new Vector2(500, 84);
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
                // Example with the 5 s default and 0.5 s fade: at 4.6 s progress is 0.2 and alpha
                // 0.8. Lerp clamps the progress, so alpha holds at 0 after 5 s.
                float fadeProgress = (elapsedTime - (lifetime - fadeDuration)) / fadeDuration;
                float alpha = Mathf.Lerp(1f, 0f, fadeProgress);

                // Update text alpha
                if (textComponent != null)
                {
                    var color = originalTextColor;
                    // Text alpha is replaced outright, while the background scales from its start;
                    // the template's 0.7 becomes 0.56 at alpha 0.8.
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
                // IsExpired stays true from here on, and the owner destroys the object on its next
                // Update.
                IsExpired = true;
            }
        }
    }
}
