/*
 * Keeps rolling copies of the BepInEx log output and the Unity player log in a new timestamped
 * session folder, and finds the files of earlier sessions. Start prunes old session folders,
 * creates the current one and starts a two-second timer. Each tick runs every Tail under a shared
 * lock, copying newly appended source bytes to its target. Stop disposes the timer, then runs one
 * final copy. LogParser, also here, turns log lines into records and records back into plain text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace ModConfigEnhance.Diagnostics;

/// <summary>定时只读复制 BepInEx 与 Unity Player 日志到 log-history 下的会话目录，
/// 不接管原始日志写入。
/// 目录命名："yyyyMMdd-HHmmss"，重名时追加 "-2"、"-3"…
/// 保留最近 3 个历史会话；单文件超过 10 MB 时只保留最后约 5 MB。</summary>
internal static class LogHistory
{
    /// <summary>
    /// Number of earlier session folders kept; it is also the furthest back that Previous accepts.
    /// </summary>
    internal const int KeepPrevious = 3;
    /// <summary>
    /// Per-file cap of 10 MB on a copied log; going over it triggers Trim.
    /// </summary>
    internal const long MaxFileBytes = 10L * 1024 * 1024;
    internal const string BepInExFile = "BepInEx.log";
    internal const string GameFile = "Player.log";
    private const int IntervalMs = 2000;
    private const string StampFormat = "yyyyMMdd-HHmmss";
    /// <summary>
    /// Accepts stamp names with an optional numeric suffix; other folders under Root are ignored by
    /// listing and pruning.
    /// </summary>
    private static readonly Regex SessionName = new(@"^\d{8}-\d{6}(-\d+)?$", RegexOptions.Compiled);
    /// <summary>
    /// Serializes pumps between the timer callback and Stop.
    /// </summary>
    private static readonly object Gate = new();
    private static Tail[] _tails = Array.Empty<Tail>();
    private static Timer? _timer;
    private static string _previousUnityLog = "";

    internal static string Root
        => Path.Combine(Loc.RuntimeDirectory, "log-history");
    internal static string CurrentDirectory { get; private set; } = "";

    internal static void Start()
    {
        // A running timer means Start already succeeded, so repeated calls do nothing.
        if (_timer != null) return;
        try
        {
            // The source is LogOutput.log under the BepInEx root, stored in the session as
            // BepInEx.log.
            string sourceBepInEx = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            string sourceGame = Application.consoleLogPath ?? "";
            if (sourceGame.Length > 0)
                _previousUnityLog = Path.Combine(Path.GetDirectoryName(sourceGame) ?? "", "Player-prev.log");
            Directory.CreateDirectory(Root);
            // 只保留最近的历史会话目录；本次会话目录随后创建。
            foreach (string old in Sessions().Skip(KeepPrevious))
            {
                // Skipping the newest three before this session's folder is created leaves at most
                // four session folders afterwards. Folders that can't be deleted are left for a
                // later start.
                try { Directory.Delete(old, true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }

            string stamp = DateTime.Now.ToString(StampFormat, CultureInfo.InvariantCulture);
            string session = Path.Combine(Root, stamp);
            // Example: a second start within the same second gets the stamp plus -2, and a third
            // gets -3.
            for (int n = 2; Directory.Exists(session); n++)
                session = Path.Combine(Root, stamp + "-" + n);
            Directory.CreateDirectory(session);
            CurrentDirectory = session;

            // When Unity reports no console log path, only the BepInEx log is copied.
            _tails = sourceGame.Length > 0
                ? new[] { new Tail(sourceBepInEx, Path.Combine(session, BepInExFile)),
                          new Tail(sourceGame, Path.Combine(session, GameFile)) }
                : new[] { new Tail(sourceBepInEx, Path.Combine(session, BepInExFile)) };
            // The first tick fires after two seconds, then every two seconds, on a thread-pool
            // thread.
            _timer = new Timer(_ => Pump(), null, IntervalMs, IntervalMs);
            // 退出时停止计时器并补抄剩余日志。
            Application.quitting += Stop;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                                   or ArgumentException or NotSupportedException)
        {
            // A failure here leaves _timer null, so a later Start call tries again.
            Plugin.Log.LogWarning("[日志历史] 无法建立 cache/log-history，本次不保存历史日志：" + ex.Message);
        }
    }

    internal static void Stop()
    {
        // The field is cleared before disposal so a later Start can create a new timer.
        var timer = _timer;
        _timer = null;
        timer?.Dispose();
        // Taking the lock waits for any running timer pump to finish, then copies whatever is
        // left.
        lock (Gate) foreach (var tail in _tails) tail.Pump();
    }

    private static void Pump()
    {
        // TryEnter skips a tick while another pump is still running, instead of piling up blocked
        // callbacks.
        if (!Monitor.TryEnter(Gate)) return;
        try { foreach (var tail in _tails) tail.Pump(); }
        finally { Monitor.Exit(Gate); }
    }

    private static string[] Sessions()
    {
        try
        {
            if (!Directory.Exists(Root)) return Array.Empty<string>();
            // Descending ordinal order on the stamp puts the newest session first.
            return Directory.GetDirectories(Root)
                .Where(d => SessionName.IsMatch(Path.GetFileName(d)))
                .OrderByDescending(d => Path.GetFileName(d), StringComparer.Ordinal)
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Listing errors are treated as no sessions.
            return Array.Empty<string>();
        }
    }

    private static string? Previous(int back)
    {
        // back 1 is the newest session other than the current one.
        if (back < 1 || back > KeepPrevious) return null;
        var previous = Sessions().Where(d => !string.Equals(d, CurrentDirectory,
            StringComparison.OrdinalIgnoreCase)).ToArray();
        return back > previous.Length ? null : previous[back - 1];
    }

    internal static DateTime? SessionTime(int back)
    {
        string? dir = Previous(back);
        if (dir == null) return null;
        string name = Path.GetFileName(dir);
        // The -n suffix is cut off before parsing, so sessions from the same second report the
        // same time.
        if (name.Length > StampFormat.Length) name = name.Substring(0, StampFormat.Length);
        // A name that doesn't parse yields null.
        return DateTime.TryParseExact(name, StampFormat, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var stamp) ? stamp : default(DateTime?);
    }

    // 上一轮的 Unity 日志按游戏日志同目录下的 Player-prev.log 查找，不读取引擎内部字段。
    internal static string? PreviousUnityLog()
        => _previousUnityLog.Length > 0 && System.IO.File.Exists(_previousUnityLog) ? _previousUnityLog : null;

    internal static string? File(int back, bool game)
    {
        string? dir = Previous(back);
        string? target = dir == null ? null : Path.Combine(dir, game ? GameFile : BepInExFile);
        // 会话目录中没有游戏日志时，上一轮可退回到 Player-prev.log。
        if (target != null && System.IO.File.Exists(target)) return target;
        // The Player-prev.log fallback applies only to the most recent earlier session.
        return game && back == 1 ? PreviousUnityLog() : null;
    }

    /// <summary>
    /// Copies one source log to a target file incrementally, remembering how far it has read and
    /// how the source started.
    /// </summary>
    private sealed class Tail
    {
        private readonly string _source;
        private readonly string _target;
        /// <summary>
        /// _position is the source offset already copied. A null _head marks the first pump,
        /// which copies the whole existing source from offset 0.
        /// </summary>
        private long _position;
        /// <summary>
        /// The source's starting bytes from the previous pump, compared on each pump to detect a
        /// replaced file.
        /// </summary>
        private byte[]? _head;
        /// <summary>
        /// Reused 64 KB copy buffer; pumps never overlap because they run under Gate.
        /// </summary>
        private readonly byte[] _buffer = new byte[64 * 1024];

        internal Tail(string source, string target)
        {
            _source = source;
            _target = target;
        }

        internal void Pump()
        {
            try
            {
                // A missing source is skipped, and the stored position is kept.
                if (!System.IO.File.Exists(_source)) return;
                var source = new FileInfo(_source);
                // 源文件变短或被重新创建时从头读取，避免漏掉新文件的开头。
                byte[] head;
                using (var peek = new FileStream(_source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    head = LogFileReader.Head(peek);
                // A shorter source or a different start resets copying to offset 0. The target is
                // not truncated, so the new file's content is appended after what was copied
                // before.
                if (source.Length < _position || _head != null && !LogFileReader.SameStart(head, _head))
                    _position = 0;
                _head = head;
                // Nothing new to copy.
                if (source.Length == _position) return;
                long outputLength;
                using (var read = new FileStream(_source, FileMode.Open, FileAccess.Read,
                           FileShare.ReadWrite | FileShare.Delete))
                using (var write = new FileStream(_target, FileMode.Append, FileAccess.Write,
                           FileShare.Read | FileShare.Delete))
                {
                    read.Position = _position;
                    // Copies at most 8 MB per call. Example: a 20 MB backlog takes three ticks,
                    // copying 8, 8 and 4 MB.
                    long budget = 8L * 1024 * 1024;
                    int n;
                    while (budget > 0 && (n = read.Read(_buffer, 0, (int)Math.Min(_buffer.Length, budget))) > 0)
                    {
                        write.Write(_buffer, 0, n);
                        budget -= n;
                    }
                    // The stored position is where reading stopped, not the length measured
                    // earlier, so bytes written during the copy are picked up on the next tick.
                    _position = read.Position;
                    write.Flush();
                    outputLength = write.Length;
                }
                if (outputLength > MaxFileBytes) Trim();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 文件暂时被占用；下一轮从记录的位置继续。
            }
        }

        /// <summary>
        /// Called only when the target is over 10 MB, so the start offset 5 MB before the end
        /// always lies inside the file.
        /// </summary>
        private void Trim()
        {
            // 不读整个文件，只取最后约 5 MB 并对齐到行首，然后替换目标文件。
            byte[] latest;
            using (var read = new FileStream(_target, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            {
                long start = read.Length - 5L * 1024 * 1024;
                read.Position = start;
                int b;
                // Skips past the next newline so the kept part begins on a whole line; if no
                // newline follows, the kept part is empty.
                while ((b = read.ReadByte()) >= 0 && b != '\n') { }
                latest = new byte[read.Length - read.Position];
                LogParser.ReadPrefix(read, latest);
            }
            // A notice line goes before the kept bytes; the 10 matches MaxFileBytes in megabytes.
            var notice = Encoding.UTF8.GetBytes("[Info   :ModConfig Enhance] Log history: earlier lines exceeded "
                + 10 + " MB and were removed.\n");
            string path = _target + ".tmp";
            using (var write = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                write.Write(notice, 0, notice.Length);
                write.Write(latest, 0, latest.Length);
            }
            // Swaps the trimmed copy in; if Replace fails or is unsupported, the target is deleted
            // and the copy moved into its place.
            try { System.IO.File.Replace(path, _target, null); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
            {
                // Replace 不可用时退回先删除再移动。
                System.IO.File.Delete(_target);
                System.IO.File.Move(path, _target);
            }
        }
    }
}

/// <summary>把日志行解析为记录，并为导出生成纯文本。</summary>
internal static class LogParser
{
    /// <summary>
    /// Matches a header such as [Warning: Foo] text, capturing level, source and body; level words
    /// match case-insensitively.
    /// </summary>
    private static readonly Regex Header = new(
        @"^\[\s*(?<level>Fatal|Error|Warning|Warn|Info|Message|Debug)\s*:?\s*(?<source>[^\]]*)\]\s*(?<body>.*)$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches a leading [hh:mm:ss] timestamp with optional fractional seconds.
    /// </summary>
    private static readonly Regex Timed = new(@"^\[(?<time>\d{2}:\d{2}:\d{2}(?:\.\d+)?)\]\s*(?<body>.*)$", RegexOptions.Compiled);

    /// <summary>
    /// Fills the array unless the stream ends first and returns the bytes read; a short count means
    /// end of stream.
    /// </summary>
    internal static int ReadPrefix(Stream stream, byte[] bytes)
    {
        int total = 0;
        while (total < bytes.Length)
        {
            int n = stream.Read(bytes, total, bytes.Length - total);
            if (n == 0) break; total += n;
        }
        return total;
    }

    /// <summary>
    /// Message starts as the whole line, so a line with a timestamp but no header keeps the
    /// timestamp in Message. Example: "[12:00:01.5] [Warn : Foo] bar" gives Time today at
    /// 12:00:01.5, Level Warning, Category Foo and Message bar.
    /// </summary>
    internal static MceLogRecord Parse(string line, string epoch, long sequence)
    {
        var record = new MceLogRecord { Epoch = epoch, Sequence = sequence, Message = line };
        var prefix = Timed.Match(line);
        if (prefix.Success)
        {
            line = prefix.Groups["body"].Value;
            if (TimeSpan.TryParse(prefix.Groups["time"].Value, out var time))
                record.Time = new DateTimeOffset(DateTime.Today.Add(time));
        }
        var match = Header.Match(line);
        if (match.Success)
        {
            record.Category = match.Groups["source"].Value.Trim();
            record.Message = match.Groups["body"].Value;
            // Info and Message both map to Info.
            record.Level = match.Groups["level"].Value.ToLowerInvariant() switch
            {
                "fatal" => MceLogLevel.Fatal,
                "error" => MceLogLevel.Error,
                "warning" or "warn" => MceLogLevel.Warning,
                "debug" => MceLogLevel.Debug,
                _ => MceLogLevel.Info
            };
        }
        // 没有标准头的行按常见的异常或警告前缀判断级别。
        else if (Regex.IsMatch(line, @"^(?:[\w.]+Exception\b|Exception:|ERROR[: ])")) record.Level = MceLogLevel.Error;
        else if (line.StartsWith("Warning:", StringComparison.OrdinalIgnoreCase)) record.Level = MceLogLevel.Warning;
        return record;
    }

    /// <summary>
    /// Recognises stack-trace shaped lines: indented "at" frames, --- separators, "Rethrow as",
    /// UnityEngine. prefixes, tab indents, or an " (at " location.
    /// </summary>
    internal static bool Continuation(string line)
        => line.StartsWith("  at ", StringComparison.Ordinal)
            || line.StartsWith(" at ", StringComparison.Ordinal)
            || line.StartsWith("---", StringComparison.Ordinal)
            || line.StartsWith("Rethrow as ", StringComparison.Ordinal)
            || line.StartsWith("UnityEngine.", StringComparison.Ordinal)
            || line.StartsWith("\t", StringComparison.Ordinal)
            || line.IndexOf(" (at ", StringComparison.Ordinal) >= 0;

    /// <summary>
    /// Builds "[time] [Level] [Category] Subject: message", dropping each part that is default or
    /// empty, and puts the stack trace on the next line. Example: a Warning with no time, category
    /// Foo and message bar gives "[Warning] [Foo] bar".
    /// </summary>
    internal static string Plain(MceLogRecord r)
        => (r.Time == default ? "" : "[" + r.Time.ToString("HH:mm:ss.fff") + "] ")
            + (r.Level == MceLogLevel.None ? "" : "[" + r.Level + "] ")
            + (r.Category.Length == 0 ? "" : "[" + r.Category + "] ")
            + (r.SubjectName.Length == 0 ? "" : r.SubjectName + ": ")
            + r.Message + (r.StackTrace.Length == 0 ? "" : "\n" + r.StackTrace);
}
