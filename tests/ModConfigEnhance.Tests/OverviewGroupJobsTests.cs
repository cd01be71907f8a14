/*
 * Drives fresh example processes through scripted UI commands to check groups, the smart-grouping
 * offer, the folder-layout report and the Keybindings tab, then checks what they print and the
 * files they leave in the game folder. Each test owns a TempTree, and Start puts the commands that
 * open the Mod overview before the test's own commands. Out cuts the printed output down to the
 * text of one run of one command. Several tests start twice on the same folder and write or move
 * files in between, so the second process reads what the first one saved.
 */
using Xunit;

namespace ModConfigEnhance.Tests;

/// <summary>Groups, the smart-grouping offer, the folder-layout watch and the Keybindings tab, each in fresh example processes.</summary>
public class OverviewGroupJobsTests
{
    /// <summary>
    /// These run before every test's own commands, so each script begins on the Mod overview.
    /// </summary>
    private static readonly string[] Open = { "click SETTINGS", "click Mod overview", "wait 1" };
    // The suggested "New group 1" is not selected when the name field takes focus.
    private static readonly string Clear = new('\b', 11);

    /// <summary>
    /// The process gets no extra program arguments, and the TempTree's root serves as its game
    /// folder.
    /// </summary>
    private static string Start(TempTree game, params string[] commands) => StartupTests.StartExample(game.Root, [], Open.Concat(commands).ToArray());

    /// <summary>What the command printed the nth time it ran.</summary>
    private static string Out(string output, string command, int nth = 1)
    {
        // Each search starts one character past the last match, so nth = 2 finds the second ">
        // dump Rows" line, not the first one again.
        var start = -1;
        for (var i = 0; i < nth; i++) start = output.IndexOf("> " + command + "\n", start + 1, StringComparison.Ordinal);
        // This fails when the last search finds no further run of the command.
        Assert.True(start >= 0, "not run: " + command + "\n" + output);
        // This skips "> ", the command and its newline, which is the command's length plus 3; for
        // "dump Rows" that is 12 characters.
        start += command.Length + 3;
        // A command's output ends where the next prompt line starts, or at the end of the output
        // after the last command.
        var end = output.IndexOf("\n> ", start, StringComparison.Ordinal);
        return end < 0 ? output[start..] : output[start..end];
    }

    /// <summary>
    /// This reads a file under BepInEx/config in the test's game folder.
    /// </summary>
    private static string Config(TempTree game, string file) => File.ReadAllText(game.PathOf("BepInEx/config/" + file));

    [Fact]
    public void GroupsAreMadeNestedColouredRenamedAndRemovedAndReadBackAfterARestartWithAPackRenamed()
    {
        using var game = new TempTree();
        // The smart-grouping offer is declined first. Maps is made, then a second group coloured
        // #C77772 that holds Sample Core, and that group is renamed to Trails.
        Start(game, "click Not now",
            "click Group management", "type " + Clear + "Maps", "click Save",
            "click Group management", "type " + Clear + "Sub", "click None (top level)", "click SourceTool_1", "click ColorSwatch_#C77772",
            "scroll -20 Theme color", "click Sample Core", "click Save",
            "click Group management", "click Sub", "type " + Clear + "Trails", "click Save");
        // Between the starts a mod pack was updated under a new key: its old group hands its mod on.
        game.Write("BepInEx/config/ModConfigEnhance/groups/_pack-PackOld.json", "{\"pack\":\"PackOld\",\"groups\":[\"old\"]}");
        // The old list's write time is set an hour back, which leaves it older than PackNew's list
        // written below.
        File.SetLastWriteTimeUtc(game.PathOf("BepInEx/config/ModConfigEnhance/groups/_pack-PackOld.json"), DateTime.UtcNow.AddHours(-1));
        game.Write("BepInEx/config/ModConfigEnhance/groups/old.json", "{\"id\":\"old\",\"pack\":\"PackOld\",\"name\":\"Pack Tools\",\"mods\":[{\"id\":\"com.github.MiiMii1205.TimeTheme\"}]}");
        // PackNew names PackOld among its previousKeys, and both packs hold a group named "Pack
        // Tools"; only the old one holds Time Theme.
        game.Write("BepInEx/config/ModConfigEnhance/groups/_pack-PackNew.json", "{\"pack\":\"PackNew\",\"previousKeys\":[\"PackOld\"],\"groups\":[\"pk\"]}");
        game.Write("BepInEx/config/ModConfigEnhance/groups/pk.json", "{\"id\":\"pk\",\"pack\":\"PackNew\",\"name\":\"Pack Tools\"}");

        // In the second start, Maps is removed and the removal is confirmed.
        var output = Start(game, "click Group management", "dump ExistingGroups", "click Maps", "click Remove group", "click Remove", "wait 0.5", "dump Rows");

        // The "›" joins a group to its parent, which shows that Trails ended up nested in Maps.
        Assert.Contains("\"Maps › Trails\"", Out(output, "dump ExistingGroups"));
        // Removing Maps moves Trails up to the top level.
        var rows = Out(output, "dump Rows");
        Assert.DoesNotContain("\"Maps\"", rows);
        // Time Theme now sits under Pack Tools, carried over from PackOld's group.
        OverviewJobsTests.InOrder(rows, "\"Trails\"", "\"Sample Core\"", "\"Pack Tools\"", "\"Time Theme\"", "\"Ungrouped\"");
        var trails = Directory.GetFiles(game.PathOf("BepInEx/config/ModConfigEnhance/groups"), "*.json").Select(File.ReadAllText).Single(t => t.Contains("\"Trails\""));
        Assert.Contains("\"color\": \"#C77772\"", trails);
        // Once its parent is removed, the saved group keeps an empty parentId, which puts it at
        // the top level.
        Assert.Contains("\"parentId\": \"\"", trails);
        Assert.True(File.Exists(game.PathOf("BepInEx/config/ModConfigEnhance/overview.json")));
        // The migration deleted the old pack's list.
        Assert.False(File.Exists(game.PathOf("BepInEx/config/ModConfigEnhance/groups/_pack-PackOld.json")));
    }

    [Fact]
    public void TheSmartGroupingOfferTurnsTheToolsFolderIntoAGroupOnce()
    {
        using var game = new TempTree();
        // No "Not now" is clicked here, so the offer stays open and is accepted.
        var output = Start(game, "dump MCE_SmartGrouping", "click Group like this", "wait 0.5", "dump Rows");

        OverviewJobsTests.InOrder(Out(output, "dump MCE_SmartGrouping"), "Group mods like your folders?", "\"Tools\"", "\"Group like this\"");
        OverviewJobsTests.InOrder(Out(output, "dump Rows"), "\"Tools\"", "\"Sample Addon\"", "\"示例工具箱\"", "\"Ungrouped\"");
        // A later start on the same folder prints no offer, because it was already accepted once.
        Assert.DoesNotContain("MCE_SmartGrouping", Start(game, "dump"));
    }

    [Fact]
    public void APackageFolderMovedBetweenTwoStartsIsReportedAndApplied()
    {
        using var game = new TempTree();
        // Both sample mods start in one group named Tools.
        game.Write("BepInEx/config/ModConfigEnhance/groups/t.json",
            "{\"id\":\"t\",\"name\":\"Tools\",\"mods\":[{\"id\":\"com.example.sampleaddon\"},{\"id\":\"com.example.sampletools\"}]}");
        // The first start sees the packages in their original folders.
        Start(game);
        Directory.CreateDirectory(game.PathOf("BepInEx/plugins/Extras"));
        // Between the two starts, one package moves from the Tools folder into a new Extras
        // folder.
        Directory.Move(game.PathOf("BepInEx/plugins/Tools/Example-SampleAddons"), game.PathOf("BepInEx/plugins/Extras/Example-SampleAddons"));

        var output = Start(game, "dump MCE_FolderLayout", "click Apply ticked", "wait 0.5", "dump Rows");

        // The report counts only the moved package for the new group.
        Assert.Contains("New group \"Extras\", holding 1 mods", Out(output, "dump MCE_FolderLayout"));
        OverviewJobsTests.InOrder(Out(output, "dump Rows"), "\"Tools\"", "\"Extras\"", "\"Sample Addon\"", "\"示例工具箱\"", "\"Ungrouped\"");
    }

    [Fact]
    public void TheKeybindingsTabListsClashesAndSetsRestoresClearsIgnoresDescribesAndCollapses()
    {
        using var game = new TempTree();
        // The F6 clash is ignored, and Action key is rebound to E. Then the Conflicts filter is
        // turned on and off, and "打开" is searched and erased with two backspaces. After that, Left
        // Shift + F8 is cleared, a description is edited, and every mod is collapsed.
        var output = Start(game, "click Not now", "click Keybindings", "wait 1", "click Language", "click English", "wait 0.5", "dump Rows",
            "rclick UI_MainMenuButton_F6", "click Ignore conflict",
            "click UI_MainMenuButton_F6", "key E", "hover ← Duplicate", "dump HotkeyHint",
            "click All", "click Conflicts", "dump Rows", "click Conflicts", "click All",
            "click Search name", "type 打开", "wait 0.5", "dump Rows", "type \b\b", "wait 0.5",
            "rclick UI_MainMenuButton_Left Shift + F8", "click Clear this key",
            "dclick Opens the sample menu", "type Opens the menu", "click Save", "click Collapse all", "wait 0.5");

        // The F6 clash of the two sample mods, and every mod's hotkeys.
        var rows = Out(output, "dump Rows");
        OverviewJobsTests.InOrder(rows, "\"Action key\"", "\"← Duplicate\"", "\"Menu shortcut\"", "\"Toggle key\"", "\"← Duplicate\"", "\"快捷键\"");
        // The hint names the game action that E already uses.
        Assert.Contains("Game: Interact", Out(output, "dump HotkeyHint"));
        // Filtered to conflicts: only the key clashing with the game's E is left (the F6 clash is ignored).
        var conflicts = Out(output, "dump Rows", 2);
        Assert.Contains("\"Action key\"", conflicts);
        Assert.DoesNotContain("\"Toggle key\"", conflicts);
        var found = Out(output, "dump Rows", 3);
        Assert.Contains("\"快捷键\"", found);
        Assert.DoesNotContain("\"Action key\"", found);
        // The new binding is written to the mod's own config file.
        Assert.Contains("Action key = E", Config(game, "com.example.sampleaddon.cfg"));
        // The optional \r lets the empty value match with either line ending.
        Assert.Matches(@"(?m)^快捷键 = \r?$", Config(game, "com.example.sampletools.cfg"));
        var state = Config(game, "ModConfigEnhance/hotkeys.json");
        // Both sides of the ignored F6 clash are stored, ahead of the list of collapsed mods.
        OverviewJobsTests.InOrder(state, "ignoredHotkeyConflicts", "com.example.sampleaddon/Keys/Action key", "com.example.samplecore/Keys/Toggle key", "collapsedHotkeyMods", "com.example.");

        // After a restart: mods still collapsed, the description read back, the default key restored, a number key bound.
        output = Start(game, "click Keybindings", "wait 1", "dump Rows", "click Expand all", "click UI_MainMenuButton_F6", "dump Rows",
            "click UI_MainMenuButton_Left Ctrl + M", "key Digit1", "frames 3");
        // Collapsed mods show no key rows, so no "Key_" names appear.
        Assert.DoesNotContain("Key_", Out(output, "dump Rows"));
        Assert.Contains("\"Opens the menu\"", Out(output, "dump Rows", 2));
        // Clicking the F6 button of the rebound key puts the default F6 back in place of E.
        Assert.Contains("Action key = F6", Config(game, "com.example.sampleaddon.cfg"));
        // Digit1 is stored under Unity's KeyCode name, Alpha1.
        Assert.Contains("Menu shortcut = Alpha1", Config(game, "com.example.samplecore.cfg"));
    }
}
