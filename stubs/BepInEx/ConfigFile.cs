// Stand-in for BepInEx's ConfigFile: Bind, Save and Reload on a real file in BepInEx's ini-like format.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly object _ioLock = new object();
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Values read from the file that no Bind has claimed yet; kept and written back by Save.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;
        private bool _reloading;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            _owner = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }

        /// <summary>When true, every Bind and every changed value rewrites the file.</summary>
        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
            Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

        /// <summary>
        /// Binding a key twice returns the first entry. A value for the key already read from the
        /// file replaces the default.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
                var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (_orphans.TryGetValue(configDefinition, out var text))
                {
                    _orphans.Remove(configDefinition);
                    _reloading = true;
                    try { entry.SetSerializedValue(text); }
                    finally { _reloading = false; }
                }
                if (SaveOnConfigSet) Save();
                return entry;
            }
        }

        /// <summary>Re-reads the file; bound entries take the values found there (raising SettingChanged when they differ).</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                _orphans.Clear();
                string section = "";
                _reloading = true;
                try
                {
                    foreach (string raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2).Trim();
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        ConfigDefinition definition;
                        // A key that ConfigDefinition rejects is skipped in this stub; BepInEx
                        // builds the definition without a catch, so the same line makes its Reload
                        // throw.
                        try { definition = new ConfigDefinition(section, line.Substring(0, eq).Trim()); }
                        catch (ArgumentException) { continue; }
                        string value = line.Substring(eq + 1).Trim();
                        if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                        else _orphans[definition] = value;
                    }
                }
                finally { _reloading = false; }
            }
        }

        public void Save()
        {
            lock (_ioLock)
            {
                var text = new StringBuilder();
                if (_owner != null)
                {
                    text.Append("## Settings file was created by plugin ").Append(_owner.Name).Append(" v").Append(_owner.Version).Append('\n');
                    text.Append("## Plugin GUID: ").Append(_owner.GUID).Append('\n').Append('\n');
                }
                var all = _entries.Keys.Concat(_orphans.Keys)
                    .OrderBy(d => d.Section, StringComparer.Ordinal).ThenBy(d => d.Key, StringComparer.Ordinal);
                foreach (var group in all.GroupBy(d => d.Section))
                {
                    text.Append('[').Append(group.Key).Append("]\n\n");
                    foreach (var definition in group)
                    {
                        if (_entries.TryGetValue(definition, out var entry)) WriteEntry(text, entry);
                        else text.Append(definition.Key).Append(" = ").Append(_orphans[definition]).Append("\n\n");
                    }
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
            }
        }

        private static void WriteEntry(StringBuilder text, ConfigEntryBase entry)
        {
            string description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
                foreach (string line in description.Replace("\r", "").Split('\n'))
                    text.Append("## ").Append(line).Append('\n');
            text.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
            text.Append("# Default value: ").Append(TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType)).Append('\n');
            if (entry.Description.AcceptableValues != null)
                text.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
            text.Append(entry.Definition.Key).Append(" = ").Append(entry.GetSerializedValue()).Append("\n\n");
        }

        /// <summary>
        /// BepInEx's ConfigFile also raises its own SettingChanged event for each changed entry,
        /// and ConfigReloaded after Reload; this stub has neither event and only saves.
        /// </summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase entry)
        {
            if (!_reloading && SaveOnConfigSet) Save();
        }
    }
}
