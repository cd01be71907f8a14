/*
 * Two groups of tests. ModConfigPageRules checks pure helpers with no host: the filter dropdown
 * alignment verdict, name splitting, and float formatting. ModConfigPageJobs drives the shared
 * example host through the mod settings page (sidebar tree, pins and sort, compact dropdown,
 * conflict jump, description panel, localization and colour theme) and checks UI dumps and plug-in
 * config values. Each job restores what it changed, in a finally block or with closing steps.
 */
using System.Globalization;
using BepInEx.Bootstrap;
using ModConfigEnhance.Example;
using PEAKLib.ModConfig.Components;
using UnityEngine.UI;
using Xunit;

namespace ModConfigEnhance.Tests;

public class ModConfigPageRules
{
    [Fact]
    public void FilterDropdownShiftsToTheTargetOrRefuses()
    {
        // 460 − 980 = −520: the dropdown at 980 moves left onto the 460 target.
        var shift = FilterDropdownAlignment.Compute(980f, 400f, 460f, 1920f);
        Assert.Equal((FilterDropdownAlignment.Verdict.Shift, -520f), (shift.Kind, shift.Shift));
        Assert.Equal("wider-than-sidebar", FilterDropdownAlignment.Compute(500f, 480f, 460f, 1920f).Reason);
        // 460.3 is close enough to 460 to count as aligned, so no shift is made.
        Assert.Equal(FilterDropdownAlignment.Verdict.Aligned, FilterDropdownAlignment.Compute(460.3f, 400f, 460f, 1920f).Kind);
        Assert.Equal("nan", FilterDropdownAlignment.Compute(float.NaN, 400f, 460f, 1920f).Reason);
        Assert.Equal("zero-width", FilterDropdownAlignment.Compute(980f, 0f, 460f, 1920f).Reason);
        Assert.Equal("page-not-laid-out", FilterDropdownAlignment.Compute(980f, 400f, 460f, 0f).Reason);
        // The refusal reasons cover a NaN position, a zero width, a page width of 0, and a
        // position of 4000 beyond a 1920 page.
        Assert.Equal("out-of-page", FilterDropdownAlignment.Compute(4000f, 400f, 460f, 1920f).Reason);
        // Here the shift would be 460 − 1500 = −1040, which is refused as too large.
        Assert.Equal("shift-too-large", FilterDropdownAlignment.Compute(1500f, 400f, 460f, 1920f).Reason);
    }

    [Fact]
    public void FixNamingSplitsWordsAndKeepsAcronymPairs()
    {
        Assert.Equal("Mod Config Enhance", Plugin.FixNaming("ModConfigEnhance"));
        // An acronym stays whole: "PEAKLib" splits only before "Lib".
        Assert.Equal("PEAK Lib", Plugin.FixNaming("PEAKLib"));
        // Spaced initials are joined ("A. B." becomes "A.B."), double spaces collapse, and
        // trailing space is trimmed.
        Assert.Equal("A.B. Tools", Plugin.FixNaming("A. B.  Tools "));
    }

    [Fact]
    public void ModFloatsShowUpToThreeDecimalsInTheCurrentCulture()
    {
        // The culture is process-visible test state, so it is restored in the finally block.
        var culture = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // At most three decimals, with trailing zeros dropped: 0.12345 gives "0.123", 2 gives
            // "2".
            Assert.Equal(new[] { "0.123", "2", "1.5" }, new[] { 0.12345f, 2f, 1.5f }.Select(ModFloatDisplayPatch.Format));
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            // The current culture's decimal separator is used.
            Assert.Equal("1,5", ModFloatDisplayPatch.Format(1.5f));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}


[Collection("Example host")]
public class ModConfigPageJobs(ExampleHostFixture host)
{
    [Fact]
    public void ModFloatsShowThreeDecimalsWhileGameFloatsKeepTheirFormat()
    {
        // Mod floats show up to three decimals; the game's own float keeps its "1.0" form.
        Assert.Contains("InputField [InputField] \"1.25\"", host.OpenModSettings("click Sample Core", "click Tuning", "dump SettingsViewport"));
        Assert.Contains("InputField [InputField] \"1.0\"", host.Run("menu main", "click SETTINGS", "click CONTROLS", "dump MainMenuSettingsPage"));
    }

    [Fact]
    public void GameSettingsTabsStillSwitch()
    {
        Assert.Contains("Mouse Sensitivity", host.Run("menu main", "click SETTINGS", "click CONTROLS", "dump MainMenuSettingsPage"));
        var audio = host.Run("click AUDIO", "dump MainMenuSettingsPage");
        Assert.Contains("Master Volume", audio);
        Assert.DoesNotContain("Mouse Sensitivity", audio);
    }

    [Fact]
    public void TreeSidebarOrdersPinsSortsAndRemembersSections()
    {
        // Leaving Sample Core on Tuning, visiting Sample Addon and returning checks that the
        // section is remembered.
        var tree = host.OpenModSettings("click Sample Core", "click Tuning", "click Sample Addon", "click Sample Core", "dump ModSettingsPage");
        Assert.Matches(@"Content\n\s+Mod Config Enhance \[Button\]", tree);
        // The mod's sections appear as sidebar children in General, Tuning, Keys order, with no
        // separate section tabs.
        Assert.Matches(@"Sample Core \[Button\][^\n]*\n(\s+MCE_[^\n]*\n)*\s+General \[Button\][^\n]*\n\s+Tuning \[Button\][^\n]*\n\s+Keys", tree);
        Assert.Contains("Speed multiplier", tree);
        // The remembered Tuning section is shown, not General's "Enabled".
        Assert.DoesNotContain("\"Enabled\"", tree);
        Assert.Contains("MCE_ResetDefault [Button] \"Default\"", tree);
        Assert.DoesNotContain("SectionTabs", tree);

        var pinned = host.Run("click MCE_Pin_Sample Core", "dump ModTabs");
        // Pinning moves Sample Core up, directly after Mod Config Enhance.
        Assert.Matches(@"Mod Config Enhance \[Button\][^\n]*\n(\s+MCE_[^\n]*\n)*\s+Sample Core \[Button\]", pinned);
        host.Run("click MCE_Pin_Sample Core");
        // Unpinning leaves the pinned list empty.
        Assert.Equal("", Plugin.PinnedMods.Value);

        var byName = host.Run("click MCE_SortDropdown", "click Name A–Z", "dump ModTabs");
        Assert.True(byName.IndexOf("Sample Addon [Button]") < byName.IndexOf("Time Theme [Button]"));
        Assert.Equal(Plugin.SidebarSortMode.Name, Plugin.SidebarSort.Value);
        // Puts the default order back for later jobs.
        host.Run("click MCE_SortDropdown", "click Default order");
    }

    [Fact]
    public void ASimpleDropdownOpensTheCompactMenu()
    {
        host.OpenModSettings("click Sample Core", "click General");
        // Only a dropdown whose parent is named EnumSetting is used.
        var choice = UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Dropdown>().First(d => d.gameObject.activeInHierarchy && d.transform.parent.name == "EnumSetting");
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(choice.gameObject);
        var menu = host.Run("pad buttonSouth", "dump MCE_SettingsDropdown");
        // The compact menu marks the current choice with a tick.
        Assert.Contains("Option_1 [Button] \"✓ Normal\"", menu);
        // B closes the menu and keeps "Normal".
        Assert.Contains("\"Normal\"", host.Run("pad buttonEast", "dump EnumSetting"));
        host.Run("menu main");
    }

    [Fact]
    public void ConflictJumpShowsTheOptionPastARememberedSection()
    {
        // Sample Core remembers General, yet the conflict jump still shows Toggle key in Keys and
        // selects its binding.
        var page = host.OpenModSettings("click Sample Core", "click General", "click Sample Addon", "click MCE_KeyConflict", "frames 40", "dump ModSettingsPage");
        Assert.Contains("\"Toggle key\"", page);
        Assert.Contains("InputBindingSetting (selected)", page);
    }

    [Fact]
    public void DescriptionPanelShowsTheHoveredOption()
    {
        var panel = host.OpenModSettings("click Sample Core", "click Tuning", "hover Speed multiplier", "dump MCE_DescriptionPanel");
        Assert.Contains("Multiplies the walking speed.", panel);
        // The panel lists the current value and the 0.5 – 3 range.
        Assert.Contains(": 1.25 · ", panel);
        Assert.Contains(": 0.5 – 3", panel);
    }

    [Fact]
    public void LocalizationSwitchesLanguageExportsAndHidesTools()
    {
        try
        {
            var zh = host.OpenModSettings("click Sample Core", "click MCE_LanguageDropdown", "click 简体中文", "dump ModSettingsPage");
            Assert.Contains("MCE_LanguageRefresh [Button] \"刷新\"", zh);
            Assert.Contains("\"速度倍率\"", zh);
            Assert.Contains("Dropdown [Dropdown] \"全部\"", zh);

            // Excludes Sample Addon from export, then exports; the newest file by name is read.
            host.Run("click MCE_Export_Sample Addon", "click MCE_Export");
            var export = Directory.GetFiles(Path.Combine(host.Config, "ModConfigEnhance", "export")).Max()!;
            var text = File.ReadAllText(export);
            Assert.Contains("Speed multiplier=速度倍率", text);
            Assert.DoesNotContain("# Sample Addon", text);

            Plugin.HideLocalizationButtons.Value = true;
            var hidden = host.Run("frames 2", "dump ModSettingsPage");
            Assert.DoesNotContain("MCE_ExportRow", hidden);
            Assert.DoesNotContain("MCE_Export_", hidden);
            // Hiding the localization buttons removes the export controls but keeps the language
            // row.
            Assert.Contains("MCE_LanguageRow", hidden);

            Assert.False(File.Exists(Path.Combine(host.Config, "Translation", "zh-CN", "ModConfigEnhance_old.txt")));
            // ModConfigEnhance_old.txt must not be under Translation/zh-CN and must appear exactly
            // once under the plug-in's language folder.
            Assert.Single(Directory.GetFiles(Path.Combine(host.Config, "ModConfigEnhance", "language"), "ModConfigEnhance_old.txt", SearchOption.AllDirectories));
        }
        finally
        {
            Plugin.HideLocalizationButtons.Value = false;
            Plugin.ExportExcludedMods.Value = "";
            Plugin.LanguageFile.Value = "";
            // Reapplies the default language, so later jobs see English texts.
            Loc.Apply("", true, true);
        }
    }

    [Fact]
    public void ThemeRecoloursThePageAndFollowsTimeThemeAtNight()
    {
        // TimeTheme's static IsNight is set through reflection to simulate night.
        var night = Chainloader.PluginInfos["com.github.MiiMii1205.TimeTheme"].Instance!.GetType().GetProperty("IsNight")!;
        try
        {
            host.OpenModSettings("click Sample Core");
            Image Background() => UnityEngine.Object.FindObjectsOfType<ModSettingsMenu>()[0].Content.GetComponentsInChildren<Image>().First(i => i.name == "Background");
            Plugin.ColourTheme.Value = ModConfigLook.ThemeMode.Purple;
            host.Run("frames 2");
            // Colours are compared on their blue channel to two decimals. Purple uses the dark
            // box, PurpleAtNight by day uses the light box, and at night it uses the dark box.
            Assert.Equal(ModConfigLook.BoxOf(true).b, Background().color.b, 2);
            var panel = ModConfigDescriptionPanel.Current!;
            Assert.Equal((Overview.OverviewUi.Ivory, Overview.OverviewUi.Ivory, Overview.OverviewUi.Muted), (panel.Title.color, panel.Body.color, panel.Details.color));
            Plugin.ColourTheme.Value = ModConfigLook.ThemeMode.PurpleAtNight;
            host.Run("frames 2");
            Assert.Equal(ModConfigLook.BoxOf(false).b, Background().color.b, 2);
            night.SetValue(null, true);
            host.Run("frames 2");
            Assert.True(TimeThemeBridge.Available && ModConfigLook.IsDark);
            Assert.Equal(ModConfigLook.BoxOf(true).b, Background().color.b, 2);
        }
        finally
        {
            // Resets night and the theme, then lets two frames pass so the page repaints.
            night.SetValue(null, false);
            Plugin.ColourTheme.Value = ModConfigLook.ThemeMode.Blue;
            host.Run("frames 2");
        }
    }
}
