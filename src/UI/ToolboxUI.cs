/*
 * Builds and drives the toolbox overlay entirely in code, and Initialize must run once before use.
 * CreateUI makes the canvas, panel, header and a horizontal container. Action buttons from
 * ToolboxActionRegistry and then the two shortcut groups are added to that container, and this
 * call order fixes their left-to-right order. While the panel is active, Update re-reads each
 * action's state every frame to show, hide or dim its button. A Keybindings.Changed subscription,
 * dropped in OnDestroy, rewrites the header and the Observer shortcut lines when bindings change.
 */
using System.Collections.Generic;
using System.Linq;
using FFSPeak.Keybinds;
using FFSPeak.UI.Toolbox;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FFSPeak.UI;

/// <summary>
/// Main toolbox UI that appears at the top of the screen as a transparent black panel.
/// </summary>
public class ToolboxUI : MonoBehaviour
{
    /// <summary>
    /// Keeps the handles UpdateActionButtonStates needs for one action, so it can restyle the
    /// button without searching the hierarchy. All fields are set together right after
    /// CreateButton.
    /// </summary>
    private class ActionButtonEntry
    {
        public IToolboxAction Action = null!;
        public GameObject ButtonObject = null!;
        public Button Button = null!;
        public Image Image = null!;
        public TextMeshProUGUI Text = null!;
    }

    /// <summary>
    /// Root canvas object. Its active flag is what Show, Hide, IsVisible and the Update early-out
    /// all use.
    /// </summary>
    private GameObject? uiContainer;
    /// <summary>
    /// Parent for buttons, dividers and shortcut groups. CreateButton and CreateShortcutsSection
    /// need CreateUI to have set it first.
    /// </summary>
    private Transform? buttonsContainer;
    private readonly List<GameObject> buttons = new();
    private readonly List<ActionButtonEntry> actionButtons = new();
    private GameObject? panel;
    private TextMeshProUGUI? headerText;
    /// <summary>
    /// Holds the one or two entry lines of the Observer group, in display order, so
    /// RefreshShortcuts can rewrite them in place.
    /// </summary>
    private readonly List<TextMeshProUGUI> observerShortcutLines = new();

    private BepInEx.Logging.ManualLogSource Logger => Plugin.Logger;

    public void Initialize()
    {
        CreateUI();
        CreateActionButtons();
        CreateShortcutsSection();
        // Subscribed only after the header and shortcut lines exist, since RefreshShortcuts writes
        // to them.
        Keybindings.Changed += RefreshShortcuts;
        Logger.LogMessage("ToolboxUI initialized");
    }

    private void OnDestroy() => Keybindings.Changed -= RefreshShortcuts;

    /// <summary>
    /// Only the header and the Observer lines are rewritten. The ItemSpawn lines keep the text
    /// built when their group was created.
    /// </summary>
    private void RefreshShortcuts()
    {
        if (headerText != null)
        {
            var toolboxKey = Keybindings.Get(ShortcutAction.Toolbox).Entry.Value;
            headerText.text = $"Toolbox ({Keybindings.Format(toolboxKey)})";
        }

        var observer = ShortcutsSection.GetObserverShortcuts();
        // Uses the same split as CreateShortcutGroup, so each line keeps its entries. 8 observer
        // shortcuts give 4 per line; 7 would give 4 and 3.
        var perColumn = (observer.Count + 1) / 2;
        // The count guards cover a group created with only one line because its second half was
        // empty.
        if (observerShortcutLines.Count > 0)
            observerShortcutLines[0].text = FormatShortcutLine(observer.Take(perColumn));
        if (observerShortcutLines.Count > 1)
            observerShortcutLines[1].text = FormatShortcutLine(observer.Skip(perColumn));
    }

    /// <summary>
    /// Each entry is a grey bracketed key, then a non-breaking space so the key never wraps apart
    /// from its description, then the description. Entries are separated by two spaces, and an
    /// empty input yields an empty string.
    /// </summary>
    private static string FormatShortcutLine(IEnumerable<(string key, string desc)> shortcuts) =>
        string.Join("  ", shortcuts.Select(s => $"<color=#AAAAAA>[{s.key}]</color>\u00A0{s.desc}"));

    private void CreateActionButtons()
    {
        foreach (var action in ToolboxActionRegistry.GetActions())
        {
            // The lambda captures the foreach variable, which C# scopes per iteration, so each
            // button runs its own action.
            var button = CreateButton(action.ButtonText, () => action.Execute(),
                out var btn, out var image, out var text);
            buttons.Add(button);
            actionButtons.Add(new ActionButtonEntry
            {
                Action = action,
                ButtonObject = button,
                Button = btn,
                Image = image,
                Text = text
            });
        }
        // Applied once here so buttons start in the right state even while the panel is hidden and
        // Update is skipped.
        UpdateActionButtonStates();
    }

    public void Show() => uiContainer?.SetActive(true);
    public void Hide() => uiContainer?.SetActive(false);
    public bool IsVisible => uiContainer != null && uiContainer.activeSelf;

    /// <summary>
    /// Polls, because actions expose only GetState and no change event. The work is skipped while
    /// the panel is hidden.
    /// </summary>
    private void Update()
    {
        if (uiContainer == null || !uiContainer.activeSelf)
            return;
        UpdateActionButtonStates();
    }

    /// <summary>
    /// Creates the main UI container with panel structure:
    /// - Overlay canvas for top positioning
    /// - Panel with header
    /// - Button container
    /// </summary>
    private void CreateUI()
    {
        uiContainer = new GameObject("ToolboxUI");
        uiContainer.transform.SetParent(transform, false);

        var canvas = uiContainer.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.worldCamera = Camera.main;
        canvas.planeDistance = 100f;
        // Sorting order 100 places this overlay above overlay canvases with a lower order.
        canvas.sortingOrder = 100;

        var scaler = uiContainer.AddComponent<CanvasScaler>();
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        // The layout is authored in 1920x1080 units. With match 0.5, width and height weigh
        // equally, so at 3840x2160 everything draws at twice its unit size.
        scaler.referenceResolution = new Vector2(1920, 1080);
        scaler.matchWidthOrHeight = 0.5f;

        var raycaster = uiContainer.AddComponent<GraphicRaycaster>();

        // Panel positioned at top with semi-transparent black background
        var panelObj = new GameObject("Panel");
        panelObj.transform.SetParent(uiContainer.transform, false);
        var panelRect = panelObj.AddComponent<RectTransform>();
        panelRect.anchorMin = new Vector2(0.5f, 1f);
        panelRect.anchorMax = new Vector2(0.5f, 1f);
        panelRect.pivot = new Vector2(0.5f, 1f);
        // Anchored and pivoted at top centre, so the 800x80 panel hangs 20 units below the
        // screen's top edge at any resolution.
        panelRect.anchoredPosition = new Vector2(0, -20);
        panelRect.sizeDelta = new Vector2(800, 80);

        var panelImage = panelObj.AddComponent<Image>();
        panelImage.color = new Color(0f, 0f, 0f, 0.8f);
        panel = panelObj;

        // Header text fills top of panel
        var header = new GameObject("Header");
        header.transform.SetParent(panelObj.transform, false);
        var headerRect = header.AddComponent<RectTransform>();
        headerRect.anchorMin = new Vector2(0, 1);
        headerRect.anchorMax = new Vector2(1, 1);
        headerRect.pivot = new Vector2(0.5f, 1);
        headerRect.anchoredPosition = Vector2.zero;
        // Stretches across the panel's width with a fixed 30-unit height along its top edge.
        headerRect.sizeDelta = new Vector2(0, 30);

        var headerImage = header.AddComponent<Image>();
        headerImage.color = new Color(0.1f, 0.1f, 0.1f, 1f);

        var headerTextObj = new GameObject("HeaderText");
        headerTextObj.transform.SetParent(header.transform, false);
        var headerTextRect = headerTextObj.AddComponent<RectTransform>();
        headerTextRect.anchorMin = Vector2.zero;
        headerTextRect.anchorMax = Vector2.one;
        headerTextRect.offsetMin = new Vector2(10, 0);
        headerTextRect.offsetMax = new Vector2(-10, 0);
        headerText = headerTextObj.AddComponent<TextMeshProUGUI>();
        headerText!.fontSize = 14;
        headerText.color = Color.white;
        headerText.alignment = TextAlignmentOptions.Center;
        headerText.fontStyle = FontStyles.Bold;
        // Initial text uses the same format that RefreshShortcuts writes later.
        headerText.text = $"Toolbox ({Keybindings.Format(Keybindings.Get(ShortcutAction.Toolbox).Entry.Value)})";
        // Labels here turn off raycastTarget so clicks reach the buttons rather than stopping on
        // text.
        headerText.raycastTarget = false;

        // Button container
        var container = new GameObject("ButtonsContainer");
        container.transform.SetParent(panelObj.transform, false);
        var containerRect = container.AddComponent<RectTransform>();
        containerRect.anchorMin = Vector2.zero;
        containerRect.anchorMax = Vector2.one;
        containerRect.offsetMin = new Vector2(10, 5);
        // Inset 10 units left and right, 5 from the bottom and 35 from the top. This clears the
        // 30-unit header plus a 5-unit gap and leaves 80 - 5 - 35 = 40 units of height, matching
        // the buttons.
        containerRect.offsetMax = new Vector2(-10, -35);

        var layoutGroup = container.AddComponent<HorizontalLayoutGroup>();
        layoutGroup.spacing = 10;
        layoutGroup.childAlignment = TextAnchor.MiddleLeft;
        // With width control on and force-expand off, children take their widths from their
        // LayoutElements. Buttons stay at 150 and dividers at 1, and only the shortcut groups,
        // whose flexibleWidth is 1, share any leftover width.
        layoutGroup.childControlWidth = true;
        layoutGroup.childControlHeight = true;
        layoutGroup.childForceExpandWidth = false;
        // Force-expand height stretches every child to the container's 40-unit height.
        layoutGroup.childForceExpandHeight = true;

        buttonsContainer = container.transform;
    }

    /// <summary>
    /// Creates a standard button with text.
    /// </summary>
    private GameObject CreateButton(string text, UnityEngine.Events.UnityAction onClick, out Button button, out Image image, out TextMeshProUGUI buttonText)
    {
        // Spaces are stripped for the object name only; the label keeps the original text.
        var buttonObj = new GameObject($"Button_{text.Replace(" ", "")}");
        // Parented under buttonsContainer, so this must run after CreateUI. Sibling order, and so
        // position in the row, follows call order.
        buttonObj.transform.SetParent(buttonsContainer, false);

        var rect = buttonObj.AddComponent<RectTransform>();
        rect.sizeDelta = new Vector2(150, 40);

        var layoutElement = buttonObj.AddComponent<LayoutElement>();
        layoutElement.minWidth = 150;
        layoutElement.preferredWidth = 150;
        layoutElement.flexibleWidth = 0;

        image = buttonObj.AddComponent<Image>();
        image.color = Color.white;

        button = buttonObj.AddComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(onClick);

        // ColorBlock is a struct, so it is copied, changed and assigned back. Assigning to fields
        // of button.colors directly would not compile.
        var colors = button.colors;
        colors.normalColor = new Color(0.3f, 0.3f, 0.3f, 1f);
        colors.highlightedColor = new Color(0.2f, 0.2f, 0.2f, 1f);
        colors.pressedColor = new Color(0.15f, 0.15f, 0.15f, 1f);
        colors.selectedColor = new Color(0.3f, 0.3f, 0.3f, 1f);
        colors.disabledColor = new Color(0.5f, 0.5f, 0.5f, 0.5f);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.1f;
        button.colors = colors;

        var textObj = new GameObject("Text");
        textObj.transform.SetParent(buttonObj.transform, false);
        var textRect = textObj.AddComponent<RectTransform>();
        textRect.anchorMin = Vector2.zero;
        textRect.anchorMax = Vector2.one;
        textRect.offsetMin = new Vector2(5, 0);
        textRect.offsetMax = new Vector2(-5, 0);

        buttonText = textObj.AddComponent<TextMeshProUGUI>();
        buttonText.fontSize = 14;
        buttonText.color = Color.white;
        buttonText.alignment = TextAlignmentOptions.Center;
        buttonText.text = text;
        buttonText.raycastTarget = false;

        return buttonObj;
    }

    /// <summary>
    /// Hidden deactivates an action's button, and the horizontal layout then leaves it out.
    /// Unavailable keeps it visible but non-interactable and dimmed. Any other state restores white
    /// colours and interaction.
    /// </summary>
    private void UpdateActionButtonStates()
    {
        foreach (var entry in actionButtons)
        {
            // Unity's == treats destroyed objects as null, so entries whose button was destroyed
            // are skipped instead of throwing.
            if (entry.Action == null || entry.ButtonObject == null)
                continue;

            var state = entry.Action.GetState();
            if (state == IToolboxAction.State.Hidden)
            {
                entry.ButtonObject.SetActive(false);
                continue;
            }

            entry.ButtonObject.SetActive(true);
            var unavailable = state == IToolboxAction.State.Unavailable;
            entry.Button.interactable = !unavailable;

            if (entry.Image != null)
            {
                // Image.color is the base colour that the button's tint transition multiplies, so
                // this dim grey combines with the disabled tint.
                entry.Image.color = unavailable ? new Color(0.25f, 0.25f, 0.25f, 0.7f) : Color.white;
            }

            if (entry.Text != null)
            {
                entry.Text.color = unavailable ? new Color(0.7f, 0.7f, 0.7f, 0.9f) : Color.white;
            }
        }
    }

    /// <summary>
    /// Creates shortcuts section with two column groups.
    /// </summary>
    private void CreateShortcutsSection()
    {
        // Dividers and groups are appended after the action buttons, so the row reads: buttons,
        // divider, Observer group, divider, ItemSpawn group.
        CreateDivider(buttonsContainer!);

        CreateShortcutGroup(buttonsContainer!, "Observer Controls",
            ShortcutsSection.GetObserverShortcuts(), preferredWidth: 250f);

        CreateDivider(buttonsContainer!);

        CreateShortcutGroup(buttonsContainer!, "ItemSpawn Controls",
            ShortcutsSection.GetItemSpawnShortcuts(), preferredWidth: 280f);
    }

    private void CreateDivider(Transform parent)
    {
        var divider = new GameObject("Divider");
        divider.transform.SetParent(parent, false);
        var dividerLayout = divider.AddComponent<LayoutElement>();
        dividerLayout.minWidth = 1;
        dividerLayout.preferredWidth = 1;
        dividerLayout.flexibleWidth = 0;

        var dividerImage = divider.AddComponent<Image>();
        dividerImage.color = new Color(0.5f, 0.5f, 0.5f, 0.5f);
    }

    /// <summary>
    /// Creates a shortcut group with title and two entry lines.
    /// Each line displays shortcuts aligned with the title above.
    /// </summary>
    private void CreateShortcutGroup(Transform parent, string title, IReadOnlyList<(string key, string desc)> shortcuts, float preferredWidth)
    {
        var group = new GameObject($"ShortcutGroup_{title.Replace(" ", "")}");
        group.transform.SetParent(parent, false);
        var groupLayout = group.AddComponent<LayoutElement>();
        groupLayout.preferredWidth = preferredWidth;
        // Take one action button as an example. The row's inner width is 780, and the button 150 +
        // dividers 2 + groups 250 + 280 + four 10-unit gaps = 722. That leaves 58, so each group
        // gains 29.
        groupLayout.flexibleWidth = 1;

        var groupLayoutGroup = group.AddComponent<VerticalLayoutGroup>();
        groupLayoutGroup.spacing = 2;
        groupLayoutGroup.childAlignment = TextAnchor.UpperLeft;
        groupLayoutGroup.childControlWidth = true;
        // Height control is off, so the title and entry lines keep their 11-unit sizeDelta
        // heights. 11 + 2 + 11 + 2 + 11 = 37 units fits in the 40-unit row.
        groupLayoutGroup.childControlHeight = false;
        groupLayoutGroup.childForceExpandWidth = true;
        groupLayoutGroup.childForceExpandHeight = false;
        groupLayoutGroup.padding = new RectOffset(4, 4, 0, 0);

        // Title
        var titleObj = new GameObject("Title");
        titleObj.transform.SetParent(group.transform, false);
        var titleRect = titleObj.AddComponent<RectTransform>();
        titleRect.sizeDelta = new Vector2(0, 11);

        var titleText = titleObj.AddComponent<TextMeshProUGUI>();
        titleText.text = title;
        titleText.fontSize = 9;
        titleText.fontStyle = FontStyles.Bold;
        titleText.color = new Color(0.9f, 0.8f, 0.3f, 1f);
        titleText.raycastTarget = false;

        // Split shortcuts into two lines
        int shortcutsPerLine = (shortcuts.Count + 1) / 2;
        string line1 = FormatShortcutLine(shortcuts.Take(shortcutsPerLine));
        string line2 = FormatShortcutLine(shortcuts.Skip(shortcutsPerLine));

        var entry1 = AddEntryLine(group.transform, line1);
        // Matched by the title string, so renaming this title stops the Observer lines from
        // refreshing on binding changes.
        if (title == "Observer Controls")
            observerShortcutLines.Add(entry1);
        // An empty second half creates no second line, so a group may have just one entry line.
        if (!string.IsNullOrEmpty(line2))
        {
            var entry2 = AddEntryLine(group.transform, line2);
            if (title == "Observer Controls")
                observerShortcutLines.Add(entry2);
        }
    }

    private TextMeshProUGUI AddEntryLine(Transform parent, string text)
    {
        var entryObj = new GameObject("EntryLine");
        entryObj.transform.SetParent(parent, false);
        var entryRect = entryObj.AddComponent<RectTransform>();
        entryRect.sizeDelta = new Vector2(0, 11);

        var entryText = entryObj.AddComponent<TextMeshProUGUI>();
        entryText.text = text;
        entryText.fontSize = 8.5f;
        entryText.color = Color.white;
        // Text that does not fit the 11-unit line is truncated with an ellipsis.
        entryText.overflowMode = TextOverflowModes.Ellipsis;
        entryText.raycastTarget = false;
        return entryText;
    }
}
