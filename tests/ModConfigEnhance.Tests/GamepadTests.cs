using ModConfigEnhance.Overview;
using Xunit;

namespace ModConfigEnhance.Tests;

public class GamepadComboRuleTests
{
    [Fact]
    public void SetKeySortsHeldButtonsAndEndsWithTheTrigger()
        => Assert.Equal("leftShoulder+rightShoulder>start", GamepadComboRules.SetKey(["rightShoulder", "leftShoulder"], "start"));

    [Fact]
    public void NormalizeHeldMergesTheModifierAndDropsTriggerUnknownAndRepeats()
        => Assert.Equal(new[] { "select", "leftShoulder" },
            GamepadComboRules.NormalizeHeld(["leftShoulder", "start", "bogus", "leftShoulder"], "select", "start"));

    [Fact]
    public void PackPresetIsSkippedWhenClearedOrIdOrSetTaken()
    {
        var existing = new[] { ("a", "x>start") };
        Assert.True(GamepadComboRules.PackPresetApplies("b", "y>start", existing, new List<string>()));
        Assert.False(GamepadComboRules.PackPresetApplies("b", "y>start", existing, new List<string> { "b" }));
        Assert.False(GamepadComboRules.PackPresetApplies("a", "y>start", existing, new List<string>()));
        Assert.False(GamepadComboRules.PackPresetApplies("b", "x>start", existing, new List<string>()));
    }

    [Fact]
    public void UsableNeedsIdKnownTriggerAndAtMostFourButtons()
    {
        Assert.True(GamepadComboRules.IsUsable("id", "buttonSouth", 3));
        Assert.False(GamepadComboRules.IsUsable("id", "buttonSouth", 4));
        Assert.False(GamepadComboRules.IsUsable("", "buttonSouth", 0));
        Assert.False(GamepadComboRules.IsUsable("id", "bogus", 0));
    }

    [Fact]
    public void SatisfiedNeedsAllHeldAndNoOtherComboButton()
    {
        var all = new[] { "leftShoulder", "rightShoulder" };
        Assert.True(GamepadComboRules.Satisfied(["leftShoulder"], "start", all, b => b == "leftShoulder"));
        Assert.False(GamepadComboRules.Satisfied(["leftShoulder"], "start", all, _ => false));
        Assert.False(GamepadComboRules.Satisfied(["leftShoulder"], "start", all, _ => true));
    }

    [Fact]
    public void MaskLastButtonOnlyWhenHeldButtonsWentDownFirst()
    {
        Assert.False(GamepadComboRules.MaskLastButton([], 5, _ => 1));
        Assert.True(GamepadComboRules.MaskLastButton(["leftShoulder"], 5, _ => 3));
        Assert.False(GamepadComboRules.MaskLastButton(["leftShoulder"], 5, _ => 7));
    }
}

public class HotkeySignatureOverlapTests
{
    [Fact]
    public void OverlapNeedsSameDeviceAndKeyAndNestedModifiers()
    {
        Assert.True(OverviewHotkeyAdapter.Overlaps("keyboard:f:", "keyboard:f:leftctrl"));
        Assert.True(OverviewHotkeyAdapter.Overlaps("keyboard:f:leftctrl", "keyboard:f:"));
        Assert.False(OverviewHotkeyAdapter.Overlaps("keyboard:f:leftctrl", "keyboard:f:leftshift"));
        Assert.False(OverviewHotkeyAdapter.Overlaps("keyboard:f:", "gamepad:f:"));
        Assert.False(OverviewHotkeyAdapter.Overlaps("", ""));
    }
}

[Collection("Example host")]
public class GamepadJobs(ExampleHostFixture host)
{
    private string Log => File.ReadAllText(Path.Combine(Path.GetDirectoryName(host.Config)!, "LogOutput.log"));

    [Fact]
    public void ComboRecordedOnKeybindingsIsSavedAndPressesTheModsKeyInARun()
    {
        const string id = "com.example.samplecore/Keys/Toggle key";
        host.Run("menu main", "click SETTINGS", "click Mod overview", "frames 30", "click Keybindings", "frames 30", "pad dpadDown");
        var row = UnityEngine.Object.FindObjectsOfType<UnityEngine.RectTransform>().First(r => r.name == "Key_" + id && r.gameObject.activeInHierarchy);
        // The row's buttons: description, keyboard key, controller combo, …
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(row.GetComponentsInChildren<UnityEngine.UI.Button>()[2].gameObject);
        try
        {
            host.Run("pad buttonSouth", "hold leftShoulder", "frames 2", "pad buttonNorth", "release leftShoulder", "hold buttonEast", "wait 1.2", "release buttonEast");
            Assert.False(GamepadLock.Active);
            Assert.Equal("leftShoulder>buttonNorth", GamepadCombos.For(id)?.SetKey);
            Assert.Contains("\"buttonNorth\"", File.ReadAllText(Path.Combine(host.Config, "ModConfigEnhance", "gamepad-combos.json")));
            var before = Log.Split("Toggle hotkey pressed").Length;
            host.Run("menu pause", "click RESUME", "hold leftShoulder", "frames 2", "pad buttonNorth", "release leftShoulder");
            Assert.Equal(before + 1, Log.Split("Toggle hotkey pressed").Length);
        }
        finally { GamepadCombos.Clear(id); host.Run("menu main"); }
    }

    [Fact]
    public void PadBackLeavesTheOverviewOnlyOnTheSecondPress()
    {
        host.Run("menu main", "click SETTINGS", "click Mod overview", "frames 30");
        // A dialog on top (the smart grouping offer) takes the first B.
        if (host.Run("dump MCE_OverviewPage").Contains("MCE_SmartGrouping")) host.Run("pad buttonEast");
        host.Run("pad buttonEast");
        Assert.Contains("twice quickly to leave this page", host.Run("dump MCE_BackGuardHint"));
        Assert.Contains("OverviewModList", host.Run("dump MCE_OverviewPage"));
        host.Run("pad buttonEast");
        Assert.Contains("Mod overview", host.Run("dump MainMenuSettingsPage"));
    }

    [Fact]
    public void TextFieldChosenWithPadWaitsForAAndUsesSteamKeyboardOnBigPicture()
    {
        host.OpenModSettings();
        var field = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_InputField>().First(f => f.gameObject.activeInHierarchy);
        var original = field.text;
        Steamworks.SteamUtils.InBigPicture = true;
        try
        {
            host.Run("pad leftStickPress");
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(field.gameObject);
            Assert.False(field.isFocused);
            host.Run("pad buttonSouth");
            Assert.True(Steamworks.SteamUtils.KeyboardOpen);
            Assert.False(field.isFocused);
            Steamworks.SteamUtils.DismissGamepadTextInput("lamp", true);
            Assert.Equal("lamp", field.text);
        }
        finally
        {
            Steamworks.SteamUtils.InBigPicture = false;
            field.text = original;
            field.onEndEdit?.Invoke(original);
        }
    }
}
