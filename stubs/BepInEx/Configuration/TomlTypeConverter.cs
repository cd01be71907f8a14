// Stand-in for BepInEx's TomlTypeConverter: the text form of config values in .cfg files.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration;

public static class TomlTypeConverter
{
    /// <summary>
    /// Only these types pass here, while BepInEx also converts Unity's Color, Vector2, Vector3,
    /// Vector4 and Quaternion and accepts more types through AddConverter.
    /// </summary>
    public static bool CanConvert(Type type) =>
        type == typeof(string) || type == typeof(bool) || type.IsEnum || type == typeof(KeyboardShortcut)
        || IsNumber(type);

    public static string ConvertToString(object value, Type valueType)
    {
        if (valueType == typeof(string)) return Escape((string)value ?? "");
        if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
        if (valueType == typeof(KeyboardShortcut)) return ((KeyboardShortcut)value).Serialize();
        if (valueType.IsEnum || IsNumber(valueType)) return Convert.ToString(value, CultureInfo.InvariantCulture);
        throw new InvalidOperationException($"Cannot convert from type {valueType}");
    }

    public static object ConvertToValue(string value, Type valueType)
    {
        value = value?.Trim() ?? "";
        if (valueType == typeof(string)) return Unescape(value);
        if (valueType == typeof(bool)) return bool.Parse(value);
        if (valueType == typeof(KeyboardShortcut)) return KeyboardShortcut.Deserialize(value);
        if (valueType.IsEnum) return Enum.Parse(valueType, value, true);
        if (IsNumber(valueType)) return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
        throw new InvalidOperationException($"Cannot convert to type {valueType}");
    }

    public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));
    public static string ConvertToString<T>(T value) => ConvertToString(value, typeof(T));

    private static bool IsNumber(Type type) =>
        type == typeof(int) || type == typeof(float) || type == typeof(double) || type == typeof(long) || type == typeof(decimal)
        || type == typeof(byte) || type == typeof(sbyte) || type == typeof(short) || type == typeof(ushort)
        || type == typeof(uint) || type == typeof(ulong);

    // One line per value in the file: backslashes, line breaks and tabs are escaped.
    private static string Escape(string text) =>
        text.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

    private static string Unescape(string text)
    {
        if (text.IndexOf('\\') < 0) return text;
        var builder = new StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c != '\\' || i + 1 == text.Length) { builder.Append(c); continue; }
            var next = text[++i];
            builder.Append(next switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => next });
        }
        return builder.ToString();
    }
}
