using System;
using System.Collections.Generic;
using System.Linq;
using ModConfigEnhance.Updating;

namespace ModConfigEnhance.Overview
{
    /// Watches the folders mods sit in under <c>plugins/</c> and turns their changes into
    /// changes to the overview's groups.
    ///
    /// <list type="bullet">
    /// <item>Rename: a folder's name no longer matches its group, the group takes the folder's name.</item>
    /// <item>New folder: packages sit under a folder no group owns yet, a group is made for it.</item>
    /// <item>Move: a package sits in a folder owned by another group, it follows that group.</item>
    /// </list>
    internal static class FolderLayoutWatch
    {
        private static readonly StringComparer Paths = StringComparer.OrdinalIgnoreCase;
        internal const string Root = "plugins";

        public static string Normalize(string path)
        {
            return GroupFolderPlanner.Normalize(path);
        }

        private static string Parent(string path)
        {
            return GroupFolderPlanner.Parent(path);
        }

        private static string Leaf(string path)
        {
            return GroupFolderPlanner.Leaf(path);
        }

        private static int Depth(string path)
        {
            // Depth counts slashes, so plugins is depth 0, plugins/A is depth 1 and plugins/A/B/C
            // is depth 3. This relies on Normalize producing forward slashes.
            return path.Count(c => c == '/');
        }

        private static bool Within(string path, string parent)
        {
            // The appended slash keeps plugins/AB from counting as inside plugins/A.
            return Paths.Equals(path, parent) || path.StartsWith(parent + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// One flat row of the local mod list, the package a mod ships in and its guids.
        internal sealed class Row
        {
            /// Package root starting at <c>plugins/</c>, e.g. <c>plugins/Author-Pack</c>.
            public string PackageRoot = "";
            public List<string> Guids = new List<string>();
            public string Name = "";
            public string GroupId = "";
        }

        internal sealed class Package
        {
            public string Key = "";
            /// Folder the package sits in, e.g. <c>plugins/Author-Pack</c>.
            public string Path = "";
            /// Folder holding the package, folded back to depth three.
            public string Container = "";
            public string Name = "";
            public string GroupId = "";
            public List<string> Guids = new List<string>();
            /// The package's rows sit in more than one group, <see cref="GroupId"/> holds
            /// the most common one.
            public bool Mixed;
        }

        internal sealed class Layout
        {
            /// Packages keyed by the signature of their guids.
            public readonly Dictionary<string, Package> Packages = new Dictionary<string, Package>(StringComparer.Ordinal);
            /// Container folders found under <c>plugins/</c>.
            public readonly HashSet<string> Containers = new HashSet<string>(Paths);
        }

        /// The layout as it was last time: the container of each package and every container.
        [Serializable]
        internal sealed class Snapshot
        {
            public int version = 1;
            public Dictionary<string, string> packages = new Dictionary<string, string>(StringComparer.Ordinal);
            public List<string> containers = new List<string>();
        }

        /// The kind of a detected change.
        internal enum Kind
        {
            /// <summary>A folder's name no longer matches its group, the group takes the folder's name.</summary>
            Rename,
            /// <summary>One or more packages sit under a folder that has no group yet, a group is made for it.</summary>
            NewFolder,
            /// <summary>A package sits in a folder owned by another group and follows it.</summary>
            Move,
        }

        internal sealed class Change
        {
            public Kind Kind;
            /// The group concerned, for a new folder the group of its parent folder.
            public string GroupId = "";
            public string OldName = "";
            public string NewName = "";
            /// The affected container folder.
            public string Folder = "";
            /// Folders a new folder defines, top-down, its own first.
            public List<string> Folders = new List<string>();
            public List<Package> Packages = new List<Package>();
            public string Signature = "";
        }

        internal sealed class ApplyResult
        {
            public int Renamed;
            public int Created;
            public int Moved;
            public readonly List<OverviewGroup> NewGroups = new List<OverviewGroup>();
        }

        internal static readonly string[] UngroupedFolderNames = new[] { "Ungrouped", "未分组", "未分組" };
        private static readonly string[] Packaging = new[] { "plugins", "BepInEx", "patchers" };

        /// Folds a container deeper than depth three back to depth three.
        internal static string Fold(string container)
        {
            string[] parts = container.Split('/');
            // Four parts means depth three. For example, plugins/A/B/C/D becomes plugins/A/B/C.
            return parts.Length <= 4 ? container : string.Join("/", parts.Take(4).ToArray());
        }

        /// True for folders under a top-level folder named Ungrouped in any of its spellings.
        internal static bool IsUngroupedFolder(string container)
        {
            string[] parts = container.Split('/');
            // parts[1] is the folder directly under plugins.
            return parts.Length >= 2 && UngroupedFolderNames.Any(n => n.Equals(parts[1], StringComparison.OrdinalIgnoreCase));
        }

        /// A folder named plugins, BepInEx or patchers is how mods are packed, not content a mod sits in, so what
        /// the mod really sits in is the folder above.
        internal static string PackageFolder(string root)
        {
            while (Depth(root) >= 2 && Packaging.Any(p => p.Equals(Leaf(root), StringComparison.OrdinalIgnoreCase))) root = Parent(root);
            // For example, plugins/Author-Pack/BepInEx/plugins comes back as plugins/Author-Pack.
            // The loop stops at depth one, so plugins/BepInEx is kept.
            return root;
        }

        /// Signature of a set of guids, lower case and trimmed, sorted and de-duplicated,
        /// empty when nothing survives. Identical sets compare equal.
        internal static string KeyOf(IEnumerable<string> guids)
        {
            // For example, " B.x", "a" and "b.X" give "a|b.x". Lower-casing before Distinct makes
            // guids that differ only in case collapse.
            return string.Join("|", guids.Where(g => !string.IsNullOrWhiteSpace(g)).Select(g => g.Trim().ToLowerInvariant()).Distinct(StringComparer.Ordinal).OrderBy(g => g, StringComparer.Ordinal));
        }

        /// Builds the layout from mod rows. A row needs a package root under <c>plugins</c>
        /// that is not left untouched; the folders above each package are inferred from the
        /// rows. Packages whose guid signature is shared by another are dropped.
        internal static Layout Build(IEnumerable<Row> rows)
        {
            Layout layout = new Layout();
            Dictionary<string, List<Row>> byPackage = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);
            foreach (Row row in rows)
            {
                if (row == null) continue;
                string packageRoot = PackageFolder(Normalize(row.PackageRoot));
                // This drops rows outside plugins and rows whose package folder is plugins itself.
                if (!packageRoot.StartsWith("plugins/", StringComparison.OrdinalIgnoreCase)) continue;
                if (GroupFolderPlanner.NeverTouch(packageRoot)) continue;
                // Keys are case-insensitive, so rows whose roots differ only in case share one
                // package.
                if (!byPackage.TryGetValue(packageRoot, out List<Row> list)) byPackage[packageRoot] = list = new List<Row>();
                list.Add(row);
            }

            Dictionary<string, FolderEntry> tree = new Dictionary<string, FolderEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (string package in byPackage.Keys)
            {
                // Only package folders are marked as having a manifest. Their parents are added as
                // bare directories down to depth one, and plugins itself is never added.
                tree[package] = new FolderEntry { Path = package, IsDirectory = true, HasManifest = true };
                for (string parent = Parent(package); Depth(parent) >= 1; parent = Parent(parent))
                    if (!tree.ContainsKey(parent)) tree[parent] = new FolderEntry { Path = parent, IsDirectory = true };
            }

            FolderClassification classification = GroupFolderPlanner.Classify(tree.Values);
            foreach (string container in classification.Containers) layout.Containers.Add(container);

            Dictionary<string, List<Row>> byContainer = new Dictionary<string, List<Row>>(StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, List<Row>> pair in byPackage)
            {
                // A package with no owner, or an empty one, stands as its own owner.
                string owner = classification.Owner.TryGetValue(pair.Key, out string stored) && stored.Length > 0 ? stored : pair.Key;
                // A package whose owner has a non-empty outer folder is left out of the layout.
                if (classification.OuterOf.TryGetValue(owner, out string outer) && outer.Length > 0) continue;
                if (!byContainer.TryGetValue(owner, out List<Row> list)) byContainer[owner] = list = new List<Row>();
                list.AddRange(pair.Value);
            }

            HashSet<string> ambiguous = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, List<Row>> pair in byContainer.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
            {
                List<string> guids = pair.Value.SelectMany(r => r.Guids).Where(g => !string.IsNullOrWhiteSpace(g)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                string key = KeyOf(guids);
                // A package with no usable guid has no key and is skipped.
                if (key.Length == 0) continue;
                string container = Parent(pair.Key);
                // A package sitting directly under plugins has plugins as its container at depth
                // 0, so top-level packages never enter the layout.
                if (Depth(container) < 1) continue;
                // Rows with no group count as the empty group, which can win the majority below.
                // On a tie, the group seen first wins, because GroupBy keeps first-seen order and
                // the sort is stable.
                List<string> groups = pair.Value.Select(r => r.GroupId ?? "").ToList();
                Package package = new Package
                {
                    Key = key,
                    Path = pair.Key,
                    Container = Fold(container),
                    Guids = guids,
                    Name = pair.Value.Select(r => r.Name).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? Leaf(pair.Key),
                    GroupId = groups.GroupBy(g => g).OrderByDescending(g => g.Count()).First().Key,
                    Mixed = groups.Distinct(StringComparer.Ordinal).Count() > 1,
                };
                if (layout.Packages.ContainsKey(key)) ambiguous.Add(key);
                else layout.Packages[key] = package;
            }
            // Removal waits until every package has been seen. Removing on the second sighting
            // would let a third package with the same key be stored again.
            foreach (string key in ambiguous) layout.Packages.Remove(key);
            return layout;
        }

        internal static Snapshot SnapshotOf(Layout layout)
        {
            Snapshot snapshot = new Snapshot();
            foreach (Package package in layout.Packages.Values.OrderBy(p => p.Key, StringComparer.Ordinal))
                snapshot.packages[package.Key] = package.Container;
            snapshot.containers = layout.Containers.OrderBy(c => c, Paths).ToList();
            return snapshot;
        }

        internal static bool SameSnapshot(Snapshot a, Snapshot b)
        {
            // Two missing snapshots are equal. A single missing snapshot never equals one that is
            // present.
            if (a == null || b == null) return a == b;
            if (a.packages.Count != b.packages.Count || a.containers.Count != b.containers.Count) return false;
            foreach (KeyValuePair<string, string> pair in a.packages)
                if (!b.packages.TryGetValue(pair.Key, out string value) || !Paths.Equals(value, pair.Value)) return false;
            return new HashSet<string>(a.containers, Paths).SetEquals(b.containers);
        }

        /// Maps folders up to depth three to groups: first by a group name matching the
        /// folder's leaf, preferring a group under the parent folder's group, then, for
        /// folders holding at least two packages, by the group more than half of them sit
        /// in. <paramref name="named"/> is the set of folders matched by name.
        internal static Dictionary<string, string> Map(Layout layout, IReadOnlyList<OverviewGroup> groups, out HashSet<string> named)
        {
            Dictionary<string, string> map = new Dictionary<string, string>(Paths);
            named = new HashSet<string>(Paths);
            GroupTree tree = new GroupTree(groups);
            // Null groups and groups with empty ids are ignored. When ids repeat, the first group
            // wins.
            Dictionary<string, OverviewGroup> byId = groups.Where(g => g != null && !string.IsNullOrEmpty(g.id)).GroupBy(g => g.id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            // A group maps to at most one folder.
            HashSet<string> taken = new HashSet<string>(StringComparer.Ordinal);

            // Shallow folders are handled first, so a folder's parent is already mapped when the
            // folder looks up its parent's group.
            List<string> listed = layout.Containers.Where(c => Depth(c) <= 3 && !IsUngroupedFolder(c)).OrderBy(Depth).ThenBy(c => c, Paths).ToList();
            foreach (string container in listed)
            {
                // A depth-one folder prefers a top-level group. An unmapped parent yields "?", and
                // the first candidate wins unless some group's parent id is literally "?".
                string parentGroup = Depth(container) <= 1 ? "" : (map.TryGetValue(Parent(container), out string mapped) ? mapped : "?");
                List<OverviewGroup> candidates = byId.Values.Where(g => !taken.Contains(g.id) && Paths.Equals(GroupFolderPlanner.FolderName(g.name), Leaf(container))).ToList();
                OverviewGroup chosen = candidates.FirstOrDefault(g => tree.Parent(g.id) == parentGroup) ?? candidates.FirstOrDefault();
                if (chosen == null) continue;
                map[container] = chosen.id;
                taken.Add(chosen.id);
                named.Add(container);
            }

            // This runs only after every name match is made. A name match therefore always beats a
            // majority, and a majority cannot claim a group already taken by name.
            foreach (string container in listed)
            {
                if (map.ContainsKey(container)) continue;
                List<Package> members = layout.Packages.Values.Where(p => Paths.Equals(p.Container, container)).ToList();
                if (members.Count < 2) continue;
                IGrouping<string, Package> majority = members.Where(p => p.GroupId.Length > 0 && byId.ContainsKey(p.GroupId))
                    .GroupBy(p => p.GroupId).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal).FirstOrDefault();
                // This needs a strict majority of all members. Members with no group or an unknown
                // group still count in the total, so 3 of 5 maps a folder but 2 of 4 does not.
                // Equal counts fall to the lowest group id.
                if (majority != null && majority.Count() * 2 > members.Count && !taken.Contains(majority.Key))
                {
                    map[container] = majority.Key;
                    taken.Add(majority.Key);
                }
            }
            return map;
        }

        /// Follows every folder of the previous snapshot that no longer exists to the folder
        /// now holding more than half of its packages, keyed by the old path.
        private static Dictionary<string, string> RenamedFolders(Snapshot previous, Layout current)
        {
            Dictionary<string, string> renamed = new Dictionary<string, string>(Paths);
            foreach (string old in previous.containers.Where(c => !current.Containers.Contains(c)).OrderBy(Depth))
            {
                // Only packages still present count. Packages that vanished are ignored.
                List<string> arrived = previous.packages.Where(p => Paths.Equals(p.Value, old) && current.Packages.ContainsKey(p.Key))
                    .Select(p => current.Packages[p.Key].Container).ToList();
                if (arrived.Count == 0) continue;
                IGrouping<string, string> place = arrived.GroupBy(c => c, Paths).OrderByDescending(g => g.Count()).First();
                // For example, if 2 of 3 arriving packages sit in plugins/B, plugins/A is followed
                // to plugins/B. A 1-1 split follows nowhere.
                if (place.Count() * 2 > arrived.Count) renamed[old] = place.Key;
            }
            return renamed;
        }

        private static string Translate(string old, Dictionary<string, string> renamed)
        {
            // The longest matching old path wins, so a renamed subfolder overrides its parent's
            // rename. With plugins/A renamed to plugins/B, plugins/A/x becomes plugins/B/x.
            string hit = renamed.Keys.Where(k => Within(old, k)).OrderByDescending(k => k.Length).FirstOrDefault();
            return hit == null ? old : renamed[hit] + old.Substring(hit.Length);
        }

        /// True when there is no previous snapshot, or the package sat in another folder
        /// last time, renamed folders followed.
        private static bool Moved(Package package, Snapshot previous, Dictionary<string, string> renamed)
        {
            // With no snapshot, every package counts as moved. A package absent from the snapshot
            // counts as not moved. The old container is folded so it compares like Container does.
            return previous == null || previous.packages.TryGetValue(package.Key, out string was) && !Paths.Equals(Fold(Translate(was, renamed)), package.Container);
        }

        /// Folder-driven changes against the current map of folders to groups.
        /// Rename: a folder mapped by majority whose group name does not match its leaf,
        /// unless the folder existed last time. New folder: an unmapped folder at the top
        /// or under a mapped one that holds packages, unless it and its subfolders existed
        /// last time and none of its packages moved. Move: a package whose group differs
        /// from its folder's group, or that is mixed, and that moved since last time.
        internal static List<Change> Detect(Layout current, Snapshot previous, IReadOnlyList<OverviewGroup> groups)
        {
            List<Change> list = new List<Change>();
            // With no groups, nothing is detected.
            if (groups == null || groups.Count == 0) return list;
            Dictionary<string, string> map = Map(current, groups, out HashSet<string> named);
            // A first run with no folder mapped proposes nothing.
            if (previous == null && map.Count == 0) return list;
            GroupTree tree = new GroupTree(groups);
            Dictionary<string, OverviewGroup> byId = groups.Where(g => g != null && !string.IsNullOrEmpty(g.id)).GroupBy(g => g.id).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
            HashSet<string> existed = previous == null ? new HashSet<string>(Paths) : new HashSet<string>(previous.containers, Paths);
            Dictionary<string, string> renamed = previous == null ? new Dictionary<string, string>(Paths) : RenamedFolders(previous, current);

            // Only folders mapped by majority can be renamed. Folders matched by name already
            // carry their group's name.
            foreach (KeyValuePair<string, string> pair in map.Where(m => !named.Contains(m.Key)).OrderBy(m => Depth(m.Key)).ThenBy(m => m.Key, Paths))
            {
                if (!byId.TryGetValue(pair.Value, out OverviewGroup group)) continue;
                if (Paths.Equals(GroupFolderPlanner.FolderName(group.name), Leaf(pair.Key))) continue;
                // When a snapshot exists, only folders new since it are renamed. On a first run,
                // every mapped folder qualifies.
                if (previous != null && existed.Contains(pair.Key)) continue;
                list.Add(new Change { Kind = Kind.Rename, GroupId = group.id, OldName = group.name, NewName = Leaf(pair.Key), Folder = pair.Key,
                    Packages = current.Packages.Values.Where(p => Paths.Equals(p.Container, pair.Key)).OrderBy(p => p.Name, Paths).ToList(),
                    Signature = "rename|" + group.id + "|" + pair.Key });
            }

            List<string> candidates = current.Containers.Where(c => Depth(c) <= 3 && !IsUngroupedFolder(c) && !map.ContainsKey(c)).ToList();
            // Only the top of each unmapped subtree becomes a change. That is a depth-one folder
            // or one directly under a mapped folder, and the unmapped folders below it travel in
            // Folders.
            foreach (string top in candidates.Where(c => Depth(c) == 1 || map.ContainsKey(Parent(c))).OrderBy(Depth).ThenBy(c => c, Paths))
            {
                // This includes packages in subfolders of top.
                List<Package> elements = current.Packages.Values.Where(p => Within(p.Container, top)).OrderBy(p => p.Name, Paths).ToList();
                if (elements.Count == 0) continue;
                List<string> folders = candidates.Where(c => Within(c, top)).OrderBy(Depth).ThenBy(c => c, Paths).ToList();
                bool ignorable = previous != null && existed.Contains(top) && folders.All(existed.Contains) && !elements.Any(p => Moved(p, previous, renamed));
                if (ignorable) continue;
                // The filter above guarantees the parent is mapped.
                string parent = Depth(top) <= 1 ? "" : map[Parent(top)];
                list.Add(new Change { Kind = Kind.NewFolder, GroupId = parent, NewName = Leaf(top), Folder = top, Folders = folders, Packages = elements,
                    Signature = "new|" + top + "|" + string.Join(",", elements.Select(m => m.Key)) });
            }

            foreach (Package package in current.Packages.Values.OrderBy(p => p.Name, Paths))
            {
                // Packages in unmapped folders never produce a move.
                if (!map.TryGetValue(package.Container, out string expected)) continue;
                // A mixed package is proposed even when its majority group already matches, so
                // that all its rows end in the folder's group.
                if (Paths.Equals(package.GroupId, expected) && !package.Mixed) continue;
                if (!Moved(package, previous, renamed)) continue;
                list.Add(new Change { Kind = Kind.Move, GroupId = expected, OldName = byId.TryGetValue(package.GroupId, out OverviewGroup from) ? from.name : "", NewName = byId.TryGetValue(expected, out OverviewGroup to) ? to.name : "", Folder = package.Container,
                    Packages = new List<Package> { package }, Signature = "move|" + package.Key + "|" + package.Container });
            }
            return list;
        }

        /// New folders are created top down, each one under the group its parent folder just
        /// got, and their packages go to the deepest new group over them; past depth three a
        /// folder takes its parent's group instead. Renames and moves are applied after.
        internal static ApplyResult Apply(IEnumerable<Change> chosen, List<OverviewGroup> groups, Func<string, OverviewModRule> rule, Func<string> newId = null)
        {
            // The default id is a new guid as 32 hex digits.
            if (newId == null) newId = () => Guid.NewGuid().ToString("N");
            void Assign(Package package, string groupId) { foreach (string guid in package.Guids) rule(guid).groupId = groupId; }
            ApplyResult result = new ApplyResult();
            // The changes are listed once because they are walked three times.
            List<Change> all = chosen.ToList();
            foreach (Change change in all.Where(c => c.Kind == Kind.NewFolder))
            {
                // Each change starts with no made folders. Its top folder hangs under
                // change.GroupId, and a subfolder whose parent was not made here does too.
                Dictionary<string, string> made = new Dictionary<string, string>(Paths);
                // Shallow folders first, so a folder's parent group exists before the folder's own
                // group is made.
                foreach (string folder in change.Folders.OrderBy(Depth).ThenBy(f => f, Paths))
                {
                    string parent = Paths.Equals(folder, change.Folder) ? change.GroupId : (made.TryGetValue(Parent(folder), out string p) ? p : change.GroupId);
                    // The tree is rebuilt on each pass because groups grows inside this loop.
                    GroupTree tree = new GroupTree(groups);
                    // A parent group that no longer exists sends the new group to the top level.
                    if (parent.Length > 0 && !tree.Contains(parent)) parent = "";
                    // If the new group would sit deeper than three levels, counting a top-level
                    // group as one, no group is made. The folder reuses its parent's group, and
                    // its packages land there.
                    if ((parent.Length == 0 ? 1 : tree.Depth(parent) + 1) > GroupTree.MaxDepth) { made[folder] = parent; continue; }
                    List<OverviewGroup> siblings = groups.Where(g => (tree.Contains(g.id) ? tree.Parent(g.id) : "") == parent).ToList();
                    // The new group is placed after its siblings, or at 0 when it has none.
                    OverviewGroup created = new OverviewGroup { id = newId(), name = Leaf(folder), parentId = parent, order = siblings.Count == 0 ? 0 : siblings.Max(g => g.order) + 1,
                        color = parent.Length == 0 ? GroupPalette.NextTopColor(tree.Roots.Select(g => g.color)) : GroupPalette.NextChildColor(tree.Get(parent)?.color, siblings.Select(g => g.color)) };
                    groups.Add(created);
                    result.NewGroups.Add(created);
                    result.Created++;
                    made[folder] = created.id;
                }
                foreach (Package package in change.Packages)
                {
                    // The package goes to the deepest made folder holding its container. A package
                    // outside all of them is left alone.
                    string owner = made.Keys.Where(f => Within(package.Container, f)).OrderByDescending(f => f.Length).FirstOrDefault();
                    if (owner == null) continue;
                    Assign(package, made[owner]);
                    result.Moved++;
                }
            }
            foreach (Change change in all.Where(c => c.Kind == Kind.Rename))
            {
                OverviewGroup group = groups.FirstOrDefault(g => g.id == change.GroupId);
                // A rename whose group is gone, or whose name is empty, is skipped.
                if (group == null || change.NewName.Length == 0) continue;
                group.name = change.NewName;
                result.Renamed++;
            }
            foreach (Change change in all.Where(c => c.Kind == Kind.Move))
            {
                // A move to a group that no longer exists is skipped.
                if (!groups.Any(g => g.id == change.GroupId)) continue;
                foreach (Package package in change.Packages)
                {
                    Assign(package, change.GroupId);
                    result.Moved++;
                }
            }
            return result;
        }
    }
}
