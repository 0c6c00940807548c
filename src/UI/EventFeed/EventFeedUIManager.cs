/*
 * Owns the single event feed overlay and gives the rest of the mod one place to post notices.
 * Initialize, an override of the Singleton base, creates a child object carrying EventFeedUI and
 * stores it in Ui. ShowMessage and SetDisplay forward to Ui and do nothing while it is unset.
 * Notices arrive either as raw text and colour or as IEventFeedMessage objects. SimpleEventMessage
 * carries fixed values, while TestEventMessage picks random sample text and colour.
 */
using BepInEx.Logging;
using UnityEngine;

namespace FFSPeak.UI.EventFeed
{
    public class EventFeedUIManager : Singleton<EventFeedUIManager>
    {
        private readonly ManualLogSource logger = Plugin.Logger;
        public EventFeedUI Ui { get; private set; }

        /// <summary>
        /// A second call leaves the existing UI in place and only logs a warning, so one manager
        /// never builds two feeds.
        /// </summary>
        protected override void Initialize()
        {
            if (Ui != null)
            {
                logger.LogWarning("EventFeedUI already initialized");
                return;
            }

            // Create the UI component
            GameObject uiObject = new GameObject("EventFeedUI");
            uiObject.transform.SetParent(transform, false);

            // Attaching the component is what triggers EventFeedUI's Awake, which builds the
            // canvas and the template.
            Ui = uiObject.AddComponent<EventFeedUI>();

            logger.LogMessage("EventFeedUIManager initialized");
        }

        public void ShowMessage(IEventFeedMessage message)
        {
            Ui?.AddMessage(message);
        }

        /// <summary>
        /// The plain-text overload uses the feed's 5-second default lifetime, unlike
        /// SimpleEventMessage's 3-second default.
        /// </summary>
        public void ShowMessage(string message, Color color)
        {
            Ui?.AddMessage(message, color);
        }

        /// <summary>
        /// Hiding deactivates the container that holds the messages, so their own Update stops and
        /// they stop ageing until shown again. EventFeedUI itself sits outside the container and
        /// keeps running.
        /// </summary>
        public void SetDisplay(bool show)
        {
            if (show)
            {
                Ui?.Show();
            }
            else
            {
                Ui?.Hide();
            }
        }
    }


    /// <summary>
    /// Holds fixed text, colour and lifetime, with the lifetime defaulting to 3 seconds.
    /// </summary>
    public class SimpleEventMessage : IEventFeedMessage
    {
        private readonly string message;
        private readonly Color color;
        private readonly float lifetime;

        public SimpleEventMessage(string message, Color color, float lifetime = 3f)
        {
            this.message = message;
            this.color = color;
            this.lifetime = lifetime;    
        }

        public string GetMessageText() => message;
        public Color GetMessageColor() => color;
        public float GetLifetime() => lifetime;
    }

    public class TestEventMessage : IEventFeedMessage
    {
        private static readonly Color[] COLORS = new Color[]
        {
            new Color(1f, 0.5f, 0.5f),  // Light Red
            new Color(1f, 1f, 1f),      // White
            new Color(1f, 1f, 0.5f),    // Light Yellow
            new Color(0.5f, 1f, 0.5f),  // Light Green
            new Color(1f, 0.5f, 1f),    // Light Magenta
            new Color(0.5f, 1f, 1f)     // Light Cyan
        };
        private static readonly string[] TEST_MESSAGES = new string[]
        {
            "Test message!",
            "Hello from the event feed!",
            "This is a random message",
            "Event feed working!",
            "Random test event",
            "System notification",
            "Debug message active",
            "Feed test successful",
            "Another random event",
            "Event system online",
            "Longer test message to ensure it wraps cleanly onto a second line in the event feed UI.",
            "Checkpoint reached at the summit ridge after a difficult climb through the stormy mountain pass.",
            "Spectator alert: remote player exceeded the safe altitude threshold and triggered a warning.",
            "Item sync complete: received updated spawn data for multiple levels, verifying hashes now.",
            "Server notice: playback session started successfully and is streaming events to observers."
        };

        private const float DEFAULT_LIFETIME = 4f;
        private static readonly System.Random random = new System.Random();


        /// <summary>
        /// Each instance picks its text and colour independently at random from the two tables; the
        /// lifetime defaults to 4 seconds.
        /// </summary>
        public TestEventMessage(float lifetime = DEFAULT_LIFETIME)
        {
            // Set random message and color
            this.messageText = TEST_MESSAGES[random.Next(TEST_MESSAGES.Length)];
            this.messageColor = COLORS[random.Next(COLORS.Length)];
            this.lifetime = lifetime;
        }

        private readonly string messageText;
        private readonly Color messageColor;
        private readonly float lifetime;

        public string GetMessageText() => messageText;
        public Color GetMessageColor() => messageColor;
        public float GetLifetime() => lifetime;


    }

    /// <summary>
    /// EventFeedUI reads all three values once, at the moment the message is added.
    /// </summary>
    public interface IEventFeedMessage
    {
        string GetMessageText();
        Color GetMessageColor();

        float GetLifetime();
    }


}
