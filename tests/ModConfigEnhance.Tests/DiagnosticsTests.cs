using ModConfigEnhance.Diagnostics;
using Xunit;

namespace ModConfigEnhance.Tests;

public class DiagnosticsTests
{
    [Fact]
    public void ParserReadsHeadersTimesAndContinuations()
    {
        var r = LogParser.Parse("[12:30:05.250] [Warning:  Some Mod] careful", "e", 7);
        Assert.Equal((MceLogLevel.Warning, "Some Mod", "careful", 7L), (r.Level, r.Category, r.Message, r.Sequence));
        Assert.Equal(new TimeSpan(0, 12, 30, 5, 250), r.Time.TimeOfDay);
        Assert.Equal(MceLogLevel.Info, LogParser.Parse("[Message:BepInEx] hi", "e", 1).Level);
        Assert.Equal(MceLogLevel.Error, LogParser.Parse("NullReferenceException: boom", "e", 1).Level);
        Assert.Equal(MceLogLevel.Unknown, LogParser.Parse("plain text", "e", 1).Level);
        Assert.True(LogParser.Continuation("  at Foo.Bar () [0x0]"));
        Assert.False(LogParser.Continuation("[Info   :A] next"));
    }

    static MceLogRecord Rec(long seq, string message, string epoch = "e")
        => new() { Epoch = epoch, Sequence = seq, Level = MceLogLevel.Error, Message = message };

    [Fact]
    public void RepeatIndexMergesSameRecordsAndIgnoresASnapshotSeenBefore()
    {
        var index = new LogRepeatIndex();
        var snapshot = new[] { Rec(1, "a"), Rec(2, "b"), Rec(3, "a") };
        index.Update(snapshot);
        index.Update(snapshot);
        var a = index.Groups.Single(g => g.First.Message == "a");
        Assert.Equal((2, 0L, 2L, 3L), (a.Count, a.Order, a.LatestOrder, a.Latest.Sequence));
        Assert.Equal(2, index.Groups.Count);
        index.Update(new[] { Rec(1, "c", "other") });
        Assert.Equal("c", index.Groups.Single().First.Message);
    }

    [Fact]
    public void FileReaderTakesWholeLinesAndStartsANewEpochWhenTheFileShrinksOrIsRecreated()
    {
        var path = Path.GetTempFileName();
        try
        {
            File.WriteAllText(path, "[Info   :A] one\n[Error  :B] two\n  at Foo()\n[Info   :A] thr");
            using var reader = new LogFileReader(path);
            var first = reader.Read(false);
            Assert.Equal(new[] { "one", "two" }, first.Select(r => r.Message));
            Assert.Equal("  at Foo()", first[1].StackTrace);
            File.AppendAllText(path, "ee\n");
            var grown = reader.Read(false);
            Assert.Equal("three", grown[^1].Message);
            Assert.Equal(first[0].Epoch, grown[^1].Epoch);
            Assert.Equal("received", grown[^1].Fields["timestampKind"]);

            File.WriteAllText(path, "[Info   :A] x\n");
            var shrunk = reader.Read(false);
            Assert.Equal(new[] { "x" }, shrunk.Select(r => r.Message));
            Assert.NotEqual(first[0].Epoch, shrunk[0].Epoch);

            File.Delete(path);
            File.WriteAllText(path, "[Warning:C] a new file, longer than the one before it\n");
            var recreated = reader.Read(false);
            Assert.Single(recreated);
            Assert.NotEqual(shrunk[0].Epoch, recreated[0].Epoch);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public void ViewRulesFoldLongRecordsCycleLevelsAndWrapAtSpaces()
    {
        var lines = Enumerable.Range(1, 20).Select(i => i.ToString()).ToArray();
        var folded = LogViewRules.Collapse(lines, false);
        Assert.Equal(LogViewRules.FoldRows, folded.Count);
        Assert.Equal("···+13", folded[^1]);
        Assert.Equal(20, LogViewRules.Collapse(lines, true).Count);
        Assert.Equal(6, LogViewRules.CycleLevel(0, -1, 7));
        Assert.Equal(0, LogViewRules.CycleLevel(6, 1, 7));
        Assert.Equal(new[] { "hello", "world", "foo bar", "baz" },
            LogTextWrap.Lines("hello world foo bar\nbaz", 8, s => s.Length));
        Assert.Equal(new[] { "abcde", "fghij", "kl" }, LogTextWrap.Lines("abcdefghijkl", 5, s => s.Length));
    }
}
