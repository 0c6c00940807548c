/*
 * Builds a hidden top-right overlay that lists campfire transforms and handles Ctrl hotkeys that
 * warp the local character to one of them or flip an invincibility flag on its data. Nothing
 * responds until the static Enabled flag is set. After that, Update polls the keyboard every
 * frame, even while the panel is hidden, because it runs on the singleton's own object rather than
 * on the child canvas. Toggle and Refresh rebuild the rows through RebuildRows, which also fills
 * _checkpoints, the list the numpad keys index into, so teleporting uses whatever list the last
 * rebuild produced. Initialize must run first, since it creates the canvas that Show, Hide and
 * Toggle act on.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FFSPeak.UI;

/// <summary>
/// A small floating panel that lists every discovered campfire/checkpoint and lets the
/// local player teleport to one by pressing Ctrl and its numpad key.
///
/// Toggle visibility with F9.
/// Ctrl+Numpad 0 → first campfire, Ctrl+Numpad 1 → second, etc. (up to the number shown on screen).
/// </summary>
public class CheckpointTeleportUI : Singleton<CheckpointTeleportUI>
{
  private const KeyCode TOGGLE_KEY = KeyCode.F9;

  /// <summary>
  /// Master switch checked at the top of Update and Refresh; while it is false, F9, every Ctrl
  /// hotkey and Refresh rebuilds are ignored, though calling Toggle directly still works.
  /// </summary>
  public static bool Enabled = false;

  // Numpad digit keys, index 0-9 (up to 10 checkpoint rows)
  private static readonly KeyCode[] NumpadKeys =
  [
    KeyCode.Keypad0, KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4,
    KeyCode.Keypad5, KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9
  ];

  // ── Teleport ──────────────────────────────────────────────────────────────
  private const float SPAWN_HEIGHT_OFFSET = 1.5f;

  // ── Invincibility ─────────────────────────────────────────────────────────
  private static readonly System.Reflection.FieldInfo IsInvincibleField =
    typeof(CharacterData).GetField("isInvincible",
      System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

  private ManualLogSource logger;
  private GameObject uiRoot;
  private readonly List<GameObject> rows = [];
  /// <summary>
  /// Non-null campfire transforms in list order; position i is the target of Ctrl+Numpad i, so only
  /// the first ten are reachable by key.
  /// </summary>
  private readonly List<Transform> _checkpoints = [];
  private Transform rowContainer;
  private TextMeshProUGUI invincibilityStatusText;
  /// <summary>
  /// Mirror of the value last written through reflection; it is never read back from the character,
  /// so it starts false and changes only in ToggleInvincible.
  /// </summary>
  private bool _isInvincible;

  protected override void Initialize()
  {
    logger = Plugin.Logger;
    // BuildUI leaves the canvas inactive, so the panel starts hidden.
    BuildUI();
    logger.LogMessage($"{nameof(CheckpointTeleportUI)} initialized (toggle: {TOGGLE_KEY})");
  }

  /// <summary>Call this whenever the campfire list may have changed (e.g. night resurrection).</summary>
  public void Refresh()
  {
    if (!Enabled) return;
    RebuildRows();
  }

  private void Update()
  {
    if (!Enabled) return;
    if (Input.GetKeyDown(TOGGLE_KEY))
      Toggle();

    // Either Control key counts; numpad presses without Control are ignored here.
    bool ctrlHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
    if (!ctrlHeld) return;

    // Ctrl+NumEnter → toggle invincibility
    if (Input.GetKeyDown(KeyCode.KeypadEnter))
    {
      // Returning early means one frame handles at most one hotkey.
      ToggleInvincible();
      return;
    }

    if (_checkpoints.Count == 0) return;

    // Bounded by both lists: with 14 campfires only indices 0-9 have keys, and with 3 only
    // Keypad0-2 are checked. The first pressed key found ends the frame.
    for (int i = 0; i < NumpadKeys.Length && i < _checkpoints.Count; i++)
    {
      if (Input.GetKeyDown(NumpadKeys[i]))
      {
        TeleportTo(_checkpoints[i]);
        return;
      }
    }
  }

  // ── Public API ─────────────────────────────────────────────────────────────

  public void Show()
  {
    if (uiRoot != null) uiRoot.SetActive(true);
  }

  public void Hide()
  {
    if (uiRoot != null) uiRoot.SetActive(false);
  }

  public void Toggle()
  {
    if (uiRoot == null) return;
    bool show = !uiRoot.activeSelf;
    uiRoot.SetActive(show);
    // Rows are rebuilt only when the panel becomes visible, so the rows and hotkey targets reflect
    // the campfires at the moment it opened; Show leaves the rows as they are.
    if (show) RebuildRows();
  }

  public bool IsVisible => uiRoot != null && uiRoot.activeSelf;

  // ── Teleport ──────────────────────────────────────────────────────────────

  private void TeleportTo(Transform target)
  {
    Character character = Character.localCharacter;
    if (character == null)
    {
      logger.LogWarning("[CheckpointTeleportUI] Cannot teleport: localCharacter is null.");
      return;
    }

    // Lifts the destination above the campfire's pivot: a campfire at y = 100 gives a warp point
    // at y = 101.5.
    Vector3 dest = target.position + Vector3.up * SPAWN_HEIGHT_OFFSET;
    character.WarpPlayer(dest, true);
    logger.LogMessage($"[{nameof(CheckpointTeleportUI)}] Teleported to {target.name} → {dest}");
  }

  private void ToggleInvincible()
  {
    Character character = Character.localCharacter;
    // IsInvincibleField is null when reflection finds no private instance field of that name on
    // CharacterData.
    if (character == null || IsInvincibleField == null)
    {
      logger.LogWarning("[CheckpointTeleportUI] Cannot toggle invincibility: localCharacter or field is null.");
      return;
    }

    // The local flag flips first and is then written into the character's data, so the label shows
    // this component's own state rather than a value read from the field.
    _isInvincible = !_isInvincible;
    IsInvincibleField.SetValue(character.data, _isInvincible);
    UpdateInvincibilityLabel();
    logger.LogMessage($"[{nameof(CheckpointTeleportUI)}] Invincibility: {_isInvincible}");
  }

  private void UpdateInvincibilityLabel()
  {
    if (invincibilityStatusText == null) return;
    invincibilityStatusText.text = _isInvincible
      ? "<color=#AAAAAA>[Ctrl+NumEnter]</color>  God mode  <color=#44FF44>ON</color>"
      : "<color=#AAAAAA>[Ctrl+NumEnter]</color>  God mode  <color=#888888>OFF</color>";
  }

  // ── UI construction ───────────────────────────────────────────────────────

  private void BuildUI()
  {
    uiRoot = new GameObject("CheckpointTeleportUI");
    // Parenting with worldPositionStays false puts the canvas under this object, so destroying the
    // singleton also destroys the overlay.
    uiRoot.transform.SetParent(transform, false);

    Canvas canvas = uiRoot.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    canvas.sortingOrder = 200; // informative floating info of checkpoints is on top of all UI

    CanvasScaler scaler = uiRoot.AddComponent<CanvasScaler>();
    // Scales from a 1920x1080 reference and weights width and height equally, so the 300-wide
    // panel and its 20-unit margins keep their proportions at other resolutions.
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    scaler.referenceResolution = new Vector2(1920, 1080);
    scaler.matchWidthOrHeight = 0.5f;

    // Panel — anchored top-right
    GameObject panel = new GameObject("Panel");
    panel.transform.SetParent(uiRoot.transform, false);
    RectTransform panelRT = panel.AddComponent<RectTransform>();
    panelRT.anchorMin = new Vector2(1f, 1f);
    panelRT.anchorMax = new Vector2(1f, 1f);
    panelRT.pivot = new Vector2(1f, 1f);
    // With the top-right anchor and pivot, this offset places the panel's corner 20 units left of
    // and below the screen corner.
    panelRT.anchoredPosition = new Vector2(-20f, -20f);
    // Height starts at 0; the ContentSizeFitter added below resizes the panel vertically to the
    // preferred height its layout group reports.
    panelRT.sizeDelta = new Vector2(300f, 0f);

    Image panelBg = panel.AddComponent<Image>();
    panelBg.color = new Color(0f, 0f, 0f, 0.82f);

    VerticalLayoutGroup vlg = panel.AddComponent<VerticalLayoutGroup>();
    vlg.padding = new RectOffset(8, 8, 6, 8);
    vlg.spacing = 4f;
    vlg.childControlWidth = true;
    vlg.childControlHeight = true;
    vlg.childForceExpandWidth = true;
    vlg.childForceExpandHeight = false;

    ContentSizeFitter csf = panel.AddComponent<ContentSizeFitter>();
    csf.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

    // Header row: "=> Checkpoints [F9]"
    GameObject header = new GameObject("Header");
    header.transform.SetParent(panel.transform, false);
    HorizontalLayoutGroup headerHlg = header.AddComponent<HorizontalLayoutGroup>();
    headerHlg.spacing = 6f;
    headerHlg.childAlignment = TextAnchor.MiddleLeft;
    headerHlg.childControlWidth = true;
    headerHlg.childControlHeight = true;
    headerHlg.childForceExpandWidth = false;
    headerHlg.childForceExpandHeight = false;
    LayoutElement headerLE = header.AddComponent<LayoutElement>();
    headerLE.preferredHeight = 22f;

    GameObject titleGO = new GameObject("Title");
    titleGO.transform.SetParent(header.transform, false);
    LayoutElement titleLE = titleGO.AddComponent<LayoutElement>();
    titleLE.flexibleWidth = 1f;

    TextMeshProUGUI title = titleGO.AddComponent<TextMeshProUGUI>();
    title.text = $"=> Checkpoints  [{TOGGLE_KEY}]";
    title.fontSize = 13f;
    title.fontStyle = FontStyles.Bold;
    title.color = new Color(0.95f, 0.85f, 0.3f, 1f);
    title.raycastTarget = false;

    // Row container (VerticalLayout populated dynamically)
    GameObject rowsGO = new GameObject("Rows");
    rowsGO.transform.SetParent(panel.transform, false);
    VerticalLayoutGroup rowsVLG = rowsGO.AddComponent<VerticalLayoutGroup>();
    rowsVLG.spacing = 3f;
    rowsVLG.childControlWidth = true;
    rowsVLG.childControlHeight = true;
    rowsVLG.childForceExpandWidth = true;
    rowsVLG.childForceExpandHeight = false;
    ContentSizeFitter rowsCSF = rowsGO.AddComponent<ContentSizeFitter>();
    rowsCSF.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
    // RebuildRows parents the rows here, so they appear between the header and the divider.
    rowContainer = rowsGO.transform;

    // Divider
    GameObject divider = new GameObject("Divider");
    divider.transform.SetParent(panel.transform, false);
    LayoutElement divLE = divider.AddComponent<LayoutElement>();
    divLE.preferredHeight = 1f;
    Image divImg = divider.AddComponent<Image>();
    divImg.color = new Color(0.5f, 0.5f, 0.5f, 0.4f);

    // Invincibility status row
    GameObject invRow = new GameObject("InvincibilityRow");
    invRow.transform.SetParent(panel.transform, false);
    LayoutElement invLE = invRow.AddComponent<LayoutElement>();
    invLE.preferredHeight = 20f;
    invincibilityStatusText = invRow.AddComponent<TextMeshProUGUI>();
    invincibilityStatusText.fontSize = 11f;
    invincibilityStatusText.color = Color.white;
    invincibilityStatusText.raycastTarget = false;
    // Sets the initial OFF text, since _isInvincible is false at build time.
    UpdateInvincibilityLabel();

    // Only the child canvas is hidden; Update keeps running because it lives on the parent object.
    uiRoot.SetActive(false);
    Plugin.Logger.LogMessage($"[CheckpointTeleportUI] UI built");
  }

  // Clears and repopulates campfire rows based on current CampfireManager state.
  private void RebuildRows()
  {
    // Clear existing rows
    foreach (GameObject row in rows)
      Destroy(row);
    // Destroy takes effect only at the end of the frame, but clearing both lists now keeps them in
    // step with the rows about to be created.
    rows.Clear();
    _checkpoints.Clear();

    // With no CampfireManager instance the panel stays empty and every numpad hotkey does nothing,
    // because _checkpoints was just cleared.
    if (CampfireManager.Instance == null) return;
    CampfireManager.Instance.UpdateCampfires();

    int index = 0;
    foreach (Transform cp in CampfireManager.Instance.GetCampfires())
    {
      // A null entry adds no row and no hotkey target and does not advance index.
      if (cp == null) continue;
      _checkpoints.Add(cp);

      string label = BuildLabel(index, cp);
      GameObject row = MakeRow(label);
      row.transform.SetParent(rowContainer, false);
      rows.Add(row);
      index++;
    }
  }

  private static string BuildLabel(int index, Transform cp)
  {
    // Index 0 is labelled Spawn and the rest Camp n, so the fourth entry, index 3, reads Camp 3.
    string displayName = index == 0 ? "Spawn" : $"Camp {index}";

    // Only indices 0-9 get a key hint; index 12 gets an empty hint and keeps just its name.
    string keyHint = index < NumpadKeys.Length ? $"<color=#AAAAAA>[Ctrl+Num{index}]</color>" : "";
    // For index 2 and a transform named X, the result is grey [Ctrl+Num2], then Camp 2, then X in
    // small dark grey.
    return $"{keyHint}  {displayName}  <size=9><color=#666666>{cp.name}</color></size>";
  }

  private GameObject MakeRow(string labelText)
  {
    GameObject go = new GameObject("Row");

    LayoutElement le = go.AddComponent<LayoutElement>();
    le.preferredHeight = 20f;

    // The RectTransform lets the parent VerticalLayoutGroup size and place the row; the caller
    // does the parenting.
    RectTransform rt = go.AddComponent<RectTransform>();

    TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
    label.text = labelText;
    label.fontSize = 11f;
    label.color = Color.white;
    label.raycastTarget = false;
    // Long transform names are cut with an ellipsis instead of overflowing the 20-unit row.
    label.overflowMode = TextOverflowModes.Ellipsis;

    return go;
  }

}
