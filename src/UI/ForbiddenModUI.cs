/*
 * Builds a hidden, centred warning overlay with a red header and a text area, and fills that area
 * with one line per disallowed mod when Show is called. Initialize builds the canvas and hides it
 * straight away, so the overlay stays invisible until a Show overload runs. Hide only deactivates
 * it and leaves the text in place. Its canvas sorts at 600, above the checkpoint panel at 200 and
 * below the frame-rate counter at 1000.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using PEAKLib.UI;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FFSPeak.UI;

/// <summary>
/// Displays a full-screen enforcement overlay when the game detects that one or more
/// unauthorised (forbidden) mods are loaded.
/// </summary>
public class ForbiddenModUI : Singleton<ForbiddenModUI>
{
  private GameObject uiContainer;
  private TextMeshProUGUI modListText;

  /// <summary>Show the overlay populated with the given list of forbidden mods (GUID and version).</summary>
  public void Show(IReadOnlyList<BepInEx.PluginInfo> unauthorizedMods)
  {
    if (modListText != null)
    {
      // Each plugin becomes one line: its GUID, two spaces, then v and its version. An empty list
      // leaves the text blank, yet the overlay is still shown.
      modListText.text = string.Join(
        "\n",
        unauthorizedMods.Select(p => $"{p.Metadata.GUID}  v{p.Metadata.Version}")
      );
    }
    uiContainer?.SetActive(true);
  }

  public void Show(IReadOnlyList<string> forbiddenMods)
  {
    if (modListText != null)
    {
      // Strings are joined as given, one per line, with no formatting added.
      modListText.text = string.Join("\n", forbiddenMods);
    }
    uiContainer?.SetActive(true);
  }

  /// <summary>Hide the overlay.</summary>
  public void Hide()
  {
    uiContainer?.SetActive(false);
  }

  protected override void Initialize()
  {
    // A build failure is logged instead of propagating out of Initialize; Show then sets only
    // whatever text and container were created.
    try
    {
      BuildUI();
      Hide();
      Plugin.Logger.LogMessage("ForbiddenModUI initialized.");
    }
    catch (System.Exception e)
    {
      Plugin.Logger.LogError($"[ForbiddenModUI] Init error: {e.Message}\n{e.StackTrace}");
    }
  }

  // -------------------------------------------------------------------------
  // UI construction
  // -------------------------------------------------------------------------

  private void BuildUI()
  {
    uiContainer = new GameObject("ForbiddenModUI");
    uiContainer.transform.SetParent(transform, false);

    Canvas canvas = uiContainer.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    canvas.sortingOrder = 600; // Above all other UI

    var scaler = uiContainer.AddComponent<CanvasScaler>();
    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
    scaler.referenceResolution = new Vector2(1920, 1080);

    // Semi-transparent dark panel anchored centre
    GameObject panel = new GameObject("Panel");
    panel.transform.SetParent(uiContainer.transform, false);
    var rect = panel.AddComponent<RectTransform>();
    rect.anchorMin = new Vector2(0.5f, 0.5f);
    rect.anchorMax = new Vector2(0.5f, 0.5f);
    rect.pivot = new Vector2(0.5f, 0.5f);
    rect.anchoredPosition = Vector2.zero;
    // 900 by 240 units at the 1920x1080 reference, centred on screen.
    rect.sizeDelta = new Vector2(900, 240);

    var panelBg = panel.AddComponent<Image>();
    panelBg.color = new Color(0.1f, 0f, 0f, 0.88f);

    // Warning header
    PeakText header = MenuAPI.CreateText("⚠ FORBIDDEN MOD(S) DETECTED ⚠");
    // Turns on TextMeshPro emoji fallback for the warning-sign characters in the header.
    header.TextMesh.emojiFallbackSupport = true;
    header.transform.SetParent(panel.transform, false);
    header.SetColor(Color.red);
    header.SetFontSize(28);
    var headerRect = header.GetComponent<RectTransform>();
    headerRect.anchorMin = new Vector2(0f, 1f);
    headerRect.anchorMax = new Vector2(1f, 1f);
    headerRect.pivot = new Vector2(0.5f, 1f);
    headerRect.anchoredPosition = new Vector2(0f, -12f);
    // Stretches across the panel's top edge, 40 units tall and 12 units down from it.
    headerRect.sizeDelta = new Vector2(0f, 40f);

    // Mod GUID list
    var listGO = new GameObject("ModList");
    listGO.transform.SetParent(panel.transform, false);
    var listRect = listGO.AddComponent<RectTransform>();
    listRect.anchorMin = new Vector2(0.05f, 0.05f);
    listRect.anchorMax = new Vector2(0.95f, 0.65f);
    listRect.offsetMin = Vector2.zero;
    // The anchors span 5%-95% across and 5%-65% up the panel, and zero offsets make the box match
    // them exactly: 810 by 144 units on the 900 by 240 panel, leaving the top band to the header.
    listRect.offsetMax = Vector2.zero;

    modListText = listGO.AddComponent<TextMeshProUGUI>();
    modListText.fontSize = 18;
    modListText.color = new Color(1f, 0.6f, 0.6f);
    modListText.alignment = TextAlignmentOptions.Center;
  }
}
