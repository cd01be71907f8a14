// Stand-in for BepInEx.Logging: log sources, listeners, the console listener and LogOutput.log.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Logging;

[Flags]
public enum LogLevel
{
    None = 0,
    Fatal = 1,
    Error = 2,
    Warning = 4,
    Message = 8,
    Info = 16,
    Debug = 32,
    All = Fatal | Error | Warning | Message | Info | Debug
}

public interface ILogSource : IDisposable
{
    string SourceName { get; }
    event EventHandler<LogEventArgs> LogEvent;
}

public interface ILogListener : IDisposable
{
    void LogEvent(object sender, LogEventArgs eventArgs);
}

public class LogEventArgs : EventArgs
{
    public LogEventArgs(object data, LogLevel level, ILogSource source)
    {
        Data = data;
        Level = level;
        Source = source;
    }

    public object Data { get; }
    public LogLevel Level { get; }
    public ILogSource Source { get; }

    /// <summary>"[Info   :Source] message": the level name padded to 7.</summary>
    public override string ToString() => $"[{Level,-7}:{Source?.SourceName}] {Data}";
}

public class ManualLogSource : ILogSource
{
    public ManualLogSource(string sourceName) => SourceName = sourceName;

    public string SourceName { get; }
    public event EventHandler<LogEventArgs> LogEvent;

    public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
    public void LogFatal(object data) => Log(LogLevel.Fatal, data);
    public void LogError(object data) => Log(LogLevel.Error, data);
    public void LogWarning(object data) => Log(LogLevel.Warning, data);
    public void LogMessage(object data) => Log(LogLevel.Message, data);
    public void LogInfo(object data) => Log(LogLevel.Info, data);
    public void LogDebug(object data) => Log(LogLevel.Debug, data);
    public void Dispose() => Logger.Sources.Remove(this);
}

public static class Logger
{
    private static readonly object Gate = new();

    /// <summary>Every event of a registered source goes to every listener.</summary>
    public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
    public static ICollection<ILogSource> Sources { get; } = new SourceCollection();

    private static ManualLogSource _loaderSource;

    /// <summary>The loader's own source, "BepInEx".</summary>
    internal static ManualLogSource LoaderSource => _loaderSource ??= CreateLogSource("BepInEx");

    public static ManualLogSource CreateLogSource(string sourceName)
    {
        var source = new ManualLogSource(sourceName);
        Sources.Add(source);
        return source;
    }

    private static void Broadcast(object sender, LogEventArgs args)
    {
        ILogListener[] listeners;
        lock (Gate) listeners = Listeners.ToArray();
        foreach (var listener in listeners)
            try { listener.LogEvent(sender, args); }
            catch (Exception e) { Console.Error.WriteLine("Log listener failed: " + e.Message); }
    }

    private sealed class SourceCollection : Collection<ILogSource>
    {
        protected override void InsertItem(int index, ILogSource item)
        {
            item.LogEvent += Broadcast;
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            this[index].LogEvent -= Broadcast;
            base.RemoveItem(index);
        }
    }
}

/// <summary>Writes every line to standard output (used while the console is on).</summary>
public class ConsoleLogListener : ILogListener
{
    public void LogEvent(object sender, LogEventArgs eventArgs) => Console.WriteLine(eventArgs.ToString());
    public void Dispose() { }
}

/// <summary>Writes BepInEx/LogOutput.log, flushed per line, readable while it is written.</summary>
public class DiskLogListener : ILogListener
{
    private readonly StreamWriter _writer;

    public DiskLogListener(string path)
    {
        Path = path;
        _writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete),
            new UTF8Encoding(false)) { AutoFlush = true };
    }

    public string Path { get; }

    public void LogEvent(object sender, LogEventArgs eventArgs)
    {
        lock (_writer) _writer.WriteLine(eventArgs.ToString());
    }

    public void Dispose()
    {
        lock (_writer) _writer.Dispose();
    }
}
