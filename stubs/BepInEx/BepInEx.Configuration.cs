// Host stand-in: BepInEx's configuration (ConfigFile, ConfigEntry<T>, ConfigDefinition, ConfigDescription, KeyboardShortcut).
// A ConfigFile keeps one entry per section/key; Bind returns the existing entry when the pair is bound again. Values
// are kept in a plain text file ("[Section]" headers, "Key = value" lines, '#' comments): values found in the file when
// the ConfigFile is made are used by later Binds (so a host can preset settings by writing the file first), and the
// file is rewritten after each new Bind and each changed Value. KeyboardShortcut reads UnityEngine.Input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }
        /// <summary>
        /// A null section or key becomes an empty string here and no characters are checked,
        /// whereas BepInEx throws on null and rejects names containing characters such as '=', '[',
        /// ']' or line breaks.
        /// </summary>
        public ConfigDefinition(string section, string key) { Section = section ?? ""; Key = key ?? ""; }
        public bool Equals(ConfigDefinition other) => other != null && other.Section == Section && other.Key == Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public ConfigDescription(string description) { Description = description ?? ""; }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, Type type, object defaultValue, ConfigDescription description)
        { ConfigFile = file; Definition = definition; SettingType = type; DefaultValue = defaultValue; Description = description ?? ConfigDescription.Empty; }
        internal string GetSerializedValue() => ConfigValueText.Write(BoxedValue, SettingType);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        T value;
        public event EventHandler SettingChanged;
        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, typeof(T), defaultValue, description) { value = defaultValue; }
        public T Value
        {
            get => value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(this.value, value)) return;
                this.value = value;
                // Only the entry's own event is raised here; BepInEx also raises the config file's
                // SettingChanged event for every changed entry.
                ConfigFile.OnEntryChanged();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => Value; set => Value = (T)value; }
        internal void LoadValue(T v) => value = v;
    }

    public class ConfigFile
    {
        readonly object sync = new object();
        readonly Dictionary<ConfigDefinition, ConfigEntryBase> entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        readonly Dictionary<ConfigDefinition, string> fileValues = new Dictionary<ConfigDefinition, string>();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Read();
            if (saveOnInit) Save();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            lock (sync)
            {
                if (entries.TryGetValue(configDefinition, out var existing))
                    return existing as ConfigEntry<T> ?? throw new ArgumentException(
                        $"{configDefinition} is already bound as {existing.SettingType.Name}, not {typeof(T).Name}");
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                if (fileValues.TryGetValue(configDefinition, out var text) && ConfigValueText.TryRead(text, typeof(T), out var loaded))
                    entry.LoadValue((T)loaded);
                entries[configDefinition] = entry;
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        internal void OnEntryChanged() { if (SaveOnConfigSet) Save(); }

        public void Save()
        {
            lock (sync)
            {
                var values = new Dictionary<ConfigDefinition, (string value, ConfigEntryBase entry)>();
                foreach (var kv in fileValues) values[kv.Key] = (kv.Value, null);
                foreach (var kv in entries) values[kv.Key] = (kv.Value.GetSerializedValue(), kv.Value);
                var sb = new StringBuilder();
                foreach (var section in values.GroupBy(v => v.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section.Key).Append(']').AppendLine().AppendLine();
                    foreach (var kv in section)
                    {
                        var entry = kv.Value.entry;
                        if (entry != null && entry.Description.Description.Length > 0)
                            foreach (var line in entry.Description.Description.Split('\n')) sb.Append("## ").AppendLine(line.TrimEnd('\r'));
                        // Only the description and the default are written above each value,
                        // whereas BepInEx also writes a "# Setting type:" line.
                        if (entry != null) sb.Append("# Default value: ").AppendLine(ConfigValueText.Write(entry.DefaultValue, entry.SettingType));
                        sb.Append(kv.Key.Key).Append(" = ").AppendLine(kv.Value.value).AppendLine();
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
                File.WriteAllText(ConfigFilePath, sb.ToString());
            }
        }

        void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                fileValues[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }

    static class ConfigValueText
    {
        public static string Write(object v, Type t)
        {
            if (v == null) return "";
            if (t == typeof(string)) return ((string)v).Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r");
            if (t == typeof(bool)) return (bool)v ? "true" : "false";
            if (t.IsEnum || t == typeof(KeyboardShortcut)) return v.ToString();
            if (v is IFormattable f && (t.IsPrimitive || t == typeof(decimal))) return f.ToString(null, CultureInfo.InvariantCulture);
            // Any other type is written as JSON here, whereas BepInEx refuses to bind a type it
            // has no converter for and throws an ArgumentException.
            return JsonConvert.SerializeObject(v);
        }

        public static bool TryRead(string s, Type t, out object value)
        {
            value = null;
            try
            {
                if (t == typeof(string)) value = Unescape(s);
                else if (t == typeof(bool)) value = bool.Parse(s);
                else if (t.IsEnum) value = Enum.Parse(t, s, true);
                else if (t == typeof(KeyboardShortcut)) value = KeyboardShortcut.Deserialize(s);
                else if (t.IsPrimitive || t == typeof(decimal)) value = Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
                else value = JsonConvert.DeserializeObject(s, t);
                return true;
            }
            catch (Exception) { return false; }
        }

        static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] != '\\' || i + 1 == s.Length) { sb.Append(s[i]); continue; }
                char c = s[++i];
                sb.Append(c == 'n' ? '\n' : c == 'r' ? '\r' : c);
            }
            return sb.ToString();
        }
    }

    public struct KeyboardShortcut : IEquatable<KeyboardShortcut>
    {
        static readonly KeyCode[] ModifierKeys =
            { KeyCode.LeftShift, KeyCode.RightShift, KeyCode.LeftControl, KeyCode.RightControl, KeyCode.LeftAlt, KeyCode.RightAlt };
        readonly KeyCode[] modifiers;

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut(KeyCode.None);
        public KeyCode MainKey { get; }
        public IEnumerable<KeyCode> Modifiers => modifiers ?? Array.Empty<KeyCode>();

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            // With no main key, any modifiers are dropped silently, whereas BepInEx throws an
            // ArgumentException when modifiers are given without a main key.
            this.modifiers = mainKey == KeyCode.None ? Array.Empty<KeyCode>()
                : (modifiers ?? Array.Empty<KeyCode>()).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        // The main key (down this frame / held) with exactly the shortcut's modifiers held: another held
        // Shift/Ctrl/Alt key that is not part of the shortcut stops it from matching.
        public bool IsDown() => MainKey != KeyCode.None && Input.GetKeyDown(MainKey) && ModifiersMatch();
        public bool IsPressed() => MainKey != KeyCode.None && Input.GetKey(MainKey) && ModifiersMatch();
        public bool IsUp() => MainKey != KeyCode.None && Input.GetKeyUp(MainKey) && ModifiersMatch();

        bool ModifiersMatch()
        {
            var mods = Modifiers.ToArray();
            var main = MainKey;
            return mods.All(Input.GetKey) && ModifierKeys.All(k => k == main || mods.Contains(k) || !Input.GetKey(k));
        }

        public override string ToString() => MainKey == KeyCode.None ? "Not set" : string.Join(" + ", new[] { MainKey }.Concat(Modifiers));

        public static KeyboardShortcut Deserialize(string text)
        {
            var keys = new List<KeyCode>();
            foreach (var part in (text ?? "").Split('+'))
            {
                // A part that is not a key name gives Empty without logging anything, whereas
                // BepInEx logs an error before returning Empty.
                if (!Enum.TryParse(part.Trim(), true, out KeyCode k)) return Empty;
                keys.Add(k);
            }
            return keys.Count == 0 ? Empty : new KeyboardShortcut(keys[0], keys.Skip(1).ToArray());
        }

        public bool Equals(KeyboardShortcut other) =>
            MainKey == other.MainKey && Modifiers.OrderBy(k => k).SequenceEqual(other.Modifiers.OrderBy(k => k));
        public override bool Equals(object obj) => obj is KeyboardShortcut s && Equals(s);
        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h ^ ((int)k * 397));
        public static bool operator ==(KeyboardShortcut a, KeyboardShortcut b) => a.Equals(b);
        public static bool operator !=(KeyboardShortcut a, KeyboardShortcut b) => !a.Equals(b);
    }
}
