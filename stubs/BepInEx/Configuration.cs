// Stand-in for BepInEx.Configuration: a config file that really reads and writes its own plain format.
// [Section] headers in alphabetical order; each entry as "## description" lines, then "Key = Value"
// (invariant culture, enums by name).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        /// <summary>
        /// BepInEx throws ArgumentException for a section or key that contains characters such as
        /// =, [ or ]; this stub accepts any text.
        /// </summary>
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// BepInEx throws ArgumentException unless minValue is below maxValue; this stub accepts
        /// any pair.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
            => MinValue.CompareTo(value) > 0 ? MinValue : MaxValue.CompareTo(value) < 0 ? MaxValue : value;
    }

    public sealed class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }

        internal abstract string Serialize();
        /// <summary>A text that does not parse keeps the old value.</summary>
        internal abstract void SetSerialized(string text);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, ConfigDescription description, T value)
            : base(file, definition, description) => _value = Clamp(value);

        public T Value
        {
            get => _value;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                ConfigFile.OnSettingChanged(this);
            }
        }

        private T Clamp(T value) => Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

        internal override string Serialize() => _value is bool b ? (b ? "true" : "false") : Convert.ToString(_value, CultureInfo.InvariantCulture);

        internal override void SetSerialized(string text)
        {
            if (TryParse(text, out T parsed)) Value = parsed;
        }

        internal static bool TryParse(string text, out T value)
        {
            value = default;
            try
            {
                if (typeof(T).IsEnum)
                {
                    if (!Enum.TryParse(typeof(T), text, true, out object e) || !Enum.IsDefined(typeof(T), e)) return false;
                    value = (T)e;
                }
                else
                {
                    value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                return true;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
            {
                return false;
            }
        }
    }

    public sealed class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new();
        /// <summary>Values read from the file, by section and key, for entries bound later.</summary>
        private Dictionary<(string, string), string> _fileValues = new();

        /// <summary>
        /// ownerMetadata is ignored here, unlike BepInEx, which writes the plug-in's name and
        /// version into the file's header; BepInEx also saves on init only when no file exists yet.
        /// </summary>
        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) _fileValues = ReadFile();
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>Takes the value already in the file; a new entry is written at once while SaveOnConfigSet is on.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            // An entry already bound under the same key with another T is not returned, so a
            // second entry is added; BepInEx casts the bound entry and throws.
            if (_entries.FirstOrDefault(e => e.Definition.Section == section && e.Definition.Key == key) is ConfigEntry<T> existing)
                return existing;
            T value = _fileValues.TryGetValue((section, key), out string text) && ConfigEntry<T>.TryParse(text, out T parsed)
                ? parsed
                : defaultValue;
            var entry = new ConfigEntry<T>(this, new ConfigDefinition(section, key), configDescription, value);
            _entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file and sets every entry it holds; each that changes raises SettingChanged.</summary>
        public void Reload()
        {
            _fileValues = ReadFile();
            foreach (ConfigEntryBase entry in _entries)
                if (_fileValues.TryGetValue((entry.Definition.Section, entry.Definition.Key), out string text))
                    entry.SetSerialized(text);
        }

        /// <summary>
        /// Keys read from the file that were never bound are dropped here, whereas BepInEx keeps
        /// them as orphaned entries and writes them back.
        /// </summary>
        public void Save()
        {
            var sb = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in _entries.GroupBy(e => e.Definition.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (ConfigEntryBase entry in section)
                {
                    foreach (string line in (entry.Description.Description ?? "").Split('\n'))
                        sb.Append("## ").Append(line).Append('\n');
                    sb.Append(entry.Definition.Key).Append(" = ").Append(entry.Serialize()).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath)!);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet) Save();
        }

        private Dictionary<(string, string), string> ReadFile()
        {
            var values = new Dictionary<(string, string), string>();
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.IndexOf('=') is var eq and > 0)
                    values[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
            }
            return values;
        }
    }
}
