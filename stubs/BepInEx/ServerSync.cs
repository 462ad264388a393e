// Stand-in for the ServerSync library (not available here): server-owned config entries, a locking entry and custom synced values.
// In one process the local values are the truth. The networking seam (GetServerValues / ApplyServerValues / ResetToLocal /
// AcceptClientValues, LockExempt, ServerValuesChanged) serialises every synced value so a transport can carry it later.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Newtonsoft.Json;

namespace ServerSync
{
    public abstract partial class OwnConfigEntryBase
    {
        /// <summary>The client's own value while the server's is in force (HasLocalValue).</summary>
        public object LocalBaseValue;
        public bool HasLocalValue;
        public bool SynchronizedConfig = true;
        /// <summary>The last serialised value received from the server, or null.</summary>
        public string ServerValue;
        public abstract ConfigEntryBase BaseConfig { get; }
    }

    public sealed partial class SyncedConfigEntry<T> : OwnConfigEntryBase
    {
        public readonly ConfigEntry<T> SourceConfig;

        public SyncedConfigEntry(ConfigEntry<T> sourceConfig)
        {
            SourceConfig = sourceConfig;
        }

        public override ConfigEntryBase BaseConfig => SourceConfig;

        public T Value
        {
            get => SourceConfig.Value;
            set => SourceConfig.Value = value;
        }

        /// <summary>Sets the player's own value: kept aside while the server's value is in force.</summary>
        public void AssignLocalValue(T value)
        {
            if (HasLocalValue) LocalBaseValue = value;
            else Value = value;
        }
    }

    public abstract partial class CustomSyncedValueBase
    {
        public readonly string Identifier;
        public readonly Type Type;
        public int Priority;
        public object LocalBaseValue;
        public bool HasLocalValue;
        protected readonly ConfigSync configSync;
        private object _boxedValue;

        public event Action ValueChanged;

        protected CustomSyncedValueBase(ConfigSync configSync, string identifier, Type type)
        {
            this.configSync = configSync;
            Identifier = identifier;
            Type = type;
            configSync.AddCustomValue(this);
        }

        public object BoxedValue
        {
            get => _boxedValue;
            set
            {
                if (Equals(_boxedValue, value)) return;
                _boxedValue = value;
                ValueChanged?.Invoke();
                configSync.OnCustomValueChanged(this);
            }
        }

        /// <summary>The value as text: strings as they are, anything else as JSON.</summary>
        public string Serialize() => Type == typeof(string) ? (string)_boxedValue ?? "" : JsonConvert.SerializeObject(_boxedValue);
        public object Deserialize(string text) => Type == typeof(string) ? text : JsonConvert.DeserializeObject(text, Type);
    }

    public sealed partial class CustomSyncedValue<T> : CustomSyncedValueBase
    {
        public CustomSyncedValue(ConfigSync configSync, string identifier, T value = default, int priority = 0)
            : base(configSync, identifier, typeof(T))
        {
            Priority = priority;
            BoxedValue = value;
        }

        public T Value
        {
            get => BoxedValue is T v ? v : default;
            set => BoxedValue = value;
        }

        public void AssignLocalValue(T value)
        {
            if (HasLocalValue) LocalBaseValue = value;
            else Value = value;
        }
    }

    public partial class ConfigSync
    {
        private const int FormatVersion = 1;
        private static readonly ManualLogSource Log = Logger.CreateLogSource("ServerSync");
        private static readonly Dictionary<ConfigEntryBase, OwnConfigEntryBase> ByEntry = new Dictionary<ConfigEntryBase, OwnConfigEntryBase>();

        /// <summary>True while server values are being applied (changes then are not the player's).</summary>
        public static bool ProcessingServerUpdate;
        /// <summary>Seam: this machine's player is an admin on the server it joined, so the lock does not bind it.</summary>
        public static bool LockExempt;
        /// <summary>Every ConfigSync created, for the host's transport.</summary>
        public static readonly List<ConfigSync> All = new List<ConfigSync>();

        public readonly string Name;
        public string DisplayName;
        public string CurrentVersion;
        public string MinimumRequiredVersion = "";
        public bool ModRequired;

        private readonly List<OwnConfigEntryBase> _entries = new List<OwnConfigEntryBase>();
        private readonly List<CustomSyncedValueBase> _customValues = new List<CustomSyncedValueBase>();
        private OwnConfigEntryBase _lockingEntry;
        private bool? _forceLock;

        public bool IsSourceOfTruth { get; private set; } = true;
        public bool InitialSyncDone { get; private set; }
        public event Action<bool> SourceOfTruthChanged;
        /// <summary>Seam: raised on the source of truth when a synced value changes, so a transport can send GetServerValues() to the clients.</summary>
        public event Action ServerValuesChanged;

        static ConfigSync()
        {
            // The client's file keeps the client's own values while the server's are in force.
            ConfigFile.SaveValueHook = entry =>
            {
                lock (ByEntry)
                    return ByEntry.TryGetValue(entry, out OwnConfigEntryBase own) && own.HasLocalValue
                        ? TomlTypeConverter.ConvertToString(own.LocalBaseValue, entry.SettingType)
                        : null;
            };
        }

        public ConfigSync(string name)
        {
            Name = name;
            lock (All) All.Add(this);
        }

        public bool IsLocked
        {
            get => (_forceLock ?? LockedByConfig) && !LockExempt;
            set => _forceLock = value;
        }

        public bool IsAdmin => LockExempt || IsSourceOfTruth;

        private bool LockedByConfig =>
            _lockingEntry != null && Convert.ToInt32(_lockingEntry.BaseConfig.BoxedValue, CultureInfo.InvariantCulture) != 0;

        public SyncedConfigEntry<T> AddConfigEntry<T>(ConfigEntry<T> configEntry)
        {
            lock (ByEntry)
                if (ByEntry.TryGetValue(configEntry, out OwnConfigEntryBase existing)) return (SyncedConfigEntry<T>)existing;
            var synced = new SyncedConfigEntry<T>(configEntry);
            lock (ByEntry) ByEntry[configEntry] = synced;
            _entries.Add(synced);
            configEntry.SettingChanged += (_, __) => OnEntryChanged(synced);
            return synced;
        }

        public OwnConfigEntryBase AddLockingConfigEntry<T>(ConfigEntry<T> lockingConfig) where T : IConvertible
        {
            if (_lockingEntry != null) throw new Exception("There is already a locking config entry for this ConfigSync.");
            _lockingEntry = AddConfigEntry(lockingConfig);
            return _lockingEntry;
        }

        internal void AddCustomValue(CustomSyncedValueBase customValue)
        {
            if (_customValues.Any(v => v.Identifier == customValue.Identifier) || customValue.Identifier == "serverversion")
                throw new Exception("Cannot have multiple settings with the same name or with a reserved name (serverversion)");
            _customValues.Add(customValue);
        }

        private void OnEntryChanged(OwnConfigEntryBase entry)
        {
            if (ProcessingServerUpdate) return;
            if (IsSourceOfTruth)
            {
                if (entry.SynchronizedConfig) ServerValuesChanged?.Invoke();
                return;
            }
            // A client: while the server's value is in force and the lock binds this player, the change is refused.
            // The locking entry itself is the server's to change: refused to any client that is not an admin.
            if (entry.HasLocalValue && entry.ServerValue != null && (entry == _lockingEntry ? !LockExempt : IsLocked))
            {
                Log.LogWarning("\"" + entry.BaseConfig.Definition + "\" is locked by the server; the change is refused.");
                RunAsServerUpdate(() => entry.BaseConfig.SetSerializedValue(entry.ServerValue));
            }
        }

        internal void OnCustomValueChanged(CustomSyncedValueBase value)
        {
            if (!ProcessingServerUpdate && IsSourceOfTruth) ServerValuesChanged?.Invoke();
        }

        /// <summary>Seam (server side): every synced entry and custom value, serialised for the clients.</summary>
        public byte[] GetServerValues()
        {
            var ms = new MemoryStream();
            using (var w = new BinaryWriter(ms))
            {
                w.Write(FormatVersion);
                w.Write(CurrentVersion ?? "");
                w.Write(MinimumRequiredVersion ?? "");
                OwnConfigEntryBase[] entries = _entries.Where(e => e.SynchronizedConfig || e == _lockingEntry).ToArray();
                w.Write(entries.Length);
                foreach (OwnConfigEntryBase e in entries)
                {
                    w.Write(e.BaseConfig.Definition.Section);
                    w.Write(e.BaseConfig.Definition.Key);
                    w.Write(e.HasLocalValue && e.ServerValue != null ? e.ServerValue : e.BaseConfig.GetSerializedValue());
                }
                w.Write(_customValues.Count);
                foreach (CustomSyncedValueBase v in _customValues)
                {
                    w.Write(v.Identifier);
                    w.Write(v.Serialize());
                }
            }
            return ms.ToArray();
        }

        /// <summary>Seam (client side): takes the server's values. With the lock on, server-owned entries take the
        /// server's value (the player's own is kept aside and stays in the file); with it off they keep the player's own.
        /// Custom values always take the server's. False when this version is below the server's minimum.</summary>
        public bool ApplyServerValues(byte[] data)
        {
            Package package = Read(data);
            if (!VersionAtLeast(CurrentVersion, package.MinimumVersion))
            {
                Log.LogWarning(DisplayName + " " + CurrentVersion + " is older than the server's minimum " + package.MinimumVersion + "; server values ignored.");
                return false;
            }
            RunAsServerUpdate(() =>
            {
                SetSourceOfTruth(false);
                foreach (var (definition, value) in package.Entries)
                {
                    OwnConfigEntryBase entry = _entries.FirstOrDefault(e => e.BaseConfig.Definition == definition);
                    if (entry != null) entry.ServerValue = value;
                }
                if (_lockingEntry?.ServerValue != null) UseServerValue(_lockingEntry);
                bool locked = LockedByConfig;
                foreach (OwnConfigEntryBase entry in _entries)
                {
                    if (entry == _lockingEntry || entry.ServerValue == null || !entry.SynchronizedConfig) continue;
                    if (locked) UseServerValue(entry);
                    else RestoreLocal(entry);
                }
                foreach (var (identifier, value) in package.CustomValues)
                {
                    CustomSyncedValueBase custom = _customValues.FirstOrDefault(v => v.Identifier == identifier);
                    if (custom == null) continue;
                    if (!custom.HasLocalValue)
                    {
                        custom.LocalBaseValue = custom.BoxedValue;
                        custom.HasLocalValue = true;
                    }
                    custom.BoxedValue = custom.Deserialize(value);
                }
                InitialSyncDone = true;
            });
            return true;
        }

        /// <summary>Seam (client side, on leaving the server): every value goes back to the player's own.</summary>
        public void ResetToLocal()
        {
            RunAsServerUpdate(() =>
            {
                foreach (OwnConfigEntryBase entry in _entries)
                {
                    RestoreLocal(entry);
                    entry.ServerValue = null;
                }
                foreach (CustomSyncedValueBase custom in _customValues.Where(v => v.HasLocalValue))
                {
                    custom.BoxedValue = custom.LocalBaseValue;
                    custom.LocalBaseValue = null;
                    custom.HasLocalValue = false;
                }
                InitialSyncDone = false;
                SetSourceOfTruth(true);
            });
        }

        /// <summary>Seam (server side): entry values sent by a client (same format as GetServerValues). Refused (false)
        /// while the lock is on and the sender is not an admin.</summary>
        public bool AcceptClientValues(byte[] data, bool senderIsAdmin)
        {
            if (LockedByConfig && !senderIsAdmin) return false;
            foreach (var (definition, value) in Read(data).Entries)
                _entries.FirstOrDefault(e => e.BaseConfig.Definition == definition)?.BaseConfig.SetSerializedValue(value);
            return true;
        }

        private static void UseServerValue(OwnConfigEntryBase entry)
        {
            if (!entry.HasLocalValue)
            {
                entry.LocalBaseValue = entry.BaseConfig.BoxedValue;
                entry.HasLocalValue = true;
            }
            entry.BaseConfig.SetSerializedValue(entry.ServerValue);
        }

        private static void RestoreLocal(OwnConfigEntryBase entry)
        {
            if (!entry.HasLocalValue) return;
            object local = entry.LocalBaseValue;
            entry.LocalBaseValue = null;
            entry.HasLocalValue = false;
            entry.BaseConfig.BoxedValue = local;
        }

        private void SetSourceOfTruth(bool value)
        {
            if (IsSourceOfTruth == value) return;
            IsSourceOfTruth = value;
            SourceOfTruthChanged?.Invoke(value);
        }

        private static void RunAsServerUpdate(Action action)
        {
            bool before = ProcessingServerUpdate;
            ProcessingServerUpdate = true;
            try { action(); }
            finally { ProcessingServerUpdate = before; }
        }

        private static bool VersionAtLeast(string have, string minimum)
        {
            if (string.IsNullOrEmpty(minimum)) return true;
            if (Version.TryParse(have, out Version h) && Version.TryParse(minimum, out Version m)) return h >= m;
            return string.Equals(have, minimum, StringComparison.Ordinal);
        }

        private sealed class Package
        {
            public string Version;
            public string MinimumVersion;
            public readonly List<(ConfigDefinition, string)> Entries = new List<(ConfigDefinition, string)>();
            public readonly List<(string, string)> CustomValues = new List<(string, string)>();
        }

        private static Package Read(byte[] data)
        {
            using (var r = new BinaryReader(new MemoryStream(data)))
            {
                if (r.ReadInt32() != FormatVersion) throw new InvalidDataException("Unknown ServerSync package format");
                var p = new Package { Version = r.ReadString(), MinimumVersion = r.ReadString() };
                for (int i = r.ReadInt32(); i > 0; i--) p.Entries.Add((new ConfigDefinition(r.ReadString(), r.ReadString()), r.ReadString()));
                for (int i = r.ReadInt32(); i > 0; i--) p.CustomValues.Add((r.ReadString(), r.ReadString()));
                return p;
            }
        }
    }
}
