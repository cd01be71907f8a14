/*
 * Collects the assembly and manifest files under a root directory and keeps enough timestamps to
 * tell later whether that scan is still accurate. The constructor walks the tree depth-first with
 * an explicit stack. It skips reparse points and directories named as backups, bin or obj. It
 * stamps every directory it visits and every file it keeps. IsCurrent re-stamps all of them and
 * compares. Any I/O or access failure during the scan leaves the inventory permanently out of
 * date, so callers have to build a new one.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;

namespace ModConfigEnhance.Overview;

sealed class OverviewScanInventory
{
    /// <summary>
    /// Stamps of every file passed to WatchFile, re-checked in order by IsCurrent.
    /// </summary>
    readonly List<FileStamp> _files = new();
    /// <summary>
    /// One stamp per directory popped from the stack, including a root that does not exist.
    /// </summary>
    readonly List<DirectoryStamp> _directories = new();
    /// <summary>
    /// Cleared by any failure in the scan or in WatchFile. Once false, IsCurrent always returns
    /// false.
    /// </summary>
    bool _complete = true;
    internal ReadOnlyCollection<string> Assemblies { get; }
    internal ReadOnlyCollection<string> Manifests { get; }

    /// <summary>
    /// A file accepted by isAssembly is never also treated as a manifest, because the manifest name
    /// check is only in the else branch.
    /// </summary>
    internal OverviewScanInventory(string root, Func<string, bool> isAssembly)
    {
        var assemblies = new List<string>();
        var manifests = new List<string>();
        // The stack is last-in first-out, so subdirectories are visited in reverse of the order
        // GetDirectories returns, and the result lists follow that visit order.
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var current = stack.Pop();
            // A failure abandons the rest of the current directory but keeps anything already
            // added from it, then moves on to the next stacked directory.
            try
            {
                // The stamp is taken before the existence check, so a missing directory is
                // recorded as absent and its later creation makes IsCurrent return false.
                _directories.Add(new DirectoryStamp(current));
                if (!Directory.Exists(current)) continue;
                foreach (var file in Directory.GetFiles(current))
                if (isAssembly(file))
                {
                    assemblies.Add(file);
                    WatchFile(file);
                }
                else if (Path.GetFileName(file).Equals(
                             "manifest.json",StringComparison.OrdinalIgnoreCase)||
                         Path.GetFileName(file).Equals(
                             "manifest.json.old",StringComparison.OrdinalIgnoreCase))
                {
                    manifests.Add(file);
                    WatchFile(file);
                }

                foreach (var directory in Directory.GetDirectories(current))
                {
                    var name = Path.GetFileName(directory);
                    // Reparse points are skipped so linked directories are not walked.
                    if ((File.GetAttributes(directory)&
                         FileAttributes.ReparsePoint)==0&&
                        !name.Equals("备份")&&!name.Equals(
                            "backup",StringComparison.OrdinalIgnoreCase)&&
                        !name.Equals("backups",StringComparison.OrdinalIgnoreCase)&&
                        !name.Equals("bin",StringComparison.OrdinalIgnoreCase)&&
                        !name.Equals("obj",StringComparison.OrdinalIgnoreCase))
                        stack.Push(directory);
                }
            }
            catch (IOException){_complete = false;}
            catch (UnauthorizedAccessException){_complete = false;}
        }
        // The lists are exposed only through read-only wrappers.
        Assemblies = assemblies.AsReadOnly();
        Manifests = manifests.AsReadOnly();
    }

    /// <summary>
    /// Stamps the file as it is now. A failure marks the inventory incomplete instead of throwing.
    /// </summary>
    internal void WatchFile(string path)
    {
        try {_files.Add(new FileStamp(path));}
        catch (IOException){_complete = false;}
        catch (UnauthorizedAccessException){_complete = false;}
    }

    internal bool IsCurrent()
    {
        // Directories are compared before files, and the first mismatch returns false. An
        // exception while re-stamping also counts as out of date.
        if (!_complete) return false;
        try
        {
            foreach (var directory in _directories)
                if (!directory.Matches()) return false;
            foreach (var file in _files)
                if (!file.Matches()) return false;
            return true;
        }
        catch (IOException){return false;}
        catch (UnauthorizedAccessException){return false;}
    }

    /// <summary>
    /// A missing file stamps as not existing, with size and both times zero.
    /// </summary>
    readonly struct FileStamp
    {
        readonly string _path;
        readonly bool _exists;
        readonly long _size, _written, _created;
        internal FileStamp(string path)
        {
            _path = path;
            var info = new FileInfo(path);
            _exists = info.Exists;
            _size = _exists ? info.Length : 0;
            _written = _exists ? info.LastWriteTimeUtc.Ticks : 0;
            _created = _exists ? info.CreationTimeUtc.Ticks : 0;
        }
        internal bool Matches()
        {
            // Takes a fresh stamp of the same path and compares every field.
            var current = new FileStamp(_path);
            return _exists == current._exists && _size == current._size &&
                   _written == current._written && _created == current._created;
        }
    }

    /// <summary>
    /// Besides the times, a directory stamp holds its sorted entry names, so an added, removed or
    /// renamed entry counts as a change even when the timestamps stay the same.
    /// </summary>
    readonly struct DirectoryStamp
    {
        readonly string _path;
        readonly bool _exists;
        readonly long _written, _created;
        readonly string[] _entries;
        internal DirectoryStamp(string path)
        {
            _path = path;
            var info = new DirectoryInfo(path);
            _exists = info.Exists;
            _written = _exists ? info.LastWriteTimeUtc.Ticks : 0;
            _created = _exists ? info.CreationTimeUtc.Ticks : 0;
            // Sorting and comparing ignore case, so a different listing order is not a change, but
            // a rename that only changes case is not detected.
            _entries = _exists ? Directory.GetFileSystemEntries(path)
                .OrderBy(p=>p,StringComparer.OrdinalIgnoreCase).ToArray()
                : Array.Empty<string>();
        }
        internal bool Matches()
        {
            var current = new DirectoryStamp(_path);
            return _exists == current._exists && _written == current._written &&
                   _created == current._created &&
                   _entries.SequenceEqual(
                       current._entries,StringComparer.OrdinalIgnoreCase);
        }
    }
}
