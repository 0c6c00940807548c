/*
 * Runs a UI Toolkit dialog for creating a lobby. It loads its layout from the plugin's asset
 * bundle, pre-fills a random six-character code and checks the name against a set of known lobby
 * names as it changes. Initialize must be called first; it builds the dialog and leaves it hidden.
 * On Create, the upper-cased, trimmed name and the password go out as a "create_lobby" admin
 * command. The callback then fires, the dialog hides and the owning LobbyManagerUI is told it
 * closed. UpdateLobbyList swaps the known names and rechecks the name while the dialog is open.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using FFSPeak.Network;

namespace FFSPeak.UI
{
    public class CreateLobbyUI : MonoBehaviour
    {
        private UIDocument uiDocument;
        private VisualElement root;
        private TextField nameField;
        private TextField passwordField;
        private TextField stateField;
        private Button createButton;
        private Button closeButton;
        
        /// <summary>
        /// Holds the caller's set itself rather than a copy, so later changes the caller makes to
        /// it are seen here. Lookups use the name after ToUpper and Trim.
        /// </summary>
        private HashSet<string> existingLobbies = new HashSet<string>();
        private Action<string> onLobbyCreated;
        /// <summary>
        /// Set only by Show and Hide when a layout is loaded; Toggle and UpdateLobbyList read it.
        /// </summary>
        private bool isVisible = false;
        protected LobbyManagerUI lobbyManagerUI;

        public void Initialize(LobbyManagerUI lobbyManagerUI,
    PanelSettings panelSettings,
    HashSet<string> lobbies, Action<string> onCreated)
        {
            this.lobbyManagerUI = lobbyManagerUI;
            // A null set is replaced with an empty one so the Contains checks never run on null.
            existingLobbies = lobbies ?? new HashSet<string>();
            onLobbyCreated = onCreated;

            LoadUIFromAssetBundle(panelSettings);
            // Starts hidden. If loading failed, root is null and this does nothing.
            Hide();
        }

        private void LoadUIFromAssetBundle(PanelSettings panelSettings)
        {
            try
            {
                // If loading fails, root and every bound field stay null, and the null checks in
                // Show, Hide and the handlers skip their work.
                var tree = Plugin.FfsPeakAssets.LoadAsset<VisualTreeAsset>("Assets/FFSPeak/CreateLobby.uxml");
                if (tree == null)
                {
                    Plugin.Logger.LogError("CreateLobby.uxml not found in asset bundle!");
                    return;
                }

                uiDocument = gameObject.AddComponent<UIDocument>();
                uiDocument.panelSettings = panelSettings;
                uiDocument.visualTreeAsset = tree;
                uiDocument.sortingOrder = 200; // Above other modal windows
                root = uiDocument.rootVisualElement;

                // Allow UIElements to use their specified sizes instead of filling the container
                root.style.flexGrow = 0;
                root.style.flexShrink = 0;

                // Position absolutely on screen
                root.style.position = Position.Absolute;
                // Left and top at 50% place the dialog's top-left corner at the screen centre. The
                // -50% translate then shifts it back by half its own size, so its centre sits at
                // the centre.
                root.style.left = new StyleLength(new Length(50, LengthUnit.Percent));
                root.style.top = new StyleLength(new Length(50, LengthUnit.Percent));
                root.style.translate = new StyleTranslate(new Translate(new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent)));

                // Bind UI elements
                BindUIElements();

                Plugin.Logger.LogInfo("CreateLobby UI created successfully from UXML");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Error loading CreateLobby UI from asset bundle: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private void BindUIElements()
        {
            // Find UI elements by name from UXML
            nameField = root.Q<TextField>("Name");
            // Each query yields null when no element with that name and type exists, which is why
            // every later use is null-checked.
            passwordField = root.Q<TextField>("Password");
            stateField = root.Q<TextField>("State");
            createButton = root.Q<Button>("Create");
            closeButton = root.Q<Button>("Close");

            // Check if elements were found
            if (nameField == null)
                Plugin.Logger.LogWarning("Name field not found in CreateLobby UXML!");
            if (passwordField == null)
                Plugin.Logger.LogWarning("Password field not found in CreateLobby UXML!");
            if (stateField == null)
                Plugin.Logger.LogWarning("State field not found in CreateLobby UXML!");
            if (createButton == null)
                Plugin.Logger.LogWarning("Create button not found in CreateLobby UXML!");
            
            // Initialize with random lobby code
            if (nameField != null)
            {
                // The code is filled in before the change callback is registered, so this first
                // fill does not call OnNameChanged; it is validated once at the end of binding
                // instead.
                nameField.value = GenerateRandomLobbyCode();
                nameField.RegisterValueChangedCallback(OnNameChanged);
            }

            if (stateField != null)
            {
                stateField.value = "";
            }

            // Button callbacks
            if (createButton != null)
            {
                createButton.RegisterCallback<ClickEvent>(evt =>
                {
                    // Stopping propagation keeps the click from also reaching parent elements.
                    evt.StopPropagation();
                    OnCreateClicked();
                }, TrickleDown.NoTrickleDown);
            }

            if (closeButton != null)
            {
                closeButton.RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    OnCloseClicked();
                }, TrickleDown.NoTrickleDown);
            }

            // Block game input when typing in text fields
            nameField?.RegisterCallback<FocusInEvent>(_ => Patches.CharacterInputPatch.TextFieldFocused = true, TrickleDown.NoTrickleDown);
            // Each FocusIn sets the shared CharacterInputPatch flag and the matching FocusOut
            // clears it. The state field gets no handlers, so focusing it leaves the flag
            // unchanged.
            nameField?.RegisterCallback<FocusOutEvent>(_ => Patches.CharacterInputPatch.TextFieldFocused = false, TrickleDown.NoTrickleDown);
            passwordField?.RegisterCallback<FocusInEvent>(_ => Patches.CharacterInputPatch.TextFieldFocused = true, TrickleDown.NoTrickleDown);
            passwordField?.RegisterCallback<FocusOutEvent>(_ => Patches.CharacterInputPatch.TextFieldFocused = false, TrickleDown.NoTrickleDown);

            // Makes the state text and the Create button match the pre-filled code before any
            // edit.
            ValidateLobbyName(nameField?.value);
        }

        /// <summary>
        /// Draws six characters from the 36 letters and digits and retries while the code is
        /// already in existingLobbies. After 100 attempts it returns the last code even if that
        /// code is taken, and validation then reports it as existing.
        /// </summary>
        private string GenerateRandomLobbyCode()
        {
            string code;
            int attempts = 0;
            do
            {
                char[] chars = new char[6];
                for (int i = 0; i < 6; i++)
                {
                    // Random.Range with int arguments excludes the maximum, so the index spans 0
                    // to 35.
                    chars[i] = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"[UnityEngine.Random.Range(0, "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789".Length)];
                }
                code = new string(chars);
                attempts++;
            }
            while (existingLobbies.Contains(code) && attempts < 100);

            return code;
        }

        private void OnNameChanged(ChangeEvent<string> evt)
        {
            createButton.SetEnabled(ValidateLobbyName(evt.newValue));
        }

        private bool ValidateLobbyName(string lobbyName)
        {
            if (string.IsNullOrWhiteSpace(lobbyName))
            {
                SetState("⚠ Lobby name cannot be empty", true);
                return false;
            }

            // Normalises before the lookup: " abc12 " becomes "ABC12", so a lower-case form of an
            // existing upper-case code is rejected.
            lobbyName = lobbyName.ToUpper().Trim();

            if (existingLobbies.Contains(lobbyName))
            {
                SetState("⚠ Lobby name already exists", true);
                return false;
            }

            SetState("✓ Ready to create", false);
            return true;
        }

        private void SetState(string message, bool isError)
        {
            if (stateField != null)
            {
                stateField.value = message;
            }

            if (createButton != null)
            {
                // Error messages disable Create and the success message enables it, so the button
                // follows the last validation result.
                createButton.SetEnabled(!isError);
            }
        }

        private void OnCreateClicked()
        {
            if (nameField == null)
                return;

            // Repeats the validation checks against the current set without changing the state
            // text, so a rejected click only logs.
            string lobbyName = nameField.value.ToUpper().Trim();
            if (string.IsNullOrWhiteSpace(lobbyName) || existingLobbies.Contains(lobbyName))
            {
                Plugin.Logger.LogWarning($"Cannot create lobby: invalid name '{lobbyName}'");
                return;
            }

            Plugin.Logger.LogMessage($"Creating lobby: {lobbyName}");

            // Null when the password field is missing; a blank field sends an empty string as it
            // is.
            string password = passwordField?.value;

            var dto = new CreateLobbyDTO
            {
                LobbyCode = lobbyName,
                Password = password
            };

            // The null-conditional means nothing is sent when there is no network manager; the
            // steps below still run either way.
            NetworkManager.ObserverNetworkManager?.SendAdminCommand("create_lobby", dto);

            // The callback receives the normalised name right after sending, without waiting for
            // any server reply.
            onLobbyCreated?.Invoke(lobbyName);
            Hide();
            lobbyManagerUI.OnCreateLobbyClosed();
        }

        private void OnCloseClicked()
        {
            Hide();
            lobbyManagerUI.OnCreateLobbyClosed();
        }

        public void Show()
        {
            if (root != null)
            {
                isVisible = true;
                root.style.display = DisplayStyle.Flex;

                if (nameField != null)
                {
                    // Each opening proposes a fresh code and revalidates it against the current
                    // set; assigning a different value here also fires OnNameChanged.
                    nameField.value = GenerateRandomLobbyCode();
                    ValidateLobbyName(nameField.value);
                }

                Plugin.Logger.LogInfo("CreateLobby dialog shown");
            }
        }

        public void Hide()
        {
            if (root != null)
            {
                isVisible = false;
                root.style.display = DisplayStyle.None;

                Plugin.Logger.LogInfo("CreateLobby dialog hidden");
            }
        }

        public void Toggle()
        {
            // When root is null isVisible stays false, so Toggle calls Show, which then does
            // nothing.
            if (isVisible)
                Hide();
            else
                Show();
        }

        public void UpdateLobbyList(HashSet<string> lobbies)
        {
            // A hidden dialog is not rechecked here; the next Show validates a new code against
            // this set.
            existingLobbies = lobbies ?? new HashSet<string>();
            if (isVisible && nameField != null)
            {
                ValidateLobbyName(nameField.value);
            }
        }
    }
}
