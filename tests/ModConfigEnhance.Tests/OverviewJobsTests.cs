/*
 * Runs scripted commands in one shared example host to check the Mod overview's list, edit mode,
 * the dependency details and the jump to a mod's settings. The host belongs to the "Example host"
 * collection, so its state carries from one test to the next. The two tests that call MakeGroup
 * end with DeleteGroup, and every test here ends on the main menu. InOrder is also used by
 * OverviewGroupJobsTests.
 */
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace ModConfigEnhance.Tests;

/// <summary>The Mod overview's list, editing it, the dependency details and the jump to a mod's settings.</summary>
[Collection("Example host")]
public class OverviewJobsTests(ExampleHostFixture host)
{
    // The overview from the main menu's settings page; a smart-grouping offer, if any, is declined.
    private string Open(params string[] then)
        => host.Run(new[] { "menu main", "click SETTINGS", "click Mod overview", "wait 1", "click Not now" }.Concat(then).ToArray());

    // "New group 1" holding Sample Addon, made from the Ungrouped heading's menu; removed again by DeleteGroup.
    private void MakeGroup() => host.Run("rclick Ungrouped", "click New group", "click Sample Addon", "click Save", "wait 1");
    /// <summary>
    /// Deleting needs a confirmation, and the final "menu main" leaves the host on the main menu
    /// for the next test.
    /// </summary>
    private void DeleteGroup() => host.Run("rclick New group 1", "click Delete group", "click Delete", "wait 1", "menu main");

    // A mod row of a dump: its line and the indented lines beneath it.
    private static string Row(string rows, string id) => Regex.Match(rows, "Mod_" + Regex.Escape(id) + "\n(    .*\n?)*").Value;

    /// <summary>
    /// Each part must appear after the previous part's match. A repeated part therefore needs a
    /// second occurrence: "a b a" passes for ("a", "a") at 0 and then 4.
    /// </summary>
    internal static void InOrder(string text, params string[] parts)
    {
        var at = -1;
        foreach (var part in parts)
        {
            var next = text.IndexOf(part, at + 1, StringComparison.Ordinal);
            // A missing part gives -1, which is never greater than at, so the assertion fails even
            // for the first part.
            Assert.True(next > at, $"\"{part}\" not after the previous part in:\n{text}");
            at = next;
        }
    }

    [Fact]
    public void TheModListShowsGroupsComponentsChipsAndCardsAndSearchesHidesAndFolds()
    {
        // The overview is first reached from the pause menu, and its page shows Sample Core.
        Assert.Contains("\"Sample Core\"", host.Run("menu pause", "click SETTINGS", "click Mod overview", "wait 1", "click Not now", "dump Paper"));
        Open();
        MakeGroup();
        var rows = host.Run("dump Rows");
        // The expanded Mod Components heading and its patcher come before the groups.
        InOrder(rows, "\"▾  Mod Components\"", "\"SamplePatcher\"", "\"Patcher · Sample preloader patcher.\"", "\"New group 1\"", "\"Sample Addon\"", "\"Ungrouped\"");
        Assert.Contains("\"1.2.0\"", Row(rows, "com.example.samplecore"));
        Assert.Contains("(off)", Row(rows, "com.example.sampleretired"));
        Assert.Contains("(on)", Row(rows, "resource:Example-SampleSkins"));
        Assert.Contains("resource pack", host.Run("hover StatusChip", "wait 1", "dump FullTextHint"));
        InOrder(host.Run("hover Sample Core", "wait 1", "dump DependencyCard"), "Dependencies", "PEAK Lib.Mod Config", "Installed dependants", "Sample Addon");

        // The search field is filled with "Retired", which hides the mods that do not match.
        var byName = host.Run("hover", "click MCE_Input", "type Retired", "wait 1", "dump Rows");
        Assert.Contains("Sample Retired", byName);
        Assert.DoesNotContain("\"Sample Core\"", byName);
        // 示例工具箱 by the pinyin of its first two characters.
        var byPinyin = host.Run("type \b\b\b\b\b\b\bshili", "wait 1", "dump Rows");
        Assert.Contains("示例工具箱", byPinyin);
        Assert.DoesNotContain("\"Sample Core\"", byPinyin);
        // Five backspaces erase "shili"; the next step's three erase "zzz" and leave the field
        // empty.
        Assert.Contains("No mods to display.", host.Run("type \b\b\b\b\bzzz", "wait 1", "dump Rows"));
        host.Run("type \b\b\b", "wait 1");

        // Hide disabled drops the off mod (Retired) but keeps the on resource pack (Skins).
        var shown = host.Run("click Hide disabled", "wait 1", "dump Rows");
        Assert.DoesNotContain("Sample Retired", shown);
        Assert.Contains("Sample Skins", shown);
        // The second click turns Hide disabled off again, and the triangle folds the list.
        var folded = host.Run("click Hide disabled", "click Icon_triangle-down", "wait 1", "dump Rows");
        Assert.Contains("\"▸  Mod Components\"", folded);
        Assert.DoesNotContain("Sample Addon", folded);
        Assert.Contains("Sample Addon", host.Run("click Icon_triangle-down", "wait 1", "dump Rows"));
        // With the pad: A on the Ungrouped arrow folds it, and A again unfolds it.
        Assert.DoesNotContain("\"ModConfig Enhance\"", host.Run("click ModConfig Enhance", "pad dpadUp", "pad buttonSouth", "dump Rows"));
        Assert.Contains("\"ModConfig Enhance\"", host.Run("pad buttonSouth", "dump Rows"));
        DeleteGroup();
    }

    [Fact]
    public void EditModeSelectsAndDragsModsAndTheModMenuAndRowButtonsWork()
    {
        Open();
        MakeGroup();
        // Holding LeftCtrl adds Sample Retired to the selection instead of replacing it.
        Assert.Contains("Selected 2 mods", host.Run("click Icon_pencil", "wait 1", "click Sample Core", "hold LeftCtrl", "click Sample Retired", "release LeftCtrl", "dump Paper"));
        var rows = host.Run("drag Sample Core -> New group 1", "wait 1", "dump Rows");
        // The slice runs from the group's heading to the Ungrouped heading. The "3" counts Sample
        // Addon plus the two dragged mods.
        var group = rows[rows.IndexOf("\"New group 1\"")..rows.IndexOf("\"Ungrouped\"")];
        foreach (var part in new[] { "\"3\"", "\"Sample Addon\"", "\"Sample Core\"", "\"Sample Retired\"" }) Assert.Contains(part, group);

        InOrder(host.Run("click Icon_pencil", "wait 1", "rclick Time Theme", "click Move to group", "click New group 1", "wait 1", "dump Rows"),
            "\"New group 1\"", "\"Time Theme\"", "\"Ungrouped\"");
        // The name goes to the editable language file; an empty name takes it out again.
        bool Named() => Directory.GetFiles(Loc.LanguageDirectory, "*.txt").Any(f => File.ReadAllText(f).Contains("Sample Core=Kern"));
        host.Run("rclick Sample Core", "click Edit name", "type Kern", "click Save", "wait 0.5");
        Assert.True(Named());
        host.Run("rclick Sample Core", "click Edit name", "click Save", "wait 0.5");
        Assert.False(Named());

        host.Run("click Icon_home");
        // Application.OpenedURLs records every opened address; [^1] is the most recent one.
        Assert.Equal("https://thunderstore.io/c/peak/p/ixlavik/ModConfigEnhance/", Application.OpenedURLs[^1]);
        // The row's own buttons, reached from its name with a pad: settings, home, folder.
        host.Run("click Sample Core", "pad dpadRight", "pad dpadRight", "pad buttonSouth");
        Assert.Equal("https://example.com/samplecore", Application.OpenedURLs[^1]);
        host.Run("pad dpadRight", "pad buttonSouth");
        // The folder button opens the package's plugins folder as a path.
        Assert.EndsWith("/BepInEx/plugins/Example-SampleCore", Application.OpenedURLs[^1]);
        DeleteGroup();
    }

    [Fact]
    public void TheDependencyDetailsShowTabsAndATreeThatFoldsAndAComponentsStorePageAndFolder()
    {
        InOrder(Open("rclick Sample Addon", "click View mod dependencies", "wait 1", "dump ComponentBody"),
            "\"Dependencies\"", "\"Installed dependants\"", "Sample Core (1.2.0)", "PEAK Lib.Mod Config (1.0.0)");
        // Collapse all hides the nested PEAK Lib entry, and Expand all brings it back.
        Assert.DoesNotContain("PEAK Lib", host.Run("click Collapse all", "dump ComponentBody"));
        Assert.Contains("PEAK Lib.Mod Config", host.Run("click Expand all", "dump ComponentBody"));
        // Sample Addon has no installed dependants.
        Assert.Contains("No relationships found.", host.Run("click Installed dependants", "dump ComponentBody"));

        // SamplePatcher is the entry under Mod Components.
        host.Run("click Close", "click SamplePatcher", "wait 1", "click Store page");
        Assert.Equal("https://thunderstore.io/c/peak/p/Example/SamplePatcher/", Application.OpenedURLs[^1]);
        host.Run("click Open folder");
        Assert.EndsWith("/BepInEx/patchers/Example-SamplePatcher", Application.OpenedURLs[^1]);
        host.Run("click Close", "menu main");
    }

    [Fact]
    public void TheGearAndTheModSettingsTabOpenModConfigAndBackReturnsToTheOverview()
    {
        // The gear of Sample Core's row, reached from its name with a pad.
        Assert.Contains("Sample Core [Button] \"Sample Core\" (selected)", Open("click Sample Core", "pad dpadRight", "pad buttonSouth", "wait 1", "dump ModTabs"));
        // Back returns to the overview's mod list.
        Assert.Contains("\"Mod list\"", host.Run("click Back", "wait 1", "dump MCE_OverviewPage"));
        Assert.Contains("MOD SETTINGS", host.Run("click Mod Settings", "wait 1", "dump ModSettingsPage"));
        Assert.Contains("\"Mod list\"", host.Run("click Back", "wait 1", "dump MCE_OverviewPage"));
        host.Run("menu main");
    }
}
