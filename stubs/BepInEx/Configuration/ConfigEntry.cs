// Stand-in for BepInEx.Configuration's entries: definition, description, typed entry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public class ConfigDefinition : IEquatable<ConfigDefinition>
{
    public ConfigDefinition(string section, string key)
    {
        // Only null is checked here, while BepInEx also throws for a section or key with leading
        // or trailing whitespace or with characters such as '=', '[', ']' or a line break.
        Section = section ?? throw new ArgumentNullException(nameof(section));
        Key = key ?? throw new ArgumentNullException(nameof(key));
    }

    public string Section { get; }
    public string Key { get; }

    public bool Equals(ConfigDefinition other) => other != null && Section == other.Section && Key == other.Key;
    public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
    public override int GetHashCode() => (Section, Key).GetHashCode();
    public static bool operator ==(ConfigDefinition a, ConfigDefinition b) => a?.Equals(b) ?? b is null;
    public static bool operator !=(ConfigDefinition a, ConfigDefinition b) => !(a == b);
    public override string ToString() => Section + "." + Key;
}

public class ConfigDescription
{
    public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
    {
        // A null description becomes empty here, while BepInEx throws ArgumentNullException.
        Description = description ?? "";
        AcceptableValues = acceptableValues;
        Tags = tags ?? new object[0];
    }

    public string Description { get; }
    public AcceptableValueBase AcceptableValues { get; }
    public object[] Tags { get; }
    public static ConfigDescription Empty { get; } = new("");
}

public abstract class ConfigEntryBase
{
    protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
        object defaultValue, ConfigDescription configDescription)
    {
        ConfigFile = configFile;
        Definition = definition;
        SettingType = settingType;
        Description = configDescription ?? ConfigDescription.Empty;
        if (Description.AcceptableValues != null && !settingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
            throw new ArgumentException("AcceptableValues has a different type than the setting");
        DefaultValue = defaultValue;
    }

    public ConfigFile ConfigFile { get; }
    public ConfigDefinition Definition { get; }
    public ConfigDescription Description { get; }
    public Type SettingType { get; }
    public object DefaultValue { get; }
    public abstract object BoxedValue { get; set; }

    public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

    public void SetSerializedValue(string value)
    {
        try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
        catch (Exception e)
        {
            Logging.Logger.LoaderSource.LogWarning(
                $"Config value of setting \"{Definition}\" could not be parsed and will be ignored: {e.Message}; value: {value}");
        }
    }

    protected T ClampValue<T>(T value) =>
        Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;

    protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);

    /// <summary>The comment lines above "Key = value" in the .cfg.</summary>
    public void WriteDescription(StreamWriter writer)
    {
        // Blank description lines are dropped here, while BepInEx writes every line of the
        // description, empty ones included, each after "## ".
        foreach (var line in Description.Description.Split('\n').Where(l => l.Trim().Length > 0))
            writer.WriteLine("## " + line.TrimEnd('\r'));
        writer.WriteLine("# Setting type: " + SettingType.Name);
        writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
        if (Description.AcceptableValues != null)
            writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
        else if (SettingType.IsEnum)
        {
            writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
            if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
        }
    }
}

public sealed class ConfigEntry<T> : ConfigEntryBase
{
    private T _typedValue;

    internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
        : base(configFile, definition, typeof(T), defaultValue, configDescription)
    {
        _typedValue = ClampValue(defaultValue);
    }

    public event EventHandler SettingChanged;

    public T Value
    {
        get => _typedValue;
        set
        {
            value = ClampValue(value);
            if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
            _typedValue = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            OnSettingChanged(this);
        }
    }

    public override object BoxedValue
    {
        get => Value;
        set => Value = (T)value;
    }
}
