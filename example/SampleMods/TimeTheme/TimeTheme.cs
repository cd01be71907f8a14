// Sample plug-in (test data) with the TimeTheme GUID: it only exposes a day/night state.
using BepInEx;
using BepInEx.Configuration;

namespace TimeTheme;

[BepInPlugin("com.github.MiiMii1205.TimeTheme", "TimeTheme", "1.0.0")]
public class TimeThemePlugin : BaseUnityPlugin
{
    private static ConfigEntry<bool> _night;

    /// <summary>True at night; the "General"/"Night" entry holds it.</summary>
    public static bool IsNight
    {
        get => _night?.Value ?? false;
        set { if (_night != null) _night.Value = value; }
    }

    private void Awake() => _night = Config.Bind("General", "Night", false, "It is night (the sample's day/night state).");
}
