using System;
using System.Collections.Generic;

namespace ModConfigEnhance.Diagnostics;

/// <summary>Merges records with the same level, source, message and stack into one group each.</summary>
internal sealed class LogRepeatIndex
{
    internal sealed class Group
    {
        internal string Key = "";
        internal MceLogRecord First = null!, Latest = null!;
        internal int Count;
        /// <summary>Order of the first occurrence, and of the latest one.</summary>
        internal long Order, LatestOrder;
        internal string CopyText => (Count > 1 ? "[x" + Count + "] " : "") + LogParser.Plain(Latest);
    }

    private readonly Dictionary<string, Group> _byKey = new(StringComparer.Ordinal);
    private readonly List<Group> _groups = new();
    private string _epoch = "";
    private long _lastSequence = long.MinValue, _order;

    internal IReadOnlyList<Group> Groups => _groups;

    internal static string Key(MceLogRecord r)
        => r.Level + "|" + r.Category + "|" + r.SubjectName + "|" + r.Message + "|" + r.StackTrace;

    /// <summary>Changes whenever a read returns a different set of records.</summary>
    internal static string SnapshotStamp(MceLogRecord[] records) => records.Length == 0 ? "0"
        : records.Length + "|" + records[^1].Epoch + "|" + records[0].Sequence + "|" + records[^1].Sequence
            + "|" + records[^1].StackTrace.Length;

    internal void Clear()
    {
        _byKey.Clear();
        _groups.Clear();
        _epoch = "";
        _lastSequence = long.MinValue;
        _order = 0;
    }

    /// <summary>
    /// Takes a whole snapshot. Only records past the last sequence seen are counted, so the same
    /// snapshot given twice changes nothing; a snapshot of another epoch starts the groups over.
    /// </summary>
    internal void Update(IReadOnlyList<MceLogRecord> records)
    {
        if (records.Count == 0) return;
        if (records[records.Count - 1].Epoch != _epoch) { Clear(); _epoch = records[records.Count - 1].Epoch; }
        foreach (var record in records)
        {
            if (record.Sequence <= _lastSequence) continue;
            _lastSequence = record.Sequence;
            var key = Key(record);
            if (!_byKey.TryGetValue(key, out var group))
            {
                group = new Group { Key = key, First = record, Order = _order };
                _byKey[key] = group;
                _groups.Add(group);
            }
            group.Latest = record;
            group.Count++;
            group.LatestOrder = _order++;
        }
    }
}
