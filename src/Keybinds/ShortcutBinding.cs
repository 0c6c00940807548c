/*
 * Holds one keyboard shortcut setting: the action it triggers, its label, whether it applies only
 * to observers, its default keys, and the BepInEx config entry that holds the current value.
 */
using BepInEx.Configuration;

namespace FFSPeak.Keybinds;

public sealed class ShortcutBinding
{
    public ShortcutAction Action { get; }
    public string Label { get; }
    public bool ObserverOnly { get; }
    public KeyboardShortcut Default { get; }
    public ConfigEntry<KeyboardShortcut> Entry { get; }

    public ShortcutBinding(ShortcutAction action, string label, bool observerOnly,
        KeyboardShortcut defaultValue, ConfigEntry<KeyboardShortcut> entry)
    {
        Action = action;
        Label = label;
        ObserverOnly = observerOnly;
        Default = defaultValue;
        Entry = entry;
    }
}
