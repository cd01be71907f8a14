using System;
using System.Collections.Generic;
using BepInEx.Logging;

namespace ModConfigEnhance.Diagnostics;

/// <summary>Levels of a log record; the names are printed as they are.</summary>
internal enum MceLogLevel { None, Debug, Info, Warning, Error, Fatal, Unknown }

/// <summary>One log record, read from a file or captured in memory. Strings and Fields are never null.</summary>
internal sealed class MceLogRecord
{
    /// <summary>A new epoch begins whenever the source starts over (a new run, a shrunk or recreated file).</summary>
    internal string Epoch = "";
    /// <summary>Grows by one per record within an epoch.</summary>
    internal long Sequence;
    internal DateTimeOffset Time;
    /// <summary>A line without a recognised header stays Unknown.</summary>
    internal MceLogLevel Level = MceLogLevel.Unknown;
    internal string Category = "";
    internal string Message = "";
    internal string SubjectName = "";
    internal string StackTrace = "";
    /// <summary>Extra facts; "timestampKind" = "received" marks a time taken when the line was read.</summary>
    internal Dictionary<string, string> Fields = new(StringComparer.Ordinal);
}

/// <summary>The custom log sources the log window lists: this plug-in's own records, kept in memory.</summary>
internal static class MceLogApi
{
    internal sealed class Source
    {
        internal string Id = "";
        internal string Name = "";
        /// <summary>Empty for a source held in memory; its records come from Read.</summary>
        internal string File = "";
    }

    /// <summary>Only the newest records are kept.</summary>
    private const int Limit = 5000;
    private static readonly Source Manager = new() { Id = Plugin.PluginGuid + "/manager", Name = Plugin.PluginName };
    private static readonly List<MceLogRecord> Records = new();
    private static readonly string Epoch = Guid.NewGuid().ToString("N");
    private static long _sequence;

    internal static Source[] List() => new[] { Manager };

    /// <summary>A snapshot of the source's records; safe to call from any thread.</summary>
    internal static MceLogRecord[] Read(Source source)
    {
        if (source.Id != Manager.Id) return Array.Empty<MceLogRecord>();
        lock (Records) return Records.ToArray();
    }

    internal static void Add(MceLogLevel level, string text)
    {
        // The first line is the message; any further lines (an exception's stack) are its stack trace.
        var newline = text.IndexOf('\n');
        var record = new MceLogRecord
        {
            Epoch = Epoch, Time = DateTimeOffset.Now, Level = level, Category = Plugin.PluginName,
            Message = newline < 0 ? text : text.Substring(0, newline).TrimEnd('\r'),
            StackTrace = newline < 0 ? "" : text.Substring(newline + 1).TrimEnd()
        };
        lock (Records)
        {
            record.Sequence = ++_sequence;
            Records.Add(record);
            if (Records.Count > Limit) Records.RemoveRange(0, Records.Count - Limit);
        }
    }
}

/// <summary>Started first thing in Plugin.Awake: keeps the plug-in's own records for the log window
/// and starts copying the log history.</summary>
internal static class RuntimeLogCapture
{
    private static bool _started;

    /// <summary>Never throws: a failure only costs the captured records or the history.</summary>
    internal static void Start()
    {
        if (_started) return;
        _started = true;
        try { Plugin.Log.LogEvent += (_, e) => MceLogApi.Add(Level(e.Level), e.Data?.ToString() ?? ""); }
        catch (Exception) { }
        try { LogHistory.Start(); }
        catch (Exception ex) { try { Plugin.Log.LogWarning("[日志历史] 启动失败：" + ex.Message); } catch (Exception) { } }
    }

    private static MceLogLevel Level(LogLevel level) => level switch
    {
        LogLevel.Fatal => MceLogLevel.Fatal,
        LogLevel.Error => MceLogLevel.Error,
        LogLevel.Warning => MceLogLevel.Warning,
        LogLevel.Message or LogLevel.Info => MceLogLevel.Info,
        LogLevel.Debug => MceLogLevel.Debug,
        _ => MceLogLevel.Unknown
    };
}
