// Stand-in for BepInEx's BepInEx assembly: config files with bound entries, saved as plain .cfg text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public ConfigDefinition(string section, string key)
        {
            // This stub rejects only a null section or key. BepInEx's own ConfigDefinition also
            // throws for names that contain characters such as '=' or brackets.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public string Section { get; }
        public string Key { get; }

        public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => (Section.GetHashCode() * 397) ^ Key.GetHashCode();
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? "";
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public Type ValueType { get; }
        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0) throw new ArgumentException("maxValue has to be higher than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) => MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() => "# Acceptable value range: From " + TomlTypeConverter.ConvertToString(MinValue, typeof(T))
            + " to " + TomlTypeConverter.ConvertToString(MaxValue, typeof(T));
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        // An unreadable value keeps the current one.
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                // This stub writes the warning straight to the console, whereas BepInEx logs it
                // through its own logger at warning level.
                Console.Out.WriteLine($"[Warning:BepInEx] Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected T ClampValue<T>(T value)
            => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

        internal void WriteDescription(StringBuilder text)
        {
            foreach (var line in Description.Description.Split('\n'))
                if (line.Trim().Length > 0) text.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
            text.Append("# Setting type: ").Append(SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(DefaultValue, SettingType)).Append('\n');
            if (Description.AcceptableValues != null) text.Append(Description.AcceptableValues.ToDescriptionString()).Append('\n');
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            m_value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        // Setting clamps through the acceptable values, raises SettingChanged and saves the file.
        public T Value
        {
            get => m_value;
            set
            {
                value = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(m_value, value)) return;
                m_value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get => m_value;
            set => Value = (T)value;
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> m_entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> m_orphans = new Dictionary<ConfigDefinition, string>();
        private bool m_loading;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ICollection<ConfigDefinition> Keys => m_entries.Keys.ToList();

        public ConfigEntryBase this[ConfigDefinition key] => m_entries[key];

        public ConfigEntryBase this[string section, string key] => m_entries[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key) => m_entries.ContainsKey(key);

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = m_entries.TryGetValue(new ConfigDefinition(section, key), out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        // A key bound twice gives the same entry; a value saved in the file is taken over.
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            var definition = new ConfigDefinition(section, key);
            lock (m_entries)
            {
                if (m_entries.TryGetValue(definition, out var existing))
                    return existing as ConfigEntry<T>
                        ?? throw new ArgumentException("The setting " + definition + " is already bound with type " + existing.SettingType.Name);
                var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
                m_entries[definition] = entry;
                if (m_orphans.TryGetValue(definition, out var saved))
                {
                    m_loading = true;
                    try { entry.SetSerializedValue(saved); }
                    finally { m_loading = false; }
                    m_orphans.Remove(definition);
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        // Reads the file: bound entries take its values, unbound keys are kept for a later Bind.
        public void Reload()
        {
            lock (m_entries)
            {
                m_orphans.Clear();
                string section = "";
                m_loading = true;
                try
                {
                    foreach (var raw in File.ReadAllLines(ConfigFilePath))
                    {
                        var line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq <= 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        var value = line.Substring(eq + 1).Trim();
                        if (m_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                        else m_orphans[definition] = value;
                    }
                }
                finally
                {
                    m_loading = false;
                }
            }
        }

        public void Save()
        {
            lock (m_entries)
            {
                var directory = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                var text = new StringBuilder();
                var all = m_entries.Select(p => (p.Key, Entry: p.Value, Value: p.Value.GetSerializedValue()))
                    .Concat(m_orphans.Select(p => (p.Key, Entry: (ConfigEntryBase)null, p.Value)));
                foreach (var group in all.GroupBy(e => e.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    text.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var item in group)
                    {
                        item.Entry?.WriteDescription(text);
                        text.Append(item.Key.Key).Append(" = ").Append(item.Value).Append("\n\n");
                    }
                }
                File.WriteAllText(ConfigFilePath, text.ToString());
            }
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry));
            if (SaveOnConfigSet && !m_loading) Save();
        }
    }

    public struct KeyboardShortcut
    {
        private readonly KeyCode[] m_modifiers;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            MainKey = mainKey;
            m_modifiers = mainKey == KeyCode.None ? new KeyCode[0]
                : (modifiers ?? new KeyCode[0]).Where(k => k != KeyCode.None && k != mainKey).Distinct().ToArray();
        }

        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();

        public KeyCode MainKey { get; }

        public IEnumerable<KeyCode> Modifiers => m_modifiers ?? new KeyCode[0];

        // Modifiers first, then the main key: "LeftShift + H". An empty shortcut reads "None".
        public override string ToString()
            => MainKey == KeyCode.None ? "None" : string.Join(" + ", Modifiers.Concat(new[] { MainKey }));

        public static KeyboardShortcut Deserialize(string str)
        {
            try
            {
                var keys = (str ?? "").Split(new[] { '+', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => (KeyCode)Enum.Parse(typeof(KeyCode), s.Trim(), true)).ToArray();
                return keys.Length == 0 ? Empty : new KeyboardShortcut(keys[keys.Length - 1], keys.Take(keys.Length - 1).ToArray());
            }
            catch (ArgumentException)
            {
                return Empty;
            }
        }

        public override bool Equals(object obj)
            => obj is KeyboardShortcut other && MainKey == other.MainKey && Modifiers.SequenceEqual(other.Modifiers);

        public override int GetHashCode() => Modifiers.Aggregate((int)MainKey, (h, k) => h * 31 + (int)k);
    }

    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).ToString();
            if (valueType.IsEnum) return value.ToString();
            if (value is IFormattable formattable && valueType.IsPrimitive) return formattable.ToString(null, CultureInfo.InvariantCulture);
            if (valueType == typeof(decimal)) return ((decimal)value).ToString(CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert from type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            value ??= "";
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            if (valueType == typeof(double)) return double.Parse(value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture);
            if (valueType.IsPrimitive || valueType == typeof(decimal)) return Convert.ChangeType(value.Trim(), valueType, CultureInfo.InvariantCulture);
            throw new InvalidOperationException("Cannot convert to type " + valueType);
        }

        private static string Escape(string s)
            => s.Replace("\\", @"\\").Replace("\n", @"\n").Replace("\r", @"\r").Replace("\t", @"\t").Replace("\"", "\\\"");

        private static string Unescape(string s)
        {
            if (s.IndexOf('\\') < 0) return s;
            var text = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 >= s.Length) { text.Append(c); continue; }
                char next = s[++i];
                text.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
            }
            return text.ToString();
        }
    }
}
