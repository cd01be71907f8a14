// Sample mod (test data): depends on Sample Core; its hotkey clashes with Sample Core's.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SampleAddon;

[BepInPlugin("com.example.sampleaddon", "Sample Addon", "1.0.0")]
[BepInDependency("com.example.samplecore")]
public class SampleAddonPlugin : BaseUnityPlugin
{
    private void Awake()
    {
        Config.Bind("Keys", "Action key", KeyCode.F6, "Triggers the addon's action (same key as Sample Core's toggle).");
        Config.Bind("Sound", "Volume", 0.5f, new ConfigDescription("Volume of the addon's sounds.",
            new AcceptableValueRange<float>(0f, 1f)));
    }
}
