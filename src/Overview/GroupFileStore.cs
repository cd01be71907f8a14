/*
 * Loads and saves override groups in a "groups" folder under a root. The folder holds one JSON
 * file per group plus "_pack-" files, each listing a pack's group ids. Load reads the pack lists
 * first and compares them with the pack groups seen before. Group files whose pack dropped their
 * id are deleted, and the remaining group files become groups and mod rules. Save needs the Loaded
 * returned by the previous Load or Save: its Paths and Texts decide which files to rewrite and
 * which to delete. It returns the Loaded to pass to the next call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace ModConfigEnhance.Overview;

/// <summary>
/// On-disk group store. Each group is one JSON file; every mod in the group
/// is one sorted entry.
/// </summary>
internal static class GroupFileStore
{
    /// <summary>
    /// Paths and Texts are keyed by group id with ordinal comparison, while PackGroups uses
    /// case-insensitive pack names.
    /// </summary>
    internal sealed class Loaded
    {
        internal readonly List<OverviewGroup> Groups = [];
        internal readonly List<OverviewModRule> Rules = [];
        internal readonly Dictionary<string, string> Paths = new(StringComparer.Ordinal);
        /// <summary>Serialized text per group id, to write only what changed.</summary>
        internal readonly Dictionary<string, string> Texts = new(StringComparer.Ordinal);
        internal readonly Dictionary<string, List<string>> PackGroups = new(StringComparer.OrdinalIgnoreCase);
        internal readonly List<string> Warnings = [];
        /// <summary>
        /// Set when a pack list differs from the pack groups passed in; Save always returns it as
        /// false.
        /// </summary>
        internal bool PackGroupsChanged;
    }

    internal const string Folder = "groups";
    /// <summary>
    /// Load treats files with this prefix as pack lists and skips every file starting with "_" when
    /// reading group files.
    /// </summary>
    internal const string PackListPrefix = "_pack-";

    internal static string Directory(string root) => Path.Combine(root, Folder);

    /// <summary>Readable slug of the group id plus a hash to keep it unique.</summary>
    internal static string FileName(string id)
    {
        // Characters other than ASCII letters, digits, '-' and '_' become '_', and leading '_' is
        // trimmed, so a group file never starts with "_" and is never skipped by Load.
        var builder = new StringBuilder(id.Length);
        foreach (char c in id)
            builder.Append(c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_') ? c : '_');
        string slug = builder.ToString().TrimStart('_');
        if (slug.Length > 48) slug = slug[..48];
        // A hash is appended whenever the slug differs from the id: "abc" gives "abc.json", "My
        // Group" gives "My_Group-" plus eight hex digits, and a truncated or trimmed id also gets
        // a hash.
        if (slug != id || slug.Length == 0)
        {
            uint hash = 2166136261;  // FNV-1a, stable across runs
            // The hash runs over UTF-16 chars, and unchecked lets the multiply wrap around instead
            // of throwing.
            foreach (char c in id) { unchecked { hash = (hash ^ c) * 16777619; } }
            slug = (slug.Length == 0 ? "group" : slug) + "-" + hash.ToString("x8");
        }
        return slug + ".json";
    }

    internal static Loaded Load(string root,
        IDictionary<string, List<string>> seenPackGroups)
    {
        var result = new Loaded();
        // Each list is copied, so the changes made below do not alter the caller's dictionary.
        if (seenPackGroups != null)
            foreach (var pair in seenPackGroups)
                result.PackGroups[pair.Key] = pair.Value?.ToList() ?? [];
        string folder = Directory(root);
        if (!System.IO.Directory.Exists(folder)) return result;

        string[] files;
        // Files are sorted by name case-insensitively, so load order and duplicate resolution do
        // not depend on the file system's listing order.
        try { files = System.IO.Directory.GetFiles(folder, "*.json").OrderBy(f => Path.GetFileName(f), StringComparer.OrdinalIgnoreCase).ToArray(); }
        catch (Exception ex) { result.Warnings.Add(folder + ": " + ex.Message); return result; }

        var removedPackRegistry = new HashSet<string>(StringComparer.Ordinal);
        foreach (string file in files.Where(f => Path.GetFileName(f).StartsWith(
            PackListPrefix, StringComparison.OrdinalIgnoreCase)))
        {
            try
            {
                var pack = JsonConvert.DeserializeObject<PackList>(
                    File.ReadAllText(file, Encoding.UTF8));
                if (pack == null || string.IsNullOrWhiteSpace(pack.pack)) continue;
                var groups = (pack.groups ?? [])
                    .Where(g => !string.IsNullOrEmpty(g)).Distinct(StringComparer.Ordinal).ToList();
                // Ids that a known pack no longer lists are stored as the lowercased pack name
                // plus "\n" plus the id; group files matching such a key are deleted below.
                if (result.PackGroups.TryGetValue(pack.pack, out var previousPackGroups))
                    foreach (string id in previousPackGroups.Except(groups, StringComparer.Ordinal))
                        removedPackRegistry.Add(pack.pack.ToLowerInvariant() + "\n" + id);
                // previousPackGroups is null for a pack not seen before; SequenceEqual is
                // order-sensitive, so a reordered list also counts as a change.
                if (previousPackGroups == null || !previousPackGroups.SequenceEqual(groups, StringComparer.Ordinal))
                {
                    result.PackGroups[pack.pack] = groups;
                    result.PackGroupsChanged = true;
                }
            }
            catch (Exception ex) { result.Warnings.Add(Path.GetFileName(file) + ": " + ex.Message); }
        }

        var parsed = new List<(GroupFile File, string Path, string Text)>();
        // All files starting with "_", including pack lists, are excluded here.
        foreach (string file in files.Where(f => !Path.GetFileName(f).StartsWith(
            "_", StringComparison.Ordinal)))
        {
            try
            {
                string text = File.ReadAllText(file, Encoding.UTF8);
                var groupFile = JsonConvert.DeserializeObject<GroupFile>(text);
                if (groupFile == null || string.IsNullOrEmpty(groupFile.id))
                {
                    result.Warnings.Add(Path.GetFileName(file) + ": no group id");
                    continue;
                }
                // A file without a schemaVersion property keeps the field default of 1 and is
                // accepted.
                if (groupFile.schemaVersion != 1)
                {
                    result.Warnings.Add(Path.GetFileName(file)
                        + ": unsupported schemaVersion " + groupFile.schemaVersion);
                    continue;
                }
                groupFile.pack ??= "";
                groupFile.mods ??= [];
                // The file is deleted during Load and never reaches parsed.
                if (groupFile.pack.Length > 0
                    && removedPackRegistry.Contains(groupFile.pack.ToLowerInvariant() + "\n" + groupFile.id))
                {
                    try { File.Delete(file); }
                    catch (Exception ex) { result.Warnings.Add(Path.GetFileName(file) + ": " + ex.Message); }
                    continue;
                }
                parsed.Add((groupFile, file, text));
            }
            catch (Exception ex) { result.Warnings.Add(Path.GetFileName(file) + ": " + ex.Message); }
        }

        // Several files can share a group id; a file outside any pack wins.
        var canonicalGroups = parsed
            .GroupBy(record => record.File.id, StringComparer.Ordinal)
            .Select(group => group.OrderBy(record => record.File.pack.Length > 0 ? 1 : 0).First())
            .ToList();
        // Among files sharing an id, the first one outside any pack is kept. Pack groups are then
        // processed first, so when a mod id (case-insensitive) appears in several groups, a later
        // non-pack group overwrites an earlier pack group's rule.
        var rulesById = new Dictionary<string, OverviewModRule>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in canonicalGroups.OrderBy(record => record.File.pack.Length > 0 ? 0 : 1))
        {
            var file = record.File;
            result.Groups.Add(new OverviewGroup
            {
                id = file.id,
                name = file.name ?? "",
                color = string.IsNullOrEmpty(file.color) ? "#7CC7E6" : file.color,
                description = file.description ?? "",
                order = file.order,
                parentId = file.parentId ?? "",
                pack = file.pack
            });
            // The path and the raw file text are kept so that Save can reuse the file name and
            // skip unchanged writes.
            result.Paths[file.id] = record.Path;
            result.Texts[file.id] = record.Text;
            // Members that are null or have no id are ignored.
            foreach (Member member in file.mods.Where(m => m != null && !string.IsNullOrEmpty(m.id)))
                rulesById[member.id] = new OverviewModRule { id = member.id, groupId = file.id, order = member.order };
        }
        result.Rules.AddRange(rulesById.Values);
        return result;
    }

    /// <summary>Writes one file per group, deletes file-backed groups removed.</summary>
    internal static Loaded Save(string root, OverviewState state, Loaded previous,
        Action<string, string> write)
    {
        // PackGroups is carried over from previous and shares the same lists; Paths and Texts will
        // hold only the groups saved now.
        var result = new Loaded { PackGroupsChanged = false };
        foreach (var pair in previous.PackGroups) result.PackGroups[pair.Key] = pair.Value;
        string folder = Directory(root);
        foreach (var group in state.groups.Where(g => g != null && !string.IsNullOrEmpty(g.id)))
        {
            var file = new GroupFile
            {
                id = group.id,
                name = group.name,
                color = group.color,
                description = group.description,
                order = group.order,
                parentId = group.parentId,
                pack = group.pack ?? "",
                mods = state.mods.Where(r => r != null && r.groupId == group.id
                    && !string.IsNullOrEmpty(r.id))
                    .OrderBy(r => r.order).ThenBy(r => r.id, StringComparer.OrdinalIgnoreCase)
                    .Select(r => new Member { id = r.id, order = r.order }).ToList()
            };
            string text = JsonConvert.SerializeObject(file, Formatting.Indented);
            // A loaded group keeps its existing file even if its id now maps to a different file
            // name; only new groups get a name from FileName.
            string path = previous.Paths.TryGetValue(group.id, out var previousPath)
                ? previousPath
                : System.IO.Path.Combine(folder, FileName(group.id));
            // The comparison is against the raw loaded text, so a file with equal content but
            // different formatting is rewritten on the first Save; a file missing on disk is
            // written again.
            if (!previous.Texts.TryGetValue(group.id, out string previousText) ||
                previousText != text || !File.Exists(path))
                write(path, text);
            result.Paths[group.id] = path;
            result.Texts[group.id] = text;
            result.Groups.Add(group);
        }
        // Groups that disappeared since the last scan.
        foreach (var stale in previous.Paths.Where(p => !result.Paths.ContainsKey(p.Key)))
        {
            // A stale file is deleted only when no current group uses the same path
            // (case-insensitive) and the file still exists.
            if (!result.Paths.Values.Contains(stale.Value, StringComparer.OrdinalIgnoreCase)
                && File.Exists(stale.Value)) File.Delete(stale.Value);
        }
        return result;
    }

    private sealed class GroupFile
    {
        /// <summary>
        /// This default is what lets files without the property pass the schema check in Load.
        /// </summary>
        public int schemaVersion = 1;
        public string id = "";
        public string name = "";
        /// <summary>
        /// The same default color that Load uses for an empty color.
        /// </summary>
        public string color = "#7CC7E6";
        public string description = "";
        public int order;
        public string parentId = "";
        public string pack = "";
        public List<Member> mods = [];
    }

    private sealed class Member
    {
        public string id = "";
        public int order;
    }

    /// <summary>
    /// A pack name with its group ids; empty and duplicate ids are removed when read.
    /// </summary>
    private sealed class PackList
    {
        public string pack = "";
        public List<string> groups = [];
    }
}
