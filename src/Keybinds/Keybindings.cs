/*
 * Holds one config-backed shortcut per ShortcutAction, in the "Keybindings" config section (the
 * admin console keeps its own entry). IsPressed is false while the keybindings screen is open, so
 * a key being captured triggers nothing. TrySet refuses an empty shortcut or one that another
 * binding already uses; Changed fires after every successful change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace FFSPeak.Keybinds;

public static class Keybindings
{
    /// <summary>
    /// Filled in the order of Initialize's calls, which is also the order Bindings hands out; Get
    /// takes the first binding with a given action.
    /// </summary>
    private static readonly List<ShortcutBinding> bindings = new();

    public static IReadOnlyList<ShortcutBinding> Bindings => bindings;
    /// <summary>
    /// Raised after a successful TrySet and after every ResetAll, even when no value actually
    /// changed.
    /// </summary>
    public static event Action Changed;
    public static bool ScreenOpen { get; set; }
    public static bool InputBlocked => ScreenOpen;

    public static void Initialize(ConfigFile config, ConfigEntry<KeyboardShortcut> adminConsoleShortcut)
    {
        // Clearing first keeps a second Initialize from listing each action twice; Bind hands back
        // the same config entries for the same section and key.
        bindings.Clear();
        Add(config, ShortcutAction.HeightBars, "Height bars 1D/2D view", false, new KeyboardShortcut(KeyCode.M));
        Add(config, ShortcutAction.Fps, "Toggle FPS", false, new KeyboardShortcut(KeyCode.F10));
        Add(config, ShortcutAction.FreeCam, "Toggle free camera", true, new KeyboardShortcut(KeyCode.F7));
        Add(config, ShortcutAction.FollowPlayer, "Follow player", true, new KeyboardShortcut(KeyCode.F));
        Add(config, ShortcutAction.HideOthers, "Hide other players", true, new KeyboardShortcut(KeyCode.H));
        Add(config, ShortcutAction.NameVisibility, "Player names", true, new KeyboardShortcut(KeyCode.N));
        Add(config, ShortcutAction.PlayerAdministration, "Player administration", true, new KeyboardShortcut(KeyCode.F2));
        Add(config, ShortcutAction.Messages, "Messages", true, new KeyboardShortcut(KeyCode.F3));
        Add(config, ShortcutAction.Lobby, "Lobby manager", true, new KeyboardShortcut(KeyCode.F4));
        Add(config, ShortcutAction.AdminCommands, "Admin commands", true, new KeyboardShortcut(KeyCode.F5));
        Add(config, ShortcutAction.Toolbox, "Toolbox", true, new KeyboardShortcut(KeyCode.F6));
        // The admin console entry comes already bound from the caller, so it keeps its own section
        // and key, and its reset value is that entry's own default, unboxed from object.
        bindings.Add(new ShortcutBinding(ShortcutAction.AdminConsole, "Admin console", true,
            (KeyboardShortcut)adminConsoleShortcut.DefaultValue, adminConsoleShortcut));
        Add(config, ShortcutAction.VoidToggle, "Toggle void", true, new KeyboardShortcut(KeyCode.V));
    }

    private static void Add(ConfigFile config, ShortcutAction action, string label, bool observerOnly, KeyboardShortcut defaultValue)
    {
        // The config key is the action's enum name, so FreeCam is stored under Keybindings as
        // FreeCam; renaming an enum member leaves the old stored value unread and puts the default
        // in force.
        var entry = config.Bind("Keybindings", action.ToString(), defaultValue, label);
        bindings.Add(new ShortcutBinding(action, label, observerOnly, defaultValue, entry));
    }

    /// <summary>
    /// Throws InvalidOperationException for an action that Initialize did not add, which includes
    /// any call made before Initialize.
    /// </summary>
    public static ShortcutBinding Get(ShortcutAction action) => bindings.First(b => b.Action == action);

    /// <summary>
    /// IsDown holds only on the frame the main key goes down with exactly its own modifiers held;
    /// while the screen is open, Get is never reached.
    /// </summary>
    public static bool IsPressed(ShortcutAction action) => !InputBlocked && Get(action).Entry.Value.IsDown();

    public static void CloseScreen() => ScreenOpen = false;

    public static bool IsModifier(KeyCode key) =>
        key is KeyCode.LeftControl or KeyCode.RightControl or KeyCode.LeftShift or KeyCode.RightShift
            or KeyCode.LeftAlt or KeyCode.RightAlt;

    /// <summary>The main key with every modifier held at this moment.</summary>
    public static KeyboardShortcut Capture(KeyCode key) =>
        new KeyboardShortcut(key, new[] { KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftShift,
            KeyCode.RightShift, KeyCode.LeftAlt, KeyCode.RightAlt }.Where(Input.GetKey).ToArray());

    /// <summary>
    /// The binding itself is skipped in the clash search, so setting a shortcut to its current
    /// value succeeds. Example: setting FreeCam to F while FollowPlayer holds F returns false with
    /// FollowPlayer as the conflict, whereas Ctrl+F would not clash because the modifiers differ.
    /// </summary>
    public static bool TrySet(ShortcutBinding binding, KeyboardShortcut value, out ShortcutBinding conflict)
    {
        conflict = null;
        // Refused with conflict left null, so a caller can tell an empty shortcut from a clash.
        if (value.MainKey == KeyCode.None) return false;
        conflict = bindings.FirstOrDefault(b => b != binding && b.Entry.Value.Equals(value));
        if (conflict != null) return false;
        binding.Entry.Value = value;
        Changed?.Invoke();
        return true;
    }

    public static void ResetAll()
    {
        // Defaults are restored without the clash check that TrySet makes.
        foreach (var binding in bindings) binding.Entry.Value = binding.Default;
        Changed?.Invoke();
    }

    /// <summary>Modifiers first, shortened, then the main key, joined by '+': "Ctrl+F1".</summary>
    public static string Format(KeyboardShortcut shortcut)
    {
        if (shortcut.MainKey == KeyCode.None) return "None";
        // Each modifier loses its side, so LeftControl becomes Ctrl and RightAlt becomes Alt;
        // holding both Ctrl keys at capture gives Ctrl+Ctrl+F1.
        var parts = shortcut.Modifiers.Select(m => m.ToString().Replace("Left", "").Replace("Right", "").Replace("Control", "Ctrl")).ToList();
        parts.Add(shortcut.MainKey.ToString());
        return string.Join("+", parts);
    }
}
