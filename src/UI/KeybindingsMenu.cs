/*
 * Adds an entry button below the pause-menu controls page's back button that opens a full-page
 * overlay listing each shortcut binding with a set button and a reset button. Clicking set starts
 * a capture; on a later frame Update takes the first pressed non-modifier key, passes it to
 * Keybindings.TrySet and writes the result or the clashing binding to the status line.
 * Keybindings.ScreenOpen is set while the overlay is open, and CloseScreen is called on close.
 * Labels are rewritten whenever Keybindings.Changed fires. Navigation depends on the order of the
 * buttons list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FFSPeak.Keybinds;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace FFSPeak.UI;

public sealed class KeybindingsMenu : MonoBehaviour
{
    /// <summary>
    /// Every KeyCode value, cached once and scanned on frames where a capture might end.
    /// </summary>
    private static readonly KeyCode[] KeyboardKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));
    /// <summary>
    /// The value label of each binding's set button, rewritten by Refresh.
    /// </summary>
    private readonly Dictionary<ShortcutBinding, TextMeshProUGUI> labels = new();
    /// <summary>
    /// Order matters: row i holds its set button at 2i and its reset button at 2i+1, followed by
    /// Reset All and then Back.
    /// </summary>
    private readonly List<Button> buttons = new();
    private PauseMenuControlsPage controlsPage;
    private GameObject overlay;
    private TextMeshProUGUI status;
    /// <summary>
    /// Binding waiting for a key; null when no capture is running.
    /// </summary>
    private ShortcutBinding capturing;
    /// <summary>
    /// Keys that go down on this frame are ignored, so the press that clicked the set button is not
    /// taken as the new binding.
    /// </summary>
    private int captureStartFrame;
    private Button entryButton;
    /// <summary>
    /// Button that was selected when the capture began; selection returns to it afterwards.
    /// </summary>
    private Button captureButton;
    private Sprite buttonBackground;

    /// <summary>
    /// If the page or its back button has no usable layout, it warns and builds nothing, so no
    /// entry button or overlay exists.
    /// </summary>
    public void Initialize(PauseMenuControlsPage page)
    {
        controlsPage = page;
        if (page.backButton == null || page.transform is not RectTransform)
        {
            Plugin.Logger.LogWarning("Cannot add FFSPeak keybindings: controls page layout is unavailable.");
            return;
        }

        RectTransform back = page.backButton.transform as RectTransform;
        if (back == null || back.parent == null)
        {
            Plugin.Logger.LogWarning("Cannot add FFSPeak keybindings: controls back button layout is unavailable.");
            return;
        }

        // Looks for a loaded image named UI_Blur, then for a sprite of that name; if neither is
        // found, CreateButton falls back to the back button's sprite.
        foreach (Image image in Resources.FindObjectsOfTypeAll<Image>())
        {
            if (image.name == "UI_Blur" && image.sprite != null)
            {
                buttonBackground = image.sprite;
                break;
            }
        }
        if (buttonBackground == null)
        {
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite.name == "UI_Blur")
                {
                    buttonBackground = sprite;
                    break;
                }
            }
        }

        entryButton = CreateButton(back.parent, "FFSPeak Keybindings", Open, out _);
        RectTransform entry = (RectTransform)entryButton.transform;
        entry.anchorMin = back.anchorMin;
        entry.anchorMax = back.anchorMax;
        entry.pivot = back.pivot;
        entry.sizeDelta = back.sizeDelta;
        // The entry is at least 220 wide and 40 high, even if the back button is smaller.
        entry.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(back.rect.width, 220f));
        entry.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, Mathf.Max(back.rect.height, 40f));
        // Places the entry one button height plus 10 below the back button; for example, back at y
        // -200 with height 50 puts the entry at -260.
        entry.anchoredPosition = back.anchoredPosition - new Vector2(0f, entry.rect.height + 10f);

        BuildOverlay();
        // Subscribes after the overlay exists, so Refresh always has labels to fill.
        Keybindings.Changed += Refresh;
    }

    /// <summary>
    /// Closing on disable releases the ScreenOpen state when the page goes away while the overlay
    /// is open.
    /// </summary>
    private void OnDisable() => Close();

    private void OnDestroy()
    {
        Keybindings.Changed -= Refresh;
        Close();
        if (overlay != null) Destroy(overlay);
        if (entryButton != null) Destroy(entryButton.gameObject);
    }

    private void BuildOverlay()
    {
        overlay = new GameObject("FFSPeakKeybindings", typeof(RectTransform), typeof(Image));
        overlay.transform.SetParent(controlsPage.transform, false);
        // The overlay covers the whole controls page and hides it with a nearly opaque backdrop.
        Stretch((RectTransform)overlay.transform, Vector2.zero, Vector2.zero);
        overlay.GetComponent<Image>().color = new Color(0.04f, 0.05f, 0.06f, 0.98f);

        RectTransform panel = CreateRect(overlay.transform, "Panel");
        // The panel is inset by 8% of the page on each side.
        panel.anchorMin = new Vector2(0.08f, 0.08f);
        panel.anchorMax = new Vector2(0.92f, 0.92f);
        panel.offsetMin = Vector2.zero;
        panel.offsetMax = Vector2.zero;
        TextMeshProUGUI title = CreateText(panel, "Title", "FFSPeak Keybindings", 26f,
            TextAlignmentOptions.Left);
        SetAnchors((RectTransform)title.transform, new Vector2(0f, 1f), Vector2.one, new Vector2(0f, -50f), Vector2.zero);

        status = CreateText(panel, "Status", "", 17f, TextAlignmentOptions.Left);
        // Bottom layout, from the bottom up: buttons from 0 to 40, status from 46 to 78, list from
        // 82. The title takes the top 50, and the list stops 55 below the top.
        SetAnchors((RectTransform)status.transform, Vector2.zero, new Vector2(1f, 0f), new Vector2(0f, 46f), new Vector2(0f, 78f));

        RectTransform viewport = CreateRect(panel, "Viewport");
        SetAnchors(viewport, Vector2.zero, Vector2.one, new Vector2(0f, 82f), new Vector2(0f, -55f));
        viewport.gameObject.AddComponent<Image>().color = new Color(0.1f, 0.11f, 0.13f, 1f);
        // RectMask2D clips rows scrolled outside the viewport.
        viewport.gameObject.AddComponent<RectMask2D>();

        RectTransform content = CreateRect(viewport, "Content");
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = Vector2.zero;
        content.offsetMax = Vector2.zero;
        VerticalLayoutGroup layout = content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(12, 12, 8, 8);
        layout.spacing = 6f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        // The content grows to the preferred height of all rows, which gives the vertical-only
        // ScrollRect something to scroll.
        content.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = viewport;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.scrollSensitivity = 30f;

        // Rows follow the order of Keybindings.Bindings, which sets the order of buttons and
        // labels.
        foreach (ShortcutBinding binding in Keybindings.Bindings) CreateRow(content, binding);

        Button reset = CreateButton(panel, "Reset All", ResetAll, out _);
        SetAnchors((RectTransform)reset.transform, new Vector2(1f, 0f), new Vector2(1f, 0f), new Vector2(-160f, 0f), new Vector2(0f, 40f));
        buttons.Add(reset);
        Button back = CreateButton(panel, "Back", Close, out _);
        SetAnchors((RectTransform)back.transform, Vector2.zero, Vector2.zero, Vector2.zero, new Vector2(140f, 40f));
        buttons.Add(back);
        // Navigation is wired after every button is added, because it finds buttons by index from
        // both ends of the list.
        ConfigureNavigation();
        // Stays hidden until the entry button calls Open.
        overlay.SetActive(false);
        Refresh();
    }

    /// <summary>
    /// Set buttons form a left column and reset buttons a right column. Moving down from the last
    /// row reaches Back and Reset All, which link to each other sideways. With 3 rows, buttons 0 to
    /// 5 are the rows, 6 is Reset All and 7 is Back, so down from button 4 reaches Back.
    /// </summary>
    private void ConfigureNavigation()
    {
        int rows = labels.Count;
        Button reset = buttons[^2];
        Button backButton = buttons[^1];
        for (int i = 0; i < rows; i++)
        {
            Button set = buttons[i * 2];
            Button resetButton = buttons[i * 2 + 1];
            SetNavigation(set, i > 0 ? buttons[(i - 1) * 2] : null, i + 1 < rows ? buttons[(i + 1) * 2] : backButton, null, resetButton);
            SetNavigation(resetButton, i > 0 ? buttons[(i - 1) * 2 + 1] : null, i + 1 < rows ? buttons[(i + 1) * 2 + 1] : reset, set, null);
        }
        SetNavigation(backButton, rows > 0 ? buttons[(rows - 1) * 2] : null, null, null, reset);
        SetNavigation(reset, rows > 0 ? buttons[(rows - 1) * 2 + 1] : null, null, backButton, null);
    }

    private static void SetNavigation(Button button, Selectable up, Selectable down, Selectable left, Selectable right)
    {
        Navigation navigation = button.navigation;
        // Explicit mode leaves a null direction with no target, so nothing is picked automatically
        // that way.
        navigation.mode = Navigation.Mode.Explicit;
        navigation.selectOnUp = up;
        navigation.selectOnDown = down;
        navigation.selectOnLeft = left;
        navigation.selectOnRight = right;
        button.navigation = navigation;
    }

    private void CreateRow(Transform parent, ShortcutBinding binding)
    {
        ShortcutAction action = binding.Action;
        RectTransform row = CreateRect(parent, action.ToString());
        row.gameObject.AddComponent<LayoutElement>().preferredHeight = 42f;
        HorizontalLayoutGroup layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 8f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = true;
        // The action name takes the remaining width; the set and reset buttons have fixed
        // preferred widths of 190 and 100.
        TextMeshProUGUI actionLabel = CreateText(row, "Action",
            binding.Label + (binding.ObserverOnly ? " (Observer)" : ""), 18f,
            TextAlignmentOptions.MidlineLeft);
        actionLabel.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        // The set button starts blank, and its text label is stored so Refresh can show the
        // current shortcut.
        Button set = CreateButton(row, "", () => BeginCapture(binding), out TextMeshProUGUI value);
        set.gameObject.AddComponent<LayoutElement>().preferredWidth = 190f;
        buttons.Add(set);
        labels.Add(binding, value);
        Button reset = CreateButton(row, "Reset", () => Reset(binding), out _);
        reset.gameObject.AddComponent<LayoutElement>().preferredWidth = 100f;
        buttons.Add(reset);
    }

    private void Open()
    {
        overlay.SetActive(true);
        // Drawn last so it sits above the rest of the controls page.
        overlay.transform.SetAsLastSibling();
        Keybindings.ScreenOpen = true;
        capturing = null;
        status.text = "";
        Refresh();
        // Selects the first set button so keyboard or controller navigation starts inside the
        // overlay.
        if (buttons.Count > 0) buttons[0].Select();
    }

    private void Close()
    {
        // Returns when the overlay is missing or already hidden, so a second call, such as
        // OnDestroy after OnDisable, does nothing.
        if (overlay == null || !overlay.activeSelf) return;
        capturing = null;
        SetButtonsEnabled(true);
        overlay.SetActive(false);
        Keybindings.CloseScreen();
        // Focus goes back to the entry button only while the controls page is still active.
        if (controlsPage != null && controlsPage.isActiveAndEnabled && entryButton != null)
            entryButton.Select();
    }

    private void BeginCapture(ShortcutBinding binding)
    {
        capturing = binding;
        captureStartFrame = Time.frameCount;
        // Stores the button that was clicked before clearing the selection.
        captureButton = EventSystem.current != null && EventSystem.current.currentSelectedGameObject != null
            ? EventSystem.current.currentSelectedGameObject.GetComponent<Button>() : null;
        // Buttons are made non-interactable and the selection is cleared, so the key being
        // captured cannot click or move between buttons.
        SetButtonsEnabled(false);
        if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        status.text = "Press a key for " + binding.Label + " (Escape to cancel)";
    }

    private void Update()
    {
        // Ignores input while the overlay is hidden or the game window is not focused.
        if (overlay == null || !overlay.activeInHierarchy || !Application.isFocused) return;
        // Escape cancels a running capture; otherwise it closes the overlay. It can never be
        // bound.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            if (capturing != null)
                EndCapture("Cancelled.");
            else
                Close();
            return;
        }
        // Scans keys only during a capture, after its start frame, and on frames where some key
        // went down.
        if (capturing == null || Time.frameCount <= captureStartFrame || !Input.anyKeyDown) return;

        foreach (KeyCode key in KeyboardKeys)
        {
            // Skips values outside 1 to 322, Escape, modifier keys and any key not pressed this
            // frame; the first key left is used.
            if ((int)key <= 0 || (int)key >= 323 || key == KeyCode.Escape || Keybindings.IsModifier(key) || !Input.GetKeyDown(key))
                continue;
            // A failed TrySet with no conflict means the shortcut was rejected; with a conflict,
            // the clashing binding is named.
            if (Keybindings.TrySet(capturing, Keybindings.Capture(key), out ShortcutBinding conflict))
                EndCapture("Binding saved.");
            else
                EndCapture(conflict == null ? "Invalid shortcut." : "Already assigned to " + conflict.Label + ".");
            return;
        }
    }

    private void EndCapture(string message)
    {
        capturing = null;
        SetButtonsEnabled(true);
        status.text = message;
        // Reselection is delayed by a coroutine instead of done here.
        StartCoroutine(RestoreSelection());
    }

    private IEnumerator RestoreSelection()
    {
        // Waits one frame, then reselects only if the overlay is still open and no new capture has
        // started.
        yield return null;
        if (overlay != null && overlay.activeInHierarchy && capturing == null && captureButton != null)
            captureButton.Select();
    }

    private void SetButtonsEnabled(bool enabled)
    {
        foreach (Button button in buttons)
            if (button != null) button.interactable = enabled;
    }

    private void Reset(ShortcutBinding binding)
    {
        // Restores the binding's default; this can fail if another action now uses that shortcut,
        // and a conflict with no label is reported as another action.
        status.text = Keybindings.TrySet(binding, binding.Default, out ShortcutBinding conflict)
            ? "Binding reset."
            : "Already assigned to " + (conflict?.Label ?? "another action") + ".";
    }

    private void ResetAll()
    {
        Keybindings.ResetAll();
        status.text = "All bindings reset.";
    }

    private void Refresh()
    {
        // Shows each binding's current entry value formatted by Keybindings.Format.
        foreach (KeyValuePair<ShortcutBinding, TextMeshProUGUI> pair in labels)
            if (pair.Value != null) pair.Value.text = Keybindings.Format(pair.Key.Entry.Value);
    }

    private Button CreateButton(Transform parent, string text, UnityAction action, out TextMeshProUGUI label)
    {
        RectTransform rect = CreateRect(parent, text + "Button");
        Image image = rect.gameObject.AddComponent<Image>();
        Image backImage = controlsPage.backButton.GetComponent<Image>();
        // The UI_Blur sprite is used first, then the back button's sprite and image type; the
        // white tint lets the button colours show through.
        if (buttonBackground != null) image.sprite = buttonBackground;
        else if (backImage != null) { image.sprite = backImage.sprite; image.type = backImage.type; }
        image.color = Color.white;
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        ColorBlock colors = button.colors;
        colors.normalColor = new Color(0.18f, 0.2f, 0.22f, 1f);
        colors.highlightedColor = new Color(0.32f, 0.35f, 0.37f, 1f);
        // Selected matches highlighted, so keyboard focus looks the same as mouse hover.
        colors.selectedColor = colors.highlightedColor;
        colors.pressedColor = new Color(0.1f, 0.12f, 0.14f, 1f);
        colors.disabledColor = new Color(0.12f, 0.13f, 0.14f, 0.7f);
        button.colors = colors;
        button.onClick.AddListener(action);
        label = CreateText(rect, "Text", text, 18f, TextAlignmentOptions.Center);
        // The label fills the button with 5 units of inset on the left and right.
        Stretch((RectTransform)label.transform, new Vector2(5f, 0f), new Vector2(-5f, 0f));
        return button;
    }

    private TextMeshProUGUI CreateText(Transform parent, string name, string text, float size, TextAlignmentOptions alignment)
    {
        RectTransform rect = CreateRect(parent, name);
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        // Uses the font of the back button's text, including inactive children, so the overlay
        // matches the menu.
        TextMeshProUGUI source = controlsPage.backButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (source != null) label.font = source.font;
        label.text = text;
        label.fontSize = size;
        label.color = Color.white;
        label.alignment = alignment;
        // Auto-sizing shrinks long text down to 11 but never above the requested size.
        label.enableAutoSizing = true;
        label.fontSizeMin = 11f;
        label.fontSizeMax = size;
        // The text does not receive raycasts, so clicks reach the button behind it.
        label.raycastTarget = false;
        return label;
    }

    private static RectTransform CreateRect(Transform parent, string name)
    {
        GameObject gameObject = new GameObject(name, typeof(RectTransform));
        gameObject.transform.SetParent(parent, false);
        return (RectTransform)gameObject.transform;
    }

    private static void Stretch(RectTransform rect, Vector2 offsetMin, Vector2 offsetMax)
        => SetAnchors(rect, Vector2.zero, Vector2.one, offsetMin, offsetMax);

    private static void SetAnchors(RectTransform rect, Vector2 min, Vector2 max, Vector2 offsetMin, Vector2 offsetMax)
    {
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = offsetMin;
        rect.offsetMax = offsetMax;
    }
}
