/*
 * Provides a UI Toolkit console panel, loaded from bundled assets, that is shown and hidden on
 * demand and collects recent lines in a text field. Awake loads the layout, panel settings and
 * theme, binds the field and its focus callbacks, then hides the panel. Show, Hide and Toggle
 * change the display style and the visibility flag together. AddMessage appends text and trims it
 * to recent lines. While the field has focus, the static TextFieldFocused flag on
 * CharacterInputPatch is true.
 */
using FFSPeak.Patches;
using PEAKLib.UI.Elements;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FFSPeak.UI.AdminConsole
{
    public class AdminConsoleUI : MonoBehaviour
    {
        private UIDocument _uiDocument;
        private VisualElement _root;
        private PanelSettings _panelSettings;

        /// <summary>
        /// Toggle reads only this flag; Show and Hide keep it in step with the root's display
        /// style.
        /// </summary>
        private bool _isVisible;

        private TextField _messageField;

        private void Awake()
        {
            LoadUIFromAssetBundle();
            Hide();
        }

        public void Show()
        {
            // If loading failed and there is no root, Show does nothing and the console stays
            // marked hidden.
            if (_root == null)
                return;


            _isVisible = true;
            // The component's enabled state is switched together with the panel's visibility.
            enabled = true;
            _root.style.display = DisplayStyle.Flex;
        }

        public void Hide()
        {
            _isVisible = false;
            enabled = false;

            if (_root != null)
                _root.style.display = DisplayStyle.None;
        }

        public void Toggle()
        {
            if (_isVisible)
                Hide();
            else
                Show();
        }

        private void LoadUIFromAssetBundle()
        {
            try
            {
                // Load UXML
                var visualTreeAsset = Plugin.FfsPeakAssets.LoadAsset<VisualTreeAsset>("Assets/FFSPeak/AdminConsole.uxml");
                _panelSettings = Plugin.FfsPeakAssets.LoadAsset<PanelSettings>("Assets/FFSPeak/PanelSettings.asset");
                var themeStyleSheet = Plugin.FfsPeakAssets.LoadAsset<ThemeStyleSheet>("Assets/FFSPeak/UnityDefaultRuntimeTheme.tss");

                // Override theme if loaded
                if (_panelSettings != null && themeStyleSheet != null)
                    _panelSettings.themeStyleSheet = themeStyleSheet;

                // Create UIDocument and setup
                _uiDocument = gameObject.AddComponent<UIDocument>();
                _uiDocument.panelSettings = _panelSettings;
                _uiDocument.visualTreeAsset = visualTreeAsset;
                _uiDocument.sortingOrder = 150;

                _root = _uiDocument.rootVisualElement;
                _root.style.position = Position.Absolute;
                // Left 20% and top 50% pick a point on the screen; the -50% translate then shifts
                // the panel by half its own size so that its centre sits on that point.
                _root.style.left = new StyleLength(new Length(20, LengthUnit.Percent));
                _root.style.top = new StyleLength(new Length(50, LengthUnit.Percent));
                _root.style.translate = new StyleTranslate(new Translate(new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent)));

                // Initialize after UI is loaded
                BindElements();
                // Binding runs only after the root exists; an exception anywhere above skips it.
                BindCallbacks();

                Plugin.Logger.LogMessage("AdminConsole UI loaded");
            }
            catch (System.Exception e)
            {
                // The error is logged and not rethrown, so Awake goes on to call Hide, which copes
                // with a missing root.
                Plugin.Logger.LogError($"Failed to initialize AdminConsole UI: {e.Message}");
            }
        }

        #region Events and callbacks

        private void BindElements()
        {
            // Q returns the TextField named "Message", or null if the layout has none, in which
            // case no focus callbacks are registered.
            _messageField = _root.Q<TextField>("Message");
        }

        private void BindCallbacks()
        {
            _messageField?.RegisterCallback<FocusInEvent>(_ =>
            {
                // The flag is set true while the field holds focus and reset to false when focus
                // leaves.
                CharacterInputPatch.TextFieldFocused = true;
            });
            _messageField?.RegisterCallback<FocusOutEvent>(_ =>
            {
                CharacterInputPatch.TextFieldFocused = false;
            });
        }


        #endregion

        public void AddMessage(string message)
        {
            // Each call appends one newline-terminated entry.
            _messageField.value += message + "\n";

            // Trim to last 50 lines
            var lines = _messageField.value.Split('\n');
            // Because the text ends with a newline, Split yields a trailing empty entry, so 50
            // lines give 51 entries. Keeping the last 50 leaves 49 lines plus that empty entry. A
            // message containing its own newlines counts as several lines.
            if (lines.Length > 50)
            {
                _messageField.value = string.Join("\n", lines.Skip(lines.Length - 50));
            }

            // Scroll to bottom
            _messageField.cursorIndex = _messageField.value.Length;
        }


    }
}
