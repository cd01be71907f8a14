/*
 * Checks how Loc merges a language group and writes translations, using the example host's game
 * folder. WithGroup creates a main file xx.txt (with LANG_NAME), a pack file xx_Pack.txt tied in
 * by groups/_pack-Pack.json, and a personal file xx_mine.txt, then selects "xx" through
 * Plugin.LanguageFile. Afterwards it restores the previous language, deletes the files and
 * invalidates Loc's cached translations, so other jobs on the shared host never see "xx".
 */
using Xunit;

namespace ModConfigEnhance.Tests;

/// <summary>Loc's language-group rules, on the example host's game folder (the plug-in's own config root).</summary>
[Collection("Example host")]
public class LocRules(ExampleHostFixture host)
{
    private static string Language(string file) => Path.Combine(Loc.LanguageDirectory, file);

    /// <summary>
    /// The files must exist before LanguageFile is set to "xx", so the selection finds the whole
    /// group.
    /// </summary>
    private static void WithGroup(Action test)
    {
        File.WriteAllText(Language("xx.txt"), "LANG_NAME=Test\nshared=main\nmainOnly=main\n");
        File.WriteAllText(Language("xx_Pack.txt"), "shared=pack\npackOnly=pack\nmainOnly=pack\n");
        File.WriteAllText(Language("xx_mine.txt"), "shared=mine\n");
        Directory.CreateDirectory(Path.Combine(Loc.RootDirectory, "groups"));
        File.WriteAllText(Path.Combine(Loc.RootDirectory, "groups", "_pack-Pack.json"), "{\"pack\":\"Pack\"}");
        // The current language is saved, so the finally block can put it back even if the test
        // throws.
        var previous = Plugin.LanguageFile.Value;
        Plugin.LanguageFile.Value = "xx";
        try { test(); }
        finally
        {
            Plugin.LanguageFile.Value = previous;
            foreach (var f in new[] { "xx.txt", "xx_Pack.txt", "xx_mine.txt" }) File.Delete(Language(f));
            File.Delete(Path.Combine(Loc.RootDirectory, "groups", "_pack-Pack.json"));
            // Drops the translations cached from the deleted files.
            Loc.InvalidateEditingTranslations();
        }
    }

    [Fact]
    public void PacksMergeFirstThenTheMainAndPersonalFiles()
    {
        _ = host;
        WithGroup(() =>
        {
            // Personal beats main, and main beats pack: "shared" resolves to mine, "mainOnly" to
            // main, and "packOnly" exists only in the pack.
            var entries = Loc.SelectedLanguageGroup!.Entries;
            Assert.Equal("mine", entries["shared"]);
            Assert.Equal("main", entries["mainOnly"]);
            Assert.Equal("pack", entries["packOnly"]);
            // Scan lists the group under key "xx", with its display name taken from LANG_NAME.
            Assert.Contains(Loc.Scan(), f => f.Key == "xx" && f.DisplayOrStem == "Test");
        });
    }

    [Fact]
    public void WritesGoToThePersonalFileAndABlankValueDeletes()
    {
        WithGroup(() =>
        {
            // The revision must rise on each successful write.
            int revision = Loc.TranslationRevision;
            // The write lands in the personal file, and the translation takes effect at once.
            Assert.True(Loc.WriteExternalTranslations(new[] { "Sample Core" }, "样例核心", out _));
            Assert.Contains("Sample Core=样例核心", File.ReadAllText(Language("xx_mine.txt")));
            Assert.Equal("样例核心", Loc.TranslateExternal("Sample Core"));
            Assert.True(Loc.TranslationRevision > revision);
            // A blank value deletes the keys: Sample Core falls back to its own text, and
            // "mainOnly" is removed even from the main file.
            Assert.True(Loc.WriteExternalTranslations(new[] { "Sample Core", "mainOnly" }, " ", out _));
            Assert.Equal("Sample Core", Loc.TranslateExternal("Sample Core"));
            Assert.DoesNotContain("mainOnly", File.ReadAllText(Language("xx.txt")));
        });
    }

    [Fact]
    public void HotkeyDescriptionsAreKeptUnderStableIds()
    {
        WithGroup(() =>
        {
            // The plug-in's own description key wins over the manager's key once both have text.
            var key = Loc.HotkeyDescriptionKey("com.example.samplecore", "Keys", "Toggle key");
            Loc.WriteExternalTranslations(new[] { Loc.ManagerHotkeyDescriptionKey("com.example.samplecore", "Keys", "Toggle key") }, "manager text", out _);
            Assert.Equal("manager text", Loc.GetHotkeyDescription("com.example.samplecore", "Keys", "Toggle key"));
            Loc.WriteExternalTranslations(new[] { key }, "own text", out _);
            Assert.Equal("own text", Loc.GetHotkeyDescription("com.example.samplecore", "Keys", "Toggle key"));
        });
    }

    [Fact]
    public void TheOverviewsLanguagePickerSwitchesItsTextsAndAnEntryRenamesAMod()
    {
        // A personal zh-Hans file renames Sample Core.
        File.WriteAllText(Language("zh-Hans_mine.txt"), "Sample Core=样例核心\n");
        try
        {
            var dump = host.Run("menu main", "click SETTINGS", "click Mod overview", "wait 1", "click Language", "wait 0.5", "click 简体中文", "wait 1", "dump Paper");
            Assert.Contains("Tab [Button] \"模组列表\"", dump);
            // Renamed mods show the translation, followed by the original name in full-width
            // brackets.
            Assert.Contains("\"样例核心 （Sample Core）\"", dump);
        }
        finally
        {
            File.Delete(Language("zh-Hans_mine.txt"));
            // The picker changed the selected language, so it is reset to empty here.
            Plugin.LanguageFile.Value = "";
            Loc.InvalidateEditingTranslations();
            host.Run("menu main");
        }
    }
}
