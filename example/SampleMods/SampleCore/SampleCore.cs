// Sample mod (test data): one config entry of every kind the settings page shows, and a hotkey.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SampleCore;

/// <summary>
/// Gives the config an enum-typed entry.
/// </summary>
public enum Difficulty { Easy, Normal, Hard }

[BepInPlugin("com.example.samplecore", "Sample Core", "1.2.0")]
public class SampleCorePlugin : BaseUnityPlugin
{
    /// <summary>
    /// Static and kept so Update reads the current value after the settings page changes it.
    /// </summary>
    public static ConfigEntry<KeyCode> ToggleKey;

    private void Awake()
    {
        Config.Bind("General", "Enabled", true, "Turns the sample features on or off.");
        Config.Bind("General", "Greeting", "Hello", "Text shown when a run starts.");
        Config.Bind("General", "Difficulty", Difficulty.Normal, "How hard the sample challenge is.");
        // A range-limited float: the default 1.25 lies within 0.5 to 3.
        Config.Bind("Tuning", "Speed multiplier", 1.25f, new ConfigDescription("Multiplies the walking speed.",
            new AcceptableValueRange<float>(0.5f, 3f)));
        Config.Bind("Tuning", "Max items", 10, new ConfigDescription("Most items carried at once.",
            new AcceptableValueRange<int>(1, 50)));
        // The F6 default is the same key as Sample Addon's action key, which makes the two clash.
        ToggleKey = Config.Bind("Keys", "Toggle key", KeyCode.F6, "Turns the sample overlay on or off.");
        Config.Bind("Keys", "Menu shortcut", new KeyboardShortcut(KeyCode.M, KeyCode.LeftControl), "Opens the sample menu.");
        Logger.LogInfo("Sample Core ready");
    }

    private void Update()
    {
        // GetKeyDown is true only on the frame the key goes down, so holding F6 logs one line.
        if (Input.GetKeyDown(ToggleKey.Value)) Logger.LogInfo("Toggle hotkey pressed");
    }
}
