using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModConfigEnhance.Overview
{
    // Mod packs: a top-level plugins folder claimed by a pack file in \groups.
    internal static class FolderLayoutPacks
    {
        private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

        private const string GroupsFolder = "groups";
        private const string PackListPrefix = "_pack-";    // read before the layout files

        internal sealed class Pack
        {
            public string Key = "";                          // the pack's id
            public string Stamp = "";                        // content fingerprint, so an edit is noticed
            public HashSet<string> Members = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        // Packs wrap their folder as plugins/<pack key>/: a folder that ends with -<key> also takes the
        // pack's name, so the claim stays live when the folder gets a prefix, as in plugins/<prefix>-<key>/.
        // A "_pack-" file with a "pack" line is the list of known packs; files not starting with an
        // underscore are layouts. Without a list there are no packs at all, so nothing is unwrapped.
        internal static List<Pack> Read(string configRoot)
        {
            var packs = new Dictionary<string, Pack>(Ci);
            string dir = Path.Combine(configRoot, GroupsFolder);
            string[] files;
            try
            {
                if (!Directory.Exists(dir)) return new List<Pack>();
                files = Directory.GetFiles(dir, "*.json");
            }
            catch (Exception) { return new List<Pack>(); }

            // List files are read in name order, so when two lists name the same key, the later
            // file's stamp wins.
            foreach (string f in files.Where(f => Path.GetFileName(f).StartsWith(PackListPrefix, StringComparison.OrdinalIgnoreCase)).OrderBy(f => f, Ci))
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(f);
                    string key = ((string)Parse(bytes)?["pack"] ?? "").Trim();
                    if (key.Length == 0) continue;
                    packs[key] = new Pack { Key = key, Stamp = StampOf(bytes, File.GetLastWriteTimeUtc(f)) };
                }
                catch (Exception) { }
            }
            if (packs.Count == 0) return new List<Pack>();

            // Underscore files, the pack lists included, are never read as layouts.
            foreach (string f in files.Where(f => !Path.GetFileName(f).StartsWith("_", StringComparison.Ordinal)))
            {
                try
                {
                    JObject json = Parse(File.ReadAllBytes(f));
                    // A layout naming an unlisted pack adds nothing, so only list files create
                    // packs.
                    if (json == null || !packs.TryGetValue(((string)json["pack"] ?? "").Trim(), out var pack)) continue;
                    if (json["mods"] is JArray mods)
                        foreach (var m in mods.OfType<JObject>())
                        {
                            string id = ((string)m["id"] ?? "").Trim();
                            if (id.Length > 0) pack.Members.Add(id);
                        }
                }
                catch (Exception) { }
            }
            // Sorted by key so LayerKey's first match is stable. With keys "a-b" and "b", folder
            // "a-b" goes to "a-b", not "b".
            return packs.Values.OrderBy(p => p.Key, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// UTF8.GetString keeps a leading BOM, which would break parsing. A top-level array or
        /// value yields null.
        /// </summary>
        private static JObject Parse(byte[] bytes) => JToken.Parse(System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF')) as JObject;
        /// <summary>
        /// Stamp is "length:ticks:hash", with the hash being 32-bit FNV-1a over the bytes. Empty
        /// content gives "0:&lt;ticks&gt;:811c9dc5". A change to size, write time or content
        /// changes the stamp.
        /// </summary>
        internal static string StampOf(byte[] bytes, DateTime modifiedUtc) => $"{bytes.Length}:{modifiedUtc.Ticks}:{bytes.Aggregate(2166136261u, (h, b) => (h ^ b) * 16777619u):x8}";
        internal static Dictionary<string, string> Stamps(IEnumerable<Pack> packs) => packs.ToDictionary(p => p.Key, p => p.Stamp, Ci);

        // The pack a top-level plugins folder belongs to: the key itself, or the key after a prefix and a dash.
        internal static string LayerKey(string topFolder, IEnumerable<Pack> packs) =>
            packs.FirstOrDefault(p => topFolder.Equals(p.Key, StringComparison.OrdinalIgnoreCase))?.Key
            ?? packs.FirstOrDefault(p => topFolder.EndsWith("-" + p.Key, StringComparison.OrdinalIgnoreCase))?.Key;

        // Attribute each known mod inside a pack's folder to the pack, then lift that folder one level,
        // so the layer behind the pack wrapper stacks as if the pack had no folder at all.
        internal static List<FolderLayoutWatch.Row> Unwrap(IEnumerable<FolderLayoutWatch.Row> rows, IReadOnlyList<Pack> packs, IDictionary<string, string> packOf)
        {
            var result = new List<FolderLayoutWatch.Row>();
            foreach (var r in rows)
            {
                if (r == null) continue;
                if (packs.Count == 0) { result.Add(r); continue; }

                string[] seg = FolderLayoutWatch.Normalize(r.PackageRoot).Split('/');
                // Only plugins/<top>/... can be a pack wrapper. For example, "plugins/x-pk/sub"
                // becomes "plugins/sub" when "pk" is a pack.
                string key = seg.Length >= 2 && seg[0].Equals("plugins", StringComparison.OrdinalIgnoreCase) ? LayerKey(seg[1], packs) : null;
                if (key == null) { result.Add(r); continue; }

                // Every GUID under the wrapper is recorded, even for rows dropped below, and a
                // later row overwrites an earlier pack for the same GUID.
                foreach (string g in r.Guids.Where(g => !string.IsNullOrWhiteSpace(g))) packOf[g.Trim()] = key;
                if (seg.Length != 2)                         // a row rooted at the wrapper itself is dropped
                    result.Add(new FolderLayoutWatch.Row
                    {
                        PackageRoot = seg[0] + "/" + string.Join("/", seg.Skip(2)),
                        Guids = r.Guids, Name = r.Name, GroupId = r.GroupId
                    });
            }
            return result;
        }

        /// <summary>
        /// A null map, or a key not seen before, counts every such pack as updated.
        /// </summary>
        internal static HashSet<string> Updated(IReadOnlyList<Pack> packs, IDictionary<string, string> seen) =>
            new HashSet<string>(packs.Where(p => seen == null || !seen.TryGetValue(p.Key, out string old) || old != p.Stamp).Select(p => p.Key), Ci);

        // Adopt a pack's own roots quietly. Anything the pack has not accounted for keeps its prompt.
        internal static List<FolderLayoutWatch.Change> Quiet(List<FolderLayoutWatch.Change> changes, IReadOnlyList<Pack> packs, ISet<string> updated, IDictionary<string, string> packOf)
        {
            var silent = new HashSet<string>(Ci);
            // Both declared members and GUIDs found inside an updated pack's folder are silenced.
            foreach (var p in packs.Where(p => updated.Contains(p.Key))) silent.UnionWith(p.Members);
            foreach (var kv in packOf) if (updated.Contains(kv.Value)) silent.Add(kv.Key);
            // Returns the caller's own list when nothing is silenced.
            if (silent.Count == 0) return changes;

            bool Stays(FolderLayoutWatch.Package p) => !p.Guids.Any(silent.Contains);
            var result = new List<FolderLayoutWatch.Change>();
            foreach (var c in changes)
            {
                var keep = c.Packages.Where(Stays).ToList();
                // A change whose packages are all silenced is dropped entirely.
                if (keep.Count == 0) continue;
                // Only new-folder prompts are trimmed. Other kinds keep all their packages,
                // silenced ones included, as long as one stays.
                if (c.Kind == FolderLayoutWatch.Kind.NewFolder && keep.Count < c.Packages.Count)
                {
                    // This edits the incoming change objects in place.
                    c.Packages = keep;
                    c.Folders = c.Folders.Where(f => keep.Any(p => Within(p.Container, f))).ToList();
                    // The signature is rebuilt from the remaining packages, so it matches the
                    // trimmed prompt rather than the original one.
                    c.Signature = "new|" + c.Folder + "|" + string.Join(",", keep.Select(m => m.Key));
                }
                result.Add(c);
            }
            return result;
        }

        /// <summary>
        /// The "/" boundary keeps "plugins/ab" from counting as inside "plugins/a".
        /// </summary>
        private static bool Within(string path, string parent) =>
            path.Equals(parent, StringComparison.OrdinalIgnoreCase) || path.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);

        // rows -> packs -> detect.
        internal static List<FolderLayoutWatch.Change> Detect(IEnumerable<FolderLayoutWatch.Row> rows, FolderLayoutWatch.Snapshot previous,
                                                              IDictionary<string, string> seenStamps, IReadOnlyList<OverviewGroup> groups,
                                                              IReadOnlyList<Pack> packs, out FolderLayoutWatch.Layout layout)
        {
            var packOf = new Dictionary<string, string>(Ci);
            // Unwrap runs before Build so layers stack without the pack folder.
            layout = FolderLayoutWatch.Build(Unwrap(rows, packs, packOf));
            var changes = FolderLayoutWatch.Detect(layout, previous, groups);
            if (packs.Count == 0 || changes.Count == 0) return changes;
            var updated = Updated(packs, seenStamps);
            return updated.Count == 0 ? changes : Quiet(changes, packs, updated, packOf);
        }
    }
}
