/*
 * Checks gamepad combos at two levels. GamepadComboRuleTests calls the pure GamepadComboRules
 * functions directly, with no game running. GamepadJobs drives the shared example host through
 * scripted steps ("pad", "hold", "frames", "dump") and then reads its log, the saved combo JSON
 * and UI dumps. Those jobs share one live host, so each undoes what it changed in a finally block
 * (clears its combo, restores options, returns to the main menu). Jobs that depend on start-up
 * state launch a fresh example in a TempTree instead.
 */
using BepInEx.Bootstrap;
using ModConfigEnhance.Overview;
using Xunit;

namespace ModConfigEnhance.Tests;

public class GamepadComboRuleTests
{
    /// <summary>
    /// Held buttons are sorted and joined with "+", then "&gt;" and the trigger follow:
    /// ["rightShoulder", "leftShoulder"] with "start" gives "leftShoulder+rightShoulder&gt;start".
    /// </summary>
    [Fact]
    public void SetKeySortsHeldButtonsAndEndsWithTheTrigger()
        => Assert.Equal("leftShoulder+rightShoulder>start", GamepadComboRules.SetKey(["rightShoulder", "leftShoulder"], "start"));

    /// <summary>
    /// The modifier "select" comes first, then the held list in its given order. "start" is dropped
    /// because it is the trigger, "bogus" because it is unknown, and the second leftShoulder
    /// because it repeats.
    /// </summary>
    [Fact]
    public void NormalizeHeldMergesTheModifierAndDropsTriggerUnknownAndRepeats()
        => Assert.Equal(new[] { "select", "leftShoulder" },
            GamepadComboRules.NormalizeHeld(["leftShoulder", "start", "bogus", "leftShoulder"], "select", "start"));

    [Fact]
    public void PackPresetIsSkippedWhenClearedOrIdOrSetTaken()
    {
        // Existing presets are (id, set key) pairs. A pack preset is refused when its id is
        // already present, its set key is already taken, or its id is in the cleared list.
        var existing = new[] { ("a", "x>start") };
        // New id "b", free key "y>start", nothing cleared: the preset applies.
        Assert.True(GamepadComboRules.PackPresetApplies("b", "y>start", existing, new List<string>()));
        Assert.False(GamepadComboRules.PackPresetApplies("b", "y>start", existing, new List<string> { "b" }));
        Assert.False(GamepadComboRules.PackPresetApplies("a", "y>start", existing, new List<string>()));
        // The id is new, but "x>start" is already bound to "a".
        Assert.False(GamepadComboRules.PackPresetApplies("b", "x>start", existing, new List<string>()));
    }

    [Fact]
    public void UsableNeedsIdKnownTriggerAndAtMostFourButtons()
    {
        // A count of 3 passes and 4 fails. An empty id or an unknown trigger fails even with a
        // count of 0.
        Assert.True(GamepadComboRules.IsUsable("id", "buttonSouth", 3));
        Assert.False(GamepadComboRules.IsUsable("id", "buttonSouth", 4));
        Assert.False(GamepadComboRules.IsUsable("", "buttonSouth", 0));
        Assert.False(GamepadComboRules.IsUsable("id", "bogus", 0));
    }

    [Fact]
    public void SatisfiedNeedsAllHeldAndNoOtherComboButton()
    {
        // The buttons used by any combo. A combo only fires when none of the other combo buttons
        // are down.
        var all = new[] { "leftShoulder", "rightShoulder" };
        Assert.True(GamepadComboRules.Satisfied(["leftShoulder"], "start", all, b => b == "leftShoulder"));
        // Nothing is down, so the held leftShoulder is missing.
        Assert.False(GamepadComboRules.Satisfied(["leftShoulder"], "start", all, _ => false));
        // Every button reads as down, so rightShoulder, another combo button, blocks the combo.
        Assert.False(GamepadComboRules.Satisfied(["leftShoulder"], "start", all, _ => true));
    }

    [Fact]
    public void MaskLastButtonOnlyWhenHeldButtonsWentDownFirst()
    {
        // The lambda gives each held button's press time, compared against the trigger's 5. With
        // no held buttons nothing is masked. A press at 3 came before the trigger; a press at 7
        // came after it.
        Assert.False(GamepadComboRules.MaskLastButton([], 5, _ => 1));
        Assert.True(GamepadComboRules.MaskLastButton(["leftShoulder"], 5, _ => 3));
        Assert.False(GamepadComboRules.MaskLastButton(["leftShoulder"], 5, _ => 7));
    }
}

/// <summary>
/// Jobs in this collection run one after another against a single host, so state left by one job is
/// seen by the next.
/// </summary>
[Collection("Example host")]
public class GamepadJobs(ExampleHostFixture host)
{
    /// <summary>
    /// The log is re-read on every access from the folder above host.Config, so a count taken
    /// before a step can be compared with one taken after it.
    /// </summary>
    private string Log => File.ReadAllText(Path.Combine(Path.GetDirectoryName(host.Config)!, "LogOutput.log"));

    [Fact]
    public void ComboRecordedOnKeybindingsIsSavedAndPressesTheModsKeyInARun()
    {
        // The id has the form guid/section/key.
        const string id = "com.example.samplecore/Keys/Toggle key";
        host.Run("menu main", "click SETTINGS", "click Mod overview", "frames 30", "click Keybindings", "frames 30", "pad dpadDown");
        // Only the active row is used, because inactive objects with the same name may exist.
        var row = UnityEngine.Object.FindObjectsOfType<UnityEngine.RectTransform>().First(r => r.name == "Key_" + id && r.gameObject.activeInHierarchy);
        // The row's buttons: description, keyboard key, controller combo, …
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(row.GetComponentsInChildren<UnityEngine.UI.Button>()[2].gameObject);
        try
        {
            // A on the selected combo button starts recording, and holding leftShoulder then
            // pressing buttonNorth forms the combo. buttonEast is then held for 1.2 s, after which
            // the lock must be off.
            host.Run("pad buttonSouth", "hold leftShoulder", "frames 2", "pad buttonNorth", "release leftShoulder", "hold buttonEast", "wait 1.2", "release buttonEast");
            Assert.False(GamepadLock.Active);
            // The stored set key is in the canonical held>trigger form.
            Assert.Equal("leftShoulder>buttonNorth", GamepadCombos.For(id)?.SetKey);
            // The combo is written to gamepad-combos.json in the plug-in's config folder.
            Assert.Contains("\"buttonNorth\"", File.ReadAllText(Path.Combine(host.Config, "ModConfigEnhance", "gamepad-combos.json")));
            // Split gives the occurrence count plus one, so comparing before and after counts new
            // presses exactly.
            var before = Log.Split("Toggle hotkey pressed").Length;
            // Resume into a run and perform the combo; it must press the mod's key exactly once.
            host.Run("menu pause", "click RESUME", "hold leftShoulder", "frames 2", "pad buttonNorth", "release leftShoulder");
            Assert.Equal(before + 1, Log.Split("Toggle hotkey pressed").Length);
        }
        finally { GamepadCombos.Clear(id); host.Run("menu main"); }
    }

    [Fact]
    public void PadAloneOpensTheOverviewWalksItsRowsAndLeavesOnlyAfterBTwice()
    {
        // A fresh game folder, deleted when the test ends.
        using var tree = new TempTree();
        // The smart-grouping offer was answered (it would cover the overview).
        tree.Write("BepInEx/config/ModConfigEnhance/smart-grouping-offered", "");
        // SETTINGS, right along the tabs to the overview's entry; then down its tabs, toolbar, search and rows, right onto Sample Addon's name.
        var parts = StartupTests.StartExample(tree.Root, [], ["menu main", "pad dpadDown", "pad buttonSouth", .. Enumerable.Repeat("pad dpadRight", 4),
            "pad buttonSouth", "frames 30", .. Enumerable.Repeat("pad dpadDown", 8), "pad dpadRight", "dump MCE_OverviewPage",
            "pad buttonEast", "dump MCE_OverviewPage", "dump MCE_BackGuardHint", "pad buttonEast", "dump MCE_BackGuardHint",
            "pad buttonEast", "dump MainMenuSettingsPage", "quit"]).Split("> pad buttonEast");
        // The final dpadRight lands on Sample Addon's name, which opens its dependency card.
        Assert.Contains("\"Sample Addon\" (selected)", parts[0]);
        // The first B closes the dependency card the selected name opened (a layer), the second shows the hint, the third leaves.
        Assert.Contains("DependencyCard", parts[0]);
        Assert.DoesNotContain("DependencyCard", parts[1]);
        // The first B only closes the card; the leave hint has not appeared yet.
        Assert.DoesNotContain("twice quickly to leave this page", parts[1]);
        Assert.Contains("twice quickly to leave this page", parts[2]);
        // After the third B the page is gone and focus is back on the Mod overview entry in
        // settings.
        Assert.Contains("\"Mod overview\" (selected)", parts[3]);
    }

    [Fact]
    public void PadReachesAFloatSliderAEngagesItLeftRightStepItIntoTheCfgAndBLetsGo()
    {
        // A fresh game folder, so the cfg written by the slider can be read afterwards.
        using var tree = new TempTree();
        // SETTINGS, along the tabs and down to MOD SETTINGS; down to the plug-in's row, right into its options, down to "Double-tap interval".
        var parts = StartupTests.StartExample(tree.Root, [], ["menu main", "pad dpadDown", "pad buttonSouth", .. Enumerable.Repeat("pad dpadRight", 4), "pad dpadDown",
            "pad buttonSouth", "frames 30", .. Enumerable.Repeat("pad dpadDown", 5), "pad dpadRight", "pad dpadRight", .. Enumerable.Repeat("pad dpadDown", 4),
            "dump FloatSetting", "pad buttonSouth", "dump FloatSetting", "pad dpadRight", "pad dpadRight", "pad dpadLeft", "dump FloatSetting",
            "pad buttonEast", "dump ModSettingsPage", "quit"]).Split("> dump ");
        const string orange = "FA9E40"; // KnobRing's Adjusting colour
        // The slider starts at 0.35, selected but not yet engaged.
        Assert.Contains("Slider [Slider] (value 0.35,", parts[1]);
        Assert.Contains("selected)", parts[1]);
        Assert.DoesNotContain(orange, parts[1]);
        // Pulls out the slider's x span and the row's x span from the dump.
        var span = System.Text.RegularExpressions.Regex.Match(parts[1], @"x (\d+)\.\.(\d+) in row (\d+)\.\.(\d+)").Groups;
        // Together with the next check, the slider lies inside its row and is at least 100 units
        // wide.
        Assert.InRange(int.Parse(span[1].Value), int.Parse(span[3].Value), int.Parse(span[2].Value) - 100);
        Assert.InRange(int.Parse(span[2].Value), int.Parse(span[1].Value) + 100, int.Parse(span[4].Value));
        // After A, the ring shows the adjusting colour.
        Assert.Contains(orange, parts[2]);
        // Steps of a tenth of the 0.15–1 range: two right, one left.
        Assert.Contains("Slider [Slider] (value 0.435,", parts[3]);
        // "0.43" is checked as a prefix, which 0.435 also matches.
        Assert.Contains("Double-tap interval = 0.43", File.ReadAllText(tree.PathOf("BepInEx/config/com.ixlavik.modconfigenhance.cfg")));
        // B let go of the slider and stayed on the page.
        Assert.Contains("Slider [Slider] (value 0.435,", parts[4]);
        // After B the value stays and the adjusting colour is gone.
        Assert.DoesNotContain(orange, parts[4]);
    }

    [Fact]
    public void IdleOverviewButtonRestsAfterItsNormalClipWakesWhenHoveredOrSelectedAndStaysOnWithTheOptionOff()
    {
        // The Mod list's Refresh button, dumped after the steps.
        string Refresh(params string[] steps) => host.Run([.. steps, "dump UI_MainMenuButton_Refresh"]);
        var events = UnityEngine.EventSystems.EventSystem.current;
        // Fetches the live entry, so the test can switch the option directly; the assertion fails
        // if the section or key name changes.
        Assert.True(Chainloader.PluginInfos[Plugin.PluginGuid].Instance!.Config.TryGetEntry<bool>("4. Mod overview", "Rest idle button animations", out var rest));
        try
        {
            // Once the normal clip has played (wait 1), the idle Refresh button's animator is off.
            Assert.Contains("(animator off)", Refresh("menu main", "click SETTINGS", "click Mod overview", "wait 1", "click Mod list", "wait 1"));
            Assert.DoesNotContain("animator off", Refresh("hover UI_MainMenuButton_Refresh", "wait 1"));
            // "hover" with no target ends the hover, and the button rests again.
            Assert.Contains("(animator off)", Refresh("hover", "wait 1"));
            // Selecting the button through the EventSystem wakes it, just as hovering does.
            events.SetSelectedGameObject(UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().First(b => b.name == "UI_MainMenuButton_Refresh" && b.gameObject.activeInHierarchy).gameObject);
            Assert.DoesNotContain("animator off", Refresh("wait 1"));
            events.SetSelectedGameObject(null);
            Assert.Contains("(animator off)", Refresh("wait 1"));
            // With the option off, the animator stays on even when idle, and even after a hover
            // and 3 s.
            rest.Value = false;
            Assert.DoesNotContain("animator off", Refresh("wait 1"));
            Assert.DoesNotContain("animator off", Refresh("hover UI_MainMenuButton_Refresh", "hover", "wait 3"));
        }
        finally { rest.Value = true; host.Run("menu main"); }
    }

    [Fact]
    public void CombosStayQuietWhileTypingInTheLogWindowDuringARun()
    {
        const string id = "com.example.samplecore/Keys/Toggle key";
        string[] combo = ["hold leftShoulder", "frames 2", "pad buttonNorth", "release leftShoulder"];
        int Presses() => Log.Split("Toggle hotkey pressed").Length;
        // The combo is registered directly, without recording it through the UI.
        GamepadCombos.Set(id, "com.example.samplecore", "Keys", "Toggle key", ["leftShoulder"], "buttonNorth");
        try
        {
            host.Run("menu pause", "click RESUME", "frames 30");
            // Opens the log window only when none is current.
            if (LogWindow.Current == null) host.Run("key Backquote", "frames 3", "key Backquote", "frames 3");
            // Clicking the search field focuses it, so the pad combo that follows is typed into
            // the log window.
            Assert.Contains("focused", host.Run("click Search messages", "dump MCE_Input"));
            var before = Presses();
            host.Run(combo);
            // While the field is focused, the combo produces no press.
            Assert.Equal(before, Presses());
            // Clicking Runtime logs takes the click off the search field, and the same combo must
            // then press exactly once.
            host.Run("click Runtime logs");
            host.Run(combo);
            Assert.Equal(before + 1, Presses());
        }
        finally { GamepadCombos.Clear(id); host.Run("click Close", "menu main"); }
    }

    [Fact]
    public void ModPackPresetIsAppliedAtStart()
    {
        using var tree = new TempTree();
        // A pack preset file placed next to the combo file before start-up. Each item carries id,
        // guid, section, key, held buttons and trigger.
        tree.Write("BepInEx/config/ModConfigEnhance/gamepad-combos.pack-sample.json", "{\"items\":[{\"id\":\"com.example.samplecore/Keys/Toggle key\",\"guid\":\"com.example.samplecore\","
            + "\"section\":\"Keys\",\"key\":\"Toggle key\",\"held\":[\"leftShoulder\"],\"button\":\"buttonNorth\"}]}");
        // No combo is recorded in this run, so a press can only come from the preset loaded at
        // start.
        StartupTests.StartExample(tree.Root, [], "menu pause", "pad buttonSouth", "hold leftShoulder", "frames 2", "pad buttonNorth", "release leftShoulder", "quit");
        Assert.Contains("Toggle hotkey pressed", File.ReadAllText(tree.PathOf("BepInEx/LogOutput.log")));
    }

    [Fact]
    public void TextFieldChosenWithPadWaitsForAAndUsesSteamKeyboardOnBigPicture()
    {
        host.OpenModSettings();
        // The first active input field; its text is saved so it can be restored.
        var field = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_InputField>().First(f => f.gameObject.activeInHierarchy);
        var original = field.text;
        Steamworks.SteamUtils.InBigPicture = true;
        try
        {
            // A pad press comes before the field is selected, matching the case of a field chosen
            // with the pad.
            host.Run("pad leftStickPress");
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(field.gameObject);
            // Selection alone does not focus the field.
            Assert.False(field.isFocused);
            // In Big Picture, A opens the Steam keyboard instead of focusing the field.
            host.Run("pad buttonSouth");
            Assert.True(Steamworks.SteamUtils.KeyboardOpen);
            Assert.False(field.isFocused);
            // Dismissing the keyboard with submitted text "lamp" writes that text into the field.
            Steamworks.SteamUtils.DismissGamepadTextInput("lamp", true);
            Assert.Equal("lamp", field.text);
        }
        finally
        {
            Steamworks.SteamUtils.InBigPicture = false;
            field.text = original;
            // Firing onEndEdit with the original text lets whatever listens to the field take the
            // old value back too.
            field.onEndEdit?.Invoke(original);
        }
    }
}
