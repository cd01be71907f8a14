/*
 * Tests for log diagnostics. DiagnosticsTests checks LogParser on single lines: how it turns a raw
 * line into level, category, message, time of day and sequence number, and how it recognises a
 * stack-frame continuation line. DiagnosticsJobs drives one shared example host through text
 * commands such as menu, key, pad, click, type, scroll, frames and dump. It checks
 * LogWindow.Current, the dumped text of named objects, and the files the window writes. Most jobs
 * open the window with OpenFresh and end with Close, so the next job again starts with no window
 * open. Until polls repeatedly, because the window's text can arrive some frames after the action
 * that causes it.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json.Nodes;
using BepInEx;
using ModConfigEnhance.Diagnostics;
using ModConfigEnhance.Overview;
using Xunit;

namespace ModConfigEnhance.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void ParserReadsHeadersTimesAndContinuations()
    {
        // The 7 comes back as Sequence. The padded "Warning:  " header still yields Warning with
        // the category "Some Mod", so the spaces around the level and the category are trimmed.
        var r = LogParser.Parse("[12:30:05.250] [Warning:  Some Mod] careful", "e", 7);
        Assert.Equal((MceLogLevel.Warning, "Some Mod", "careful", 7L), (r.Level, r.Category, r.Message, r.Sequence));
        Assert.Equal(new TimeSpan(0, 12, 30, 5, 250), r.Time.TimeOfDay);
        // A header with no space after the colon also parses, and the level Message maps to Info.
        Assert.Equal(MceLogLevel.Info, LogParser.Parse("[Message:BepInEx] hi", "e", 1).Level);
        // A line with no header counts as Error when it names an exception, and as Unknown when it
        // names nothing.
        Assert.Equal(MceLogLevel.Error, LogParser.Parse("NullReferenceException: boom", "e", 1).Level);
        Assert.Equal(MceLogLevel.Unknown, LogParser.Parse("plain text", "e", 1).Level);
        Assert.True(LogParser.Continuation("  at Foo.Bar () [0x0]"));
        Assert.False(LogParser.Continuation("[Info   :A] next"));
    }
}

/// <summary>From the example's start: the log window, its hotkey, export, console, history.</summary>
[Collection("Example host")]
public class DiagnosticsJobs(ExampleHostFixture host)
{
    /// <summary>
    /// The 30 idle frames come before the key, so this press stands alone. A second press three
    /// frames later is what opens or closes the window.
    /// </summary>
    private void Tap() => host.Run("frames 30", "key Backquote", "frames 3");
    private void DoubleTap() { Tap(); host.Run("key Backquote", "frames 3"); }

    private void OpenFresh()
    {
        host.Run("menu main");
        // Toggles only when no window is open, because a double tap on an open window closes it.
        if (LogWindow.Current == null) DoubleTap();
        Assert.NotNull(LogWindow.Current);
    }

    /// <summary>The window reads on a worker thread: frames run until the dump of under shows text.</summary>
    private string Until(string under, string text)
    {
        var dump = "";
        // Tries up to 300 times, sleeping 10 ms and running two frames each time. It returns the
        // last dump even if the text never showed up, which leaves the failure to the caller's
        // assertion.
        for (var i = 0; i < 300 && !(dump = host.Run("dump " + under)).Contains(text); i++)
        {
            Thread.Sleep(10);
            host.Run("frames 2");
        }
        return dump;
    }

    private void Close()
    {
        host.Run("click Close", "frames 3");
        Assert.Null(LogWindow.Current);
    }

    [Fact]
    public void DoubleTapOpensAndClosesInMenuAndRunButNotOnOneTapOrWhileTyping()
    {
        host.Run("menu main");
        Tap();
        Assert.Null(LogWindow.Current);
        host.Run("key Backquote", "frames 3");
        Assert.NotNull(LogWindow.Current);
        // While the search field takes typing, the double tap does not close the window.
        host.Run("click Search messages", "type abc");
        DoubleTap();
        Assert.NotNull(LogWindow.Current);
        Close();
        // Resuming from the pause menu brings the check into a run, where the double tap works
        // both ways.
        host.Run("menu pause", "click RESUME", "frames 3");
        DoubleTap();
        Assert.NotNull(LogWindow.Current);
        DoubleTap();
        host.Run("frames 3");
        Assert.Null(LogWindow.Current);
    }

    [Fact]
    public void BackOutsideTheOverviewClosesOneLayerAPressAndLeavesTheMenu()
    {
        OpenFresh();
        // Back while typing only ends the typing.
        Assert.DoesNotContain("focused", host.Run("click Search messages", "type abc", "key Escape", "frames 3", "dump MCE_Input"));
        Assert.NotNull(LogWindow.Current);
        // Escape closes only the export dialog: its dump matches nothing, while the window stays
        // open.
        host.Run("click Export…", "frames 3", "key Escape", "frames 3");
        Assert.Contains("nothing matches", host.Run("dump LogExportOptions"));
        Assert.NotNull(LogWindow.Current);
        // The pad's B closes the export dialog it opened and gives focus back to Export….
        UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Button>().First(b => b.name == "UI_MainMenuButton_Export…").gameObject);
        Assert.Contains("\"Export…\" (selected)", host.Run("pad buttonSouth", "frames 3", "pad buttonEast", "frames 3", "dump MCE_LogWindow"));
        // Pad B leaves on the second quick press, as inside the overview; a key hands the host back to the keyboard.
        host.Run("pad buttonEast", "frames 3", "pad buttonEast", "frames 3");
        Assert.Null(LogWindow.Current);
        Assert.Contains("PLAY", host.Run("key Escape", "dump MainMenuMainPage"));
    }

    [Fact]
    public void WindowListsFiltersSearchesMergesAndPinsAndShowsItsOwnRecords()
    {
        // The two identical Info records must merge into one row marked x2.
        host.Run("log Info Listing plain note", "log Info Listing plain note", "log Warning Listing careful",
            "log Error Listing it broke");
        OpenFresh();
        var view = Until("LogViewport", "it broke");
        Assert.Contains("[x2] [Info] plain note", view);
        Assert.Contains("[Warning] careful", view);
        Assert.Contains("it broke", host.Run("dump PinnedLines"));
        // Custom logs shows the mod's own records. BepInEx switches back, and Until waits for the
        // reload.
        host.Run("click Custom logs", "frames 3", "key Escape", "frames 3");
        Assert.Contains("已加载", Until("LogViewport", "已加载"));
        host.Run("click BepInEx", "frames 3");
        Until("LogViewport", "it broke");
        // Three steps down on Log level hide Info while Warning still shows. The three steps up
        // afterwards restore the level for the search check.
        host.Run("scroll -1 Log level", "scroll -1 Log level", "scroll -1 Log level", "frames 3");
        view = host.Run("dump LogViewport");
        Assert.Contains("careful", view);
        Assert.DoesNotContain("plain note", view);
        host.Run("scroll 1 Log level", "scroll 1 Log level", "scroll 1 Log level");
        // The 30 frames give the search time to apply before the dump.
        host.Run("click Search messages", "type plain", "frames 30");
        view = host.Run("dump LogViewport");
        Assert.Contains("plain note", view);
        Assert.DoesNotContain("careful", view);
        Close();
    }

    [Fact]
    public void LongRecordWrapsAtSpacesFoldsToAFewRowsAndExpandsOnItsFoldRow()
    {
        // 150 words of four characters each, w100 to w249, are enough to wrap over several rows.
        // Twelve indented frames follow as continuation lines.
        var words = string.Join(" ", Enumerable.Range(100, 150).Select(i => "w" + i));
        var stack = string.Concat(Enumerable.Range(1, 12).Select(i => $"\n  at Fold.Frame{i} ()"));
        host.Run("log Warning Fold " + words + stack);
        OpenFresh();
        var folded = Until("LogViewport", "Fold.Frame1 ()");
        // Whole words on every row, more than one row.
        Assert.Matches(@"\[Warning\] w100( w\d{3})+ / w\d{3}( w\d{3})+ / ", folded);
        Assert.DoesNotContain("Fold.Frame12 ()", folded);
        // Its fold row stands for all but the first seven rows; pressing it shows them all.
        host.Run("click ···+", "frames 3", "click Jump to bottom", "frames 3");
        var expanded = host.Run("dump LogViewport");
        var rows = expanded.Split(" / ");
        // Counts the rows from the record's first row to its last frame, inclusive. For example,
        // indexes 4 and 23 give 20, so the fold row must read ···+13.
        var all = Array.FindIndex(rows, r => r.Contains("Fold.Frame12 ()")) - Array.FindIndex(rows, r => r.StartsWith("[Warning] w100")) + 1;
        Assert.Contains($" / ···+{all - 7} / ", folded);
        Assert.DoesNotContain($" / ···+{all - 7} / ", expanded);
        Close();
    }

    [Fact]
    public void ReaderStartsOverWhenLogOutputShrinksOrIsRecreated()
    {
        var log = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
        host.Run("log Info Epoch rewrite 0: before");
        var before = File.ReadAllBytes(log);
        OpenFresh();
        Until("LogViewport", "rewrite 0");
        // At the top before the list gets short, as in WindowListsFiltersSearchesMergesAndPinsAndShowsItsOwnRecords.
        Assert.Contains("rewrite 0", host.Run("click Search messages", "type rewrite", "frames 30", "dump LogViewport"));
        // Shrunk with the same first line, then longer with other first bytes: each time only the new file shows.
        var head = Encoding.UTF8.GetString(before, 0, Array.IndexOf(before, (byte)'\n', 64) + 1);
        // The first file is shorter but starts the same. The second has other first bytes and is
        // longer than the first.
        foreach (var (text, shown, gone) in new[] { (head + "[Info   :Epoch] rewrite 1: shrunk\n", "rewrite 1", "rewrite 0"),
                     ("[Warning:Epoch] rewrite 2: recreated, longer than the shrunk file\n" + head, "rewrite 2", "rewrite 1") })
        {
            File.WriteAllText(log, text);
            var view = Until("LogViewport", shown);
            Assert.Contains(shown, view);
            Assert.DoesNotContain(gone, view);
        }
        // The stand-in's writer goes on at its own offset: the bytes before it are put back.
        using (var restore = new FileStream(log, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
            restore.Write(before);
        Close();
    }

    [Fact]
    public void ExportWritesAZipHoldingTheLogs()
    {
        host.Run("log Info Export export marker");
        OpenFresh();
        host.Run("click Export…", "frames 3", "click Choose location", "frames 3");
        var folder = LogSavePicker.FallbackPath(Path.Combine(Paths.ConfigPath, "ModConfigEnhance"), "");
        // Polls up to 100 times at 0.05 s, about five seconds, for the export to finish.
        for (var i = 0; i < 100 && !host.Run("dump ExportDialog").Contains("Export complete"); i++)
            host.Run("wait 0.05");
        // Takes the newest zip by write time, so zips from earlier runs in the folder are not
        // read.
        var zip = Directory.GetFiles(folder, "*.zip").OrderBy(File.GetLastWriteTimeUtc).Last();
        using var archive = ZipFile.OpenRead(zip);
        using var reader = new StreamReader(archive.GetEntry("BepInEx_LogOutput.log")!.Open());
        Assert.Contains("export marker", reader.ReadToEnd());
        // The run info marks as loaded the plug-ins the loader runs from those files, not the retired .dll.old or the resource pack.
        var mods = JsonNode.Parse(archive.GetEntry("运行信息.json")!.Open())!["mods"]!.AsArray();
        // Compared after ordinal sorting, so the archive's own order of mods doesn't matter.
        Assert.Equal(new[] { "ModConfig Enhance", "PEAKLib.ModConfig", "PEAKLib.UI", "Sample Addon", "Sample Core", "TimeTheme", "示例工具箱" },
            mods.Where(m => (bool)m!["loaded"]!).Select(m => (string)m!["name"]!).Order(StringComparer.Ordinal));
        host.Run("click Done", "frames 3");
        Close();
    }

    [Fact]
    public void ConsoleToggleFlipsBepInExsConsoleSetting()
    {
        OpenFresh();
        var cfg = Path.Combine(Paths.ConfigPath, "BepInEx.cfg");
        host.Run("click Console", "frames 3");
        // The setting read after the first click must match the file. A second click must flip
        // both the setting and the file.
        var on = BepInExConsoleControl.Active;
        Assert.Contains("Enabled = " + (on ? "true" : "false"), File.ReadAllText(cfg));
        host.Run("click Console", "frames 3");
        Assert.NotEqual(on, BepInExConsoleControl.Active);
        Assert.Contains("Enabled = " + (on ? "false" : "true"), File.ReadAllText(cfg));
        Close();
    }

    [Fact]
    public void HistoryKeepsThisRunForTheNextOne()
    {
        host.Run("log Info History history marker");
        // Stop copies what is left; the next Start is what a restart does: a new session.
        LogHistory.Stop();
        LogHistory.Start();
        Assert.Contains("history marker", File.ReadAllText(LogHistory.File(1, false)!));
        OpenFresh();
        // Switches the window's source to the previous run, where the marker copied by Stop must
        // appear.
        host.Run("click Run:", "frames 3", "click Last run", "frames 3");
        Assert.Contains("history marker", Until("LogViewport", "history marker"));
        Close();
    }
}
