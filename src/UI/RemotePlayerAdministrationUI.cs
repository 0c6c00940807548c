/*
 * Builds a centered UI Toolkit panel from the mod's asset bundle and lets the observer send admin
 * commands to one named player or to all players. Awake loads the layout, looks up elements by
 * name, wires the click handlers, fills the affliction and item lists, then hides the panel. Show,
 * Hide and Toggle switch visibility together with the component's enabled flag, so Update runs
 * only while the panel is open. While open, Update copies the free-camera position into the "my
 * position" fields every frame and rebuilds the player list about once a second. Each button
 * builds a command object through BuildTargetedPayload, and Send checks the network manager and
 * the target before sending and writing the status text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FFSPeak.CameraSystem;
using FFSPeak.Network;
using FFSPeak.RemotePlayers;
using UnityEngine;
using UnityEngine.UIElements;

namespace FFSPeak.UI
{
    /// <summary>
    /// The UIDocument is added to this component's own GameObject at load, so the panel lives and
    /// dies with it.
    /// </summary>
    public class RemotePlayerAdministrationUI : MonoBehaviour
    {
        private UIDocument _uiDocument;
        private VisualElement _root;
        private PanelSettings _panelSettings;
        private bool _isVisible;
        /// <summary>
        /// Accumulates unscaled seconds since the last player-list rebuild and goes back to 0 once
        /// it reaches 1.
        /// </summary>
        private float _playersRefreshTimer;

        private Toggle _allPlayersToggle;
        private DropdownField _playerDropdown;
        private TextField _stateField;

        private FloatField _teleportX;
        private FloatField _teleportY;
        private FloatField _teleportZ;
        private FloatField _myX;
        private FloatField _myY;
        private FloatField _myZ;
        private DropdownField _afflictionDropdown;
        private FloatField _afflictionValue;
        private FloatField _afflictionDuration;
        private FloatField _extraStaminaField;
        private DropdownField _itemDropdown;

        private Button _teleportHereButton;
        private Button _teleportButton;
        private Button _getPositionButton;
        private Button _invincibleEnableButton;
        private Button _invincibleDisableButton;
        private Button _enableInputsButton;
        private Button _disableInputsButton;
        private Button _kickPlayerButton;
        private Button _setAfflictionButton;
        private Button _removeAfflictionsButton;
        private Button _setExtraStaminaButton;
        private Button _spawnItemMyPositionButton;
        private Button _spawnItemButton;

        /// <summary>
        /// Set to true by the player dropdown's change callback and never cleared here. Once it is
        /// true, RefreshPlayerChoices no longer fills a blank dropdown from the manager's
        /// SelectedPlayerName.
        /// </summary>
        private bool selectedThroughDropdown;

        private void Awake()
        {
            LoadUIFromAssetBundle();
            // Hiding right after loading sets enabled to false, so Update is not called until
            // Show. Hide also works when loading failed, because it checks _root for null.
            Hide();
            // Rebuilds the affliction and item lists after every level load, ignoring the level
            // name. This resets both selections to their first entry.
            Plugin.LevelLoaded += levelName => PopulateStaticChoices();
        }

        private void Update()
        {
            if (!_isVisible)
                return;

            RefreshMyPosition();

            // Unscaled time keeps the refresh going when the game's time scale is 0. At 60 fps,
            // about 60 frames reach 1 second; any overshoot past 1 is dropped, not carried over.
            _playersRefreshTimer += Time.unscaledDeltaTime;
            if (_playersRefreshTimer >= 1f)
            {
                _playersRefreshTimer = 0f;
                RefreshPlayerChoices();
            }
        }

        public void Show()
        {
            // If loading threw before _root was set, Show does nothing and _isVisible stays false,
            // so Toggle keeps calling Show.
            if (_root == null)
                return;

            _isVisible = true;
            enabled = true;
            _root.style.display = DisplayStyle.Flex;
            // Rebuilds the player list and position right away rather than waiting up to a second
            // for the timer.
            RefreshPlayerChoices();
            RefreshMyPosition();
            SetState("Ready");
        }

        public void Hide()
        {
            _isVisible = false;
            enabled = false;

            if (_root != null)
                _root.style.display = DisplayStyle.None;
        }

        public void Toggle()
        {
            if (_isVisible)
                Hide();
            else
                Show();
        }

        /// <summary>
        /// Loads the layout, panel settings and theme by path from Plugin.FfsPeakAssets. The theme
        /// is applied only when both the panel settings and the theme loaded. Any exception is
        /// logged and swallowed. If it is thrown after _root is set, Show still works, with only
        /// the bindings that were made before the throw.
        /// </summary>
        private void LoadUIFromAssetBundle()
        {
            try
            {
                var uiDocumentTemplate = Plugin.FfsPeakAssets.LoadAsset<VisualTreeAsset>("Assets/FFSPeak/RemotePlayerAdministration.uxml");
                _panelSettings = Plugin.FfsPeakAssets.LoadAsset<PanelSettings>("Assets/FFSPeak/PanelSettings.asset");

                var runtimeTheme = Plugin.FfsPeakAssets.LoadAsset<ThemeStyleSheet>("Assets/FFSPeak/UnityDefaultRuntimeTheme.tss");
                if (_panelSettings != null && runtimeTheme != null)
                    _panelSettings.themeStyleSheet = runtimeTheme;

                _uiDocument = gameObject.AddComponent<UIDocument>();
                _uiDocument.panelSettings = _panelSettings;
                _uiDocument.visualTreeAsset = uiDocumentTemplate;
                // Orders this document against other UIDocuments sharing the same panel settings;
                // higher values draw on top.
                _uiDocument.sortingOrder = 150;

                _root = _uiDocument.rootVisualElement;
                // Anchoring the top-left corner at 50%/50% and then shifting by -50% of the
                // element's own size centers it whatever its size. A 400-wide panel on a 1920-wide
                // screen starts at 960, shifts by -200, and spans 760 to 1160.
                _root.style.position = Position.Absolute;
                _root.style.left = new StyleLength(new Length(50, LengthUnit.Percent));
                _root.style.top = new StyleLength(new Length(50, LengthUnit.Percent));
                _root.style.translate = new StyleTranslate(
                    new Translate(
                        new Length(-50, LengthUnit.Percent),
                        new Length(-50, LengthUnit.Percent)));

                BindElements();
                BindCallbacks();
                PopulateStaticChoices();
                Plugin.Logger.LogMessage("RemotePlayerAdministration UI loaded");
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogError($"Failed to initialize RemotePlayerAdministration UI: {ex.Message}");
            }
        }

        private void BindElements()
        {
            _allPlayersToggle = _root.Q<Toggle>("All");
            // The click handler inverts the value in code. The resulting value change reaches the
            // callback in BindCallbacks that enables or disables the player dropdown.
            _allPlayersToggle.RegisterCallback<ClickEvent>(evt => _allPlayersToggle.value = !_allPlayersToggle.value);
            _playerDropdown = _root.Q<DropdownField>("Player");
            _stateField = _root.Q<TextField>("State");

            // Both position groups contain fields named X, Y and Z, so each lookup is scoped to
            // its container. If a container is missing, its three fields stay null, and later
            // reads and writes treat null fields as absent.
            var teleportPosition = _root.Q<VisualElement>("TeleportPosition");
            _teleportX = teleportPosition?.Q<FloatField>("X");
            _teleportY = teleportPosition?.Q<FloatField>("Y");
            _teleportZ = teleportPosition?.Q<FloatField>("Z");

            var myPosition = _root.Q<VisualElement>("MyPosition");
            _myX = myPosition?.Q<FloatField>("X");
            _myY = myPosition?.Q<FloatField>("Y");
            _myZ = myPosition?.Q<FloatField>("Z");
            _afflictionDropdown = _root.Q<DropdownField>("Affliction");
            _afflictionValue = _root.Q<FloatField>("AfflicationValue");
            _afflictionDuration = _root.Q<FloatField>("AfflicationDuration");
            _extraStaminaField = _root.Q<FloatField>("ExtraStamina");
            _itemDropdown = _root.Q<DropdownField>("Item");

            _teleportHereButton = _root.Q<Button>("TeleportHere");
            _teleportButton = _root.Q<Button>("Teleport");
            _getPositionButton = _root.Q<Button>("GetPosition");
            // Two buttons share the name "SetInv". In tree order, the first becomes the enable
            // button and the second the disable button.
            var invincibilityButtons = _root.Query<Button>("SetInv").ToList();
            if (invincibilityButtons.Count > 0)
                _invincibleEnableButton = invincibilityButtons[0];
            if (invincibilityButtons.Count > 1)
                _invincibleDisableButton = invincibilityButtons[1];
            _enableInputsButton = _root.Q<Button>("EnableInputs");
            _disableInputsButton = _root.Q<Button>("DisableInputs");
            _kickPlayerButton = _root.Q<Button>("Kick");
            _setAfflictionButton = _root.Q<Button>("SetAffliction");
            _removeAfflictionsButton = _root.Q<Button>("RemoveAfflications");
            _setExtraStaminaButton = _root.Q<Button>("SetExtraStamina");
            _spawnItemMyPositionButton = _root.Q<Button>("SpawnItemMyPosition");
            _spawnItemButton = _root.Q<Button>("SpawnItem");
        }

        /// <summary>
        /// Buttons are used without null checks, so a missing one throws here;
        /// LoadUIFromAssetBundle catches and logs it. Each click handler stops propagation, so the
        /// click does not bubble to parent elements.
        /// </summary>
        private void BindCallbacks()
        {
            // Turning All on greys out the dropdown. BuildTargetedPayload still copies the
            // dropdown's value, but Send skips the name check when AllPlayers is set.
            _allPlayersToggle?.RegisterValueChangedCallback(
                evt => { _playerDropdown?.SetEnabled(!evt.newValue); });

            _teleportHereButton
                .RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    SendTeleportToMyPosition();
                });

            _teleportButton
                .RegisterCallback<ClickEvent>(evt =>
                {
                    evt.StopPropagation();
                    SendTeleportToCustomPosition();
                });

            _getPositionButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                RefreshSelectedPlayerPosition();
            });

            _invincibleEnableButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                SendToggleInvincibility(true);
            });

            _invincibleDisableButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                SendToggleInvincibility(false);
            });

            _enableInputsButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                // The Enable button passes false because SendToggleInputs takes a "disabled" flag.
                SendToggleInputs(false);
            });

            _disableInputsButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                SendToggleInputs(true);
            });

            _kickPlayerButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                KickPlayer();
            });

            _setAfflictionButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                SendApplyAffliction();
            });

            _removeAfflictionsButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                SendRemoveAllAfflictions();
            });

            _setExtraStaminaButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                SendSetExtraStamina();
            });

            // SpawnItem passes true for spawnAtPlayerPosition, and SpawnItemMyPosition passes
            // false. Either way the payload also carries the camera position.
            _spawnItemButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                SendSpawnItem(true);
            });

            _spawnItemMyPositionButton.RegisterCallback<ClickEvent>(evt =>
            {
                evt.StopPropagation();
                SendSpawnItem(false);
            });

            // In UI Toolkit, assigning value in code raises this change event too whenever the
            // value differs. RefreshPlayerChoices's own assignments therefore also set the flag.
            _playerDropdown.RegisterValueChangedCallback(evt =>
            {
                selectedThroughDropdown = true;
            });

            // Only the teleport, affliction and stamina fields set the static
            // CharacterInputPatch.TextFieldFocused flag while focused and clear it on focus loss;
            // the my-position fields do not.
            _teleportX?.RegisterCallback<FocusInEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = true);
            _teleportY?.RegisterCallback<FocusInEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = true);
            _teleportZ?.RegisterCallback<FocusInEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = true);
            _teleportX?.RegisterCallback<FocusOutEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = false);
            _teleportY?.RegisterCallback<FocusOutEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = false);
            _teleportZ?.RegisterCallback<FocusOutEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = false);

            _afflictionValue?.RegisterCallback<FocusInEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = true);
            _afflictionValue?.RegisterCallback<FocusOutEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = false);
            _afflictionDuration?.RegisterCallback<FocusInEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = true);
            _afflictionDuration?.RegisterCallback<FocusOutEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = false);
            _extraStaminaField?.RegisterCallback<FocusInEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = true);
            _extraStaminaField?.RegisterCallback<FocusOutEvent>(evt => FFSPeak.Patches.CharacterInputPatch.TextFieldFocused = false);
        }

        /// <summary>
        /// Looks up the dropdown's player by name. If the player or its VisualPlayer is not found,
        /// the teleport fields are filled with (0, 0, 0).
        /// </summary>
        private void RefreshSelectedPlayerPosition()
        {
            var targetPlayerName = _playerDropdown?.value;
            Plugin.Logger.LogInfo($"Getting position for player '{targetPlayerName}'");

            var position = RemotePlayerManager.Instance.GetPlayer(targetPlayerName)?.VisualPlayer?.PlayerModelTransform.position ?? Vector3.zero;
            SetPosition(_teleportX, _teleportY, _teleportZ, position);
        }

        private void PopulateStaticChoices()
        {
            if (_afflictionDropdown != null)
            {
                // Merges the names of both affliction enums and drops case-insensitive duplicates,
                // keeping the first spelling seen, which comes from STATUSTYPE. A name in both
                // enums differing only in case therefore appears once, and the list is then
                // sorted.
                var choices = Enum.GetNames(typeof(CharacterAfflictions.STATUSTYPE))
                    .Concat(Enum.GetNames(typeof(Peak.Afflictions.Affliction.AfflictionType)))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(name => name)
                    .ToList();

                _afflictionDropdown.choices = choices;

                // Selects the first entry, so each repopulation resets the chosen affliction.
                if (choices.Count > 0)
                    _afflictionDropdown.value = choices[0];
            }

            if (_itemDropdown != null)
            {
                var itemNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Fills the loot tables on first use if nothing has populated them yet.
                if (LootData.AllSpawnWeightData == null)
                    LootData.PopulateLootData();
                foreach (var pool in LootData.AllSpawnWeightData)
                {
                    var spawnPool = pool.Key;
                    var name = spawnPool.ToString();
                    foreach (var item in pool.Value)
                    {
                        // Only entries that resolve in ItemDatabase are listed, by their
                        // GameObject name. The case-insensitive set merges an item that appears in
                        // several pools.
                        if (ItemDatabase.TryGetItem(item.Key, out var component))
                            itemNames.Add(component.gameObject.name);
                    }
                }
                // These names are added whatever the loot tables contain; if one is already
                // present, the set keeps a single entry.
                itemNames.Add("Backpack");
                itemNames.Add("Lantern");
                itemNames.Add("Torch");
                itemNames.Add("Flare");
                itemNames.Add("Rope");
                itemNames.Add("Egg");
                
                var choices = itemNames.OrderBy(n => n).ToList();
                _itemDropdown.choices = choices;
                if (choices.Count > 0)
                    _itemDropdown.value = choices[0];
            }
        }

        /// <summary>
        /// Rebuilds the list while keeping the current choice when it still exists. For example,
        /// with "Bob" selected and players [Alice, Bob], the choice stays Bob. If Bob leaves, the
        /// list is [Alice] and the choice becomes Alice. Contains is case-sensitive, so a saved
        /// name differing only in case from the listed one falls back to the first entry.
        /// </summary>
        private void RefreshPlayerChoices()
        {
            if (_playerDropdown == null || RemotePlayerManager.Instance == null)
                return;

            var current = _playerDropdown.value;
            var choices = RemotePlayerManager.Instance.GetAllPlayers()
                .Where(p => p != null && !string.IsNullOrWhiteSpace(p.PlayerName))
                .Select(p => p.PlayerName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name)
                .ToList();

            _playerDropdown.choices = choices;

            var selected = current;
            // A blank dropdown takes the manager's SelectedPlayerName only until a dropdown change
            // has set selectedThroughDropdown.
            if (string.IsNullOrWhiteSpace(selected) && !selectedThroughDropdown)
                selected = RemotePlayerManager.Instance.SelectedPlayerName;

            if (!string.IsNullOrWhiteSpace(selected) && choices.Contains(selected))
                _playerDropdown.value = selected;
            else if (choices.Count > 0)
                _playerDropdown.value = choices[0];
        }

        /// <summary>
        /// Called every visible frame, so any edit to the my-position fields is overwritten by the
        /// live camera position.
        /// </summary>
        private void RefreshMyPosition()
        {
            var p = FreeCam.Instance.CameraPosition;
            SetPosition(_myX, _myY, _myZ, p);
        }

        /// <summary>
        /// Uses the camera position at click time, not the values shown in the my-position fields.
        /// </summary>
        private void SendTeleportToMyPosition()
        {
            var position = FreeCam.Instance.CameraPosition;

            var payload = BuildTargetedPayload(
                new AdminPlayerTeleportDTO()
                {
                    Position = position
                });
            Send("teleport", payload, $"Teleport -> {position}");
        }

        private void SendTeleportToCustomPosition()
        {
            // Any missing teleport field contributes 0 to that axis.
            var payload = BuildTargetedPayload(new AdminPlayerTeleportDTO());
            payload.Position = new Vector3(
                _teleportX?.value ?? 0f,
                _teleportY?.value ?? 0f,
                _teleportZ?.value ?? 0f);
            Send("teleport", payload, $"Teleport -> {payload.Position}");
        }

        /// <summary>
        /// The parameter hides MonoBehaviour.enabled, so every use of "enabled" here means the
        /// requested invincibility state, not the component's state.
        /// </summary>
        private void SendToggleInvincibility(bool enabled)
        {
            var payload = BuildTargetedPayload(new AdminPlayerToggleInvincibilityDTO());
            payload.Enabled = enabled;
            Send("toggle_invincibility", payload, enabled ? "Invincibility enabled" : "Invincibility disabled");
        }

        /// <summary>
        /// true disables the target's inputs; the status text follows the same meaning.
        /// </summary>
        private void SendToggleInputs(bool disabled)
        {
            var payload = BuildTargetedPayload(new AdminPlayerToggleInputsDTO());
            payload.Disabled = disabled;
            Send("toggle_inputs", payload, disabled ? "Inputs disabled" : "Inputs enabled");
        }

        /// <summary>
        /// With All turned on, the kick command is sent for all players rather than for the
        /// dropdown's player.
        /// </summary>
        private void KickPlayer()
        {
            var payload = BuildTargetedPayload(new AdminPlayerKickDTO());
            Send("kick", payload, "Kick command sent");
        }

        private void SendApplyAffliction()
        {
            var payload = BuildTargetedPayload(new AdminPlayerApplyAfflictionDTO());
            payload.Affliction = _afflictionDropdown?.value;
            payload.Value = _afflictionValue?.value ?? 0f;
            // Negative durations are raised to 0, so -5 becomes 0. The value itself is not
            // limited, and Affliction is null if the dropdown is missing.
            payload.Duration = Mathf.Max(0f, _afflictionDuration?.value ?? 0f);
            Send("apply_affliction", payload, $"Affliction '{payload.Affliction}' applied");
        }

        private void SendRemoveAllAfflictions()
        {
            var payload = BuildTargetedPayload(new AdminPlayerClearAfflictionsDTO());
            Send("remove_all_afflictions", payload, "All afflictions removed");
        }

        private void SendSetExtraStamina()
        {
            var payload = BuildTargetedPayload(new AdminPlayerSetExtraStaminaDTO());
            // Limits the value to the 0 to 1 range, so 1.5 becomes 1 and -0.2 becomes 0. The
            // status shows two decimals, for example "0.50".
            payload.Value = Mathf.Clamp01(_extraStaminaField?.value ?? 0f);
            Send("set_extra_stamina", payload, $"Extra stamina set to {payload.Value:0.00}");
        }

        private void SendSpawnItem(bool spawnAtPlayerPosition)
        {
            var payload = BuildTargetedPayload(new AdminPlayerSpawnItemDTO());
            payload.ItemName = _itemDropdown?.value;
            payload.SpawnAtPlayerPosition = spawnAtPlayerPosition;
            payload.Position = FreeCam.Instance.CameraPosition;
            Send("spawn_item", payload, $"Spawn item '{payload.ItemName}'");
        }

        /// <summary>
        /// Fills the targeting fields every command shares and returns the same object typed as its
        /// concrete class, so callers can set their own fields afterwards. The dropdown name is
        /// copied even when All is on.
        /// </summary>
        private T BuildTargetedPayload<T>(T dto) where T : BaseAdminPlayerCommandDTO
        {
            dto.LobbyCode = Plugin.LobbyCode;
            dto.AllPlayers = _allPlayersToggle?.value ?? false;
            dto.TargetPlayerName = _playerDropdown?.value;
            return dto;
        }

        /// <summary>
        /// Shows okState once SendAdminPlayerCommand returns. The text reflects only that the
        /// command was handed off.
        /// </summary>
        private void Send(string subcommand, BaseAdminPlayerCommandDTO payload, string okState)
        {
            if (NetworkManager.ObserverNetworkManager == null)
            {
                SetState("Observer network manager unavailable");
                return;
            }

            // A single-target command needs a non-blank player name; with All turned on this check
            // is skipped.
            if ((!payload.AllPlayers))
            {
                if (string.IsNullOrWhiteSpace(payload.TargetPlayerName))
                {
                    SetState("Select a player or enable All");
                    return;
                }
            }

            NetworkManager.ObserverNetworkManager.SendAdminPlayerCommand(subcommand, payload);
            SetState(okState);
        }

        /// <summary>
        /// Each axis is written only if its field exists, so partly missing position groups are
        /// tolerated.
        /// </summary>
        private void SetPosition(FloatField x, FloatField y, FloatField z, Vector3 position)
        {
            if (x != null)
                x.value = position.x;
            if (y != null)
                y.value = position.y;
            if (z != null)
                z.value = position.z;
        }

        /// <summary>
        /// Does nothing when the layout has no "State" field.
        /// </summary>
        private void SetState(string value)
        {
            if (_stateField != null)
                _stateField.value = value;
        }

    }
}
