// Sample mod (test data): installed only as a disabled file (.dll.old), so it is never loaded.
using BepInEx;

namespace SampleRetired;

[BepInPlugin("com.example.sampleretired", "Sample Retired", "0.9.0")]
public class SampleRetiredPlugin : BaseUnityPlugin
{
    private void Awake() => Config.Bind("General", "Enabled", true, "Never read: this mod is disabled.");
}
