/*
 * Builds a centred panel for sending messages from assets in the plugin's asset bundle. Awake
 * finds the named elements in the layout and wires their callbacks once. The panel starts hidden.
 * Show and Hide switch both the root's display and the component's enabled flag, so the one-second
 * player-list refresh in Update runs only while the panel is shown. Sending reads the form into a
 * RemoteMessageDTO, maps the chosen colour to a Color, passes it to the observer network manager
 * and reports the result in the State field.
 */
using FFSPeak.Network;
using FFSPeak.Patches;
using FFSPeak.RemotePlayers;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace FFSPeak.UI;

public class RemoteMessageUI : MonoBehaviour
{
    private UIDocument _uiDocument;
    private VisualElement _root;
    private PanelSettings _panelSettings;
    
    private bool _isVisible = false;
    private float _playersRefreshTimer = 0f;
    
    private TextField _messageField;
    private ToggleButtonGroup _targetToggle;
    private DropdownField _playerDropdown;
    private TextField _duration;
    private ToggleButtonGroup _colorToggle;
    private TextField _stateField;
    private Button _sendMessageButton;
    private Button _sendImportantMessageButton;
    
    /// <summary>
    /// Set once the dropdown's value changes. After that, a blank selection is no longer filled
    /// from RemotePlayerManager's selected player.
    /// </summary>
    private bool selectedThroughDropdown = false;

    private void Awake()
    {
        LoadUIFromAssetBundle();
        // Starting hidden also disables the component, so Update does not run until Show is
        // called.
        Hide();
    }

    private void Update()
    {
        if (!_isVisible) return;

        // Refresh online players every second
        _playersRefreshTimer += Time.unscaledDeltaTime;
        // Unscaled time keeps the refresh running even when the game's time scale is zero. The
        // timer is reset to 0 rather than reduced by one second, so a single 1.3 s frame still
        // gives only one refresh.
        if (_playersRefreshTimer >= 1.0f)
        {
            _playersRefreshTimer = 0f;
            RefreshPlayerChoices();
        }
    }

    public void Show()
    {
        // _root stays null if loading threw before it was assigned, and then Show does nothing.
        if (_root == null) return;

        _isVisible = true;
        this.enabled = true;
        _root.style.display = DisplayStyle.Flex;
        
        // Refreshing here means the list is current as soon as the panel opens, instead of up to a
        // second later.
        RefreshPlayerChoices();
        SetState("Ready");
    }

    public void Hide()
    {
        _isVisible = false;
        this.enabled = false;
        if (_root != null)
        {
            _root.style.display = DisplayStyle.None;
        }
    }

    public void Toggle()
    {
        if (_isVisible) Hide();
        else Show();
    }

    private void LoadUIFromAssetBundle()
    {
        try
        {
            // Retrieve the UI Document and panel settings assets.
            var visualTree = Plugin.FfsPeakAssets.LoadAsset<VisualTreeAsset>("Assets/FFSPeak/RemoteMessageSender.uxml");
            _panelSettings = Plugin.FfsPeakAssets.LoadAsset<PanelSettings>("Assets/FFSPeak/PanelSettings.asset");
            var themeStyleSheet = Plugin.FfsPeakAssets.LoadAsset<ThemeStyleSheet>("Assets/FFSPeak/UnityDefaultRuntimeTheme.tss");

            // The theme is applied only when both assets loaded. Otherwise the panel settings are
            // used as they were loaded.
            if (_panelSettings != null && themeStyleSheet != null)
            {
                _panelSettings.themeStyleSheet = themeStyleSheet;
            }

            _uiDocument = gameObject.AddComponent<UIDocument>();
            _uiDocument.panelSettings = _panelSettings;
            _uiDocument.visualTreeAsset = visualTree;
            _uiDocument.sortingOrder = 150;

            _root = _uiDocument.rootVisualElement;
            _root.style.position = Position.Absolute;
            // Setting left and top to 50% puts the root's corner at the centre of the screen.
            // Translating by -50% of the root's own size then centres the panel itself.
            _root.style.left = new Length(50, LengthUnit.Percent);
            _root.style.top = new Length(50, LengthUnit.Percent);
            _root.style.translate = new Translate(new Length(-50, LengthUnit.Percent), new Length(-50, LengthUnit.Percent));

            BindElements();
            BindCallbacks();

            Plugin.Logger.LogMessage("RemoteMessageSender UI loaded");
        }
        catch (Exception ex)
        {
            Plugin.Logger.LogError($"Failed to initialize RemoteMessageSender UI: {ex.Message}");
        }
    }

    private void BindElements()
    {
        _targetToggle = _root.Q<ToggleButtonGroup>("Target");
        _playerDropdown = _root.Q<DropdownField>("Player");
        _stateField = _root.Q<TextField>("State");
        _messageField = _root.Q<TextField>("Message");
        _duration = _root.Q<TextField>("Duration");
        _colorToggle = _root.Q<ToggleButtonGroup>("Color");
        _sendMessageButton = _root.Q<Button>("SendMessage");
        _sendImportantMessageButton = _root.Q<Button>("SendImportantMessage");
    }

    private void BindCallbacks()
    {
        _targetToggle?.RegisterValueChangedCallback((evt) =>
        {
            if (_playerDropdown != null)
            {
                // The target group's indices are read as 0 for all clients, 1 for all players and
                // 2 for the selected player. The dropdown is usable only while index 2 is on.
                _playerDropdown.SetEnabled(evt.newValue[2]); // SelectedPlayer
            }
        });

        // This button, the colour group and the dropdown are used without null checks, so the
        // layout must contain them. A missing one throws, LoadUIFromAssetBundle catches and logs
        // it, and the callbacks after it stay unregistered.
        _sendMessageButton.RegisterCallback<ClickEvent>((evt) =>
        {
            evt.StopPropagation(); // Prevent event from propagating to the game and causing unexpected behavior
            SendMessage(false);
        }, TrickleDown.NoTrickleDown);

        _sendImportantMessageButton.RegisterCallback<ClickEvent>((evt) =>
        {
            evt.StopPropagation(); // Prevent event from propagating to the game and causing unexpected behavior
            SendMessage(true);
        }, TrickleDown.NoTrickleDown);

        for (int i = 0; i < _colorToggle.contentContainer.childCount; i++)
        {
            // Copies i so that each handler keeps its own index rather than the loop variable's
            // final value.
            int captureIndex = i;
            var btn = _colorToggle.contentContainer[i] as Button;
            // Each colour child must be a Button. A click replaces the group's state with a new
            // all-off state of the same length and turns on only this index, so exactly one colour
            // is selected. For example, clicking the third child leaves only index 2 set.
            btn.RegisterCallback<ClickEvent>((evt) =>
            {
                var newState = new ToggleButtonGroupState(0, _colorToggle.contentContainer.childCount);
                newState[captureIndex] = true;
                _colorToggle.value = newState;

                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);
        }

        _playerDropdown.RegisterValueChangedCallback((evt) =>
        {
            selectedThroughDropdown = true;
        });

        // While the message or duration field has focus, the shared
        // CharacterInputPatch.TextFieldFocused flag is true. Losing focus clears it.
        _messageField?.RegisterCallback<FocusInEvent>((evt) =>
        {
            CharacterInputPatch.TextFieldFocused = true;
        }, TrickleDown.NoTrickleDown);
        _messageField?.RegisterCallback<FocusOutEvent>((evt) =>
        {
            CharacterInputPatch.TextFieldFocused = false;
        }, TrickleDown.NoTrickleDown);

        _duration?.RegisterCallback<FocusInEvent>((evt) =>
        {
            CharacterInputPatch.TextFieldFocused = true;
        }, TrickleDown.NoTrickleDown);
        _duration?.RegisterCallback<FocusOutEvent>((evt) =>
        {
            CharacterInputPatch.TextFieldFocused = false;
        }, TrickleDown.NoTrickleDown);
    }

    private void SendMessage(bool important)
    {
        try
        {
            // If the toggle group is missing, both target flags default to false. Duration falls
            // back to 20 when the text is null, empty or not an integer, so "abc" gives 20 and
            // "15" gives 15.
            RemoteMessageDTO messageInfo = new RemoteMessageDTO
            {
                LobbyCode = Plugin.LobbyCode,
                Message = _messageField?.value,
                IsImportant = important,
                AllClients = _targetToggle?.value[0] ?? false,
                AllPlayers = _targetToggle?.value[1] ?? false,
                TargetPlayerName = _playerDropdown?.value,
                Duration = int.TryParse(_duration?.value, out int parsedDuration) ? parsedDuration : 20
            };

            // Index 0, index -1 (nothing selected) and any index above 5 all give white.
            switch (GetSelectedIndex(_colorToggle))
            {
                case 0: messageInfo.MessageColor = Color.white; break;
                case 1: messageInfo.MessageColor = Color.red; break;
                case 2: messageInfo.MessageColor = Color.green; break;
                case 3: messageInfo.MessageColor = Color.blue; break;
                case 4: messageInfo.MessageColor = Color.yellow; break;
                case 5: messageInfo.MessageColor = Color.cyan; break;
                default: messageInfo.MessageColor = Color.white; break;
            }

            NetworkManager.ObserverNetworkManager.SendRemoteMessage(messageInfo);
            // The status line names the target in order of priority: all clients, then all
            // players, then the dropdown's player name.
            SetState($"Message sent: {messageInfo.Message} to {(messageInfo.AllClients ? "all clients" : (messageInfo.AllPlayers ? "all players" : messageInfo.TargetPlayerName))}");
        }
        catch (Exception ex)
        {
            // A failure is logged and shown in the State field rather than passed on to the
            // caller.
            Plugin.Logger.LogError($"Failed to send message: {ex.Message}");
            SetState($"Failed to send message: {ex.Message}");
        }
    }

    private static int GetSelectedIndex(ToggleButtonGroup group)
    {
        var state = group.value;
        // Returns the first set index, so if several are set the lowest one wins. Returns -1 when
        // none is set.
        for (int i = 0; i < state.length; i++)
        {
            if (state[i]) return i;
        }
        return -1;
    }

    private void RefreshPlayerChoices()
    {
        // Nothing can be listed until both the dropdown and the player manager exist.
        if (_playerDropdown == null || RemotePlayerManager.Instance == null) return;
        string selectedValue = _playerDropdown.value;

        // Get unique names and sort them
        var names = RemotePlayerManager.Instance.GetAllPlayers()
            .Where(p => p != null && !string.IsNullOrWhiteSpace(p.PlayerName))
            .Select(p => p.PlayerName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(name => name)
            .ToList();

        _playerDropdown.choices = names;

        // Selection order: keep the current value if it is still listed. If it is blank and the
        // dropdown has never changed, try the manager's selected player. Otherwise use the first
        // name. With an empty list, the value is left as it was.
        string valueToSelect = selectedValue;

        if (string.IsNullOrWhiteSpace(valueToSelect) && !selectedThroughDropdown)
        {
            valueToSelect = RemotePlayerManager.Instance.SelectedPlayerName;
        }

        if (!string.IsNullOrWhiteSpace(valueToSelect) && names.Contains(valueToSelect))
        {
            _playerDropdown.value = valueToSelect;
        }
        else if (names.Count > 0)
        {
            _playerDropdown.value = names[0];
        }

    }

    private void SetState(string value)
    {
        if (_stateField != null)
        {
            _stateField.value = value;
        }
    }

    
}
