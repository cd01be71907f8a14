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
    [Fact]
    public void TextFieldChosenWithPadWaitsForAAndUsesSteamKeyboardOnBigPicture()
    {
        host.OpenModSettings();
        var field = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_InputField>().First(f => f.gameObject.activeInHierarchy);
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
        finally { Steamworks.SteamUtils.InBigPicture = false; }
    }
}
