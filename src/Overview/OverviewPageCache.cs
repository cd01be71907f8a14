/*
 * Keeps three revision counters, for the mod inventory, the overview content and the
 * configuration, each raised when its data may have changed. Counters only rise, through
 * Interlocked, and are read with Volatile. Reading Content also checks the overview.json state
 * file, at most once per two-second window. ChangedPath sorts a changed file by the root it lies
 * under. OnPageEnter forces inventory and configuration bumps now and then. Initialize runs first,
 * and Dispose resets only the timers, the file stamp and the flags.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace ModConfigEnhance.Overview;

// The state file is checked by size and write time, at most about once every
// two seconds; other changes are reported through the invalidation hooks.
internal static class OverviewPageCache
{
    private static string _statePath = "";
    private static string _bepInExRoot = "";
    private static string _config = "";
    private static string _data = "";
    /// <summary>
    /// Stopwatch timestamp before which ProbeMetadata does nothing.
    /// </summary>
    private static long _nextProbe;
    private static FileStamp _stateStamp;
    private static int _inventory;
    private static int _content;
    private static int _configuration;
    private static bool _started;
    /// <summary>
    /// Set to false when reading the state file's metadata throws an IO or access error, and back
    /// to true on the next successful probe.
    /// </summary>
    private static volatile bool _reliable;
    private static long _nextExternalRefresh;
    internal static int Inventory => Volatile.Read(ref _inventory);
    /// <summary>
    /// Reading Content can bump the counter itself if the state file changed.
    /// </summary>
    internal static int Content { get { ProbeMetadata(); return Volatile.Read(ref _content); } }
    internal static int Configuration => Volatile.Read(ref _configuration);
    internal static bool Reliable => _reliable;

    internal static void Initialize()
    {
        if (_started) return;
        _started = true;
        // Counts as reliable before the first probe has run.
        _reliable = true;
        _bepInExRoot = FullRoot(BepInEx.Paths.BepInExRootPath);
        _config = FullRoot(BepInEx.Paths.ConfigPath);
        _data = FullRoot(Loc.RootDirectory);
        _statePath = Path.Combine(_data, "overview.json");
        ProbeMetadata();
    }

    // Compares size and write time of the state file, not its contents.
    private static void ProbeMetadata()
    {
        if (!_started) return;
        var now = Stopwatch.GetTimestamp();
        var next = Interlocked.Read(ref _nextProbe);
        // Only the thread whose CompareExchange wins runs the probe, and it pushes the next
        // allowed probe two seconds ahead. Other threads return at once.
        if (now < next || Interlocked.CompareExchange(ref _nextProbe, now + Stopwatch.Frequency * 2L, next) != next) return;
        try
        {
            var state = new FileStamp(_statePath);
            // The first probe compares against a default stamp (not existing, length 0, time 0). A
            // missing file matches it, while an existing file raises content once.
            if (!state.Equals(_stateStamp)) { _stateStamp = state; Interlocked.Increment(ref _content); }
            _reliable = true;
        }
        catch (IOException) { _reliable = false; }
        catch (UnauthorizedAccessException) { _reliable = false; }
    }

    private static string FullRoot(string path)
    {
        // Both "a/b/" and "a/b" become "a/b" plus exactly one separator, so StartsWith cannot
        // match a sibling such as "a/bc".
        return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
    }

    internal static void ChangedPath(string path)
    {
        Initialize();
        var full = Path.GetFullPath(path);
        var name = Path.GetFileName(full);
        // The data root is tested before the config and BepInEx roots, so a data file never counts
        // as configuration or inventory, even when the data folder lies inside them.
        if (full.StartsWith(_data, StringComparison.OrdinalIgnoreCase))
        {
            // Only the state file and files under the groups folder count. Other data files change
            // nothing.
            if (full.Equals(_statePath, StringComparison.OrdinalIgnoreCase) || full.StartsWith(Path.Combine(_data, "groups") + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) Interlocked.Increment(ref _content);
            return;
        }
        if (full.StartsWith(_config, StringComparison.OrdinalIgnoreCase))
        {
            if (name.EndsWith(".cfg", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".ini", StringComparison.OrdinalIgnoreCase)) Interlocked.Increment(ref _configuration);
            return;
        }
        // Inventory rises for names containing ".dll" anywhere, such as "x.dll.old", for manifest
        // files, and for extensionless names such as folders.
        if (full.StartsWith(_bepInExRoot, StringComparison.OrdinalIgnoreCase) &&
            (name.IndexOf(".dll", StringComparison.OrdinalIgnoreCase) >= 0 ||
             name.Equals("manifest.json", StringComparison.OrdinalIgnoreCase) ||
             name.Equals("manifest.json.old", StringComparison.OrdinalIgnoreCase) ||
             !Path.HasExtension(name))) Interlocked.Increment(ref _inventory);
    }

    internal static void OnPageEnter()
    {
        Initialize();
        ProbeMetadata();
        // Other programs may change config or state files; force a refresh at
        // most every ten seconds.
        var now = Stopwatch.GetTimestamp();
        // The ten-second gate applies only to the forced bumps below. The probe above has its own
        // two-second gate.
        if (now < _nextExternalRefresh) return;
        _nextExternalRefresh = now + Stopwatch.Frequency * 10L;
        Interlocked.Increment(ref _inventory);
        Interlocked.Increment(ref _configuration);
    }

    internal static void Invalidate() { Interlocked.Increment(ref _inventory); Interlocked.Increment(ref _content); }
    internal static void ConfigurationSaved() { Interlocked.Increment(ref _configuration); Interlocked.Increment(ref _content); }
    /// <summary>
    /// The counters are not reset, so values read before Dispose never reappear. The next
    /// Initialize recomputes the roots.
    /// </summary>
    internal static void Dispose() { _nextProbe = 0; _nextExternalRefresh = 0; _reliable = false; _stateStamp = default; _started = false; }

    private readonly struct FileStamp : IEquatable<FileStamp>
    {
        private readonly bool _exists;
        private readonly long _length;
        private readonly long _written;
        /// <summary>
        /// For a missing file, length and write time are stored as 0, so any two missing-file
        /// stamps are equal.
        /// </summary>
        internal FileStamp(string path)
        {
            var info = new FileInfo(path);
            _exists = info.Exists;
            _length = _exists ? info.Length : 0;
            _written = _exists ? info.LastWriteTimeUtc.Ticks : 0;
        }
        public bool Equals(FileStamp other) => _exists == other._exists && _length == other._length && _written == other._written;
    }
}
