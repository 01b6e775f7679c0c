// Stand-in for the mod loader's settings (BepInEx.Configuration): Bind returns the value stored in
// the plug-in's .cfg file, else the default, and writes the file with sections, keys and
// descriptions, in the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> _entries = new List<ConfigEntryBase>();
        private readonly List<(string Section, string Key, string Value)> _stored = new List<(string Section, string Key, string Value)>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                Load();
            }

            // The file is written even when it was just loaded. BepInEx's ConfigFile saves on init
            // only when no file exists yet.
            if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description = null)
        {
            // A key bound earlier with another type falls through here, so a second entry with the
            // same section and key is added. BepInEx fails the cast instead.
            if (_entries.FirstOrDefault(e => e.Section == section && e.Key == key) is ConfigEntry<T> existing)
            {
                return existing;
            }

            var entry = new ConfigEntry<T>(this, section, key, defaultValue, description);
            int stored = _stored.FindIndex(s => s.Section == section && s.Key == key);
            if (stored >= 0)
            {
                // Only a FormatException is caught, and it is caught silently. BepInEx logs a
                // warning for any stored value it cannot parse and keeps the default.
                try
                {
                    entry.SetSerializedValue(_stored[stored].Value);
                }
                catch (FormatException)
                {
                }

                _stored.RemoveAt(stored);
            }

            _entries.Add(entry);
            Save();
            return entry;
        }

        public void Save()
        {
            var lines = new StringBuilder();
            var rows = _entries.Select(e => (e.Section, e.Key, Value: e.GetSerializedValue(), Entry: e)).Concat(_stored.Select(s => (s.Section, s.Key, s.Value, Entry: (ConfigEntryBase)null)));
            foreach (var section in rows.GroupBy(row => row.Section))
            {
                lines.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var row in section)
                {
                    if (row.Entry != null)
                    {
                        if (!string.IsNullOrEmpty(row.Entry.Description))
                        {
                            lines.Append("## ").Append(row.Entry.Description).Append('\n');
                        }

                        lines.Append("# Setting type: ").Append(row.Entry.SettingType.Name).Append('\n');
                        lines.Append("# Default value: ").Append(ConfigEntryBase.Serialize(row.Entry.DefaultValue)).Append('\n');
                    }

                    lines.Append(row.Key).Append(" = ").Append(row.Value).Append("\n\n");
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, lines.ToString());
        }

        private void Load()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && line.IndexOf('=') > 0)
                {
                    int split = line.IndexOf('=');
                    _stored.Add((section, line.Substring(0, split).Trim(), line.Substring(split + 1).Trim()));
                }
            }
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, string section, string key, object defaultValue, string description)
        {
            ConfigFile = configFile;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public string Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => Serialize(BoxedValue);

        public void SetSerializedValue(string value) =>
            BoxedValue = Convert.ChangeType(value, SettingType, CultureInfo.InvariantCulture);

        internal static string Serialize(object value) => value is bool flag
            ? (flag ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, string section, string key, T defaultValue, string description)
            : base(configFile, section, key, defaultValue, description)
        {
            _value = defaultValue;
        }

        public T Value
        {
            get => _value;
            set
            {
                // Every set saves the file, even when the value is unchanged, and no
                // SettingChanged event is raised. BepInEx skips an unchanged value and raises that
                // event.
                _value = value;
                ConfigFile.Save();
            }
        }

        public override Type SettingType => typeof(T);

        public override object BoxedValue { get => _value; set => _value = (T)value; }
    }
}
