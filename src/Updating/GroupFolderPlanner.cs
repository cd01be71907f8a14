using System;
using System.Collections.Generic;
using System.Linq;

namespace ModConfigEnhance.Updating
{
    // One archive entry: a file, or a folder that records no files at all.
    public sealed class FolderEntry
    {
        public string Path = "";
        public bool IsDirectory;
        public bool HasLink;
        public bool HasManifest;
        public bool IsAssembly;
        public string ManifestName = "";
        public string ManifestVersion = "";
        public List<string> Dependencies = new List<string>();
        public List<string> PluginGuids = new List<string>();
    }

    // The plan describes one mod and each folder's place in it. Owner of a package folder is
    // itself; a holder such as Items/ names none, because it may pair with any mod's own
    // sub-folder (Items/Lantern, Items/NoPointsMachete). Directories follow their parent.
    public sealed class FolderClassification
    {
        public readonly HashSet<string> Packages = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Containers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly HashSet<string> Empties = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Owner = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> OuterOf = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Classify expects paths relative to the BepInEx root, such as "plugins/Items/Lantern".
    /// </summary>
    public static class GroupFolderPlanner
    {
        public static string Normalize(string path)
        {
            // Null becomes empty and `\a\b\` becomes `a/b`. Every other method here expects this
            // form.
            return (path ?? "").Replace('\\', '/').Trim('/');
        }

        public static string Parent(string path)
        {
            // "plugins/X" gives "plugins"; a path without a slash gives "".
            int cut = path.LastIndexOf('/');
            return cut < 0 ? "" : path.Substring(0, cut);
        }

        public static string Leaf(string path)
        {
            // A path without a slash is its own leaf.
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        static int Depth(string path)
        {
            // Depth is the slash count, so "plugins/A/B" is 2.
            return path.Count(c => c == '/');
        }

        // BepInEx's own plumbing and the pack overlay, each as a plugins/ child.
        public static bool NeverTouch(string path)
        {
            // Only the segment directly under plugins/ counts. plugins/MMHOOK/x is excluded,
            // plugins/A/MMHOOK is not.
            string[] parts = Normalize(path).Split('/');
            if (parts.Length < 2 || !parts[0].Equals("plugins", StringComparison.OrdinalIgnoreCase))
                return false;
            return parts[1].Equals("MMHOOK", StringComparison.OrdinalIgnoreCase)
                || ManagerIdentity.IsPackFolderPrefixed(parts[1]);
        }

        static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;

        // A manifested folder reached through one of these names below its outer package is that
        // package's own packaging and stays a member; a manifested package inside any other holder
        // still converts, and a mod meant to stay flat names its folder `plugins`.
        static readonly string[] Packaging = { "plugins", "BepInEx", "patchers" };

        public static string FolderName(string name)
        {
            // Drops control characters, DEL and the characters Windows forbids in names, then the
            // trailing dots and spaces Windows would strip. An empty result becomes "_".
            var clean = new string((name ?? "").Where(c => c >= 32 && c != 127 && "\\/:*?\"<>|".IndexOf(c) < 0).ToArray()).Trim().TrimEnd('.', ' ');
            if (clean.Length == 0)
                return "_";
            var stem = clean.Split('.')[0].Trim().ToUpperInvariant();
            // Device names are reserved whatever the extension, so "con.txt" becomes "_con.txt"
            // and "COM1" becomes "_COM1".
            bool reserved = stem == "CON" || stem == "PRN" || stem == "AUX" || stem == "NUL"
                || (stem.Length == 4 && (stem.StartsWith("COM") || stem.StartsWith("LPT")) && char.IsDigit(stem[3]));
            return reserved ? "_" + clean : clean;
        }

        public static FolderClassification Classify(IEnumerable<FolderEntry> entries)
        {
            var c = new FolderClassification();
            // Paths are normalized in place on the caller's entries. "plugins" itself fails the
            // "plugins/" prefix test, so only its contents are classified.
            var all = entries.Where(e => e != null).Select(e => { e.Path = Normalize(e.Path); return e; })
                             .Where(e => e.Path.StartsWith("plugins/", StringComparison.OrdinalIgnoreCase) && !NeverTouch(e.Path)).ToList();
            var byPath = new Dictionary<string, FolderEntry>(PathComparer);
            // When two entries share a path, the later one wins.
            foreach (var e in all)
                byPath[e.Path] = e;

            // A directory whose direct child is an assembly is a package even when the pack
            // recorded no manifest for it; the assembly itself is located by scanning any plugin
            // folder, so the plan must not depend on which BepInEx folder the pack has reached.
            // Stronger evidence (a manifest) always wins this guess.
            var assemblyDirs = new HashSet<string>(all.Where(e => !e.IsDirectory && e.IsAssembly).Select(e => Parent(e.Path)), PathComparer);

            // Direct children of plugins/ have no outer owner. Deeper paths take their parent's
            // recorded owner, which is why directories are visited shallowest first. A parent that
            // was never recorded gives "".
            string OwnerOfParent(string path)
            {
                string parent = Parent(path);
                return parent.Equals("plugins", StringComparison.OrdinalIgnoreCase)
                     ? "" : (c.Owner.TryGetValue(parent, out string o) ? o : "");
            }

            var unowned = new List<string>();
            // Ordering by depth, then by path, settles each parent before its children and makes
            // the result independent of input order.
            foreach (var dir in all.Where(e => e.IsDirectory).OrderBy(e => Depth(e.Path)).ThenBy(e => e.Path, PathComparer))
            {
                string outer = OwnerOfParent(dir.Path);
                if (dir.HasManifest)
                {
                    // A folder with its own manifest is a package unless it is packaging of its
                    // outer package, in which case it is an owned member exactly as if it had no
                    // manifest; nested beyond that, a manifest is a legitimate mod's own content.
                    bool member = outer.Length > 0 && IsPackaging(dir.Path, outer, byPath);
                    if (member)
                    {
                        c.Owner[dir.Path] = outer;
                    }
                    else
                    {
                        c.Packages.Add(dir.Path); c.Owner[dir.Path] = dir.Path; c.OuterOf[dir.Path] = outer;
                    }
                }
                else if (outer.Length == 0 && assemblyDirs.Contains(dir.Path))
                {
                    c.Packages.Add(dir.Path); c.Owner[dir.Path] = dir.Path; c.OuterOf[dir.Path] = "";
                }
                else
                {
                    // Inside a package the folder is a member. Otherwise it waits for the
                    // container or empty check below.
                    c.Owner[dir.Path] = outer;
                    if (outer.Length == 0)
                        unowned.Add(dir.Path);
                }
            }
            // Files take their parent's owner; a file directly under plugins/ has none.
            foreach (var f in all.Where(e => !e.IsDirectory))
                c.Owner[f.Path] = OwnerOfParent(f.Path);

            // An unowned directory above a package is a container; otherwise it is empty, and only
            // the topmost of nested empty directories is recorded.
            var empties = new HashSet<string>(PathComparer);
            foreach (string candidate in unowned)
            {
                // The trailing "/" keeps plugins/Item from matching a package under plugins/Items.
                if (c.Packages.Any(p => p.StartsWith(candidate + "/", StringComparison.OrdinalIgnoreCase)))
                    c.Containers.Add(candidate);
                else
                    empties.Add(candidate);
            }
            foreach (string folder in empties)
            {
                // For nested empties, plugins/A/B is dropped when plugins/A is also empty, and
                // plugins/A stands for both.
                if (!empties.Contains(Parent(folder)))
                    c.Empties.Add(folder);
            }
            return c;
        }

        // An inner directory manifest is a member (stays flat) only when it sits under one of the
        // packaging folder names of its outer package, or when it is the very same mod twice at two
        // levels; a child mod name (Perks/Stinger, Perks/Nines_PO) is the outer mod's own content.
        static bool IsPackaging(string inner, string outer, Dictionary<string, FolderEntry> byPath)
        {
            // Inner always lies below outer here. For outer plugins/X and inner
            // plugins/X/BepInEx/Y, the segment checked is "BepInEx".
            string first = inner.Substring(outer.Length + 1).Split('/')[0];
            if (Packaging.Any(p => p.Equals(first, StringComparison.OrdinalIgnoreCase)))
                return true;
            string innerName = byPath.TryGetValue(inner, out var ie) ? ie.ManifestName : "";
            string outerName = byPath.TryGetValue(outer, out var oe) ? oe.ManifestName : "";
            // An empty inner name never matches, so a manifest without a name can be a member only
            // through a packaging folder name.
            return innerName.Length > 0 && PathComparer.Equals(innerName, outerName);
        }
    }
}
