using System.Reflection;
using BepInEx.Bootstrap;

namespace ModConfigEnhance;

/// <summary>
/// Reads the TimeTheme plug-in's day/night state (its public static IsNight) by reflection, so
/// the PurpleAtNight theme can follow it without a hard dependency.
/// </summary>
internal static class TimeThemeBridge
{
    private const string Guid = "com.github.MiiMii1205.TimeTheme";
    private static PropertyInfo? _isNight;
    private static bool _looked;

    /// <summary>True when TimeTheme is loaded and exposes its day/night state.</summary>
    internal static bool Available => IsNightProperty() != null;

    /// <summary>True at night; false by day or without TimeTheme.</summary>
    internal static bool IsDark
    {
        get
        {
            try { return IsNightProperty()?.GetValue(null) is true; }
            catch { return false; }
        }
    }

    private static PropertyInfo? IsNightProperty()
    {
        if (_looked) return _isNight;
        // Not cached until the instance exists: a lookup before the chainloader is done retries.
        if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info?.Instance == null) return null;
        _looked = true;
        _isNight = info.Instance.GetType().GetProperty("IsNight", BindingFlags.Public | BindingFlags.Static);
        if (_isNight?.PropertyType != typeof(bool)) _isNight = null;
        return _isNight;
    }
}
