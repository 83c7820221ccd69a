// Stand-in for BepInEx (the mod loader can't be had here): the config file, which really writes and reads its settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public class ConfigFile
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        // Bound entries in the order they were first bound (the file is written in this order).
        private readonly List<ConfigEntryBase> _order = new List<ConfigEntryBase>();
        // Values read from the file that no entry has claimed yet.
        private readonly Dictionary<ConfigDefinition, string> _orphans = new Dictionary<ConfigDefinition, string>();
        private readonly BepInPlugin _owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata = null)
        {
            ConfigFilePath = Path.GetFullPath(configPath ?? throw new ArgumentNullException(nameof(configPath)));
            _owner = ownerMetadata;
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public ConfigEntryBase this[ConfigDefinition key] => _entries[key];
        public bool ContainsKey(ConfigDefinition key) => _entries.ContainsKey(key);

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T))) throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system");
            if (_entries.TryGetValue(configDefinition, out var existing))
                return existing as ConfigEntry<T> ?? throw new ArgumentException(configDefinition + " is already bound with type " + existing.SettingType);
            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            _order.Add(entry);
            if (_orphans.TryGetValue(configDefinition, out var text))
            {
                _orphans.Remove(configDefinition);
                entry.SetSerializedValue(text);
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, description == null ? null : new ConfigDescription(description));

        // Reads the file again: bound entries take its values (those that change raise SettingChanged),
        // the rest are kept for entries bound later.
        public void Reload()
        {
            var read = new List<KeyValuePair<ConfigDefinition, string>>();
            var section = "";
            foreach (var raw in File.ReadAllLines(ConfigFilePath))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                    continue;
                }
                var split = line.Split(new[] { '=' }, 2);
                if (split.Length == 2) read.Add(new KeyValuePair<ConfigDefinition, string>(new ConfigDefinition(section, split[0].Trim()), split[1].Trim()));
            }
            _orphans.Clear();
            foreach (var kv in read)
                if (!_entries.ContainsKey(kv.Key)) _orphans[kv.Key] = kv.Value;
            foreach (var kv in read)
                if (_entries.TryGetValue(kv.Key, out var entry)) entry.SetSerializedValue(kv.Value);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            var text = new StringBuilder();
            if (_owner != null)
            {
                text.AppendLine("## Settings file was created by plugin " + _owner.Name + " v" + _owner.Version);
                text.AppendLine("## Plugin GUID: " + _owner.GUID);
                text.AppendLine();
            }
            var all = _order.Select(e => new { e.Definition, Entry = e, Value = e.GetSerializedValue() })
                .Concat(_orphans.Select(kv => new { Definition = kv.Key, Entry = (ConfigEntryBase)null, kv.Value }));
            // Sections come out in the order they were first bound, with orphans after them.
            // BepInEx sorts sections by name when saving, so files written here can list them in
            // another order.
            foreach (var section in all.GroupBy(x => x.Definition.Section))
            {
                text.AppendLine("[" + section.Key + "]");
                foreach (var item in section)
                {
                    text.AppendLine();
                    if (item.Entry != null) WriteDescription(text, item.Entry);
                    text.AppendLine(item.Definition.Key + " = " + item.Value);
                }
                text.AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        /// <summary>
        /// Flags enums get no extra line here. BepInEx adds one saying several values can be set at
        /// once, separated by commas.
        /// </summary>
        private static void WriteDescription(StringBuilder text, ConfigEntryBase entry)
        {
            var description = entry.Description.Description;
            if (!string.IsNullOrEmpty(description))
                text.AppendLine("## " + description.Replace("\r", "").Replace("\n", Environment.NewLine + "## "));
            text.AppendLine("# Setting type: " + entry.SettingType.Name);
            text.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(entry.DefaultValue, entry.SettingType));
            if (entry.Description.AcceptableValues != null)
                text.AppendLine(entry.Description.AcceptableValues.ToDescriptionString());
            else if (entry.SettingType.IsEnum)
                text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(entry.SettingType)));
        }

        internal void OnSettingChanged(object sender, ConfigEntryBase changed)
        {
            var handlers = SettingChanged;
            if (handlers != null)
            {
                var args = new SettingChangedEventArgs(changed);
                foreach (EventHandler<SettingChangedEventArgs> handler in handlers.GetInvocationList())
                {
                    try { handler(sender, args); }
                    catch (Exception x) { Console.Out.WriteLine("[Error  :BepInEx] " + x); }
                }
            }
            if (SaveOnConfigSet) Save();
        }
    }
}
