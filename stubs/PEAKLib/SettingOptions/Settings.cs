// Stand-in for PEAKLib.ModConfig's setting options: one setting kind per config entry type, each writing its entry back when changed.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using PEAKLib.ModConfig.SettingOptions.SettingUI;
using UnityEngine;
using Zorro.Settings;

namespace PEAKLib.ModConfig.SettingOptions;

public static class BepInExSettings
{
    // The setting for an entry, or null for a type the page cannot show.
    public static Setting Create(ConfigEntryBase entry, PluginInfo info)
    {
        Type type = entry.SettingType;
        IBepInExProperty setting = type == typeof(bool) ? new BepInExBool()
            : type == typeof(float) ? new BepInExFloat()
            : type == typeof(int) ? new BepInExInt()
            : type == typeof(KeyCode) || type == typeof(KeyboardShortcut) ? new BepInExKeyCode()
            : type.IsEnum ? new BepInExEnum()
            : type == typeof(string) && IsKeyPath(entry.DefaultValue as string) ? new BepInExKeyPath()
            : type == typeof(string) ? new BepInExString()
            : null;
        if (setting == null) return null;
        setting.Binding.ConfigBase = entry;
        setting.Binding.Pluginfo = info;
        setting.Binding.Category = ModConfigPlugin.FixNaming(info.Metadata.Name);
        setting.RefreshValueFromConfig();
        return (Setting)setting;
    }

    private static bool IsKeyPath(string value) => value != null && (value.StartsWith("<Keyboard>/") || value.StartsWith("<Gamepad>/") || value.StartsWith("<Mouse>/"));

    // The entry's acceptable range, else one around its default.
    internal static (float min, float max) Range<T>(ConfigEntryBase entry, Func<T, float> toFloat) where T : IComparable =>
        entry.Description?.AcceptableValues is AcceptableValueRange<T> range
            ? (toFloat(range.MinValue), toFloat(range.MaxValue))
            : (Math.Min(0f, toFloat((T)entry.DefaultValue)), Math.Max(100f, toFloat((T)entry.DefaultValue) * 2f));
}

public class BepInExBool : BoolSetting, IBepInExProperty
{
    public BepInExBinding Binding { get; } = new();
    public void RefreshValueFromConfig() => Value = (bool)Binding.ConfigBase.BoxedValue;
    protected override void OnValueChanged() => Binding.ConfigBase.BoxedValue = Value;
}

public class BepInExFloat : FloatSetting, IBepInExProperty
{
    public BepInExBinding Binding { get; } = new();
    public void RefreshValueFromConfig()
    {
        Value = (float)Binding.ConfigBase.BoxedValue;
        (MinValue, MaxValue) = BepInExSettings.Range<float>(Binding.ConfigBase, v => v);
    }
    protected override void OnValueChanged() => Binding.ConfigBase.BoxedValue = Value;
}

public class BepInExInt : IntSetting, IBepInExProperty
{
    public BepInExBinding Binding { get; } = new();
    public void RefreshValueFromConfig()
    {
        Value = (int)Binding.ConfigBase.BoxedValue;
        (float min, float max) = BepInExSettings.Range<int>(Binding.ConfigBase, v => v);
        (MinValue, MaxValue) = ((int)min, (int)max);
    }
    protected override void OnValueChanged() => Binding.ConfigBase.BoxedValue = Value;
}

public class BepInExEnum : EnumSetting, IBepInExProperty
{
    public BepInExBinding Binding { get; } = new();
    public override List<string> GetChoices() => Enum.GetNames(Binding.ConfigBase.SettingType).ToList();
    public void RefreshValueFromConfig() => Value = Math.Max(0, GetChoices().IndexOf(Binding.ConfigBase.BoxedValue.ToString()));
    protected override void OnValueChanged() => Binding.ConfigBase.BoxedValue = Enum.Parse(Binding.ConfigBase.SettingType, GetChoices()[Value]);
}

public class BepInExString : StringSetting, IBepInExProperty
{
    public BepInExBinding Binding { get; } = new();
    public void RefreshValueFromConfig() => Value = (string)Binding.ConfigBase.BoxedValue ?? "";
    protected override void OnValueChanged() => Binding.ConfigBase.BoxedValue = Value;
}

// A KeyCode entry, or the main key of a KeyboardShortcut entry.
public class BepInExKeyCode : Setting, IBepInExProperty
{
    public BepInExBinding Binding { get; } = new();
    public KeyCode Value;
    public void RefreshValueFromConfig() => Value = Binding.ConfigBase.BoxedValue is KeyboardShortcut s ? s.MainKey : (KeyCode)Binding.ConfigBase.BoxedValue;

    public void SetValue(KeyCode value)
    {
        Value = value;
        Binding.ConfigBase.BoxedValue = Binding.ConfigBase.SettingType == typeof(KeyboardShortcut) ? new KeyboardShortcut(value) : value;
    }

    public override SettingInputUICell CreateUI(Transform parent) => SettingInputUICell.Bind(InputBindingSettingUI.Create(parent), this);
}

// A string entry holding an input path such as "<Keyboard>/f5".
public class BepInExKeyPath : Setting, IBepInExProperty
{
    public BepInExBinding Binding { get; } = new();
    public string Value = "";
    public void RefreshValueFromConfig() => Value = (string)Binding.ConfigBase.BoxedValue ?? "";

    public void SetValue(string value)
    {
        Value = value ?? "";
        Binding.ConfigBase.BoxedValue = Value;
    }

    public override SettingInputUICell CreateUI(Transform parent) => SettingInputUICell.Bind(InputBindingSettingUI.Create(parent), this);
}
