/*
 * Loads a UXML overlay from the plugin's asset bundle, binds its named controls, and keeps a
 * sorted dropdown of lobby codes built from the lobby-info messages the websocket client delivers.
 * Show starts a coroutine that waits until the client is connected and then subscribes to lobby
 * info, connect and disconnect events, and join errors. Hide and the disconnect handler remove
 * those subscriptions again. Picking a lobby only fills the level, player and time fields from a
 * cache that is rebuilt on each lobby-info message. Join sends the code and password, then waits
 * for a load-level message that hides the overlay and passes level index and player limit to the
 * plugin.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using FFSPeak.CameraSystem;
using FFSPeak.Network;
using TMPro;
using UnityEngine;
using UnityEngine.UIElements;
using Zorro.Core;
using Object = System.Object;

namespace FFSPeak.UI
{
    public class JoinLobbyUI : Singleton<JoinLobbyUI>
    {
        // UI Document and root
        private UIDocument uiDocument;
        private VisualElement root;
        private PanelSettings panelSettings;
        
        // UI Controls
        private Button hideButton;
        private VisualElement controlsContainer;
        private DropdownField lobbiesDropdown;
        private TextField passwordField;
        private TextField currentLevelField;
        private TextField playersField;
        private TextField timeLimitField;
        private TextField stateField;
        private Button joinButton;

        private bool isVisible;
        private CursorAnimation cursorAnimation;
        
        // Lobby management
        private HashSet<string> allLobbies = new HashSet<string>();
        /// <summary>
        /// Keyed by lobby code and rebuilt from scratch on every lobby-info message, so a lobby
        /// missing from the latest message has no info here.
        /// </summary>
        private Dictionary<string, LobbyDTO> lobbyInfoCache = new Dictionary<string, LobbyDTO>();

        protected override void Awake()
        {
            // The base Awake runs before the UI is built, so whatever the Singleton base sets up
            // is already in place.
            base.Awake();
            LoadUIFromAssetBundle();
            // Together with UpdateVisibility this makes the overlay start hidden until Show is
            // called.
            isVisible = false;
            // Looked up once here; Update reads its cursor texture every frame while visible.
            cursorAnimation = FindFirstObjectByType<CursorAnimation>();
            UpdateVisibility();
        }

        private void LoadUIFromAssetBundle()
        {
            // Any exception during loading is logged and swallowed, which leaves root and every
            // control field null.
            try
            {
                var uxmlAsset = Plugin.FfsPeakAssets.LoadAsset<VisualTreeAsset>($"Assets/FFSPeak/JoinLobby.uxml");
                panelSettings = Plugin.FfsPeakAssets.LoadAsset<PanelSettings>($"Assets/FFSPeak/PanelSettings.asset");
                var themeStylesheet = Plugin.FfsPeakAssets.LoadAsset<ThemeStyleSheet>($"Assets/FFSPeak/UnityDefaultRuntimeTheme.tss");
                
                // Apply theme stylesheet to PanelSettings
                if (panelSettings != null && themeStylesheet != null)
                {
                    panelSettings.themeStyleSheet = themeStylesheet;
                    Plugin.Logger.LogInfo("Applied theme stylesheet to PanelSettings");
                }
                else
                {
                    if (panelSettings == null)
                        Plugin.Logger.LogWarning("PanelSettings.asset not found in bundle");
                    if (themeStylesheet == null)
                        Plugin.Logger.LogWarning("UnityDefaultRuntimeTheme.tss not found in bundle");
                }

                uiDocument = gameObject.AddComponent<UIDocument>();
                uiDocument.panelSettings = panelSettings;
                uiDocument.visualTreeAsset = uxmlAsset;
                // The panel is drawn above UI documents with a lower sorting order.
                uiDocument.sortingOrder = 100;

                root = uiDocument.rootVisualElement;
                
                // Set absolute positioning for the root element, centered on screen
                root.style.position = Position.Absolute;
                // Left and top at 50% put the element's top-left corner at screen centre. The -50%
                // translate then shifts it back by half its own size, so its centre lands at
                // screen centre.
                root.style.left = new Length(50, LengthUnit.Percent);
                root.style.top = new Length(50, LengthUnit.Percent);
                root.style.translate = new Translate(new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent));

                BindUIElements();
                Plugin.Logger.LogInfo("JoinLobbyUI created successfully from UXML");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error loading JoinLobbyUI from asset bundle: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Controls are found by their element names in the UXML; a name that is not found leaves
        /// its field null, and callbacks are registered only for elements that were found.
        /// </summary>
        private void BindUIElements()
        {
            // Bind hide button
            hideButton = root.Q<Button>("Hide");
            
            // Bind controls container
            controlsContainer = root.Q<VisualElement>("Controls");
            
            // Bind Lobba dropdown
            lobbiesDropdown = root.Q<DropdownField>("Lobbies");
            
            // Bind password field
            passwordField = root.Q<TextField>("Password");
            
            // Bind lobby info fields
            currentLevelField = root.Q<TextField>("CurrentLevel");
            playersField = root.Q<TextField>("Players");
            timeLimitField = root.Q<TextField>("TimeLimit");
            stateField = root.Q<TextField>("State");
            
            // Bind join button
            joinButton = root.Q<Button>("Join");
            
            // Register callbacks
            if (hideButton != null)
                hideButton.RegisterCallback<ClickEvent>(evt => {
                    // Stopping propagation keeps the click from also reaching parent elements.
                    evt.StopPropagation();
                    ToggleHide();
                });
            
            if (lobbiesDropdown != null)
            {
                // Initialize with current lobby if in one
                var currentLobby = Plugin.LobbyCode;
                // Seeding the set with the lobby already joined lets the dropdown show it before
                // any lobby info has arrived.
                if (!string.IsNullOrEmpty(currentLobby))
                {
                    allLobbies.Add(currentLobby);
                }
                // This runs before the value-changed callback is registered, so the initial
                // selection it sets does not clear the password or log a selection.
                RefreshLobbyList();
                
                // Handle lobby selection change (update info only, don't join)
                lobbiesDropdown.RegisterValueChangedCallback(evt =>
                {
                    OnLobbySelectionChanged(evt.newValue);
                });
            }
            
            if (joinButton != null)
                joinButton.RegisterCallback<ClickEvent>(evt => {
                    evt.StopPropagation();
                    OnJoinClicked();
                });
            
            // Initialize lobby info display
            UpdateLobbyInfo();
            
            
            // A static flag on the input patch is true only while the password field has keyboard
            // focus.
            passwordField?.RegisterCallback<FocusInEvent>(evt =>
            {
                Patches.CharacterInputPatch.TextFieldFocused = true;
            });
                
            passwordField?.RegisterCallback<FocusOutEvent>(evt =>
            {
                Patches.CharacterInputPatch.TextFieldFocused = false;
            });
        }

        /// <summary>
        /// Tracks the collapse state separately from isVisible. Collapsing hides only the Controls
        /// container, so the Hide/Show button stays visible.
        /// </summary>
        private bool controlsVisible = true;

        private void ToggleHide()
        {
            controlsVisible = !controlsVisible;
            controlsContainer.style.display = controlsVisible ? DisplayStyle.Flex : DisplayStyle.None;
            hideButton.text = controlsVisible ? "Hide" : "Show";
        }

        private void OnLobbySelectionChanged(string newLobbyCode)
        {
            if (string.IsNullOrEmpty(newLobbyCode))
            {
                return;
            }

            // Only update the info display, don't join yet
            Plugin.Logger.LogMessage($"Lobby selected: {newLobbyCode} (will join when Join is pressed)");
            
            // Clear password field when selection changes
            if (passwordField != null)
            {
                // Cleared so a password typed for one lobby is not sent when joining another.
                passwordField.value = "";
            }
            
            // Update info display if we have cached info
            UpdateLobbyDisplay(newLobbyCode);
        }

        public void Update()
        {
            if(isVisible)
            {
                // The hotspot (32, 0) is written into the cursor animation and read straight back
                // for SetCursor. This is repeated every frame for as long as the overlay is
                // visible.
                FreeCam.cursorHotspotField.SetValue(cursorAnimation, new Vector2(32, 0));
                UnityEngine.Cursor.SetCursor(cursorAnimation.cursorOpen, (Vector2)FreeCam.cursorHotspotField.GetValue(cursorAnimation), CursorMode.Auto);
                CursorHandler.Instance.isMenuScene = true;
                // Enable/disable join button based on lobby selection
                if (joinButton != null)
                {
                    // Recomputed every frame from the dropdown's current index.
                    joinButton.SetEnabled(lobbiesDropdown != null && lobbiesDropdown.index >= 0);
                }
            }
        }

        private void OnJoinClicked()
        {
            var lobbyCode = lobbiesDropdown?.value;
            if (string.IsNullOrEmpty(lobbyCode))
            {
                Plugin.Logger.LogWarning("Cannot join: no lobby selected");
                UpdateState("Please select a lobby");
                return;
            }

            // Check if we're already in this lobby
            var currentLobby = Plugin.LobbyCode;
            // Compared with the lobby the plugin reports as joined, so no join request is sent for
            // that lobby.
            if (currentLobby == lobbyCode)
            {
                Plugin.Logger.LogMessage($"Already in lobby: {lobbyCode}");
                UpdateState("Already in this lobby");
                Hide();
                return;
            }

            var password = passwordField?.value;
            
            Plugin.Logger.LogMessage($"Joining lobby: {lobbyCode} (password: {(string.IsNullOrEmpty(password) ? "none" : "***")})");
            // Subscribed before the request is sent, so a load-level reply that arrives at once is
            // still handled.
            PlayerNetworkManager.WsClient.WsClient.OnLoadLevel -= HandleLoadLevel;
            PlayerNetworkManager.WsClient.WsClient.OnLoadLevel += HandleLoadLevel;
            PlayerNetworkManager.SendJoinLobby(new JoinLobbyDTO(lobbyCode, password));
            
            UpdateState($"Joining {lobbyCode}...");
            
        }

        /// <summary>
        /// Hide runs first and removes the lobby-info subscriptions. The handler then detaches
        /// itself so it handles only one load-level message per join.
        /// </summary>
        private void HandleLoadLevel(LoadLevelDTO dTO)
        {
            Hide();
            PlayerNetworkManager.WsClient.WsClient.OnLoadLevel -= HandleLoadLevel;   
            Plugin.HandleLoadLevel(dTO.LevelIndex, dTO.PlayerLimit);
        }

        /// <summary>
        /// The selection is chosen in this order: the previous selection if it is still in the set,
        /// then the plugin's current lobby, then the first sorted code. For example, with the set
        /// {B, C}, a previous selection of A and a current lobby of C, C is selected. With an empty
        /// set the value is left as it is.
        /// </summary>
        private void RefreshLobbyList()
        {
            if (lobbiesDropdown == null)
            {
                return;
            }

            // Save current selection
            var currentSelection = lobbiesDropdown.value;
            
            // Refresh choices
            lobbiesDropdown.choices = allLobbies.OrderBy(x => x).ToList();
            
            // Restore selection if it still exists, otherwise select current lobby if in one
            if (!string.IsNullOrEmpty(currentSelection) && allLobbies.Contains(currentSelection))
            {
                // Assigning a value that differs from the current one fires the value-changed
                // callback, which clears the password and redraws the info fields.
                lobbiesDropdown.value = currentSelection;
            }
            else
            {
                var currentLobby = Plugin.LobbyCode;
                if (!string.IsNullOrEmpty(currentLobby) && allLobbies.Contains(currentLobby))
                {
                    lobbiesDropdown.value = currentLobby;
                }
                else if (lobbiesDropdown.choices.Count > 0)
                {
                    lobbiesDropdown.value = lobbiesDropdown.choices.First();
                }
            }
        }


        /// <summary>
        /// Keeps the dropdown in step with the plugin's current lobby code. A newly added code goes
        /// through RefreshLobbyList, which may keep an existing selection; a known code is selected
        /// directly.
        /// </summary>
        private void UpdateLobbyInfo()
        {
            // Update selected lobby in dropdown if we're in one
            var currentLobby = Plugin.LobbyCode;
            if (!string.IsNullOrEmpty(currentLobby))
            {
                var wasAdded = allLobbies.Add(currentLobby);
                if (wasAdded)
                {
                    RefreshLobbyList();
                }
                else if (lobbiesDropdown != null && lobbiesDropdown.value != currentLobby)
                {
                    lobbiesDropdown.value = currentLobby;
                }
            }
        }

        /// <summary>
        /// Does nothing when the layout has no State field.
        /// </summary>
        private void UpdateState(string message)
        {
            if (stateField != null)
            {
                stateField.value = message;
            }
        }
        
        /// <summary>
        /// With cached info, the level shows as "Level N" or "No level set". Players show as
        /// count/limit, with -1 when no limit is given, so 3 players and no limit gives "3/-1". The
        /// time limit is divided by 60 and labelled in minutes, so 90 gives "1.5 minutes", while 0
        /// or null gives "No time limit".
        /// </summary>
        private void UpdateLobbyDisplay(string lobbyCode)
        {
            if (string.IsNullOrEmpty(lobbyCode))
            {
                return;
            }

            // Check if we have cached info for this lobby
            if (lobbyInfoCache.TryGetValue(lobbyCode, out var lobbyInfo))
            {
                if (currentLevelField != null)
                {
                    currentLevelField.value = lobbyInfo.CurrentLevel.HasValue 
                        ? $"Level {lobbyInfo.CurrentLevel.Value}" 
                        : "No level set";
                }
                
                if (playersField != null)
                {
                    var playerLimit = lobbyInfo.PlayerLimit ?? -1;
                    playersField.value = $"{lobbyInfo.PlayerCount}/{playerLimit}";
                }
                
                if (timeLimitField != null)
                {
                    if (lobbyInfo.TimeLimit.HasValue && lobbyInfo.TimeLimit.Value > 0)
                    {
                        timeLimitField.value = $"{(lobbyInfo.TimeLimit.Value / 60f)} minutes";
                    }
                    else
                    {
                        timeLimitField.value = "No time limit";
                    }
                }
            }
            else
            {
                // No cached info - show placeholders
                if (currentLevelField != null)
                {
                    currentLevelField.value = "Loading...";
                }
                if (playersField != null)
                {
                    playersField.value = "?/?";
                }
                UpdateState($"Select a lobby and click Join");
            }
        }

        /// <summary>
        /// Show the UI programmatically
        /// </summary>
        public void Show()
        {
            // Calling Show while already visible does nothing, so subscriptions are not repeated.
            if (isVisible)
                return;
            Plugin.Logger.LogInfo("JoinLobbyUI: Showing UI");
            isVisible = true;
            // Re-enabling the component lets Unity call Update again; Hide disables it.
            enabled = true;
            UpdateVisibility();
            UpdateLobbyInfo();
            
            // Subscribe when shown (we're already in a lobby)
            if(!isWaitingToRegister)
                StartCoroutine(Register());
            UpdateState("Select a lobby and click Join");
        }
        
        /// <summary>
        /// Register for lobby info events (called when connected)
        /// </summary>
        public void RegisterOnConnected()
        {
            Plugin.Logger.LogMessage("JoinLobbyUI: Connected to server, subscribing to lobby info events");
            if(!isWaitingToRegister)
                StartCoroutine(Register());
        }
        
        /// <summary>
        /// Unregister from lobby info events (called when disconnected)
        /// </summary>
        public void UnregisterOnDisconnected()
        {
            Plugin.Logger.LogMessage("JoinLobbyUI: Disconnected from server, unsubscribing from lobby info events");
            Unregister();
        }

        private bool isWaitingToRegister = false;
        
        /// <summary>
        /// WaitUntil re-checks the condition each frame until the client exists and reports
        /// connected. The connect and disconnect handlers are removed before being added, so
        /// repeated runs do not stack them.
        /// </summary>
        public IEnumerator Register()
        {
            isWaitingToRegister = true;
            yield return new WaitUntil(() => PlayerNetworkManager.WsClient?.WsClient != null && PlayerNetworkManager.WsClient?.WsClient.IsConnected == true);
            if (isVisible && PlayerNetworkManager.WsClient?.WsClient != null)
            {
                // Unsubscribe first to avoid duplicates
                PlayerNetworkManager.WsClient.WsClient.OnConnected -= RegisterOnConnected;
                PlayerNetworkManager.WsClient.WsClient.OnDisconnected -= UnregisterOnDisconnected;
                PlayerNetworkManager.WsClient.WsClient.OnConnected += RegisterOnConnected;
                PlayerNetworkManager.WsClient.WsClient.OnDisconnected += UnregisterOnDisconnected;
                PlayerNetworkManager.WsClient.WsClient.SubscribeLobbyInfo();
                PlayerNetworkManager.WsClient.WsClient.OnLobbyInfo += OnLobbyInfoReceived;
                // Errors tagged "lobby_join_result" are shown in the State field, which is where a
                // failed join becomes visible.
                PlayerNetworkManager.WsClient.WsClient.RegisterErrorHandler("lobby_join_result", OnLobbyInfoError);
                Plugin.Logger.LogMessage("JoinLobbyUI: Subscribed to lobby info events");
            }

            isWaitingToRegister = false;
        }
        
        private void OnLobbyInfoError(ErrorDTO errorMessage)
        {
            Plugin.Logger.LogError($"Error receiving lobby info: {errorMessage.Reason}");
            UpdateState($"Error: {errorMessage.Reason}");
        }

        /// <summary>
        /// Hide the UI programmatically
        /// </summary>
        public void Hide()
        {
            // Calling Hide while already hidden does nothing.
            if (!isVisible)
                return;
            Plugin.Logger.LogInfo("JoinLobbyUI: Hiding UI");
            isVisible = false;
            enabled = false;
            // Clearing the menu-scene flag hands the cursor back; Update stops setting it once the
            // component is disabled.
            CursorHandler.Instance.isMenuScene = false;
            UpdateVisibility();
            Unregister();
            // Removing the connect handler as well means a reconnect while hidden does not
            // subscribe to lobby info again.
            if (PlayerNetworkManager.WsClient?.WsClient != null)
            {
                PlayerNetworkManager.WsClient.WsClient.OnConnected -= RegisterOnConnected;
                PlayerNetworkManager.WsClient.WsClient.OnDisconnected -= UnregisterOnDisconnected;
            }
        }

        /// <summary>
        /// Also called from the disconnect handler, which leaves the OnConnected handler in place
        /// so a later reconnect subscribes again.
        /// </summary>
        public void Unregister()
        {
            if (PlayerNetworkManager.WsClient?.WsClient != null)
            {
                PlayerNetworkManager.WsClient.UnsubscribeLobbyInfo();
                PlayerNetworkManager.WsClient.WsClient.OnLobbyInfo -= OnLobbyInfoReceived;
                PlayerNetworkManager.WsClient.WsClient.UnregisterErrorHandler("lobby_join_result", OnLobbyInfoError);
                Plugin.Logger.LogMessage("JoinLobbyUI: Unsubscribed from lobby info events");
            }
        }

        /// <summary>
        /// Toggle the UI visibility
        /// </summary>
        public void Toggle()
        {
            if (isVisible)
                Hide();
            else
                Show();
        }

        private void UpdateVisibility()
        {
            if (root != null)
            {
                // DisplayStyle.None takes the whole overlay out of layout rather than just making
                // it transparent.
                root.style.display = isVisible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// Add a lobby to the list of available lobbies
        /// </summary>
        public void AddLobby(string lobbyCode)
        {
            // Empty codes are ignored, and the dropdown is refreshed only when the code was not
            // already present.
            if (string.IsNullOrEmpty(lobbyCode))
                return;

            if (allLobbies.Add(lobbyCode))
            {
                RefreshLobbyList();
            }
        }

        /// <summary>
        /// Remove a lobby from the list
        /// </summary>
        public void RemoveLobby(string lobbyCode)
        {
            // The dropdown is refreshed only when something was actually removed.
            if (allLobbies.Remove(lobbyCode))
            {
                RefreshLobbyList();
            }
        }

        /// <summary>
        /// Set the available lobbies (replaces existing list)
        /// </summary>
        public void SetLobbyList(IEnumerable<string> lobbies)
        {
            // Cleared first, so any code absent from the new list leaves the dropdown, including
            // the plugin's current lobby.
            allLobbies.Clear();
            if (lobbies != null)
            {
                foreach (var lobby in lobbies)
                {
                    if (!string.IsNullOrEmpty(lobby))
                    {
                        allLobbies.Add(lobby);
                    }
                }
            }
            RefreshLobbyList();
        }
        
        public void OnLobbyInfoReceived(LobbyInfoDTO lobbyInfo)
        {
            Plugin.Logger.LogDebug($"Received lobby info: {lobbyInfo?.Lobbies?.Count ?? 0} lobbies");
            // A message without a lobby list is ignored, which keeps the previous cache and
            // dropdown contents.
            if (lobbyInfo?.Lobbies == null)
                return;

            // Update our lobby list with the received lobbies
            lobbyInfoCache.Clear();
            foreach (var lobby in lobbyInfo.Lobbies)
            {
                if (!string.IsNullOrEmpty(lobby.LobbyCode))
                {
                    // The indexer overwrites rather than throws, so when a code appears twice the
                    // later entry wins.
                    lobbyInfoCache[lobby.LobbyCode] = lobby;
                }
            }

            // Update the lobby list in the dropdown
            var lobbyCodes = lobbyInfo.Lobbies.Select(l => l.LobbyCode).Where(c => !string.IsNullOrEmpty(c));
            // Codes are filtered the same way as cache keys, so every dropdown entry set here has
            // a cache entry.
            SetLobbyList(lobbyCodes);
            
            // Update display if a lobby is currently selected
            var currentSelection = lobbiesDropdown?.value;
            // Refreshing the selection may already redraw through the value-changed callback. This
            // call covers the case where the selection stays the same but its cached info has
            // changed.
            if (!string.IsNullOrEmpty(currentSelection))
            {
                UpdateLobbyDisplay(currentSelection);
            }
            
            Plugin.Logger.LogDebug($"Lobby info updated: {lobbyInfo.Lobbies.Count} lobbies");
        }
    }
}
