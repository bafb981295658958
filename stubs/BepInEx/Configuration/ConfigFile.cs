// Stand-in for BepInEx.Configuration.ConfigFile: a plug-in's settings, read from and written to a .cfg file in BepInEx's layout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    /// <summary>
    /// Only enumeration is offered here; BepInEx's ConfigFile is a dictionary of its entries and
    /// also has Reload and change events.
    /// </summary>
    public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly string _path;
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();

        // Values in the file that nothing has bound yet; they are written back so a later Bind still finds them.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            _path = Path.GetFullPath(configPath);
            if (File.Exists(_path)) Read();
            if (saveOnInit) Save();
        }

        public bool SaveOnConfigSet { get; set; } = true;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            // No check that the type can be written as text; BepInEx's Bind throws
            // ArgumentException for types its TOML converter lacks.
            var definition = new ConfigDefinition(section, key);
            if (_entries.TryGetValue(definition, out var existing))
            {
                if (existing is ConfigEntry<T> same) return same;
                throw new InvalidOperationException($"{definition} is already bound as {existing.SettingType.Name}.");
            }
            var entry = new ConfigEntry<T>(this, definition, defaultValue, configDescription);
            _entries[definition] = entry;
            if (_orphans.Remove(definition, out var stored)) entry.Load(stored);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            _entries.TryGetValue(new ConfigDefinition(section, key), out var found);
            entry = found as ConfigEntry<T>;
            return entry != null;
        }

        public bool Remove(ConfigDefinition key) => _entries.Remove(key);

        public void Save()
        {
            var sb = new StringBuilder();
            var rows = _entries.Select(e => (e.Key, Entry: e.Value, Text: e.Value.Serialized()))
                .Concat(_orphans.Select(o => (o.Key, Entry: (ConfigEntryBase)null, Text: o.Value)));
            foreach (var section in rows.GroupBy(r => r.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                sb.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var (definition, entry, text) in section)
                {
                    if (entry != null)
                    {
                        if (!string.IsNullOrEmpty(entry.Description.Description))
                            foreach (var line in entry.Description.Description.Split('\n'))
                                sb.Append("## ").Append(line.TrimEnd('\r')).Append('\n');
                        sb.Append("# Setting type: ").Append(entry.SettingType.Name).Append('\n');
                        sb.Append("# Default value: ").Append(ConfigEntryBase.Format(entry.DefaultValue, entry.SettingType)).Append('\n');
                        if (entry.Description.AcceptableValues != null)
                            sb.Append(entry.Description.AcceptableValues.ToDescriptionString()).Append('\n');
                    }
                    sb.Append(definition.Key).Append(" = ").Append(text).Append("\n\n");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            File.WriteAllText(_path, sb.ToString());
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator() => _entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        // Called by an entry whose value really changed.
        internal void Changed()
        {
            if (SaveOnConfigSet) Save();
        }

        private void Read()
        {
            string section = "";
            foreach (var raw in File.ReadAllLines(_path))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line[0] == '[' && line[line.Length - 1] == ']')
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                _orphans[new ConfigDefinition(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }
    }
}
