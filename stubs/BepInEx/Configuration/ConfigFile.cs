// Stand-in for BepInEx's ConfigFile: binds entries and reads/writes a BepInEx-style .cfg file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration;

public sealed class SettingChangedEventArgs : EventArgs
{
    public SettingChangedEventArgs(ConfigEntryBase changedSetting) => ChangedSetting = changedSetting;
    public ConfigEntryBase ChangedSetting { get; }
}

public class ConfigFile : IEnumerable<KeyValuePair<ConfigDefinition, ConfigEntryBase>>
{
    private readonly object _ioLock = new();
    private readonly BepInPlugin _owner;
    private readonly Dictionary<ConfigDefinition, ConfigEntryBase> _entries = new();
    private bool _reloading;

    public ConfigFile(string configPath, bool saveOnInit) : this(configPath, saveOnInit, null) { }

    public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
    {
        ConfigFilePath = Path.GetFullPath(configPath);
        _owner = ownerMetadata;
        if (File.Exists(ConfigFilePath)) Reload();
        else if (saveOnInit) Save();
    }

    /// <summary>The loader's own BepInEx.cfg (set by the chainloader).</summary>
    public static ConfigFile CoreConfig { get; internal set; }

    public string ConfigFilePath { get; }
    public bool SaveOnConfigSet { get; set; } = true;

    /// <summary>Values read from the file that no bound entry claims; written back on Save.</summary>
    public Dictionary<ConfigDefinition, string> OrphanedEntries { get; } = new();

    public event EventHandler<SettingChangedEventArgs> SettingChanged;
    public event EventHandler ConfigReloaded;

    public int Count { get { lock (_ioLock) return _entries.Count; } }
    public ICollection<ConfigDefinition> Keys { get { lock (_ioLock) return _entries.Keys.ToList(); } }
    public ConfigEntryBase this[ConfigDefinition key] { get { lock (_ioLock) return _entries[key]; } }
    public ConfigEntryBase this[string section, string key] => this[new ConfigDefinition(section, key)];
    public bool ContainsKey(ConfigDefinition key) { lock (_ioLock) return _entries.ContainsKey(key); }

    public bool Remove(ConfigDefinition key) { lock (_ioLock) return _entries.Remove(key); }

    public bool TryGetEntry<T>(ConfigDefinition configDefinition, out ConfigEntry<T> entry)
    {
        lock (_ioLock)
        {
            entry = _entries.TryGetValue(configDefinition, out var found) ? found as ConfigEntry<T> : null;
            return entry != null;
        }
    }

    public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry) =>
        TryGetEntry(new ConfigDefinition(section, key), out entry);

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(new ConfigDefinition(section, key), defaultValue, new ConfigDescription(description));

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null) =>
        Bind(new ConfigDefinition(section, key), defaultValue, configDescription);

    public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
    {
        if (!TomlTypeConverter.CanConvert(typeof(T)))
            throw new ArgumentException($"Type {typeof(T)} is not supported by the config system.");
        ConfigEntry<T> entry;
        lock (_ioLock)
        {
            if (_entries.TryGetValue(configDefinition, out var existing)) return (ConfigEntry<T>)existing;
            entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription);
            _entries[configDefinition] = entry;
            if (OrphanedEntries.TryGetValue(configDefinition, out var saved))
            {
                _reloading = true;
                try { entry.SetSerializedValue(saved); }
                finally { _reloading = false; }
                OrphanedEntries.Remove(configDefinition);
            }
        }
        if (SaveOnConfigSet) Save();
        return entry;
    }

    /// <summary>Reads the file again: bound entries take its values, unknown keys become orphans.</summary>
    public void Reload()
    {
        lock (_ioLock)
        {
            OrphanedEntries.Clear();
            var section = "";
            _reloading = true;
            try
            {
                foreach (var raw in File.ReadAllLines(ConfigFilePath, Encoding.UTF8))
                {
                    var line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                    var equals = line.IndexOf('=');
                    if (equals < 0) continue;
                    var definition = new ConfigDefinition(section, line.Substring(0, equals).Trim());
                    var value = line.Substring(equals + 1).Trim();
                    if (_entries.TryGetValue(definition, out var entry)) entry.SetSerializedValue(value);
                    else OrphanedEntries[definition] = value;
                }
            }
            finally { _reloading = false; }
        }
        ConfigReloaded?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Writes every section: "## description", type, default, range or choices, then "Key = value".</summary>
    public void Save()
    {
        lock (_ioLock)
        {
            var directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            using var writer = new StreamWriter(ConfigFilePath, false, new UTF8Encoding(false));
            if (_owner != null)
            {
                writer.WriteLine($"## Settings file was created by plugin {_owner.Name} v{_owner.Version}");
                writer.WriteLine("## Plugin GUID: " + _owner.GUID);
                writer.WriteLine();
            }
            var all = _entries.Select(e => (e.Key, Entry: e.Value, Value: (string)null))
                .Concat(OrphanedEntries.Select(o => (o.Key, Entry: (ConfigEntryBase)null, o.Value)));
            foreach (var section in all.GroupBy(x => x.Key.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                writer.WriteLine("[" + section.Key + "]");
                foreach (var item in section)
                {
                    writer.WriteLine();
                    item.Entry?.WriteDescription(writer);
                    writer.WriteLine(item.Key.Key + " = " + (item.Entry?.GetSerializedValue() ?? item.Value));
                }
                writer.WriteLine();
            }
        }
    }

    internal void OnSettingChanged(object sender, ConfigEntryBase changedEntryBase)
    {
        SettingChanged?.Invoke(sender, new SettingChangedEventArgs(changedEntryBase));
        if (SaveOnConfigSet && !_reloading) Save();
    }

    public IEnumerator<KeyValuePair<ConfigDefinition, ConfigEntryBase>> GetEnumerator()
    {
        lock (_ioLock) return _entries.ToList().GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
