/*
 * Shows a frame-rate readout in the top-left corner, smoothed over recent frames, refreshed every
 * half second and coloured green, yellow or red by speed. Hide, Show and ToggleShow set both the
 * canvas's active state and the component's enabled flag, so Update does not run while the counter
 * is hidden. Initialize builds the canvas and then hides it, so the counter starts off.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace FFSPeak.UI;

/// <summary>
/// Displays the current FPS counter on the top-left of the screen.
/// Can be shown/hidden using Show() and Hide() methods.
/// </summary>
public class FPSUI : Singleton<FPSUI>
{
  // Private fields
  private float updateInterval = 0.5f;
  private float deltaTime = 0.0f;
  private float timeSinceLastUpdate = 0.0f;
  private GameObject uiContainer;
  private TextMeshProUGUI fpsText;

  /// <summary>
  /// Hides the FPS counter
  /// </summary>
  public void Hide()
  {
    uiContainer?.SetActive(false);
    // Disabling the component stops Update, so the average freezes while the counter is hidden.
    enabled = false;
  }


  /// <summary>
  /// Shows the FPS counter
  /// </summary>

  public void Show()
  {
    uiContainer?.SetActive(true);
    enabled = true;
  }
  
  public void Show(bool state)
  {
    uiContainer?.SetActive(state);
    enabled = state;
  }

  public void ToggleShow()
  {
    // The enabled flag doubles as the visibility state, which the show and hide methods keep in
    // step with the canvas.
    Show(!enabled);
  }

  /// <summary>
  /// Initialize the FPS UI
  /// </summary>
  protected override void Initialize()
  {
    // Create canvas and UI elements
    CreateUI();

    Plugin.Logger.LogMessage("FPSUI initialized");
    Hide();
  }

  /// <summary>
  /// Update FPS calculation
  /// </summary>
  protected void Update()
  {
    // Calculate FPS using deltaTime
    deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f;
    // deltaTime, updated just above, is an exponential moving average: each frame closes 10% of
    // the gap to the new frame time, e.g. 0.020 + (0.010 - 0.020) × 0.1 = 0.019 s. Unscaled time
    // keeps pauses and time-scale changes out of it.
    timeSinceLastUpdate += Time.unscaledDeltaTime;

    // Update display at intervals to avoid too frequent changes
    if (timeSinceLastUpdate >= updateInterval)
    {
      // Converts the averaged frame time to a rate: 0.019 s gives about 52.6 fps.
      float fps = 1.0f / deltaTime;
      UpdateFPSDisplay(fps);
      timeSinceLastUpdate = 0f;
    }
  }

  /// <summary>
  /// Create the FPS UI elements
  /// </summary>
  private void CreateUI()
  {
    // Create main container
    uiContainer = new GameObject("FPSUI");
    uiContainer.transform.SetParent(transform, false);

    // Add canvas to the container
    Canvas canvas = uiContainer.AddComponent<Canvas>();
    canvas.renderMode = RenderMode.ScreenSpaceOverlay;
    // No CanvasScaler is added, so the sizes below are in screen pixels; sort order 1000 keeps the
    // counter above the other two overlays.
    canvas.sortingOrder = 1000;

    // Create FPS text element
    GameObject textGO = new GameObject("FPSText");
    textGO.transform.SetParent(uiContainer.transform, false);

    RectTransform textRect = textGO.AddComponent<RectTransform>();
    // Anchor to top-left
    textRect.anchorMin = new Vector2(0f, 1f);
    textRect.anchorMax = new Vector2(0f, 1f);
    textRect.pivot = new Vector2(0f, 1f);
    textRect.anchoredPosition = new Vector2(10f, -10f); // 10px padding from top-left
    textRect.sizeDelta = new Vector2(150f, 40f);

    // Add TextMeshPro component
    fpsText = textGO.AddComponent<TextMeshProUGUI>();
    fpsText.fontSize = 24;
    fpsText.fontStyle = FontStyles.Bold;
    fpsText.alignment = TextAlignmentOptions.TopLeft;
    fpsText.text = "FPS: --";
    fpsText.color = Color.white;

    // Add text outline for better visibility
    fpsText.outlineWidth = 0.2f;
    // The black outline keeps the white or coloured digits readable over bright scenes.
    fpsText.outlineColor = Color.black;
  }

  /// <summary>
  /// Update the FPS display
  /// </summary>
  /// <param name="fps">Current FPS value</param>
  private void UpdateFPSDisplay(float fps)
  {
    if (fpsText != null)
    {
      float ceiled = Mathf.Ceil(fps);
      fpsText.text = $"FPS: {ceiled}";
      // The thresholds apply to the rounded-up value: 59.2 becomes 60 and shows green, 29.5
      // becomes 30 and shows yellow, and 29 shows red.
      fpsText.color = ceiled >= 60 ? new Color(0.3f, 1f, 0.3f) :
                      ceiled >= 30 ? new Color(1f, 1f, 0.3f) : new Color(1f, 0.3f, 0.3f);
    }
  }
}
