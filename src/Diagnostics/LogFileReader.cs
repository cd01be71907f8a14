using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ModConfigEnhance.Diagnostics;

/// <summary>
/// Reads a log file that is still being written. Each Read (run on a worker thread) parses only the
/// whole lines added since the last one and returns a snapshot of the records kept.
/// </summary>
internal sealed class LogFileReader : IDisposable
{
    /// <summary>The first read starts this many bytes before the end, at a line start.</summary>
    private const long FirstReadBytes = 8L * 1024 * 1024;
    private const int KeepRecords = 20000;
    private const int HeadBytes = 64;
    private readonly string _path;
    private readonly object _gate = new();
    private readonly List<MceLogRecord> _records = new();
    private byte[] _head = Array.Empty<byte>();
    private string _epoch = "";
    private long _position, _sequence;
    private bool _disposed;

    internal LogFileReader(string path) => _path = path;

    /// <summary>earlier = read the whole file again from its start, in a new epoch.</summary>
    internal MceLogRecord[] Read(bool earlier)
    {
        lock (_gate)
        {
            if (_disposed || !File.Exists(_path)) return _records.ToArray();
            using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            long length = stream.Length;
            var head = Head(stream);
            // A file shorter than what was read, or whose first bytes changed, was truncated or
            // recreated: its records start over in a new epoch.
            bool fresh = earlier || _epoch.Length == 0 || length < _position || !SameStart(head, _head);
            if (head.Length > _head.Length || fresh) _head = head;
            bool skipPartial = false;
            if (fresh)
            {
                _epoch = Guid.NewGuid().ToString("N");
                _records.Clear();
                _position = earlier || length <= FirstReadBytes ? 0 : length - FirstReadBytes;
                skipPartial = _position > 0;
            }
            stream.Position = _position;
            var bytes = new byte[length - _position];
            int count = LogParser.ReadPrefix(stream, bytes);
            // Only whole lines are taken; a line still being written waits for the next read.
            int end = count == 0 ? -1 : Array.LastIndexOf(bytes, (byte)'\n', count - 1);
            if (end < 0) return _records.ToArray();
            int start = skipPartial ? Array.IndexOf(bytes, (byte)'\n') + 1 : 0;
            _position += end + 1;
            foreach (var raw in Encoding.UTF8.GetString(bytes, start, end + 1 - start).Split('\n'))
            {
                var line = raw.TrimEnd('\r');
                if (line.Trim().Length == 0) continue;
                // "  at …" and similar lines belong to the record above them.
                if (_records.Count > 0 && LogParser.Continuation(line))
                {
                    var last = _records[_records.Count - 1];
                    last.StackTrace = last.StackTrace.Length == 0 ? line : last.StackTrace + "\n" + line;
                    continue;
                }
                var record = LogParser.Parse(line, _epoch, ++_sequence);
                // Lines that arrive while the window reads carry the time they were received.
                if (!fresh && record.Time == default)
                {
                    record.Time = DateTimeOffset.Now;
                    record.Fields["timestampKind"] = "received";
                }
                _records.Add(record);
            }
            if (_records.Count > KeepRecords) _records.RemoveRange(0, _records.Count - KeepRecords);
            return _records.ToArray();
        }
    }

    /// <summary>
    /// The first bytes of a file tell a recreated file from one that grew. Creation times cannot:
    /// some file systems report the last change there.
    /// </summary>
    internal static byte[] Head(Stream stream)
    {
        var head = new byte[(int)Math.Min(HeadBytes, stream.Length)];
        stream.Position = 0;
        LogParser.ReadPrefix(stream, head);
        return head;
    }

    /// <summary>Whether two heads agree as far as the shorter one goes.</summary>
    internal static bool SameStart(byte[] a, byte[] b)
    {
        int n = Math.Min(a.Length, b.Length);
        return a.AsSpan(0, n).SequenceEqual(b.AsSpan(0, n));
    }

    public void Dispose()
    {
        lock (_gate) { _disposed = true; _records.Clear(); }
    }
}
