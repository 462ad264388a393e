// Stand-in for BepInEx.Configuration.ConfigFile (BepInEx is not available here): binds entries to a BepInEx-style .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public partial class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
    {
        private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new Dictionary<ConfigDefinition, ConfigEntryBase>();
        private readonly object _ioLock = new object();
        private bool _disableSaving;

        /// <summary>Seam for ServerSync: the text saved for an entry (null = its own value), so server values never reach a client's file.</summary>
        public static Func<ConfigEntryBase, string> SaveValueHook;

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public BepInPlugin OwnerMetadata { get; }
        /// <summary>Values in the file whose key is not bound; kept and written back on save.</summary>
        public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new Dictionary<ConfigDefinition, string>();

        public event EventHandler ConfigReloaded;
        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            if (configPath == null) throw new ArgumentNullException(nameof(configPath));
            ConfigFilePath = Path.GetFullPath(configPath);
            OwnerMetadata = ownerMetadata;
            if (File.Exists(ConfigFilePath)) Reload();
            else if (saveOnInit) Save();
        }

        public ICollection<ConfigDefinition> Keys
        {
            get { lock (_ioLock) return _entries.Keys.ToList(); }
        }

        public int Count
        {
            get { lock (_ioLock) return _entries.Count; }
        }

        public ConfigEntryBase this[ConfigDefinition key]
        {
            get { lock (_ioLock) return _entries[key]; }
        }

        public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];

        public bool ContainsKey(ConfigDefinition key)
        {
            lock (_ioLock) return _entries.ContainsKey(key);
        }

        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            lock (_ioLock)
            {
                _entries.TryGetValue(new ConfigDefinition(section, key), out ConfigEntryBase found);
                entry = found as ConfigEntry<T>;
                return entry != null;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description ?? ""));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
            => Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

        /// <summary>Returns the entry for this definition, creating it if needed; a value already in the file wins over the default.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            if (!TomlTypeConverter.CanConvert(typeof(T)))
                throw new ArgumentException("Type " + typeof(T) + " is not supported by the config system.");
            ConfigEntry<T> entry;
            lock (_ioLock)
            {
                if (_entries.TryGetValue(configDefinition, out ConfigEntryBase existing))
                    return existing as ConfigEntry<T> ?? throw new InvalidOperationException(
                        "The setting " + configDefinition + " is already bound with type " + existing.SettingType.Name);
                entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
                _entries[configDefinition] = entry;
                if (OrphanedEntries.TryGetValue(configDefinition, out string fromFile))
                {
                    entry.SetSerializedValue(fromFile);
                    OrphanedEntries.Remove(configDefinition);
                }
            }
            if (SaveOnConfigSet) Save();
            return entry;
        }

        /// <summary>Re-reads the file: bound entries take its values, the rest become orphans.</summary>
        public void Reload()
        {
            lock (_ioLock)
            {
                OrphanedEntries.Clear();
                _disableSaving = true;
                try
                {
                    string section = string.Empty;
                    foreach (string raw in File.ReadAllLines(ConfigFilePath))
                    {
                        string line = raw.Trim();
                        if (line.Length == 0 || line.StartsWith("#")) continue;
                        if (line.StartsWith("[") && line.EndsWith("]"))
                        {
                            section = line.Substring(1, line.Length - 2);
                            continue;
                        }
                        int eq = line.IndexOf('=');
                        if (eq < 0) continue;
                        var definition = new ConfigDefinition(section, line.Substring(0, eq).Trim());
                        string value = line.Substring(eq + 1).Trim();
                        if (_entries.TryGetValue(definition, out ConfigEntryBase entry)) entry.SetSerializedValue(value);
                        else OrphanedEntries[definition] = value;
                    }
                }
                finally
                {
                    _disableSaving = false;
                }
            }
            try { ConfigReloaded?.Invoke(this, EventArgs.Empty); }
            catch (Exception e) { BepInEx.Logging.Logger.Write(BepInEx.Logging.LogLevel.Error, "BepInEx", e); }
        }

        /// <summary>Writes every entry and orphan as [Section] blocks with "## description", type and default comments and "Key = value".</summary>
        public void Save()
        {
            lock (_ioLock)
            {
                var sb = new StringBuilder();
                if (OwnerMetadata != null)
                {
                    sb.Append("## Settings file was created by plugin ").Append(OwnerMetadata.Name).Append(" v").Append(OwnerMetadata.Version).AppendLine();
                    sb.Append("## Plugin GUID: ").Append(OwnerMetadata.GUID).AppendLine();
                    sb.AppendLine();
                }
                var all = _entries.Select(kv => (def: kv.Key, entry: kv.Value, value: SaveValueHook?.Invoke(kv.Value) ?? kv.Value.GetSerializedValue()))
                    .Concat(OrphanedEntries.Select(kv => (def: kv.Key, entry: (ConfigEntryBase)null, value: kv.Value)));
                foreach (var section in all.GroupBy(x => x.def.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
                {
                    sb.Append('[').Append(section.Key).Append(']').AppendLine();
                    foreach (var item in section)
                    {
                        sb.AppendLine();
                        if (item.entry != null)
                            foreach (string line in item.entry.DescriptionLines()) sb.AppendLine(line);
                        sb.Append(item.def.Key).Append(" = ").Append(item.value).AppendLine();
                    }
                    sb.AppendLine();
                }
                string dir = Path.GetDirectoryName(ConfigFilePath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                File.WriteAllText(ConfigFilePath, sb.ToString(), new UTF8Encoding(false));
            }
        }

        /// <summary>Raises the entry's SettingChanged, then the file's, then saves if SaveOnConfigSet.</summary>
        internal void OnSettingChanged(object sender, ConfigEntryBase changedEntry)
        {
            // Here both events run before the save, and one try wraps each whole invocation, so a
            // throwing handler stops the handlers after it. BepInEx saves first, then calls each
            // file handler in its own try, logging failures and going on.
            changedEntry.RaiseEntryChanged(sender);
            try { SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntry)); }
            catch (Exception e) { BepInEx.Logging.Logger.Write(BepInEx.Logging.LogLevel.Error, "BepInEx", e); }
            if (SaveOnConfigSet && !_disableSaving) Save();
        }

        public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
        {
            lock (_ioLock) return _entries.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
