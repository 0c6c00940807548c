/*
 * Draws a screen-space overlay that places one marker per player on a height scale built from
 * cumulative checkpoint-to-checkpoint distances, plus a countdown and score line and a key hint.
 * Outside code feeds it through UpdatePlayer, RemovePlayer, UpdateTimer, RegenerateScaleLabels and
 * SetPriorityPlayer, while LateUpdate each frame narrows the shown height window to the zones
 * players occupy, repositions markers and ticks the timer down. The shared fields heights,
 * minDisplayHeight and heightRange drive both the marker positions and the scale labels, so they
 * must be refreshed before either is drawn. SetExpanded switches the panel between a narrow 1D bar
 * and a 2D plot of side offset against height, toggling which label sets are visible.
 */
using BepInEx.Logging;
using FFSPeak.RemotePlayers;
using FFSPeak.PlayerState;
using FFSPeak.Keybinds;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FFSPeak.UI
{
    /// <summary>
    /// Initialize must run before anything else, since it builds the canvas, containers and sprites
    /// that every other method reads.
    /// </summary>
    public class HeightBarsUI : MonoBehaviour
    {
        /// <summary>
        /// The three bar colours are read only once, when CreateUI bakes the bar texture, so
        /// changing them later does not alter the existing sprite.
        /// </summary>
        public Color barBorderColor = new Color(0.3f, 0.6f, 1f, 0.9f);

        public Color barBottomColor = new Color(0.1f, 0.2f, 0.4f, 0.8f);

        public Color barTopColor = new Color(0.2f, 0.4f, 0.8f, 0.8f);

        /// <summary>
        /// Marker colours and markerShape are baked into the marker texture when the first marker
        /// is created, and that cached prefab is reused for every later player.
        /// </summary>
        public Color markerColor = new Color(0.2f, 0.8f, 1f, 0.9f);
        public Color markerOutlineColor = new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Defaults to Circle, the first enum value, unless set before the first marker is created.
        /// </summary>
        public HeightBarsUI.MarkerShape markerShape;
        private ManualLogSource _logger;
        private RectTransform barBackground;
        private Transform labelsContainer;
        private GameObject markerPrefab;
        private Transform markersContainer;
        /// <summary>
        /// Fallback top of the scale when the computed course height is under 1 m, for example
        /// before any checkpoints are known.
        /// </summary>
        private float maxHeightScale = 400f;
        private Transform scaleLabelsContainer;
        /// <summary>
        /// The vertical window currently shown; markers and labels map heights into 0..1 as (h -
        /// minDisplayHeight) / heightRange.
        /// </summary>
        private float maxDisplayHeight;
        private float minDisplayHeight;
        private float heightRange;
        /// <summary>
        /// One marker per player, keyed by player name; a second update with the same name reuses
        /// the existing marker.
        /// </summary>
        private Dictionary<string, PlayerHeightBar> playerMarkers = new Dictionary<string, PlayerHeightBar>();
        private GameObject timerObj;
        private TextMeshProUGUI timerLabel;
        /// <summary>
        /// Seconds left, counted down locally every frame between external updates and clamped at
        /// zero by UpdateTimer.
        /// </summary>
        private float currentTimeLimit = -1f;
        private bool isExpanded = false;
        private Image barBgImage;
        private Sprite bar1DSprite;
        private Sprite bar2DSprite;
        /// <summary>
        /// Fixed horizontal window of -250..250 m for the 2D view; markers outside it are clamped
        /// to the panel edge.
        /// </summary>
        private float minDisplayX;
        private float maxDisplayX;
        private float xRange;
        private Transform xAxisLabelsContainer;
        private Transform scaleLabels2DContainer;
        private TextMeshProUGUI modeHintLabel;
        /// <summary>
        /// The highlighted marker, remembered so its colour can be reset when another player is
        /// chosen.
        /// </summary>
        private PlayerHeightBar currentSelectedPlayerMarker;

        /// <summary>
        /// Cumulative distance in metres at each checkpoint, starting with 0; zone i spans
        /// heights[i] to heights[i + 1].
        /// </summary>
        private List<float> heights;

        // Reused list for the per-frame 1D sort.
        private List<PlayerHeightBar> _sortedMarkers = new List<PlayerHeightBar>();

        // Hoisted comparer for UpdateMarkerPositions sort (avoid per-frame closure alloc / GC pressure).
        private static readonly System.Comparison<PlayerHeightBar> _heightAscending =
            (a, b) => a.GetCurrentHeight().CompareTo(b.GetCurrentHeight());

        public enum MarkerShape
        {
            Circle,
            Triangle
        }

        // Cached min/max zone tracking to avoid rebuilding labels every frame
        private int cachedMinZone = -1;
        /// <summary>
        /// A value of -1 means no range has been cached yet; Create2DYAxisLabels treats a negative
        /// value as the full range.
        /// </summary>
        private int cachedMaxZone = -1;

        /// <summary>
        /// Destroy is deferred by Unity until the end of the frame, so the markers stay visible for
        /// the rest of this frame although the dictionary is emptied at once.
        /// </summary>
        public void ClearAllBars()
        {
            foreach (var marker in playerMarkers.Values)
            {
                if (marker != null)
                {
                    UnityEngine.Object.Destroy(marker.gameObject);
                }
            }
            playerMarkers.Clear();
        }

        /// <summary>
        /// Builds the UI first, so that the mode hint label exists by the time keybinding changes
        /// start calling UpdateModeHint.
        /// </summary>
        public void Initialize(ManualLogSource logger)
        {
            this._logger = logger;
            CreateUI();
            Keybindings.Changed += UpdateModeHint;
        }

        /// <summary>
        /// The Changed event is reached through the type, so the subscription outlives this
        /// component unless removed here.
        /// </summary>
        private void OnDestroy()
        {
            Keybindings.Changed -= UpdateModeHint;
        }

        /// <summary>
        /// The label names the mode a key press switches to, not the current one: in 1D mode with
        /// the key bound to F it reads "[F] 2D VIEW".
        /// </summary>
        private void UpdateModeHint()
        {
            if (modeHintLabel != null)
            {
                string key = Keybindings.Format(Keybindings.Get(ShortcutAction.HeightBars).Entry.Value);
                modeHintLabel.text = "[" + key + "] " + (isExpanded ? "1D" : "2D") + " VIEW";
            }
        }

        /// <summary>
        /// Rebuilds the zone table from the given checkpoint transforms, in order; the warning path
        /// covers calls made before Initialize has created the label container.
        /// </summary>
        public void RegenerateScaleLabels(System.Collections.Generic.IEnumerable<Transform> heightObjects)
        {
            if (this.labelsContainer == null)
            {
                this._logger.LogWarning("Cannot regenerate scale labels - bar not initialized");
                return;
            }
            CreateScaleLabels(heightObjects);
            this._logger.LogMessage($"Regenerated scale labels from {heightObjects.Count()} objects");
        }

        /// <summary>
        /// Unknown names are ignored; the marker object is destroyed at end of frame, but its
        /// dictionary entry is removed immediately.
        /// </summary>
        public void RemovePlayer(string playerName)
        {
            if (playerMarkers.ContainsKey(playerName))
            {
                UnityEngine.Object.Destroy(playerMarkers[playerName].gameObject);
                playerMarkers.Remove(playerName);
            }
        }

        /// <summary>
        /// Clamps the remaining time to zero or more, then either hides the label when not on the
        /// map scene or writes the time and, for a player, the live score.
        /// </summary>
        public void UpdateTimer(float remainingTime)
        {
            currentTimeLimit = Mathf.Max(0, remainingTime);

            if (timerLabel != null)
            {
                if (currentTimeLimit < 0 || !Plugin.IsOnMapScene)
                {
                    timerObj.SetActive(false);
                    return;
                }

                // For example 3725.4 seconds formats as "01:02:05", since the fractional seconds
                // are dropped by the D2 fields.
                System.TimeSpan timeSpan = System.TimeSpan.FromSeconds(currentTimeLimit);
                // Falls back to a score of 0 when the local character or its state is not
                // available yet.
                if (Plugin.IsPlayer)
                {
                    // Compute score fresh (not from cached curScore) for accurate
                    // display on the elevator score screen, where curScore is stale.
                    float displayScore = PlayerState.PlayerState.PlayerCharacter != null
                        && PlayerState.PlayerState.CurrentPlayerState != null
                        ? RemotePlayerData.GetCurrentHeight(
                            PlayerState.PlayerState.PlayerCharacter.data.dead,
                            PlayerState.PlayerState.CurrentPlayerState.IsFinished,
                            PlayerState.PlayerState.CurrentPlayerState.Position,
                            PlayerState.PlayerState.CurrentPlayerState.LastCheckpoint)
                        : 0f;
                    timerLabel.text = $"Time: {timeSpan.Hours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2} - Score: {displayScore:F1}";
                }
                else
                {
                    timerLabel.text = $"Time: {timeSpan.Hours:D2}:{timeSpan.Minutes:D2}:{timeSpan.Seconds:D2}";
                }
                if (!timerObj.activeSelf)
                {
                    timerObj.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Creates the marker prefab lazily on the first player, then clones it under the markers
        /// container; every call, new or existing, ends by refreshing the marker's data.
        /// </summary>
        public void UpdatePlayer(RemotePlayerData playerData)
        {
            if (!playerMarkers.TryGetValue(playerData.PlayerName, out PlayerHeightBar marker))
            {
                if (markerPrefab == null)
                {
                    markerPrefab = CreateMarkerPrefab();
                }
                GameObject markerObj = UnityEngine.Object.Instantiate(markerPrefab, markersContainer);
                marker = markerObj.GetComponent<PlayerHeightBar>();
                marker.Initialize(playerData);
                playerMarkers[playerData.PlayerName] = marker;
                this._logger.LogMessage($"Created marker for {playerData.PlayerName}");
            }
            marker.UpdateData();
        }

        /// <summary>
        /// The zone range is recomputed first so that the marker positions below use this frame's
        /// minDisplayHeight and heightRange.
        /// </summary>
        private void LateUpdate()
        {
            UpdateVisibleZoneRange();
            UpdateMarkerPositions();
            // Subtracting the frame time gives a local countdown between external timer updates;
            // UpdateTimer clamps the result at zero.
            UpdateTimer(currentTimeLimit - Time.deltaTime);
        }

        /// <summary>
        /// Builds a detached template: a 200x30 row whose left edge sits on the bar, with the shape
        /// icon, a checkpoint text and a bold name laid out from left to right.
        /// </summary>
        private GameObject CreateMarkerPrefab()
        {
            GameObject markerObj = new GameObject("PlayerMarker");
            RectTransform rect = markerObj.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(200f, 30f);

            GameObject bgObj = new GameObject("Background");
            bgObj.transform.SetParent(markerObj.transform, false);
            RectTransform bgRect = bgObj.AddComponent<RectTransform>();
            bgRect.anchorMin = new Vector2(0f, 0.5f);
            bgRect.anchorMax = new Vector2(0f, 0.5f);
            bgRect.pivot = new Vector2(0f, 0.5f);
            // The 32 px icon starts 12 px left of the row's pivot, so it spans from -12 to 20 px
            // and straddles the bar line; the name starts at 22 px, just past it.
            bgRect.anchoredPosition = new Vector2(-12f, 0f);
            bgRect.sizeDelta = new Vector2(32f, 32f);

            Image markerImage = bgObj.AddComponent<Image>();
            Texture2D markerTex = GenerateMarkerTexture(32, markerShape);
            Sprite markerSprite = Sprite.Create(markerTex, new Rect(0, 0, markerTex.width, markerTex.height), new Vector2(0.5f, 0.5f));
            markerImage.sprite = markerSprite;

            GameObject valueObj = new GameObject("Checkpoint");
            valueObj.transform.SetParent(markerObj.transform, false);
            RectTransform valueRect = valueObj.AddComponent<RectTransform>();
            valueRect.anchorMin = new Vector2(0f, 0.5f);
            valueRect.anchorMax = new Vector2(0f, 0.5f);
            valueRect.pivot = new Vector2(0f, 0.5f);
            valueRect.anchoredPosition = new Vector2(0f, 0f);
            valueRect.sizeDelta = new Vector2(40f, 10f);

            TextMeshProUGUI valueText = valueObj.AddComponent<TextMeshProUGUI>();
            valueText.alignment = TextAlignmentOptions.Left;
            valueText.fontSize = 14f;
            valueText.color = Color.white;

            GameObject nameObj = new GameObject("PlayerName");
            nameObj.transform.SetParent(markerObj.transform, false);
            RectTransform nameRect = nameObj.AddComponent<RectTransform>();
            nameRect.anchorMin = new Vector2(0f, 0.5f);
            nameRect.anchorMax = new Vector2(0f, 0.5f);
            nameRect.pivot = new Vector2(0f, 0.5f);
            nameRect.anchoredPosition = new Vector2(22f, 0f);
            nameRect.sizeDelta = new Vector2(200f, 0f);

            TextMeshProUGUI nameText = nameObj.AddComponent<TextMeshProUGUI>();
            nameText.alignment = TextAlignmentOptions.Left;
            nameText.fontSize = 14f;
            nameText.color = Color.white;
            nameText.fontStyle = FontStyles.Bold;

            // The template's PlayerHeightBar is handed its text and image references here, so
            // clones made by Instantiate already point to their own children.
            PlayerHeightBar bar = markerObj.AddComponent<PlayerHeightBar>();
            bar.playerNameText = nameText;
            bar.checkpointText = valueText;
            bar.markerImage = markerImage;

            return markerObj;
        }
        /// <summary>
        /// Turns the ordered checkpoint transforms into cumulative distances, resets the display
        /// window to the whole course and rebuilds both label sets.
        /// </summary>
        private void CreateScaleLabels(System.Collections.Generic.IEnumerable<Transform> heightObjects)
        {
            heights = new List<float>();

            var heightObjsList = heightObjects.ToList();
            float totalCumulative = 0f;
            heights.Add(0f);

            // Each step adds the straight-line distance in the Y/Z plane, ignoring X; from (y=0,
            // z=0) to (y=30, z=40) adds 50 units, scaled by CharacterStats.unitsToMeters.
            for (int i = 1; i < heightObjsList.Count; i++)
            {
                // A null neighbour adds no distance, but an entry is still appended so that
                // heights stays aligned one to one with the input list.
                if (heightObjsList[i] != null && heightObjsList[i - 1] != null)
                {
                    var prevPos = heightObjsList[i - 1].position;
                    var currPos = heightObjsList[i].position;
                    float heightDiff = currPos.y - prevPos.y;
                    float depthDiff = currPos.z - prevPos.z;
                    totalCumulative += Mathf.Sqrt(heightDiff * heightDiff + depthDiff * depthDiff) * CharacterStats.unitsToMeters;
                }
                heights.Add(totalCumulative);
            }

            if (heights.Count == 0)
            {
                heights.Add(0f);
            }

            // Default to full display range (0 to max), will be updated based on player positions
            minDisplayHeight = 0f;
            // With an empty input heights is just [0], so the maximum is 0, below 1 m, and the
            // window falls back to 0..400 m.
            maxDisplayHeight = heights.Count > 0 ? heights.Max() : maxHeightScale;
            if (maxDisplayHeight < 1f)
            {
                maxDisplayHeight = maxHeightScale;
            }
            heightRange = maxDisplayHeight - minDisplayHeight;

            // The X window is reset here and read later by CreateXAxisLabels, so that method must
            // run after this one.
            minDisplayX = -250f;
            maxDisplayX = 250f;
            xRange = maxDisplayX - minDisplayX;

            // Initialise cache to full display range; call UpdateVisibleZoneRange to refine.
            cachedMinZone = 0;
            cachedMaxZone = heights.Count > 0 ? Mathf.Max(0, heights.Count - 2) : 0;
            RebuildScaleLabelDisplay(0, cachedMaxZone);
            Create2DYAxisLabels();
        }
        /// <summary>
        /// Scans from the highest zone down and returns the first whose start is at or below the
        /// height. With heights [0, 100, 250, 400], 180 gives zone 1 and 500 gives zone 2, never 3;
        /// anything below 0 gives 0.
        /// </summary>
        private int GetZoneIndex(float height)
        {
            if (heights == null || heights.Count < 2)
            {
                return 0;
            }
            for (int i = heights.Count - 2; i >= 0; i--)
            {
                if (height >= heights[i])
                    return i;
            }
            return 0;
        }

        // Pure zone-range calculation — O(N) search, safe to call every frame (read-only).
        // Returns (minZone, maxZone) from current player markers.
        private System.ValueTuple<int, int> ComputeVisibleZoneRange()
        {
            // When heights is null this yields max(0, 1 - 2) = 0.
            int fallbackMax = Mathf.Max(0, (heights?.Count ?? 1) - 2);
            if (heights == null || heights.Count < 2 || playerMarkers.Count == 0)
            {
                return (0, fallbackMax);
            }

            int minZone = int.MaxValue;
            int maxZone = int.MinValue;

            // Covers every marker, so the window always spans from the lowest to the highest
            // player's zone.
            foreach (var marker in playerMarkers.Values)
            {
                float height = marker.GetCurrentHeight();
                int zone = GetZoneIndex(height);
                if (zone < minZone)
                    minZone = zone;
                if (zone > maxZone)
                    maxZone = zone;
            }

            if (minZone == int.MaxValue)
            {
                return (0, fallbackMax);
            }

            return (minZone, maxZone);
        }

        // Called every LateUpdate — computes zone range, returns early if unchanged (cheap no-op path).
        private void UpdateVisibleZoneRange()
        {
            // With fewer than two checkpoints there are no zones, and the window set by
            // CreateScaleLabels stays in place.
            if (heights == null || heights.Count < 2)
            {
                return;
            }

            var (minZone, maxZone) = ComputeVisibleZoneRange();
            if (minZone == cachedMinZone && maxZone == cachedMaxZone)
            {
                return;
            }

            cachedMinZone = minZone;
            cachedMaxZone = maxZone;

            // With heights [0, 100, 250, 400] and players in zones 1 and 2, the window becomes
            // 100..400 m with a range of 300.
            minDisplayHeight = heights[minZone];
            maxDisplayHeight = heights[System.Math.Min(maxZone + 1, heights.Count - 1)];
            // The 0.01 floor keeps the divisions elsewhere finite when two consecutive checkpoints
            // produce equal cumulative heights.
            heightRange = Mathf.Max(0.01f, maxDisplayHeight - minDisplayHeight);

            RebuildScaleLabelDisplay(minZone, maxZone);
            Create2DYAxisLabels();
        }

        // Destroys the old ScaleLabels container and creates a fresh one for the given zone range.
        // Labels live in their own container, so destroying it leaves the 2D labels untouched.
        private void RebuildScaleLabelDisplay(int visibleMinZone, int visibleMaxZone)
        {
            if (this.labelsContainer == null) return;

            if (scaleLabelsContainer != null)
            {
                UnityEngine.Object.Destroy(scaleLabelsContainer.gameObject);
            }

            // Force out of expanded mode so the container gets the correct 1D layout.
            bool wasExpanded = isExpanded;
            // SetExpanded also repositions the bar, the markers and the hint, so this runs those
            // as side effects before the previous mode is restored below.
            SetExpanded(false);

            GameObject newScaleLabelsObj = new GameObject("ScaleLabels");
            newScaleLabelsObj.transform.SetParent(this.labelsContainer, false);
            RectTransform newScaleLabelsRect = newScaleLabelsObj.AddComponent<RectTransform>();
            // SetParent(worldPositionStays=false) already zeroes localPosition/localRotation/localScale.
            // Only anchors and offsets need to be set by hand to span the full container.
            newScaleLabelsRect.anchorMin = Vector2.zero;
            newScaleLabelsRect.anchorMax = Vector2.one;
            newScaleLabelsRect.offsetMin = Vector2.zero;
            newScaleLabelsRect.offsetMax = Vector2.zero;
            scaleLabelsContainer = newScaleLabelsObj.transform;

            if (heights == null || heights.Count == 0)
            {
                return;
            }

            // The upper bound takes visibleMaxZone + 1 so the top edge of the highest zone also
            // gets a label.
            int clampedMin = Mathf.Clamp(visibleMinZone, 0, heights.Count - 1);
            int clampedMax = Mathf.Clamp(visibleMaxZone + 1, 0, heights.Count - 1);

            for (int i = clampedMin; i <= clampedMax; i++)
            {
                float height = heights[i];
                // With the window 100..400 m, the label for 250 m sits at (250 - 100) / 300 = 0.5,
                // halfway up the bar.
                float normalizedHeight = heightRange > 0f
                    ? (height - minDisplayHeight) / heightRange
                    : 0f;

                GameObject labelObj = new GameObject($"Scale_{height:F1}m");
                labelObj.transform.SetParent(scaleLabelsContainer, false);
                RectTransform labelRect = labelObj.AddComponent<RectTransform>();
                labelRect.anchorMin = new Vector2(0f, normalizedHeight);
                labelRect.anchorMax = new Vector2(1f, normalizedHeight);
                labelRect.pivot = new Vector2(0.5f, 0.5f);
                // The 60 px label is pulled 40 px left of the narrow bar's centre so the text sits
                // beside it rather than on it.
                labelRect.anchoredPosition = new Vector2(-40f, 0f);
                labelRect.sizeDelta = new Vector2(60f, 20f);

                TextMeshProUGUI label = labelObj.AddComponent<TextMeshProUGUI>();
                // Shows the rounded distance and the checkpoint index, for example "250m - 2".
                label.text = $"{height:F0}m - {i}";
                label.fontSize = 12f;
                label.color = Color.gray;
                label.alignment = TextAlignmentOptions.Center;
            }

            // Restore the mode the bar was in so it isn't accidentally forced to 1D.
            SetExpanded(wasExpanded);
        }
        /// <summary>
        /// The construction order matters: the label container and barBackground must exist before
        /// CreateScaleLabels, which rebuilds labels into them, and the X range it sets must exist
        /// before CreateXAxisLabels.
        /// </summary>
        private void CreateUI()
        {
            // Canvas
            GameObject canvasObj = new GameObject("HeightBarCanvas");
            canvasObj.transform.SetParent(base.transform);
            Canvas canvas = canvasObj.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            CanvasScaler scaler = canvasObj.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Scale With Screen Size keeps all pixel sizes below relative to a 1920x1080 layout at
            // any resolution.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            canvasObj.AddComponent<GraphicRaycaster>();

            // Left side container
            GameObject barObj = new GameObject("HeightBar");
            barObj.transform.SetParent(canvasObj.transform, false);
            RectTransform barRect = barObj.AddComponent<RectTransform>();
            // Anchored to the left side with fixed width
            barRect.anchorMin = new Vector2(0.05f, 0.17f);
            barRect.anchorMax = new Vector2(0.05f, 0.9f);
            barRect.pivot = new Vector2(1f, 0.5f);
            barRect.anchoredPosition = new Vector2(0f, 0f);
            barRect.sizeDelta = new Vector2(10f, 0f); // narrow vertical strip

            Image barImage = barObj.AddComponent<Image>();
            // Generate a background texture with a border and gradient
            Texture2D barTex = GenerateBarTexture(80, 2048);
            Sprite barSprite = Sprite.Create(barTex, new Rect(0, 0, barTex.width, barTex.height), new Vector2(0.5f, 0.5f));
            barImage.sprite = barSprite;
            barImage.type = Image.Type.Sliced;

            this.barBgImage = barImage;
            this.bar1DSprite = barSprite;
            // Both sprites are built once here so SetExpanded can swap between them without
            // generating textures again.
            Texture2D panel2DTex = GeneratePanel2DTexture(512, 512);
            this.bar2DSprite = Sprite.Create(panel2DTex, new Rect(0, 0, 512, 512), new Vector2(0.5f, 0.5f));

            barBackground = barRect;

            // Timer label below the bar
            timerObj = new GameObject("TimerLabel");
            timerObj.transform.SetParent(canvasObj.transform, false);
            RectTransform timerRect = timerObj.AddComponent<RectTransform>();
            timerRect.anchorMin = new Vector2(0.1f, 0.1f);
            timerRect.anchorMax = new Vector2(0.35f, 0.04f);
            timerRect.pivot = new Vector2(1f, 0.5f);
            timerRect.anchoredPosition = new Vector2(0f, 0f);
            timerRect.sizeDelta = new Vector2(100f, 30f);
            timerLabel = timerObj.AddComponent<TextMeshProUGUI>();

            // Labels and markers both fill the bar's rect, so normalised anchor heights in either
            // line up; markers are added later and draw on top of the labels.
            GameObject labelsObj = new GameObject("Labels");
            labelsObj.transform.SetParent(barImage.transform, false);
            RectTransform labelsRect = labelsObj.AddComponent<RectTransform>();
            labelsRect.anchorMin = Vector2.zero;
            labelsRect.anchorMax = Vector2.one;
            labelsRect.offsetMin = Vector2.zero;
            labelsRect.offsetMax = Vector2.zero;
            labelsContainer = labelsObj.transform;

            GameObject markersObj = new GameObject("Markers");
            markersObj.transform.SetParent(barImage.transform, false);
            RectTransform markersRect = markersObj.AddComponent<RectTransform>();
            markersRect.anchorMin = Vector2.zero;
            markersRect.anchorMax = Vector2.one;
            markersRect.offsetMin = Vector2.zero;
            markersRect.offsetMax = Vector2.zero;
            markersContainer = markersObj.transform;

            // X-axis labels container — sits below the panel, inactive in 1D mode
            GameObject xAxisObj = new GameObject("XAxisLabels");
            xAxisObj.transform.SetParent(barImage.transform, false);
            RectTransform xAxisRect = xAxisObj.AddComponent<RectTransform>();
            xAxisRect.anchorMin = new Vector2(0f, 0f);
            xAxisRect.anchorMax = new Vector2(1f, 0f);
            xAxisRect.pivot = new Vector2(0f, 1f);
            xAxisRect.anchoredPosition = Vector2.zero;
            xAxisRect.sizeDelta = new Vector2(0f, 22f);
            xAxisLabelsContainer = xAxisObj.transform;
            xAxisObj.SetActive(false);

            // Create scale labels initially (will be updated when heights are discovered)
            CreateScaleLabels(new System.Collections.Generic.List<Transform>());
            CreateXAxisLabels();

            // Mode hint label — lower-left of screen, text updated by UpdateModeHint
            GameObject modeHintObj = new GameObject("ModeHint");
            modeHintObj.transform.SetParent(canvasObj.transform, false);
            RectTransform modeHintRect = modeHintObj.AddComponent<RectTransform>();
            modeHintRect.anchorMin = new Vector2(0.01f, 0.15f);
            modeHintRect.anchorMax = new Vector2(0.22f, 0.15f);
            modeHintRect.offsetMin = Vector2.zero;
            modeHintRect.offsetMax = Vector2.zero;
            modeHintLabel = modeHintObj.AddComponent<TextMeshProUGUI>();
            // Runs before the style lines below so the label already has its text; UpdateModeHint
            // skips its work until this label exists.
            UpdateModeHint();
            modeHintLabel.fontSize = 11f;
            modeHintLabel.color = new Color(0.6f, 0.7f, 0.9f, 0.8f);
            modeHintLabel.alignment = TextAlignmentOptions.Left;

            this._logger.LogMessage("Single height bar UI created");
        }

        /// <summary>
        /// Fills the texture row by row: a 3 px border column on each side, and inside it a
        /// vertical gradient brightened slightly on every 20th pair of columns.
        /// </summary>
        private Texture2D GenerateBarTexture(int width, int height)
        {
            Texture2D tex = new Texture2D(width, height);
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    Color col;
                    // Border
                    if (x < 3 || x >= width - 3)
                    {
                        col = barBorderColor;
                    }
                    else
                    {
                        // Gradient from bottom to top
                        float t = (float)y / (float)height;
                        col = Color.Lerp(barBottomColor, barTopColor, t);
                        // Add faint vertical lines
                        if (x % 20 < 2)
                        {
                            col = Color.Lerp(col, new Color(1f, 1f, 1f, 0.1f), 0.3f);
                        }
                    }
                    tex.SetPixel(x, y, col);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Draws one marker shape into a square transparent texture; pixels outside the shape stay
        /// clear.
        /// </summary>
        private Texture2D GenerateMarkerTexture(int size, MarkerShape shape)
        {
            Texture2D tex = new Texture2D(size, size);
            Vector2 center = new Vector2(size / 2f, size / 2f);
            float radius = size / 2f - 2f;

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    Vector2 pos = new Vector2(x, y);
                    Color col = Color.clear;

                    if (shape == MarkerShape.Circle)
                    {
                        // For size 32 the centre is (16, 16) and the radius 14, so pixels 12 to 14
                        // from the centre form the outline ring.
                        float dist = Vector2.Distance(pos, center);
                        if (dist <= radius)
                        {
                            if (dist > radius - 2f)
                            {
                                // Outline
                                col = markerOutlineColor;
                            }
                            else
                            {
                                // Marker color with radial gradient (brighter in center)
                                float radialT = 1f - (dist / radius) * 0.3f;
                                col = markerColor * radialT;
                                col.a = markerColor.a;
                            }

                            // Anti-aliasing on the edge
                            if (dist > radius - 1f)
                            {
                                float aaT = radius - dist;
                                col.a *= aaT;
                            }
                        }
                    }
                    else if (shape == MarkerShape.Triangle)
                    {
                        // Left-pointing triangle, vertically centered
                        float left = (size * 0.2f);
                        float right = (size * 0.8f);
                        float verticalMid = y - center.y;
                        // The half height grows linearly from 0 at the left tip to the full radius
                        // at the right base; halfway across, at x = 16, it is 7 px.
                        float halfWidthAtY = (x - left) / (right - left) * radius;

                        if (x >= left && x <= right && Mathf.Abs(verticalMid) <= halfWidthAtY)
                        {
                            // Pixels within 2 px of the left tip, the right base or either slanted
                            // side are drawn in the outline colour.
                            bool isEdge = (x <= left + 2f) || (x >= right - 2f) || (Mathf.Abs(Mathf.Abs(verticalMid) - halfWidthAtY) < 2f);
                            if (isEdge)
                            {
                                col = markerOutlineColor;
                            }
                            else
                            {
                                // Triangle gradient from tip (lighter) to base (darker)
                                float triT = 1f - ((x - left) / (right - left)) * 0.3f;
                                col = markerColor * triT;
                                col.a = markerColor.a;
                            }
                        }
                    }

                    tex.SetPixel(x, y, col);
                }
            }
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// In 1D mode every marker spans the bar's width at its normalised height; in 2D mode each
        /// is anchored to a single point from its side offset and height.
        /// </summary>
        private void UpdateMarkerPositions()
        {
            if (this.barBackground == null) return;

            if (!isExpanded)
            {
                // --- 1D: markers sorted by height on the single Y-axis ---
                _sortedMarkers.Clear();
                _sortedMarkers.AddRange(playerMarkers.Values);
                _sortedMarkers.Sort(_heightAscending);

                foreach (var marker in _sortedMarkers)
                {
                    float currentHeight = marker.GetCurrentHeight();
                    // Unlike the 2D branch this value is not clamped, so a height outside the
                    // window places the marker beyond the bar's ends.
                    float normalizedHeight = heightRange > 0f
                        ? (currentHeight - minDisplayHeight) / heightRange
                        : 0f;

                    RectTransform markerRect = marker.GetComponent<RectTransform>();
                    markerRect.anchorMin = new Vector2(0f, normalizedHeight);
                    markerRect.anchorMax = new Vector2(1f, normalizedHeight);
                    markerRect.pivot = new Vector2(0f, 0.5f);
                    markerRect.anchoredPosition = Vector2.zero;
                }
            }
            else
            {
                // --- 2D: X = horizontal position, Y = height ---
                foreach (var marker in playerMarkers.Values)
                {
                    float currentHeight = marker.GetCurrentHeight();
                    // Clamped to 0..1 so markers stay inside the panel; 0.5 centres them when
                    // there is no range.
                    float normY = heightRange > 0f
                        ? Mathf.Clamp01((currentHeight - minDisplayHeight) / heightRange)
                        : 0.5f;

                    // With the window -250..250 m, a player 125 m along X lands at (125 + 250) /
                    // 500 = 0.75 of the panel width.
                    float playerX = marker.GetPosition().x * CharacterStats.unitsToMeters;
                    float normX = xRange > 0f
                        ? Mathf.Clamp01((playerX - minDisplayX) / xRange)
                        : 0.5f;

                    RectTransform markerRect = marker.GetComponent<RectTransform>();
                    markerRect.anchorMin = new Vector2(normX, normY);
                    markerRect.anchorMax = new Vector2(normX, normY);
                    // Pivot at left-center (matching 1D)
                    markerRect.pivot = new Vector2(0f, 0.5f);
                    markerRect.anchoredPosition = Vector2.zero;
                }
            }
        }

        public bool IsExpanded => isExpanded;

        /// <summary>
        /// Names not in the dictionary, including null or empty ones, leave the current highlight
        /// unchanged.
        /// </summary>
        public void SetPriorityPlayer(string playerName)
        {
            if (string.IsNullOrEmpty(playerName) || !playerMarkers.ContainsKey(playerName))
            {
                return;
            }

            // Reset previous selection
            if (currentSelectedPlayerMarker != null && currentSelectedPlayerMarker != playerMarkers[playerName])
            {
                currentSelectedPlayerMarker.ResetColor();
            }

            // Set new selection
            currentSelectedPlayerMarker = playerMarkers[playerName];
            // Moving the marker to the last sibling makes Unity draw it above the other markers.
            currentSelectedPlayerMarker.transform.SetAsLastSibling();
            currentSelectedPlayerMarker.SetColor(Color.cyan);
        }

        /// <summary>
        /// The flag is stored even before the UI exists, so a mode chosen early is applied on the
        /// next call once barBackground is set.
        /// </summary>
        public void SetExpanded(bool expanded)
        {
            isExpanded = expanded;
            if (barBackground == null) return;

            if (isExpanded)
            {
                // Widen the panel into a 2D plot.
                // The bottom gap leaves room for the X-axis label row.
                barBackground.anchorMin = new Vector2(0.05f, 0.17f);
                barBackground.anchorMax = new Vector2(0.45f, 0.9f);
                barBackground.pivot = new Vector2(0f, 0f);
                barBackground.anchoredPosition = Vector2.zero;
                barBackground.sizeDelta = Vector2.zero;

                if (barBgImage != null)
                {
                    barBgImage.sprite = bar2DSprite;
                    barBgImage.type = Image.Type.Simple;
                }

                // 1D labels go off; 2D axis labels come on
                scaleLabelsContainer?.gameObject.SetActive(false);
                xAxisLabelsContainer?.gameObject.SetActive(true);
                scaleLabels2DContainer?.gameObject.SetActive(true);
            }
            else
            {
                // Restore original narrow vertical strip
                barBackground.anchorMin = new Vector2(0.05f, 0.17f);
                barBackground.anchorMax = new Vector2(0.05f, 0.9f);
                barBackground.pivot = new Vector2(1f, 0.5f);
                barBackground.anchoredPosition = new Vector2(-10f, 0f);
                barBackground.sizeDelta = new Vector2(10f, 0f);

                if (barBgImage != null)
                {
                    barBgImage.sprite = bar1DSprite;
                    barBgImage.type = Image.Type.Sliced;
                }

                // 2D labels off, 1D labels back on
                scaleLabelsContainer?.gameObject.SetActive(true);
                xAxisLabelsContainer?.gameObject.SetActive(false);
                scaleLabels2DContainer?.gameObject.SetActive(false);
            }

            // Markers are repositioned at once so they match the new layout without waiting for
            // the next LateUpdate.
            UpdateMarkerPositions();
            UpdateModeHint();
        }

        /// <summary>
        /// Recreates the 2D height labels for the cached zone range, parented directly to the
        /// panel, and leaves them visible only in 2D mode.
        /// </summary>
        private void Create2DYAxisLabels()
        {
            if (scaleLabels2DContainer != null)
            {
                UnityEngine.Object.Destroy(scaleLabels2DContainer.gameObject);
            }

            GameObject container = new GameObject("YAxisLabels2D");
            container.transform.SetParent(barBackground, false);
            RectTransform containerRect = container.AddComponent<RectTransform>();
            containerRect.anchorMin = Vector2.zero;
            containerRect.anchorMax = Vector2.one;
            containerRect.offsetMin = Vector2.zero;
            containerRect.offsetMax = Vector2.zero;
            // Labels shifted 60px to the left of the panel
            containerRect.anchoredPosition = new Vector2(-60f, 0f);
            scaleLabels2DContainer = container.transform;

            if (heights == null || heights.Count == 0)
            {
                container.SetActive(isExpanded);
                return;
            }

            // A negative cache means no range has been chosen yet, so the labels cover every zone
            // from 0 to the last.
            int minZone = Mathf.Clamp(cachedMinZone < 0 ? 0 : cachedMinZone, 0, heights.Count - 1);
            int maxZone = Mathf.Clamp(cachedMaxZone < 0 ? heights.Count - 2 : cachedMaxZone, 0, heights.Count - 1);
            int clampedMax = Mathf.Clamp(maxZone + 1, 0, heights.Count - 1);

            for (int i = minZone; i <= clampedMax; i++)
            {
                float height = heights[i];
                float normalizedHeight = heightRange > 0f
                    ? (height - minDisplayHeight) / heightRange
                    : 0f;

                GameObject labelObj = new GameObject($"YLabel_{height:F0}m");
                labelObj.transform.SetParent(scaleLabels2DContainer, false);
                RectTransform labelRect = labelObj.AddComponent<RectTransform>();
                // Left-anchored column
                labelRect.anchorMin = new Vector2(0f, normalizedHeight);
                labelRect.anchorMax = new Vector2(0f, normalizedHeight);
                labelRect.pivot = new Vector2(0f, 0.5f);
                labelRect.anchoredPosition = new Vector2(4f, 0f);
                labelRect.sizeDelta = new Vector2(60f, 18f);

                TextMeshProUGUI label = labelObj.AddComponent<TextMeshProUGUI>();
                label.text = $"{height:F0}m - {i}";
                label.fontSize = 11f;
                label.color = new Color(0.7f, 0.7f, 0.85f, 0.9f);
                label.alignment = TextAlignmentOptions.Left;
            }

            container.SetActive(isExpanded);
        }

        /// <summary>
        /// Reads minDisplayX and xRange, so it must run after CreateScaleLabels has set them; with
        /// 0..4 steps, i = 1 gives -250 + 0.25 * 500 = -125 m.
        /// </summary>
        private void CreateXAxisLabels()
        {
            if (xAxisLabelsContainer == null) return;

            // Clear any existing labels
            foreach (Transform child in xAxisLabelsContainer)
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            // 5 evenly spaced labels: -250, -125, 0, 125, 250
            for (int i = 0; i <= 4; i++)
            {
                float normPos = i / 4f;
                float xValue = minDisplayX + normPos * xRange;

                GameObject labelObj = new GameObject($"XLabel_{i}");
                labelObj.transform.SetParent(xAxisLabelsContainer, false);
                RectTransform labelRect = labelObj.AddComponent<RectTransform>();
                labelRect.anchorMin = new Vector2(normPos, 0f);
                labelRect.anchorMax = new Vector2(normPos, 1f);
                labelRect.pivot = new Vector2(0.5f, 0f);
                labelRect.anchoredPosition = Vector2.zero;
                labelRect.sizeDelta = new Vector2(60f, 0f);

                TextMeshProUGUI label = labelObj.AddComponent<TextMeshProUGUI>();
                label.text = $"{xValue:F0}m";
                label.fontSize = 11f;
                label.color = new Color(0.7f, 0.7f, 0.85f, 0.9f);
                label.alignment = TextAlignmentOptions.Center;
            }
        }

        /// <summary>
        /// For 512x512 the border is max(2, 4) = 4 px, grid lines are 2 px wide and repeat every
        /// 128 px, giving a 4x4 grid on both axes.
        /// </summary>
        private Texture2D GeneratePanel2DTexture(int width, int height)
        {
            Texture2D tex = new Texture2D(width, height);
            tex.filterMode = FilterMode.Bilinear;

            Color bgColor = new Color(0.04f, 0.07f, 0.14f, 0.90f);
            Color borderColor = new Color(0.25f, 0.45f, 0.75f, 0.95f);
            Color gridColor = new Color(0.15f, 0.25f, 0.45f, 0.45f);

            int borderWidth = Mathf.Max(2, width / 128);
            int gridLineWidth = Mathf.Max(1, width / 256);
            int gridDivisions = width / 4;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // The border test takes precedence over the grid, which in turn takes
                    // precedence over the background fill.
                    bool isBorder = x < borderWidth || x >= width - borderWidth ||
                                    y < borderWidth || y >= height - borderWidth;
                    bool isGrid = (x % gridDivisions < gridLineWidth) ||
                                  (y % gridDivisions < gridLineWidth);

                    tex.SetPixel(x, y, isBorder ? borderColor : isGrid ? gridColor : bgColor);
                }
            }

            tex.Apply();
            return tex;
        }
    }
}
