/*
 * Builds the label rows shown in the toolbox's two shortcut groups. Both methods return a new
 * array each call, reading the bindings current at that moment, which is what lets ToolboxUI
 * refresh by calling again.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using ItemSpawnSync;
using FFSPeak.Keybinds;
using UnityEngine;

namespace FFSPeak.UI.Toolbox;

/// <summary>Supplies shortcut rows for the toolbox panel, formatting each binding for display.</summary>
public static class ShortcutsSection
{
    /// <summary>
    /// Mouse buttons are fixed text. The other keys come from Keybindings, so a rebinding shows up
    /// on the next call.
    /// </summary>
    public static IReadOnlyList<(string key, string description)> GetObserverShortcuts() =>
        new[]
        {
            ("LMB", "Next player"),
            ("RMB", "Prev player"),
            (Keybindings.Format(Keybindings.Get(ShortcutAction.HideOthers).Entry.Value), "Toggle hide others"),
            (Keybindings.Format(Keybindings.Get(ShortcutAction.FollowPlayer).Entry.Value), "Follow player"),
            (Keybindings.Format(Keybindings.Get(ShortcutAction.NameVisibility).Entry.Value), "Player names"),
            (Keybindings.Format(Keybindings.Get(ShortcutAction.FreeCam).Entry.Value), "Toggle FreeCam"),
            (Keybindings.Format(Keybindings.Get(ShortcutAction.HeightBars).Entry.Value), "Expand 2D view"),
            (Keybindings.Format(Keybindings.Get(ShortcutAction.Fps).Entry.Value), "Toggle FPS"),
        };

    public static IReadOnlyList<(string key, string description)> GetItemSpawnShortcuts()
    {
        // Instance may be null, in which case every row falls back to its hard-coded default text.
        var plugin = ItemSpawnSync.Plugin.Instance;
        return new[]
        {
            (Format(plugin?.TriggerSpawnKey, "Ctrl+F4"), "Trigger spawn"),
            (Format(plugin?.SaveDataKey, "Ctrl+F5"), "Save spawn data"),
            (Format(plugin?.LoadDataKey, "Ctrl+F6"), "Load spawn data"),
            (Format(plugin?.ExportLootDataKey, "Ctrl+F7"), "Export loot"),
            (Format(plugin?.ImportLootDataKey, "Ctrl+F8"), "Import loot"),
        };
    }

    /// <summary>
    /// Returns the fallback when no shortcut is given or its main key is None. Otherwise it writes
    /// the modifiers in their stored order, each shortened, then the main key, joined by '+'.
    /// Modifiers LeftControl and LeftShift with main key F4 give "Ctrl+Shift+F4".
    /// </summary>
    private static string Format(KeyboardShortcut? shortcut, string fallback)
    {
        if (!shortcut.HasValue || shortcut.Value.MainKey == KeyCode.None) return fallback;

        var parts = new List<string>();
        foreach (var modifier in shortcut.Value.Modifiers)
            parts.Add(FormatKey(modifier.ToString()));
        // The main key keeps its KeyCode name and is not shortened by FormatKey.
        parts.Add(shortcut.Value.MainKey.ToString());
        return string.Join("+", parts);
    }

    private static string FormatKey(string key) =>
        key.Replace("LeftControl", "Ctrl").Replace("RightControl", "Ctrl")
           .Replace("LeftShift", "Shift").Replace("RightShift", "Shift")
           .Replace("LeftAlt", "Alt").Replace("RightAlt", "Alt");
}
