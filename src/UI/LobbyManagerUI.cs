/*
 * Builds an admin lobby panel from a UXML layout in the plugin's asset bundle, centers it on
 * screen and keeps it hidden until Show or Toggle is called. Callbacks bound once after loading
 * turn operator input into admin commands, join requests and spawn-data uploads or deletions sent
 * through NetworkManager.ObserverNetworkManager. Server state arrives through the WebSocket
 * client's lobby-info subscription. Register sets that subscription up once the client is
 * connected, and Unregister tears it down. Each update rebuilds the lobby set, the selected lobby
 * snapshot and a per-level spawn-data cache, and these drive the dropdowns and the status text. A
 * separate create-lobby dialog receives the same lobby set and reports new codes back through a
 * callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using FFSPeak.CameraSystem;
using FFSPeak.Items;
using FFSPeak.Network;
using FFSPeak.Patches;
using FFSPeak.UI.EventFeed;
using UnityEngine;
using UnityEngine.UIElements;
using Zorro.Core;
using Cursor = UnityEngine.Cursor;

namespace FFSPeak.UI
{
    public class LobbyManagerUI : MonoBehaviour
    {
        // UI Components
        private UIDocument uiDocument;
        /// <summary>
        /// Root of the loaded visual tree. It stays null if loading the bundle assets throws, which
        /// is why UpdateVisibility checks it before touching its style.
        /// </summary>
        private VisualElement root;
        /// <summary>
        /// Loaded once from the bundle, then reused for the create-lobby dialog so both panels
        /// render with the same settings and theme.
        /// </summary>
        private PanelSettings panelSettings;

        // Lobby Controls
        private DropdownField lobbiesDropdown;
        private Button newLobbyButton;
        private Button deleteLobbyButton;
        private Button joinButton;
        private Button joinNoSpawnButton;
        private DropdownField levelDropdown;
        private TextField playerLimitField;
        private TextField currentPlayersField;
        private TextField timeLimitField;
        private Toggle freezeToggle;
        private Button kickPlayersButton;
        /// <summary>
        /// Lobby codes known to this panel. It is the single source for the lobbies dropdown
        /// choices and is handed to the create-lobby dialog both on Initialize and on every
        /// RefreshLobbyList.
        /// </summary>
        private HashSet<string> allLobbies = new();
        private Toggle spawnDataToggle;
        /// <summary>
        /// Keyed by the level number parsed from a "Level_N" name. A missing key and a false value
        /// both mean no spawn data for that level.
        /// </summary>
        private Dictionary<int, bool> spawnDataAvailable = new();
        /// <summary>
        /// Maps a level scene name to its parsed number, for example "Level_3" to 3. It is filled
        /// only for names whose suffix parses as an integer.
        /// </summary>
        private Dictionary<string, int> sceneNameToIndex = new();
        private TextField stateField;

        // Lobby Start Controls
        private Button startButton;

        // Password fields
        private Foldout foldout;
        private TextField passwordField;
        private Toggle showPasswordToggle;

        // Spawn data controls
        private DropdownField spawnDataDropdown;
        private Button sendSpawnDataButton;
        private DropdownField levelClearDropdown;
        private Button clearSpawnDataButton;

        // Create lobby dialog
        private CreateLobbyUI createLobbyDialog;
        /// <summary>
        /// Last lobby-info snapshot from the server. While it is null, OnLobbySelectionChanged only
        /// updates button states and never fills the settings fields.
        /// </summary>
        private LobbyInfoDTO currentLobbyInfo;
        private LobbyDTO currentLobby;

        // State Management
        private bool isVisible;
        /// <summary>
        /// True while a Register coroutine is waiting for the client to connect. Show checks it so
        /// that opening the panel repeatedly does not start a second waiting coroutine.
        /// </summary>
        private bool isWaitingToRegister;

        // Level tracking
        private int currentLevelIndex = -1;
        /// <summary>
        /// Found once in Awake. Update assumes it is non-null whenever the panel is visible,
        /// because it reads cursorOpen from it every frame.
        /// </summary>
        private CursorAnimation cursorAnimation;

        /// <summary>
        /// Builds the UI first, so that the later SetEnabled and UpdateVisibility calls act on a
        /// loaded root. Disabling the component stops Unity from calling Update until Show enables
        /// it again.
        /// </summary>
        protected void Awake()
        {
            LoadUIFromAssetBundle();
            isVisible = false;
            SetEnabled(false); // Start disabled
            UpdateVisibility();
            cursorAnimation = FindFirstObjectByType<CursorAnimation>();
            Plugin.Logger.LogMessage("LobbyManagerUI Awake completed and hidden");
        }

        /// <summary>
        /// Loads the layout, panel settings and theme, creates the UIDocument and then binds every
        /// control. Any exception is logged and swallowed, leaving the panel partly built instead
        /// of failing Awake.
        /// </summary>
        private void LoadUIFromAssetBundle()
        {
            try
            {
                // Load the UXML from asset bundle
                var uxmlAsset =
                    Plugin.FfsPeakAssets.LoadAsset<VisualTreeAsset>("Assets/FFSPeak/LobbyManager.uxml");

                // Load the PanelSettings from bundle
                panelSettings =
                    Plugin.FfsPeakAssets.LoadAsset<PanelSettings>("Assets/FFSPeak/PanelSettings.asset");

                // Try to load and apply theme stylesheet to the PanelSettings
                ThemeStyleSheet themeStyleSheet =
                    Plugin.FfsPeakAssets.LoadAsset<ThemeStyleSheet>(
                        "Assets/FFSPeak/UnityDefaultRuntimeTheme.tss");

                // The theme is applied only when both assets loaded. Otherwise each missing one is
                // reported separately, and the panel still renders with whatever settings exist.
                if (panelSettings != null && themeStyleSheet != null)
                {
                    panelSettings.themeStyleSheet = themeStyleSheet;
                    Plugin.Logger.LogInfo("Applied theme stylesheet to PanelSettings");
                }
                else
                {
                    if (panelSettings == null)
                        Plugin.Logger.LogWarning("PanelSettings.asset not found in bundle");
                    if (themeStyleSheet == null)
                        Plugin.Logger.LogWarning("UnityDefaultRuntimeTheme.tss not found in bundle");
                }

                // Create UI components
                uiDocument = gameObject.AddComponent<UIDocument>();
                uiDocument.panelSettings = panelSettings;
                uiDocument.visualTreeAsset = uxmlAsset;
                // A sorting order of 100 draws this panel above panels that use a lower sorting
                // order.
                uiDocument.sortingOrder = 100;

                // Setup root element
                root = uiDocument.rootVisualElement;

                // Center on screen
                root.style.position = Position.Absolute;
                // Placing the top-left corner at 50%/50% and then translating by -50% of the
                // element's own size puts the element's center at the screen center, whatever its
                // size.
                root.style.left = new Length(50, LengthUnit.Percent);
                root.style.top = new Length(50, LengthUnit.Percent);
                root.style.translate = new StyleTranslate(new Translate(new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent)));

                // Bind event handlers
                BindUIElements();

                // Initialize create lobby dialog
                InitializeCreateLobbyDialog();

                Plugin.Logger.LogInfo("UI created successfully from UXML");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error loading UI from asset bundle: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Creates the dialog on its own GameObject. It is hidden immediately, so only one of the
        /// two panels is on screen when this one is shown.
        /// </summary>
        private void InitializeCreateLobbyDialog()
        {
            // Create new GameObject for dialog
            var dialogObject = new GameObject("CreateLobbyDialog");
            // Parenting to this object's parent makes the dialog a sibling instead of a child.
            dialogObject.transform.SetParent(transform.parent); // Make it a sibling

            // Add component
            createLobbyDialog = dialogObject.AddComponent<CreateLobbyUI>();
            // Passes the lobby set and OnLobbyCreated, so a code created in the dialog flows back
            // into this panel's dropdown.
            createLobbyDialog.Initialize(this, panelSettings, allLobbies, OnLobbyCreated);
            createLobbyDialog.Hide();

            Plugin.Logger.LogInfo("CreateLobby dialog initialized");
        }

        /// <summary>
        /// Unity calls this only while the component is enabled, and the isVisible check adds a
        /// second gate. While shown, it re-applies the open cursor every frame and marks the
        /// CursorHandler as a menu scene.
        /// </summary>
        public void Update()
        {
            if (isVisible)
            {
                // The hotspot is written through FreeCam.cursorHotspotField and then read back
                // through the same field, so the value passed to SetCursor is the one just stored:
                // (32, 0).
                FreeCam.cursorHotspotField.SetValue(cursorAnimation,
                    new Vector2(32, 0));
                Cursor.SetCursor(cursorAnimation.cursorOpen,
                    (Vector2)FreeCam.cursorHotspotField.GetValue(cursorAnimation), CursorMode.Auto);
                Zorro.Core.Singleton<CursorHandler>.Instance.isMenuScene = true;
            }
        }


        /// <summary>
        /// Adds the new code, rebuilds the choices and then selects it. Assigning a different value
        /// to the dropdown fires its value-changed callback, so OnLobbySelectionChanged runs for
        /// the new lobby.
        /// </summary>
        private void OnLobbyCreated(string lobbyCode)
        {
            Plugin.Logger.LogInfo($"Lobby created callback: {lobbyCode}");

            // Add to list and refresh
            allLobbies.Add(lobbyCode);
            RefreshLobbyList();

            // Select the newly created lobby
            if (lobbiesDropdown != null)
                lobbiesDropdown.value = lobbyCode;
        }

        /// <summary>
        /// Rebuilds the choices sorted by code and keeps a valid selection. The current value wins
        /// if it is still known, then Plugin.LobbyCode, then the first sorted code. Example: with
        /// lobbies {"B","A"}, no selection and no plugin code, the choices become [A, B] and A is
        /// selected.
        /// </summary>
        private void RefreshLobbyList()
        {
            if (lobbiesDropdown == null) return;

            // Remember current selection before updating
            string currentValue = lobbiesDropdown.value;

            // Update dropdown options
            lobbiesDropdown.choices = allLobbies.OrderBy((x) => x).ToList();

            // Restore selection or pick appropriate one
            if (!string.IsNullOrEmpty(currentValue) && allLobbies.Contains(currentValue))
            {
                // Keep current selection if it still exists
                lobbiesDropdown.value = currentValue;
            }
            else
            {
                // Fallback for a first fill or for a selected code that was removed from the set.
                string current = Plugin.LobbyCode;
                if (!string.IsNullOrEmpty(current) && allLobbies.Contains(current))
                {
                    lobbiesDropdown.value = current;
                }
                else if (lobbiesDropdown.choices.Count > 0)
                {
                    lobbiesDropdown.value = lobbiesDropdown.choices.First();
                }
            }

            // Refresh dialog
            createLobbyDialog?.UpdateLobbyList(allLobbies);
        }


        /// <summary>
        /// Looks up every control by name and attaches the handlers. Each block checks for null, so
        /// a layout missing an element loses that feature instead of throwing.
        /// </summary>
        private void BindUIElements()
        {
            // Query UI elements
            lobbiesDropdown = root.Q<DropdownField>("Lobbies");
            newLobbyButton = root.Q<Button>("NewLobby");
            deleteLobbyButton = root.Q<Button>("DeleteLobby");
            joinButton = root.Q<Button>("Join");
            joinNoSpawnButton = root.Q<Button>("JoinNoSpawn");
            levelDropdown = root.Q<DropdownField>("Level");
            playerLimitField = root.Q<TextField>("PlayerLimit");
            currentPlayersField = root.Q<TextField>("CurrentPlayers");
            timeLimitField = root.Q<TextField>("TimeLimit");
            freezeToggle = root.Q<Toggle>("Freeze");
            kickPlayersButton = root.Q<Button>("Kick");
            // The name "SpawnData" is queried both as a Toggle and as a DropdownField. Q<T>
            // filters by type as well as name, so each field gets its own element.
            spawnDataToggle = root.Q<Toggle>("SpawnData");
            stateField = root.Q<TextField>("State");
            startButton = root.Q<Button>("Start");

            // Bind password fields
            foldout = root.Q<Foldout>("Foldout");
            passwordField = root.Q<TextField>("Password");
            showPasswordToggle = root.Q<Toggle>("ShowPassword");

            // Bind spawn data controls
            spawnDataDropdown = root.Q<DropdownField>("SpawnData");
            sendSpawnDataButton = root.Q<Button>("Send");
            levelClearDropdown = root.Q<DropdownField>("LevelClear");
            clearSpawnDataButton = root.Q<Button>("Clear");


            // Populate lobbies dropdown
            if (lobbiesDropdown != null)
            {
                // Seeds the set with the lobby the plugin already knows about, before the first
                // server lobby info arrives.
                string current = Plugin.LobbyCode;

                // Add current lobby code to the list if not already present
                if (!string.IsNullOrEmpty(current))
                {
                    allLobbies.Add(current);
                }

                RefreshLobbyList();
                // The callback is registered after the first RefreshLobbyList, so the initial
                // selection does not trigger OnLobbySelectionChanged.
                lobbiesDropdown.RegisterValueChangedCallback(evt => OnLobbySelectionChanged(evt.newValue));
            }

            // Populate level dropdown
            if (levelDropdown != null)
            {
                PopulateLevelDropdown();
                // Registered after PopulateLevelDropdown, so its default "No level set" value does
                // not trigger OnLevelChanged during setup.
                levelDropdown.RegisterValueChangedCallback(evt => OnLevelChanged(evt.newValue));
            }

            // Set default playerLimitField
            if (playerLimitField != null)
                playerLimitField.value = "-1";

            // Set default time limit
            if (timeLimitField != null)
                timeLimitField.value = "-1";

            // Kick button
            if (kickPlayersButton != null)
            {
                kickPlayersButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    KickPlayers();
                });
            }


            // Toggle the foldout on click of its header toggle
            if (foldout != null)
            {
                // Clicks on the foldout's header toggle flip the foldout's open state directly.
                // Stopping propagation keeps the click from also reaching parent elements.
                foldout.Q<Toggle>().RegisterCallback<ClickEvent>(evt =>
                {
                    foldout.value = !foldout.value;
                    evt.StopPropagation();
                });
            }


            // Show password toggle
            if (showPasswordToggle != null && passwordField != null)
            {
                showPasswordToggle.RegisterValueChangedCallback(evt =>
                {
                    // The password is masked when the toggle is off and shown in plain text when
                    // it is on.
                    passwordField.isPasswordField = !evt.newValue;
                });
            }

            // Spawn data dropdown
            if (spawnDataDropdown != null)
            {
                UpdateSpawnDataDropdown();
            }

            // Send spawn data button
            if (sendSpawnDataButton != null)
            {
                sendSpawnDataButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    OnSendSpawnData();
                });
            }

            // Clear spawn data button
            if (clearSpawnDataButton != null)
            {
                clearSpawnDataButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    OnClearSpawnData();
                });
            }

            // New button
            if (newLobbyButton != null)
            {
                newLobbyButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    OnNewLobby();
                });
            }

            if (deleteLobbyButton != null)
            {
                deleteLobbyButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    OnDeleteLobby();
                });
            }


            // Join button
            if (joinButton != null)
            {
                // The Join, Join-without-spawn and Start buttons start disabled and are enabled
                // only by OnLobbySelectionChanged once the dropdown has a selected index.
                joinButton.SetEnabled(false);
                joinButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    OnJoinClicked();
                });
            }

            if (joinNoSpawnButton != null)
            {
                joinNoSpawnButton.SetEnabled(false);
                joinNoSpawnButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    // The flag is cleared before joining, so the next map load skips item loading.
                    // The plain Join button leaves it untouched.
                    Plugin.LoadItemsOnNextMapLoad = false;
                    OnJoinClicked();
                });
            }

            // Start button
            if (startButton != null)
            {
                startButton.SetEnabled(false);
                startButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    OnStartClicked();
                });
            }

            // Check state of things in-game
            UpdateLobbyInfo();


            // Query foldout and spawn data elements again
            foldout = root.Q<Foldout>("Foldout");
            spawnDataDropdown = root.Q<DropdownField>("SpawnData");
            sendSpawnDataButton = root.Q<Button>("Send");
            levelClearDropdown = root.Q<DropdownField>("LevelClear");
            clearSpawnDataButton = root.Q<Button>("Clear");

            // Collapse it by default
            foldout.SetValueWithoutNotify(false);

            // Setup text field focus handling for input suppression
            playerLimitField?.RegisterCallback<FocusInEvent>(evt =>
            {
                // For the player-limit, time-limit and password fields, focusing a field sets
                // CharacterInputPatch.TextFieldFocused and losing focus clears it again.
                CharacterInputPatch.TextFieldFocused = true;
            });

            playerLimitField?.RegisterCallback<FocusOutEvent>(evt =>
            {
                CharacterInputPatch.TextFieldFocused = false;
            });

            timeLimitField?.RegisterCallback<FocusInEvent>(evt =>
            {
                CharacterInputPatch.TextFieldFocused = true;
            });

            timeLimitField?.RegisterCallback<FocusOutEvent>(evt =>
            {
                CharacterInputPatch.TextFieldFocused = false;
            });

            passwordField?.RegisterCallback<FocusInEvent>(evt =>
            {
                CharacterInputPatch.TextFieldFocused = true;
            });

            passwordField?.RegisterCallback<FocusOutEvent>(evt =>
            {
                CharacterInputPatch.TextFieldFocused = false;
            });
        }

        /// <summary>
        /// The choices are the level names of locally loaded spawn files. It is re-run on every
        /// Show, so files added while the panel was hidden appear.
        /// </summary>
        private void UpdateSpawnDataDropdown()
        {
            var availableFiles = AutoLoadItems.GetLoadedLocalFileLevels();
            spawnDataDropdown.choices = availableFiles;
        }

        /// <summary>
        /// Sends a deletion for the chosen level in the selected lobby. The status text reports
        /// success at once, without waiting for any server reply.
        /// </summary>
        private void OnClearSpawnData()
        {
            if (levelClearDropdown != null && !string.IsNullOrEmpty(levelClearDropdown.value))
            {
                string levelName = levelClearDropdown.value;
                Plugin.Logger.LogMessage($"Clearing spawn data for {levelName}");
                // The lobby code may be null if the lobbies dropdown is missing; it is passed
                // through as is.
                NetworkManager.ObserverNetworkManager?.SendSpawnDataDelete(levelName, lobbiesDropdown?.value);
                stateField.value = $"Cleared spawn data for {levelName}";
            }
        }

        /// <summary>
        /// Uploads the chosen spawn file to the selected lobby. The dropdown value is a base file
        /// name, for example "Level_2" resolving to Level_2.json inside the FFSPeak folder under
        /// the BepInEx config path.
        /// </summary>
        private void OnSendSpawnData()
        {
            if (spawnDataDropdown != null && !string.IsNullOrEmpty(spawnDataDropdown.value))
            {
                string fileName = spawnDataDropdown.value;
                // Get file path
                string filePath = System.IO.Path.Combine(
                    System.IO.Path.Combine(Paths.ConfigPath, "FFSPeak"),
                    $"{fileName}.json");

                // A missing file is logged and shown as a red feed message for 3 seconds, and
                // nothing is sent.
                if (!File.Exists(filePath))
                {
                    Plugin.Logger.LogError($"Spawn data file not found: {filePath}");
                    Singleton<EventFeedUIManager>.Instance?.ShowMessage(new SimpleEventMessage(
                        $"File not found: {fileName}",
                        Color.red,
                        3.0f));
                    return;
                }

                // Read file
                byte[] fileData = File.ReadAllBytes(filePath);
                // The whole file is read into memory and sent as raw bytes, so the logged length
                // is exactly the upload size.
                Plugin.Logger.LogMessage($"Uploading spawn data for {fileName}: {fileData.Length} bytes");

                // Send to server
                NetworkManager.ObserverNetworkManager?.SendSpawnDataUpload(fileName, fileData, lobbiesDropdown?.value);
                Plugin.Logger.LogMessage($"Sending spawn data for {fileName}");
                stateField.value = $"Uploading spawn data for {fileName}...";
            }
        }

        /// <summary>
        /// Kicks every player from the selected lobby. AllPlayers is true, so the target name is
        /// left empty.
        /// </summary>
        private void KickPlayers()
        {
            var kick = new AdminPlayerKickDTO();
            kick.LobbyCode = lobbiesDropdown?.value;
            kick.TargetPlayerName = "";
            kick.AllPlayers = true;
            NetworkManager.ObserverNetworkManager.SendAdminPlayerCommand("kick", kick);
        }

        /// <summary>
        /// Rebuilds the level list from the MapBaker scene paths. Only scene names starting with
        /// "Level_" are kept, behind a fixed "No level set" entry at index 0, and the
        /// name-to-number map is refilled alongside.
        /// </summary>
        private void PopulateLevelDropdown()
        {
            if (levelDropdown == null) return;

            // Clear existing choices and mapping
            List<string> maps = new List<string>();
            sceneNameToIndex.Clear();


            // This entry always occupies index 0, which OnStartClicked relies on when it turns a
            // dropdown position into a level index.
            maps.Add("No level set");

            Plugin.Logger.LogInfo(
                string.Join(", ", SingletonAsset<MapBaker>.Instance.ScenePaths));
            // Find all loaded scenes that match the pattern Level_*
            for (int i = 0; i < SingletonAsset<MapBaker>.Instance.ScenePaths.Length; i++)
            {
                var scenePath = SingletonAsset<MapBaker>.Instance.ScenePaths[i];
                string sceneName = Path.GetFileNameWithoutExtension(scenePath);

                // Substring(6) skips the six characters of "Level_". "Level_4" maps to 4, while a
                // name whose suffix is not an integer still appears as a choice but gets no map
                // entry.
                if (sceneName.StartsWith("Level_"))
                {
                    maps.Add(sceneName);

                    // Extract the index from the scene name for lobby switching
                    if (int.TryParse(sceneName.Substring(6), out int index))
                    {
                        sceneNameToIndex[sceneName] = index;
                    }
                }
            }

            levelDropdown.choices = maps;
            // Resets both the dropdown and currentLevelIndex to the no-level state, so the status
            // text shows "No level selected" until a level is picked.
            levelDropdown.value = "No level set";
            currentLevelIndex = -1; // Special value

            // Also update the spawn level dropdown
            PopulateSpawnLevelDropdown();
        }

        /// <summary>
        /// Lists one "Level_N" entry per key marked true in the spawn-data cache. For example, keys
        /// 2 and 5 give Level_2 and Level_5.
        /// </summary>
        private void PopulateSpawnLevelDropdown()
        {
            if (levelClearDropdown != null)
            {
                // Show only levels that have spawn data
                levelClearDropdown.choices = spawnDataAvailable.Where(kv => kv.Value)
                    .Select(kv => $"Level_{kv.Key}").ToList();
            }
        }

        /// <summary>
        /// Converts the chosen name into currentLevelIndex and refreshes the spawn-data status. An
        /// unknown name only logs a warning and keeps the previous index.
        /// </summary>
        private void OnLevelChanged(string newValue)
        {
            if (newValue == "No level set")
            {
                currentLevelIndex = -1;
                UpdateSpawnDataStatus(-1);
            }
            else if (sceneNameToIndex.TryGetValue(newValue, out int index))
            {
                currentLevelIndex = index;
                UpdateSpawnDataStatus(index);
            }
            else
            {
                Plugin.Logger.LogWarning($"Unknown level selected: {newValue}");
            }
        }

        /// <summary>
        /// A negative index shows "No level selected" and leaves the toggle unchanged. Otherwise
        /// the toggle and text reflect the cache, and a level with no entry counts as having no
        /// data.
        /// </summary>
        private void UpdateSpawnDataStatus(int levelIndex)
        {
            if (levelIndex < 0)
            {
                if (stateField != null)
                    stateField.value = "No level selected";
                return;
            }

            // The dictionary is checked for the key before it is indexed, so an unknown level
            // reads as false instead of throwing.
            bool hasSpawnData = spawnDataAvailable != null &&
                                spawnDataAvailable.ContainsKey(levelIndex) &&
                                spawnDataAvailable[levelIndex];
            spawnDataToggle.SetValueWithoutNotify(hasSpawnData);

            string message = hasSpawnData
                ? "✓ Spawn data available"
                : "⚠ No spawn data - items won't load";

            if (stateField != null)
                stateField.value = message;
        }

        /// <summary>
        /// Only hides this panel; the component stays enabled and subscribed. With isVisible false,
        /// Update stops overriding the cursor while the dialog is open.
        /// </summary>
        private void OnNewLobby()
        {
            // Hide current UI and show dialog
            isVisible = false;
            UpdateVisibility();
            createLobbyDialog?.Show();
        }

        /// <summary>
        /// Makes the panel visible again without re-running the setup in Show, since that setup
        /// stayed active during OnNewLobby.
        /// </summary>
        public void OnCreateLobbyClosed()
        {
            // Re-enable and show this UI
            isVisible = true;
            UpdateVisibility();
        }


        /// <summary>
        /// Sends a delete command for the selected code. The local set is not changed here; the
        /// list updates from later server lobby info or from RemoveLobby.
        /// </summary>
        private void OnDeleteLobby()
        {
            if (lobbiesDropdown == null || string.IsNullOrEmpty(lobbiesDropdown.value))
            {
                Plugin.Logger.LogWarning("Cannot delete lobby: no lobby selected");
                return;
            }

            // Get lobby code from the selected dropdown entry
            string lobbyCode = lobbiesDropdown.value;

            Plugin.Logger.LogMessage($"Deleting lobby: {lobbyCode}");

            // Send to server via websocket
            var deletePacket = new DeleteLobbyDTO { LobbyCode = lobbyCode };
            NetworkManager.ObserverNetworkManager?.SendAdminCommand("delete_lobby", deletePacket);
        }

        /// <summary>
        /// Enables the action buttons, then copies the chosen lobby's server-side settings into the
        /// fields. Values are set without notification, so filling a field never triggers its own
        /// change handler.
        /// </summary>
        private void OnLobbySelectionChanged(string newLobbyCode)
        {
            if (string.IsNullOrEmpty(newLobbyCode))
                return;

            // The index is -1 when the value is not one of the choices, which keeps these buttons
            // disabled.
            startButton.SetEnabled(lobbiesDropdown != null && lobbiesDropdown.index >= 0);
            joinButton.SetEnabled(lobbiesDropdown != null && lobbiesDropdown.index >= 0);
            joinNoSpawnButton.SetEnabled(lobbiesDropdown != null && lobbiesDropdown.index >= 0);
            // Update lobby info if authenticated and lobby exists
            Plugin.Logger.LogMessage($"Lobby selected: {newLobbyCode}");
            Plugin.Logger.LogMessage($"Current lobby info: {currentLobbyInfo?.Lobbies?.Count} lobbies");
            // Without server lobby info there is nothing to copy, so only the button states
            // change.
            if (currentLobbyInfo == null) return;

            Plugin.Logger.LogMessage($"Current lobby info: {currentLobbyInfo.Lobbies?.Count} lobbies");
            Plugin.Logger.LogMessage(
                $"Looking for lobby code: {newLobbyCode}. Current lobby code : {currentLobby?.LobbyCode}");
            // Reselecting the lobby already loaded returns early, so values the operator has typed
            // into the fields are not overwritten.
            if (currentLobby != null &&
                currentLobby.LobbyCode == newLobbyCode)
            {
                return;
            }

            // Find lobby info that matches
            currentLobby =
                currentLobbyInfo.Lobbies.FirstOrDefault(l => l.LobbyCode == newLobbyCode);

            Plugin.Logger.LogMessage($"Current lobby updated: {currentLobby?.LobbyCode}");
            // Update UI from lobby info
            if (currentLobby != null &&
                currentLobby.CurrentLevel.HasValue &&
                currentLobby.CurrentLevel >= 0)
            {
                // A server level of 3 selects "Level_3" if that scene is in the list. A missing or
                // negative level falls back to index 0, "No level set".
                string levelName = $"Level_{currentLobby.CurrentLevel.Value}";
                if (levelDropdown.choices.Contains(levelName))
                {
                    levelDropdown.SetValueWithoutNotify(levelName);
                }
            }
            else
            {
                // Unlike the SetValueWithoutNotify branch, setting index fires the level
                // dropdown's change callback, so OnLevelChanged runs.
                levelDropdown.index = 0;
            }

            if (currentLobby == null) return;

            // Update lobby settings from current lobby info
            int limit = currentLobby.PlayerLimit ?? -1;
            playerLimitField.SetValueWithoutNotify(limit.ToString());
            currentPlayersField.SetValueWithoutNotify(currentLobby.PlayerCount.ToString());

            // Update time limit status
            float timeLimit = currentLobby.TimeLimit ?? -1f;
            // The server stores seconds and the field shows minutes: 300 shows as "5". A null or
            // non-positive limit shows as "-1".
            timeLimitField.SetValueWithoutNotify(timeLimit > 0
                ? (timeLimit / 60f).ToString()
                : "-1");

            freezeToggle.SetValueWithoutNotify(
                currentLobby.Freeze.HasValue &&
                currentLobby.Freeze.Value);
            passwordField.SetValueWithoutNotify(currentLobby.Password ?? "");

            // Refreshes the spawn-data cache and status for the lobby that was just loaded.
            UpdateSpanwData();
        }

        /// <summary>
        /// Rebuilds the spawn-data cache from the selected lobby's server level list, for example
        /// "Level_5" marks level 5 as available. The cache is cleared only when that list exists,
        /// so a lobby without the list keeps the previous entries.
        /// </summary>
        private void UpdateSpanwData()
        {
            // Update spawn data availability cache based on server SpawnDataLevels
            if (currentLobby?.SpawnDataLevels != null)
            {
                // Clearing first drops levels whose data was removed on the server since the last
                // update.
                spawnDataAvailable.Clear();
                foreach (string levelName in currentLobby.SpawnDataLevels)
                {
                    // Parse level index from level name (e.g., "Level_5" -> 5)
                    if (levelName.StartsWith("Level_") &&
                        int.TryParse(levelName.Substring(6), out int levelIndex))
                    {
                        spawnDataAvailable[levelIndex] = true;
                    }
                }
            }

            // Update spawn data status for the currently selected level
            OnLevelChanged(levelDropdown.value);
            // OnLevelChanged has just re-derived currentLevelIndex from the dropdown value, so
            // this status reflects the refreshed cache.
            UpdateSpawnDataStatus(currentLevelIndex);
        }

        /// <summary>
        /// Requests to join the selected lobby and waits for the server's load_level message to
        /// actually load the map.
        /// </summary>
        private void OnJoinClicked()
        {
            string lobbyCode = lobbiesDropdown?.value;
            if (string.IsNullOrEmpty(lobbyCode))
            {
                Plugin.Logger.LogWarning("Cannot join: no lobby selected");
                if (stateField != null)
                    stateField.value = "⚠ Please select a lobby";
                return;
            }

            // The handler is attached before the join is sent, so a quick load_level reply is not
            // missed.
            Plugin.Logger.LogInfo($"Joining lobby: {lobbyCode}");

            // Register for load_level confirmation
            ObserverNetworkManager.WsClient.WsClient.OnLoadLevel -= HandleLoadLevel;
            ObserverNetworkManager.WsClient.WsClient.OnLoadLevel += HandleLoadLevel;

            // Send join packet
            var joinPacket = new JoinLobbyDTO(lobbyCode, null);
            NetworkManager.ObserverNetworkManager?.SendJoinLobby(joinPacket);

            if (stateField != null)
                stateField.value = $"Joined lobby {lobbyCode}. Waiting for server command...";
        }

        /// <summary>
        /// Detaches itself first, so one join leads to at most one level load, then hands the level
        /// index and player limit to Plugin.HandleLoadLevel.
        /// </summary>
        private void HandleLoadLevel(LoadLevelDTO dTO)
        {
            ObserverNetworkManager.WsClient.WsClient.OnLoadLevel -= HandleLoadLevel;
            Plugin.HandleLoadLevel(dTO.LevelIndex, dTO.PlayerLimit);
        }

        /// <summary>
        /// Builds a load_level admin command from the form. The level index is the dropdown
        /// position minus one, so "No level set" at 0 becomes -1 and the first Level_ entry becomes
        /// 0.
        /// </summary>
        private void OnStartClicked()
        {
            string lobbyCode = lobbiesDropdown?.value;
            if (string.IsNullOrEmpty(lobbyCode))
            {
                Plugin.Logger.LogWarning("Cannot start: no lobby selected");
                return;
            }

            // Get selected level from dropdown
            int selectedIndex = levelDropdown.index;
            // An index of -1 means nothing is selected in the dropdown; the operator is warned,
            // but the command is still sent.
            if (selectedIndex < 0 && stateField != null)
            {
                stateField.value = "⚠ Will clear current level on the lobby.";
            }

            // minus 1 for proper level index
            int levelIndex = selectedIndex - 1;
            // Get freeze value from toggle
            bool freezeInputs = freezeToggle.value;

            // Get player limit (default -1 if invalid)
            int playerLimit = -1; // default due to server behavior
            // An empty, non-integer or negative entry keeps -1. Any other parsed value is raised to
            // at least 1, so "0" becomes 1 and "8" stays 8.
            if (!string.IsNullOrEmpty(playerLimitField.value) &&
                int.TryParse(playerLimitField.value, out int result))
            {
                playerLimit = result < 0 ? -1 : Mathf.Max(1, result);
            }

            Plugin.Logger.LogInfo(
                $"Starting lobby: Level={levelIndex}, FreezeInputs={freezeInputs}, Limit={playerLimit} on lobby {lobbyCode}");

            // Convert time limit from minutes to seconds (default -1f)
            float timeLimit = -1f;
            // Minutes become seconds: "5" gives 300, a negative number gives 0, and an empty or
            // non-integer entry keeps -1. RemainingTime starts equal to the full limit.
            if (!string.IsNullOrEmpty(timeLimitField.value) &&
                int.TryParse(timeLimitField.value, out int timeLimitResult))
            {
                timeLimit = Mathf.Max(0, timeLimitResult) *
                            60f; // Convert minutes to seconds, minimum 0
            }

            // Create load_level packet
            var packet = new LoadLevelDTO
            {
                LevelIndex = levelIndex,
                Freeze = freezeInputs,
                PlayerLimit = playerLimit,
                LobbyCode = lobbyCode,
                TimeLimit = timeLimit,
                RemainingTime = timeLimit,
                Password = !string.IsNullOrEmpty(passwordField.value) ? passwordField.value : null
            };

            // Send to server via websocket
            NetworkManager.ObserverNetworkManager?.SendAdminCommand("load_level", packet);
        }

        /// <summary>
        /// Shows the panel only when it is hidden, so repeated calls do nothing. Order matters:
        /// enable the component so Update runs, display the root, refresh local state and then
        /// subscribe to server lobby info.
        /// </summary>
        public void Show()
        {
            if (!isVisible)
            {
                Plugin.Logger.LogInfo("LobbyManagerUI: Showing UI");
                isVisible = true;
                SetEnabled(true);
                UpdateVisibility();
                UpdateLobbyInfo();
                UpdateSpawnDataDropdown();
                // check server lobby info
                if (!isWaitingToRegister)
                    StartCoroutine(Register());
            }
        }

        /// <summary>
        /// Starts a fresh registration each time the client reports a connection, without the
        /// isWaitingToRegister check that Show uses.
        /// </summary>
        public void RegisterOnConnected()
        {
            StartCoroutine(Register());
        }

        /// <summary>
        /// Drops the lobby-info subscription and error handlers when the client disconnects. The
        /// connect and disconnect hooks stay attached, so a reconnect registers again.
        /// </summary>
        public void UnregisterOnDisconnected()
        {
            Unregister();
        }

        /// <summary>
        /// Waits until the WebSocket client exists and reports connected, then subscribes to lobby
        /// info and error replies for joins and observer authentication. It can wait indefinitely
        /// if no connection appears.
        /// </summary>
        public IEnumerator Register()
        {
            isWaitingToRegister = true;
            yield return new WaitUntil(() =>
                ObserverNetworkManager.WsClient?.WsClient != null &&
                (ObserverNetworkManager.WsClient?.WsClient.IsConnected ?? false));
            if (isVisible && ObserverNetworkManager.WsClient?.WsClient != null)
            {
                // Removing before adding keeps exactly one copy of each connection hook, however
                // many times Register runs.
                ObserverNetworkManager.WsClient.WsClient.OnConnected -= RegisterOnConnected;
                ObserverNetworkManager.WsClient.WsClient.OnDisconnected -= UnregisterOnDisconnected;
                ObserverNetworkManager.WsClient.WsClient.OnConnected += RegisterOnConnected;
                ObserverNetworkManager.WsClient.WsClient.OnDisconnected += UnregisterOnDisconnected;
                ObserverNetworkManager.WsClient.WsClient.SubscribeLobbyInfo();
                ObserverNetworkManager.WsClient.WsClient.OnLobbyInfo += OnLobbyInfoReceived;
                ObserverNetworkManager.WsClient.WsClient.RegisterErrorHandler("lobby_join_result",
                    OnLobbyInfoError);
                ObserverNetworkManager.WsClient.WsClient.RegisterErrorHandler("observer_auth", OnLobbyInfoError);
            }

            isWaitingToRegister = false;
        }

        /// <summary>
        /// Handles both lobby-join and observer-auth errors the same way: the reason goes to the
        /// log, the status field and a red feed message for 5 seconds.
        /// </summary>
        private void OnLobbyInfoError(ErrorDTO errorMessage)
        {
            Plugin.Logger.LogError($"Error receiving lobby info: {errorMessage.Reason}");
            stateField.value = $"Error: {errorMessage.Reason}";

            // Show in-game error message
            Singleton<EventFeedUIManager>.Instance?.ShowMessage(new SimpleEventMessage(
                $"Error: {errorMessage.Reason}",
                Color.red,
                5.0f));
        }

        /// <summary>
        /// Hiding also disables Update and drops every server subscription, including the connect
        /// and disconnect hooks, so a reconnect while hidden does not re-register.
        /// </summary>
        public void Hide()
        {
            if (!isVisible) return;

            Plugin.Logger.LogInfo("LobbyManagerUI: Hiding UI");
            isVisible = false;
            SetEnabled(false);
            UpdateVisibility();

            Unregister();
            // Detaching these hooks here is what stops RegisterOnConnected from re-subscribing
            // while the panel is closed.
            if (ObserverNetworkManager.WsClient?.WsClient != null)
            {
                ObserverNetworkManager.WsClient.WsClient.OnConnected -= RegisterOnConnected;
                ObserverNetworkManager.WsClient.WsClient.OnDisconnected -= UnregisterOnDisconnected;
            }
            // Hide create lobby dialog
            createLobbyDialog?.Hide();
        }

        /// <summary>
        /// Reverses the lobby-info part of Register but leaves the connect and disconnect hooks in
        /// place. Does nothing when there is no client.
        /// </summary>
        public void Unregister()
        {
            if (ObserverNetworkManager.WsClient?.WsClient != null)
            {
                ObserverNetworkManager.WsClient.WsClient.UnsubscribeLobbyInfo();
                ObserverNetworkManager.WsClient.WsClient.OnLobbyInfo -= OnLobbyInfoReceived;
                ObserverNetworkManager.WsClient.WsClient.UnregisterErrorHandler("lobby_join_result",
                    OnLobbyInfoError);
                ObserverNetworkManager.WsClient.WsClient.UnregisterErrorHandler("observer_auth", OnLobbyInfoError);
            }
        }

        /// <summary>
        /// Switches between Show and Hide based on isVisible.
        /// </summary>
        public void Toggle()
        {
            if (isVisible)
                Hide();
            else
                Show();
        }

        /// <summary>
        /// Sets Unity's enabled flag, which decides whether Update is called each frame.
        /// </summary>
        public void SetEnabled(bool enable)
        {
            enabled = enable;
            Plugin.Logger.LogInfo($"LobbyManagerUI: SetEnabled({enable})");
        }

        /// <summary>
        /// Records a level's spawn-data state from an incoming notice, where an empty or null hash
        /// means no data. The status only refreshes when the level is the selected one.
        /// </summary>
        public void OnSpawnDataReceived(string levelName, string hash)
        {
            // Update cache when spawn data arrives for a level
            if (levelName.StartsWith("Level_") && int.TryParse(levelName.Substring(6), out int levelIndex))
            {
                // "Level_7" with a non-empty hash sets level 7 to true, and the same name with an
                // empty hash sets it to false.
                spawnDataAvailable[levelIndex] = !string.IsNullOrEmpty(hash);

                // Update UI if this is the currently selected level
                if (levelIndex == currentLevelIndex)
                {
                    UpdateSpawnDataStatus(levelIndex);
                }
            }
        }

        /// <summary>
        /// Keeps the level's cache key but marks it false, so the level still counts as known with
        /// no data.
        /// </summary>
        public void OnSpawnDataDeleted(string levelName)
        {
            // Update cache when spawn data is deleted for a level
            if (levelName.StartsWith("Level_") && int.TryParse(levelName.Substring(6), out int levelIndex))
            {
                spawnDataAvailable[levelIndex] = false;

                // Update UI if this is the currently selected level
                if (levelIndex == currentLevelIndex)
                {
                    UpdateSpawnDataStatus(levelIndex);
                }
            }
        }

        /// <summary>
        /// Adds Plugin.LobbyCode to the set and rebuilds the list only when it was new, then
        /// refreshes the status text for the current level.
        /// </summary>
        private void UpdateLobbyInfo()
        {
            // Determine current lobby code
            string current = Plugin.LobbyCode;
            if (!string.IsNullOrEmpty(current))
            {
                bool added = allLobbies.Add(current);
                if (added)
                    RefreshLobbyList();
            }

            // Local state for UI labels
            UpdateSpawnDataStatus(currentLevelIndex);
        }

        /// <summary>
        /// DisplayStyle.None removes the panel from layout and hides it, while Flex restores it;
        /// the component's enabled state is handled separately by SetEnabled.
        /// </summary>
        private void UpdateVisibility()
        {
            if (root != null)
            {
                root.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        // Public methods to update lobby list from external source
        public void AddLobby(string lobbyCode)
        {
            // Empty codes are ignored, and the list is rebuilt only when the set actually changed.
            if (!string.IsNullOrEmpty(lobbyCode) && allLobbies.Add(lobbyCode))
            {
                RefreshLobbyList();
            }
        }

        /// <summary>
        /// Rebuilds the list only when the code was present. If the removed code was selected,
        /// RefreshLobbyList picks a replacement.
        /// </summary>
        public void RemoveLobby(string lobbyCode)
        {
            if (allLobbies.Remove(lobbyCode))
            {
                RefreshLobbyList();
            }
        }

        public void SetLobbyList(IEnumerable<string> lobbies)
        {
            // Replaces the whole set: a null argument leaves it empty, and empty entries are
            // skipped.
            allLobbies.Clear();
            if (lobbies != null)
            {
                foreach (var lobby in lobbies)
                {
                    if (!string.IsNullOrEmpty(lobby))
                        allLobbies.Add(lobby);
                }
            }

            RefreshLobbyList();
        }

        /// <summary>
        /// Handles each lobby-info message: it replaces the lobby list, stores the snapshot,
        /// resolves the selected lobby and refreshes player count and spawn-data state. Messages
        /// without a lobby list are ignored.
        /// </summary>
        public void OnLobbyInfoReceived(LobbyInfoDTO lobbyInfo)
        {
            if (lobbyInfo?.Lobbies == null)
                return;

            // This query reads lobbyInfo each time it is enumerated, and it is enumerated by
            // SetLobbyList, Any and First in turn.
            var allLobbies = lobbyInfo.Lobbies.Select(l => l.LobbyCode).Where(c => !string.IsNullOrEmpty(c));

            SetLobbyList(allLobbies);


            // Runs only for the first message. Because currentLobbyInfo is assigned afterwards,
            // the selection handler sees null here and only updates the button states.
            if (currentLobbyInfo == null && allLobbies.Any())
            {
                OnLobbySelectionChanged(allLobbies.First());
            }

            currentLobbyInfo = lobbyInfo;

            Plugin.Logger.LogMessage($"Lobby info updated: {lobbyInfo.Lobbies.Count} lobbies");
            Plugin.Logger.LogInfo(string.Join("\n", lobbyInfo.Lobbies.Select(l =>
                $"LobbyCode={l.LobbyCode}, Players={l.PlayerCount}, Level={l.CurrentLevel}, Freeze={l.Freeze}, SpawnDataLevels=[{string.Join(",", l.SpawnDataLevels ?? new List<string>())}]")));
            // The selected lobby is looked up by the dropdown's current value, which SetLobbyList
            // may just have changed through RefreshLobbyList.
            currentLobby = currentLobbyInfo.Lobbies.FirstOrDefault(l =>
                l.LobbyCode == lobbiesDropdown.value);
            if (currentLobby != null)
            {
                currentPlayersField.SetValueWithoutNotify(currentLobby.PlayerCount.ToString());
            }

            // Rebuilds the cache from the new snapshot before the clear-level dropdown is
            // repopulated from its keys.
            UpdateSpanwData();
            PopulateSpawnLevelDropdown();

            UpdateSpawnDataStatus(currentLevelIndex);
        }
    }
}
