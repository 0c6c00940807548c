/*
 * Builds a UI Toolkit panel from asset-bundle UXML that lists remote players and keeps it in step
 * with the selection held by RemotePlayerManager. Player data lives in a name-keyed dictionary,
 * and a separate name list, sorted by height or by name, is the ListView's item source. Data and
 * sort changes only set a dirty flag, and Update re-sorts once in a later frame after the UI has
 * loaded. After each sort, the highlighted row index is worked out again from the manager's
 * selected name. Choosing a row moves the free camera to that player, and pressing the selected
 * row again clears the selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using FFSPeak.CameraSystem;
using FFSPeak.RemotePlayers;
using Photon.Pun;
using UnityEngine;
using UnityEngine.UIElements;
using Object = UnityEngine.Object;

namespace FFSPeak.UI
{
    public class PlayerListUI : MonoBehaviour
    {
    private UIDocument uiDocument;
    private VisualElement root;
    private PanelSettings panelSettings;
    private Button sortButton;
    private Button freezeButton;
    private ListView playersListView;
    private VisualTreeAsset entryTemplate;
    /// <summary>
    /// Dirty flag set by data, removal and sort changes; Update consumes it, so several changes in
    /// one frame cost a single sort.
    /// </summary>
    private bool needsRefresh;
    /// <summary>
    /// Set only at the end of a successful LoadUIFromAssetBundle; until then Update leaves
    /// needsRefresh pending.
    /// </summary>
    private bool isUiLoaded;
        /// <summary>
        /// Alt-drag state for the scrollbar thumb: the pointer Y and the scroller value captured at
        /// pointer-down, plus whether a drag is active.
        /// </summary>
        private float startMouseY;
        private float startValue;
        private bool dragging;
        /// <summary>
        /// Position of the selected player in sortedPlayerNames, or -1 when nothing is selected or
        /// the name is not listed; recomputed by UpdateSelectedPlayerIndex.
        /// </summary>
        private int selectedPlayerIndex = -1;
    /// <summary>
    /// Written by the root's mouse enter/leave handlers and by wheel events on the list; static so
    /// other code can read it without a reference to this component.
    /// </summary>
    public static bool IsPointerOverPlayerListUI { get; private set; }

        /// <summary>
        /// playersByName holds the player data; sortedPlayerNames is the very list assigned as the
        /// ListView's itemsSource, so it is cleared and refilled in place rather than replaced.
        /// </summary>
        private readonly Dictionary<string, RemotePlayerData> playersByName = new();
        private readonly List<string> sortedPlayerNames = new();
        /// <summary>
        /// One-element array reused for SetSelectionWithoutNotify so that a refresh does not
        /// allocate.
        /// </summary>
        private int[] cachedSelectionArray = new int[1];

        private ManualLogSource Logger => Plugin.Logger;
        public SortMode CurrentSortMode { get; private set; }



        /// <summary>
        /// When a level loads, the freeze button label is resynced with the current input state,
        /// and a change of the manager's selection recomputes the highlighted row.
        /// </summary>
        protected void Start()
        {
            Plugin.LevelLoaded += OnLevelLoaded;
            RemotePlayerManager.Instance.OnSelectedPlayerChanged += OnManagerSelectedPlayerChanged;
        }

        private void OnLevelLoaded(string levelName)
        {
            SetFreezeButtonState(InputManager.PlayersInputsEnabled);
        }

        private void OnManagerSelectedPlayerChanged(string playerName)
        {
            Logger.LogInfo($"RemotePlayerManager selected player changed: {playerName}");
            UpdateSelectedPlayerIndex();
        }

        /// <summary>
        /// The ListView needs a Rebuild here because its item source has just been emptied.
        /// </summary>
        public void ClearAllPlayers()
        {
            playersByName.Clear();
            sortedPlayerNames.Clear();
            selectedPlayerIndex = -1;
            if (playersListView != null)
            {
                playersListView.Rebuild();
            }
            Plugin.Logger.LogInfo("Cleared all players from PlayerListUI");
        }

        public void Hide()
        {
            if (root != null)
            {
                root.style.display = DisplayStyle.None;
            }
        }

        public void Initialize()
        {
            LoadUIFromAssetBundle();
            Logger.LogMessage("PlayerListUI initialized");
            if (Plugin.IsPlayer)
            {
                Hide();
            }
        }

        /// <summary>
        /// Unknown names do nothing; removing the selected player also clears the manager's
        /// selection.
        /// </summary>
        public void RemovePlayer(string playerName)
        {
            if (playersByName.Remove(playerName))
            {
                if (RemotePlayerManager.Instance?.SelectedPlayerName == playerName)
                {
                    RemotePlayerManager.Instance.SelectedPlayerName = null;
                }
                needsRefresh = true;
            }
        }

        public void SelectNextPlayer()
        {
            if (sortedPlayerNames.Count == 0)
            {
                return;
            }
            // With 3 names, index 2 wraps to (2+1)%3 = 0, and with no selection (-1) it goes to 0.
            int nextIndex = (selectedPlayerIndex + 1) % sortedPlayerNames.Count;
            SelectPlayerByIndex(nextIndex);
        }

        public void SelectPreviousPlayer()
        {
            if (sortedPlayerNames.Count == 0)
            {
                return;
            }
            // Adding Count keeps the operand non-negative: with 3 names, index 0 gives (0-1+3)%3 =
            // 2, and -1 gives 1.
            int previousIndex = (selectedPlayerIndex - 1 + sortedPlayerNames.Count) % sortedPlayerNames.Count;
            SelectPlayerByIndex(previousIndex);
        }

        public void Show()
        {
            if (root != null)
            {
                root.style.display = DisplayStyle.Flex;
            }
        }

        public void ToggleSortMode()
        {
            Plugin.Logger.LogInfo($"Toggling sort mode. Current mode: {CurrentSortMode}");
            // Only two modes alternate; the header text changes now, while the list is re-sorted
            // on the next Update.
            CurrentSortMode = CurrentSortMode == SortMode.HeightDescending ? SortMode.NameAscending : SortMode.HeightDescending;
            UpdateHeader();
            needsRefresh = true;
        }

        public void UpdatePlayerData(RemotePlayerData remotePlayerData)
        {
            string playerName = remotePlayerData.PlayerName;
            // An existing entry with the same name is overwritten, so repeated updates never
            // duplicate a row.
            playersByName[playerName] = remotePlayerData;
            needsRefresh = true;
        }

        protected void Update()
        {
            if (needsRefresh && isUiLoaded)
            {
                RefreshSortedPlayers();
                needsRefresh = false;
            }
        }

        private void RefreshSortedPlayers()
        {
            // The name list is rebuilt from the dictionary keys on every refresh, so added and
            // removed players show up here.
            sortedPlayerNames.Clear();
            sortedPlayerNames.AddRange(playersByName.Keys);

            if (CurrentSortMode == SortMode.HeightDescending)
            {
                sortedPlayerNames.Sort((a, b) => CompareByHeight(a, b));
            }
            else
            {
                sortedPlayerNames.Sort((a, b) => CompareByName(a, b));
            }
            // Must run after sorting, because the selected name's position may have moved; it also
            // redraws the old and new highlighted rows.
            UpdateSelectedPlayerIndex();
            playersListView?.RefreshItems();
            // Re-applies the highlight without raising selectionChanged, which would route into
            // OnPlayerClicked and move the camera again or toggle the selection off.
            if (playersListView != null && selectedPlayerIndex >= 0 && selectedPlayerIndex < sortedPlayerNames.Count)
            {
                cachedSelectionArray[0] = selectedPlayerIndex;
                playersListView.SetSelectionWithoutNotify(cachedSelectionArray);
            }
        }

        /// <summary>
        /// Highest first, because b is compared against a; for example, heights 12.5 and 30 put the
        /// 30 first. Names with no entry count as float.MinValue and sink to the bottom, and equal
        /// heights fall back to a case-insensitive name order so ties keep a fixed order.
        /// </summary>
        private int CompareByHeight(string a, string b)
        {
            float heightA = playersByName.TryGetValue(a, out var dataA) ? dataA.CurrentHeight : float.MinValue;
            float heightB = playersByName.TryGetValue(b, out var dataB) ? dataB.CurrentHeight : float.MinValue;
            int heightComparison = heightB.CompareTo(heightA);
            if (heightComparison == 0)
            {
                return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            }
            return heightComparison;
        }

        private int CompareByName(string a, string b)
        {
            // Ordinal and case-insensitive, so "alice" sorts before "Bob".
            return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any exception during setup is logged, and isUiLoaded then stays false, so Update never
        /// refreshes the list.
        /// </summary>
        private void LoadUIFromAssetBundle()
        {
            try
            {
                var asset = Plugin.FfsPeakAssets.LoadAsset<VisualTreeAsset>("Assets/FFSPeak/PlayerList.uxml");
                entryTemplate = Plugin.FfsPeakAssets.LoadAsset<VisualTreeAsset>("Assets/FFSPeak/PlayerListEntry.uxml");

                // Load PanelSettings - REQUIRED for runtime UIDocument
                panelSettings = Plugin.FfsPeakAssets.LoadAsset<PanelSettings>("Assets/FFSPeak/PanelSettings.asset");
                var themeStyleSheet = Plugin.FfsPeakAssets.LoadAsset<ThemeStyleSheet>("Assets/FFSPeak/UnityDefaultRuntimeTheme.tss");
                // The theme is attached only when both assets loaded.
                if (panelSettings != null && themeStyleSheet != null)
                {
                    panelSettings.themeStyleSheet = themeStyleSheet;
                }

                uiDocument = gameObject.AddComponent<UIDocument>();
                uiDocument.panelSettings = panelSettings;
                uiDocument.visualTreeAsset = asset;
                // A sorting order of 100 draws this panel above panels that have a lower order.
                uiDocument.sortingOrder = 100f;
                root = uiDocument.rootVisualElement;
                // Registered for the trickle-down phase so the root sees these events even when
                // they are aimed at child elements.
                root.RegisterCallback<MouseEnterEvent>(OnMouseEnterPlayerList, TrickleDown.TrickleDown);
                root.RegisterCallback<MouseLeaveEvent>(OnMouseLeavePlayerList, TrickleDown.TrickleDown);
                sortButton = root.Q<Button>("SortButton");
                freezeButton = root.Q<Button>("Freeze");
                playersListView = root.Q<ListView>("PlayersList");
                // Stopping the wheel event here keeps it from bubbling to ancestors of the list.
                playersListView.RegisterCallback<WheelEvent>(OnPlayerListWheel);
                if (sortButton != null)
                {
                    sortButton.RegisterCallback<ClickEvent>(evt =>
                    {
                        // StopPropagation keeps the click from reaching parent elements.
                        evt.StopPropagation();
                        ToggleSortMode();
                    });
                }
                if (freezeButton != null)
                {
                    freezeButton.RegisterCallback<ClickEvent>(evt =>
                    {
                        evt.StopPropagation();
                        ToggleFreeze();
                    });
                }

                if (playersListView != null)
                {
                    playersListView.selectionType = SelectionType.Single;
                    // Because the item source is the same list that RefreshSortedPlayers reorders,
                    // RefreshItems shows the new order, and the selection handler receives name
                    // strings.
                    playersListView.itemsSource = sortedPlayerNames;
                    playersListView.makeItem = MakeListItem;
                    playersListView.bindItem = BindListItem;
                    playersListView.selectionChanged += OnSelectionChanged;
                    // Trickle-down lets this handler see a press before handlers on the row
                    // elements inside the list.
                    playersListView.RegisterCallback<PointerDownEvent>(OnPlayerListPointerDown, TrickleDown.TrickleDown);

                    // Set up draggable scrollbar
                    var listScroller = playersListView.Q<Scroller>();
                    // The element named "unity-dragger" is the scroller's thumb.
                    var scrollerDragger = listScroller.Q("unity-dragger");
                    scrollerDragger.RegisterCallback<PointerDownEvent>(evt =>
                    {
                        // Only an alt plus left-button press starts this custom drag; other
                        // presses are left to the scroller's own handling.
                        if (evt.altKey && evt.button == 0)
                        {
                            dragging = true;
                            startMouseY = evt.position.y;
                            startValue = listScroller.value;
                            // Capturing the pointer keeps move and up events coming while the
                            // pointer is off the thumb.
                            scrollerDragger.CapturePointer(evt.pointerId);
                            evt.StopPropagation();
                        }
                    });
                    scrollerDragger.RegisterCallback<PointerMoveEvent>(evt =>
                    {
                        if (dragging && scrollerDragger.HasPointerCapture(evt.pointerId))
                        {
                            float mouseYDelta = evt.position.y - startMouseY;
                            // Pixels map to scroll value over the free track: a 250 px scroller
                            // with a 50 px thumb leaves 200 px, so a range of 0–400 gives 2 units
                            // per pixel and a 30 px drag adds 60. The positive-height check avoids
                            // dividing by zero when the thumb fills the scroller.
                            float scrollerTrackHeight = listScroller.layout.height - scrollerDragger.layout.height;
                            float totalRange = listScroller.highValue - listScroller.lowValue;
                            if (scrollerTrackHeight > 0)
                            {
                                float valueDelta = mouseYDelta * (totalRange / scrollerTrackHeight);
                                listScroller.value = Mathf.Clamp(startValue + valueDelta, listScroller.lowValue, listScroller.highValue);
                            }
                        }
                    });
                    scrollerDragger.RegisterCallback<PointerUpEvent>(evt =>
                    {
                        if (dragging)
                        {
                            dragging = false;
                            scrollerDragger.ReleasePointer(evt.pointerId);
                        }
                    });
                }
                UpdateHeader();
                needsRefresh = true;
                // Set last so that Update refreshes only once every callback and binding is in
                // place.
                isUiLoaded = true;
                Logger.LogInfo("Created PlayerListUI from UXML");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Error loading PlayerList UI from asset bundle: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private void SetFreezeButtonState(bool inputsEnabled)
        {
            // Returns early until the map scene is ready. The label names the action the next
            // press will take.
            if (!Plugin.MapSceneReady)
            {
                return;
            }
            Plugin.Logger.LogInfo($"Setting pause button state. Inputs enabled: {inputsEnabled}");
            if (freezeButton != null)
            {
                freezeButton.text = inputsEnabled ? "Pause" : "Start/Resume";
            }
        }

        private void ToggleFreeze()
        {
            if (!Plugin.MapSceneReady)
            {
                return;
            }
            // Freezing happens at once, while resuming goes through the countdown coroutine. The
            // label shows the enabled state as soon as the countdown starts.
            if (InputManager.PlayersInputsEnabled)
            {
                InputManager.FreezePlayers();
                SetFreezeButtonState(false);
            }
            else
            {
                StartCoroutine(InputManager.UnfreezeCountdown());
                SetFreezeButtonState(true);
            }
        }

        private VisualElement MakeListItem()
        {
            var item = new PlayerListItem(entryTemplate);
            // userData links the row's root element back to its PlayerListItem, which BindListItem
            // and TryGetClickedPlayerName rely on.
            item.Root.userData = item;
            return item.Root;
        }

        /// <summary>
        /// Rows with an out-of-range index, an element not made by MakeListItem, or a name missing
        /// from the dictionary are left unbound. Rank is one-based, and the highlight follows the
        /// manager's selected name.
        /// </summary>
        private void BindListItem(VisualElement element, int index)
        {
            if (index < 0 || index >= sortedPlayerNames.Count)
            {
                return;
            }
            if (element.userData is not PlayerListItem li)
            {
                return;
            }
            
            string playerName = sortedPlayerNames[index];
            if (!playersByName.TryGetValue(playerName, out var player))
            {
                return;
            }
            li.Bind(playerName, index + 1, player, RemotePlayerManager.Instance?.SelectedPlayerName == playerName);
        }


        private void OnSelectionChanged(IEnumerable<object> selected)
        {
            Plugin.Logger.LogInfo($"ListView selection changed. Selected : {selected.FirstOrDefault()} index: {playersListView.selectedIndex}");
            // Items are entries of sortedPlayerNames, so the first selected item is a player name.
            var clickedPlayer = selected.FirstOrDefault() as string;
            if (!string.IsNullOrEmpty(clickedPlayer))
            {
                OnPlayerClicked(clickedPlayer);
            }
        }

        /// <summary>
        /// Selecting the already-selected name clears the selection instead; otherwise the name
        /// becomes the manager's selection and the free camera is placed near that player.
        /// </summary>
        private void OnPlayerClicked(string playerName)
        {
            Logger.LogInfo($"PlayerListUI: Player clicked: {playerName}. Current selected player: {RemotePlayerManager.Instance?.SelectedPlayerName} ");
            // Toggle selection: deselect if already selected, otherwise select
            if (RemotePlayerManager.Instance?.SelectedPlayerName == playerName)
            {
                // Deselect the player
                RemotePlayerManager.Instance.SelectedPlayerName = null;
                
                // Clear the selection in the list view
                playersListView.SetSelectionWithoutNotify(new int[0]);
                return;
            }
            // Set the selected player in RemotePlayerManager
            RemotePlayerManager.Instance.SelectedPlayerName = playerName;

            // Teleport free cam to the player
            var player = RemotePlayerManager.Instance.GetPlayer(playerName);
            Logger.LogMessage($"Teleporting to player: {playerName}");
            
            if (FreeCam.Instance != null && FreeCam.Instance.gameObject != null)
            {
                // Compute desired camera position
                Vector3 targetCameraPosition;
                
                if (player?.VisualPlayer != null)
                {
                    // Use actual PlayerModelTransform for accurate positioning
                    Transform modelTransform = player.VisualPlayer.PlayerModelTransform;
                    // Placed 3 units along the model's up and 3 units behind its forward
                    // direction, then turned to face the model.
                    targetCameraPosition = modelTransform.position + modelTransform.up * 3f - modelTransform.forward * 3f;
                    
                    // Set camera position and rotation
                    FreeCam.Instance.CameraPosition = targetCameraPosition;
                    FreeCam.Instance.LookAt(modelTransform.position, true);
                    
                    Logger.LogInfo($"Teleported to {targetCameraPosition} (relative to VisualPlayer)");
                }
                else
                {
                    // Fallback to RemotePlayerData position
                    Vector3 targetPlayerPosition = player?.Position ?? Vector3.zero;
                    Vector3 lookOffset = new Vector3(0, 2f, -3f);
                    targetCameraPosition = targetPlayerPosition + lookOffset;
                    
                    FreeCam.Instance.CameraPosition = targetCameraPosition;
                    FreeCam.Instance.LookAt(targetPlayerPosition, true);
                    
                    Logger.LogInfo($"Teleported to {targetCameraPosition} (world offset)");
                }
                
                // Reset camera velocities
                FreeCam.Instance.Velocity = Vector3.zero;
                FreeCam.Instance.LookVelocity = Vector2.zero;
            }
            else
            {
                Logger.LogWarning("FreeCam instance not available for teleport");
            }
        }

        protected void UpdateSelectedPlayerIndex()
        {
            // The old row is redrawn before the index changes, so it loses its highlight; IndexOf
            // gives -1 for a name not in the list, and RefreshSelectionItem ignores that.
            RefreshSelectionItem(selectedPlayerIndex);
            if (string.IsNullOrEmpty(RemotePlayerManager.Instance?.SelectedPlayerName))
            {
                selectedPlayerIndex = -1;
                return;
            }
            selectedPlayerIndex = sortedPlayerNames.IndexOf(RemotePlayerManager.Instance?.SelectedPlayerName!);

            RefreshSelectionItem(selectedPlayerIndex);
        }

        /// <summary>
        /// Setting selectedIndex goes through the ListView's selection notification to
        /// OnSelectionChanged. Indices outside the list do nothing.
        /// </summary>
        public void SelectPlayerByIndex(int index)
        {
            if (index < 0 || index >= sortedPlayerNames.Count)
            {
                return;
            }
            playersListView.selectedIndex = index;
        }

        private void UpdateHeader()
        {
            if (sortButton != null)
            {
                sortButton.text = CurrentSortMode == SortMode.HeightDescending ? "Players (by Height) ▼" : "Players (by Name) ▲";
            }
        }

        private void OnMouseEnterPlayerList(MouseEnterEvent evt)
        {
            IsPointerOverPlayerListUI = true;
        }

        private void OnMouseLeavePlayerList(MouseLeaveEvent evt)
        {
            if (evt.target == root)
            {
                IsPointerOverPlayerListUI = false;
            }
        }

        private void OnPlayerListWheel(WheelEvent evt)
        {
            IsPointerOverPlayerListUI = true;
            evt.StopPropagation();
        }

        /// <summary>
        /// Handles a press on the row that is already selected: the selection is cleared in the
        /// manager and in the list, and the event is stopped there. Presses inside the scroller and
        /// on other players' rows pass through unchanged.
        /// </summary>
        private void OnPlayerListPointerDown(PointerDownEvent evt)
        {
            if (playersListView == null)
            {
                return;
            }
            
            Debug.Log($"Clicked : {evt.target} - {evt.currentTarget} at position {evt.position}");

            
            var target = evt.target as VisualElement;
            if (target?.GetFirstAncestorOfType<Scroller>() != null)
            {
                return;
            }
            if (!TryGetClickedPlayerName(target, out var clickedPlayer))
            {
                return;
            }
            if (!string.Equals(clickedPlayer, RemotePlayerManager.Instance?.SelectedPlayerName, StringComparison.Ordinal))
            {
                return;
            }
            RemotePlayerManager.Instance.SelectedPlayerName = null;
            playersListView.SetSelectionWithoutNotify(new int[0]);
            evt.StopImmediatePropagation();
        }

        /// <summary>
        /// The press target may be a label inside a row, so parents are walked up to the first
        /// element whose userData is a PlayerListItem with a non-empty name.
        /// </summary>
        private static bool TryGetClickedPlayerName(VisualElement start, out string playerName)
        {
            playerName = null;
            VisualElement current = start;

            // Walk up until we find the item root that has userData = PlayerListItem
            while (current != null)
            {
                if (current.userData is PlayerListItem li && !string.IsNullOrEmpty(li.PlayerName))
                {
                    playerName = li.PlayerName;
                    return true;
                }

                current = current.parent;
            }

            return false;
        }

        private void RefreshSelectionItem(int index)
        {
            if (playersListView == null)
            {
                return;
            }
            // Indices of -1 or past the end are skipped, so callers can pass a stale or missing
            // index.
            if (index < 0 || index >= sortedPlayerNames.Count)
            {
                return;
            }
            playersListView.RefreshItem(index);
        }

        protected void OnDestroy()
        {
            // Cleared so that a true value does not outlive the panel.
            IsPointerOverPlayerListUI = false;
            Plugin.LevelLoaded -= OnLevelLoaded;
            if (RemotePlayerManager.Instance != null)
            {
                RemotePlayerManager.Instance.OnSelectedPlayerChanged -= OnManagerSelectedPlayerChanged;
            }
            if (root != null)
            {
                root.UnregisterCallback<MouseEnterEvent>(OnMouseEnterPlayerList, TrickleDown.TrickleDown);
                root.UnregisterCallback<MouseLeaveEvent>(OnMouseLeavePlayerList, TrickleDown.TrickleDown);
            }
            playersListView?.UnregisterCallback<WheelEvent>(OnPlayerListWheel);
            playersListView?.UnregisterCallback<PointerDownEvent>(OnPlayerListPointerDown, TrickleDown.TrickleDown);
            if (sortButton != null)
            {
                sortButton.clicked -= ToggleSortMode;
            }
            if (playersListView != null)
            {
                playersListView.selectionChanged -= OnSelectionChanged;
            }
        }

        /// <summary>
        /// Looks only at the ListView's direct children for one whose userData is a PlayerListItem
        /// with a matching name, and returns null if none match.
        /// </summary>
        protected PlayerListItem GetPlayerListItemByName(string playerName)
        {
            if (playersListView == null)
            {
                return null;
            }

            foreach (VisualElement item in playersListView.Children())
            {
                if (item.userData is PlayerListItem li && li.PlayerName == playerName)
                {
                    return li;
                }
            }

            return null;
        }

        /// <summary>
        /// Rebinds the visible rows without re-sorting.
        /// </summary>
        public void ForceRefreshPlayerItem()
        {
            playersListView?.RefreshItems();
        }
    }
}
