/*
 * Moves a mod pack's player data from the keys it used to have to the key it has now, starting
 * from a root folder. Migrate reads the pack list files in the groups folder, decides which list
 * owns each key, and follows each list's previous keys to map earlier keys onto current ones. For
 * each current key, MergeGroups folds the old keys' group files into the new groups. Old groups
 * with no successor are kept as player groups, and parent links are fixed, with files marked Dirty
 * or Remove along the way. Migrate then writes the dirty files through Write before deleting the
 * removed ones, deletes the old lists, and passes each retired key to RetireFiles and
 * ForgetSnapshotStamps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ModConfigEnhance.Overview {

    /// <summary>Carries the player's groups, words and combos over from a pack's old keys to the key it has now.</summary>
    internal static class PackRenames {

        /// <summary>
        /// Names the subfolder of the root holding group files and pack lists; the same text is
        /// also read as the property listing a pack's group ids.
        /// </summary>
        private const string GroupsFolder = "groups";
        /// <summary>
        /// Files whose names start with this prefix are read as pack lists; other files starting
        /// with an underscore are skipped as groups too.
        /// </summary>
        private const string PackListPrefix = "_pack-";
        private const string ComboPrefix = "gamepad-combos.pack-";
        private const string SnapshotFile = "folder-layout-player.json";

        /// <summary>Where the files of a retired pack key are moved to.</summary>
        internal const string RetiredFolder = "cache" + "/retired-packs";

        /// <summary>What one run of the migration changed.</summary>
        internal sealed class Result {
            /// <summary>The old keys that now belong to another pack.</summary>
            internal readonly List<string> Retired = new List<string>();
            /// <summary>One line per change, to show the player.</summary>
            internal readonly List<string> Actions = new List<string>();
        }

        /// <summary>
        /// Pack keys are compared ignoring case everywhere; group ids are compared ordinally.
        /// </summary>
        private static readonly StringComparer Ci = StringComparer.OrdinalIgnoreCase;

        /// <summary>What a pack list file keeps.</summary>
        private sealed class PackList {
            internal string Key = "";
            internal string Path = "";
            /// <summary>
            /// Last write time in UTC. It settles which of two lists with the same key wins, and
            /// which list goes first when rename chains meet.
            /// </summary>
            internal DateTime Modified;
            /// <summary>
            /// Earlier keys, trimmed, non-empty, without the list's own key, and distinct ignoring
            /// case.
            /// </summary>
            internal List<string> Previous = new List<string>();
            /// <summary>
            /// Empty when the list names no groups; MergeGroups then treats none of the current
            /// pack's groups as stale.
            /// </summary>
            internal HashSet<string> Groups = new HashSet<string>(System.StringComparer.Ordinal);
        }

        /// <summary>One group file, kept whole so any part of it can change without rewriting the rest.</summary>
        private sealed class GroupFile {
            internal string Path = "";
            internal JObject Json = new JObject();
            /// <summary>Whether the file has to be written back at all.</summary>
            internal bool Dirty;
            /// <summary>Whether the file goes away once every other change to it has been made.</summary>
            internal bool Remove;

            /// <summary>
            /// Missing values read as empty strings and are trimmed, so these never return null.
            /// </summary>
            internal string Id => ((string)Json["id"] ?? "").Trim();
            internal string Pack => ((string)Json["pack"] ?? "").Trim();
            internal string Name => ((string)Json["name"] ?? "").Trim();

            internal string ParentId {
                get { return ((string)Json["parentId"] ?? "").Trim(); }
                // Dirty is only set when the value really changes; an empty value means the group
                // has no parent.
                set { if (ParentId != value) { Json["parentId"] = value; Dirty = true; } }
            }

            internal JArray Mods {
                get {
                    // Reading Mods when the property is missing or not an array puts an empty
                    // array into Json without marking the file Dirty.
                    if (!(Json["mods"] is JArray mods))
                        Json["mods"] = mods = new JArray();
                    return mods;
                }
            }

            internal System.Collections.Generic.IEnumerable<string> ModIds {
                get {
                    // Entries that are not objects, or whose id is blank, are left out.
                    return Mods.OfType<JObject>().Select(delegate(JObject match) {
                        return ((string)match["id"] ?? "").Trim();
                    }).Where(delegate(string match) {
                        return match.Length > 0;
                    });
                }
            }
        }

        internal static Result Migrate(string root)
        {
            var result = new Result();
            var groups = Path.Combine(root, GroupsFolder);
            // No groups folder means nothing to migrate; the Result comes back empty.
            if (!Directory.Exists(groups)) return result;

            string[] jsonFiles;
            try { jsonFiles = Directory.GetFiles(groups, "*.json"); } catch (Exception) { return result; }

            var packs = jsonFiles.Where(delegate(string file) {
                return Path.GetFileName(file).StartsWith(PackListPrefix, StringComparison.OrdinalIgnoreCase);
            }).Select(ReadList).Where(delegate(PackList list) {
                return list != null;
            }).ToList();
            // If no list names an earlier key, there is nothing to rename.
            if (!packs.Any(delegate(PackList list) { return list.Previous.Count > 0; })) return result;

            // Two lists can claim one pack; the one written last keeps it.
            var current = packs.GroupBy(delegate(PackList list) { return list.Key; }, Ci)
                .ToDictionary(delegate(IGrouping<string, PackList> group) { return group.Key; },
                    delegate(IGrouping<string, PackList> group) {
                        return group.OrderByDescending(delegate(PackList list) { return list.Modified; }).First();
                    }, Ci);

            // Which current key every earlier key now belongs to, following the chain of previous keys.
            var owners = new HashSet<string>(Ci);
            var renamedTo = new Dictionary<string, string>(Ci);
            // Newest lists go first, with ties broken by key, so when two chains meet the newer
            // list claims the shared keys. For example, with c (previous b) newer than b (previous
            // a), both b and a map to c. If b were newer, b would own a and c's chain would stop
            // at b.
            foreach (var list in current.Values.OrderByDescending(delegate(PackList list) { return list.Modified; })
                         .ThenBy(delegate(PackList list) { return list.Key; }, System.StringComparer.Ordinal)) {
                // This key was already taken as an earlier key of a newer list, so it doesn't
                // become an owner.
                if (renamedTo.ContainsKey(list.Key)) continue;
                owners.Add(list.Key);
                var queue = new Queue<string>(list.Previous);
                while (queue.Count > 0) {
                    var at = queue.Dequeue();
                    // Owners are never absorbed. Keys already mapped are skipped, which also stops
                    // cycles among previous keys.
                    if (at.Length == 0 || owners.Contains(at) || renamedTo.ContainsKey(at)) continue;
                    renamedTo[at] = list.Key;
                    // The earlier key also has a list of its own, so its own earlier keys move to
                    // the same owner.
                    if (current.TryGetValue(at, out PackList reached))
                        foreach (var earlier in reached.Previous) queue.Enqueue(earlier);
                }
            }
            // Retired is filled even when the map turns out to be empty.
            result.Retired.AddRange(renamedTo.Keys.OrderBy(delegate(string key) { return key; }, System.StringComparer.Ordinal));
            if (renamedTo.Count == 0) return result;

            // Names starting with an underscore, such as pack lists, are not group files. Groups
            // without an id are ignored.
            var all = jsonFiles.Where(delegate(string file) {
                return !Path.GetFileName(file).StartsWith("_", StringComparison.Ordinal);
            }).Select(ReadGroup).Where(delegate(GroupFile match) {
                return match != null && match.Id.Length > 0;
            }).ToList();
            // One merge runs per current key, with all the old keys that resolved to it.
            foreach (var gathered in renamedTo.GroupBy(delegate(KeyValuePair<string, string> member) { return member.Value; }, Ci))
                MergeGroups(gathered.Key, current[gathered.Key].Groups,
                    new HashSet<string>(gathered.Select(delegate(KeyValuePair<string, string> member) { return member.Key; }), Ci), all, result);

            // Files about to be deleted are not written, even if they were marked Dirty.
            foreach (var file in all.Where(delegate(GroupFile match) { return match.Dirty && !match.Remove; }))
                Write(file.Path, file.Json.ToString(Formatting.Indented));
            // Deleted only once every file that is kept has been written out.
            var kept = new HashSet<string>(all.Where(delegate(GroupFile match) { return !match.Remove; })
                .Select(delegate(GroupFile match) { return Path.GetFullPath(match.Path); }), Ci);
            foreach (var file in all.Where(delegate(GroupFile match) {
                return match.Remove && !kept.Contains(Path.GetFullPath(match.Path));
            })) File.Delete(file.Path);

            // A retired key that still had its own list file loses that file. Its combos and
            // language files are moved out in either case.
            foreach (var member in renamedTo) {
                if (current.TryGetValue(member.Key, out PackList list) && File.Exists(list.Path)) {
                    File.Delete(list.Path);
                    result.Actions.Add("删除旧分组清单 " + Path.GetFileName(list.Path) + "（已改名为 " + member.Value + "）");
                }
                RetireFiles(root, member.Key, result);
            }
            ForgetSnapshotStamps(root, renamedTo.Keys, result);
            return result;
        }

        /// <param name="current">The key this pack is known by now.</param>
        /// <param name="currentList">The group ids the current pack list names as its own.</param>
        /// <param name="olds">Every key it was known by before.</param>
        /// <param name="all">Every group file.</param>
        private static void MergeGroups(string current, ISet<string> currentList, ISet<string> olds, List<GroupFile> all, Result result)
        {
            // Besides groups under an old key, groups under the current key count as old when the
            // current list names its groups but not this one. For example, with the list naming
            // only g1, a current-key group g2 is merged like an old one.
            var old = all.Where(delegate(GroupFile match) {
                return olds.Contains(match.Pack)
                    || match.Pack.Equals(current, StringComparison.OrdinalIgnoreCase) && currentList.Count > 0 && !currentList.Contains(match.Id);
            }).ToList();
            if (old.Count == 0) return;

            var oldSet = new HashSet<GroupFile>(old);
            // The current pack's own groups; only these can take in an old group.
            var fresh = all.Where(delegate(GroupFile match) {
                return match.Pack.Equals(current, StringComparison.OrdinalIgnoreCase) && !oldSet.Contains(match);
            }).ToList();
            var others = all.Except(old).ToList();
            // Mod ids already held by any group outside the old set, fresh ones included. These
            // are not carried over again.
            var claimed = new HashSet<string>(others.SelectMany(delegate(GroupFile match) { return match.ModIds; }), Ci);
            var oldIds = new HashSet<string>(old.Select(delegate(GroupFile match) { return match.Id; }), System.StringComparer.Ordinal);
            var matched = new Dictionary<string, GroupFile>(System.StringComparer.Ordinal);
            var taken = new HashSet<GroupFile>();

            // An old group goes into the new group with the same id, failing that into one with the same name.
            foreach (var group in old) {
                var successor = fresh.FirstOrDefault(delegate(GroupFile now) {
                    return !taken.Contains(now) && now.Id == group.Id;
                });
                if (successor != null) {
                    matched[group.Id] = successor;
                    taken.Add(successor);
                }
            }
            // The name pass only looks at old groups the id pass left unmatched. Because of taken,
            // each fresh group receives at most one old group.
            foreach (var group in old.Where(delegate(GroupFile match) { return !matched.ContainsKey(match.Id); })) {
                var successor = fresh.FirstOrDefault(delegate(GroupFile now) {
                    return !taken.Contains(now) && now.Name.Length > 0 && now.Name.Equals(group.Name, StringComparison.OrdinalIgnoreCase);
                });
                if (successor != null) {
                    matched[group.Id] = successor;
                    taken.Add(successor);
                }
            }

            // The mods an old group still has to hand on: none another group already holds, each only once.
            var need = new Dictionary<string, List<JObject>>(System.StringComparer.Ordinal);
            // Shared across all old groups, so a mod listed in two of them goes with the first one
            // in list order.
            var seen = new HashSet<string>(Ci);
            foreach (var group in old)
                need[group.Id] = group.Mods.OfType<JObject>().Where(delegate(JObject member) {
                    var modId = ((string)member["id"] ?? "").Trim();
                    return modId.Length > 0 && !claimed.Contains(modId) && seen.Add(modId);
                }).ToList();

            var converted = new HashSet<string>(System.StringComparer.Ordinal);
            // An unmatched old group survives as a player group if it still has mods to hand on,
            // or if a player group outside the old set names it as its parent.
            foreach (var group in old.Where(delegate(GroupFile match) { return !matched.ContainsKey(match.Id); }))
                if (need[group.Id].Count > 0 || all.Any(delegate(GroupFile child) {
                    return child.Pack.Length == 0 && !oldIds.Contains(child.Id) && child.ParentId == group.Id;
                }))
                    converted.Add(group.Id);

            // A kept group keeps its old parents too.
            var changed = true;
            // Repeats until a pass adds nothing, so a whole chain of unmatched old ancestors above
            // a kept group is kept. Each pass climbs at least one level.
            while (changed) {
                changed = false;
                foreach (var group in old.Where(delegate(GroupFile match) { return converted.Contains(match.Id); }).ToList())
                    if (oldIds.Contains(group.ParentId) && !matched.ContainsKey(group.ParentId) && converted.Add(group.ParentId))
                        changed = true;
            }

            // Maps a parent id: ids outside the old set stay as they are, matched ids turn into
            // their successor's id, kept ids stay, and removed ids become empty, meaning no
            // parent.
            Func<string, string> keep = delegate(string id) {
                if (!oldIds.Contains(id)) return id;
                if (matched.TryGetValue(id, out GroupFile into)) return into.Id;
                return converted.Contains(id) ? id : "";
            };

            foreach (var group in old) {
                var pack = group.Pack;
                if (matched.TryGetValue(group.Id, out GroupFile into)) {
                    // New mods get orders after the highest existing one. For orders 0, 1, 4, two
                    // moved mods get 5 and 6; an empty group starts at 0.
                    var order = into.Mods.OfType<JObject>().Select(delegate(JObject member) {
                        return ((int?)member["order"]).GetValueOrDefault();
                    }).DefaultIfEmpty(-1).Max();
                    foreach (var move in need[group.Id])
                        into.Mods.Add(new JObject { ["id"] = move["id"], ["order"] = ++order });
                    if (need[group.Id].Count > 0) into.Dirty = true;
                    group.Remove = true;
                    result.Actions.Add($"旧分组「{group.Name}」（{pack}）并入新分组「{into.Name}」，带过去 {need[group.Id].Count} 个模组");
                } else if (converted.Contains(group.Id)) {
                    // Clearing the pack turns the group into a player group. Its mods are narrowed
                    // to the ones it still had to hand on.
                    group.Json["pack"] = "";
                    group.Json["mods"] = new JArray(need[group.Id].Select(delegate(JObject match) { return match.DeepClone(); }));
                    group.ParentId = keep(group.ParentId);
                    group.Dirty = true;
                    result.Actions.Add($"旧分组「{group.Name}」（{pack}）新包里没有，留作玩家分组（{need[group.Id].Count} 个模组）");
                } else {
                    group.Remove = true;
                    result.Actions.Add($"删除旧分组「{group.Name}」（{pack}，模组都已在新包的分组里）");
                }
            }

            // A group whose parent was one of these now answers to the group that took its place, or to none.
            foreach (var match in all.Where(delegate(GroupFile match) {
                // Old groups that end up merged or removed are left out; only groups that remain
                // get their parents remapped.
                return !oldSet.Contains(match) || converted.Contains(match.Id);
            }))
                if (oldIds.Contains(match.ParentId)) match.ParentId = keep(match.ParentId);
        }

        /// <summary>Moves the combos and words of an old key out of the way.</summary>
        private static void RetireFiles(string root, string key, Result result)
        {
            // Files may carry either the raw key or its SafeName form, so both are matched,
            // ignoring case.
            var names = new HashSet<string>(new[] { key, LanguagePackFiles.SafeName(key) }, Ci);
            var target = Path.Combine(root, RetiredFolder.Replace('/', Path.DirectorySeparatorChar), LanguagePackFiles.SafeName(key));
            var moves = new List<(string From, string To)>();
            try {
                // Combo files carry the key right after the prefix, so the rest of the file name
                // is compared whole.
                foreach (var file in Directory.Exists(root) ? Directory.GetFiles(root, ComboPrefix + "*.json") : Array.Empty<string>()) {
                    var name = Path.GetFileNameWithoutExtension(file).Substring(ComboPrefix.Length);
                    if (names.Contains(name))
                        moves.Add((file, Path.Combine(target, Path.GetFileName(file))));
                }
                var language = Path.Combine(root, "language");
                foreach (var file in Directory.Exists(language) ? Directory.GetFiles(language, "*.txt") : Array.Empty<string>()) {
                    var suffix = LanguagePackFiles.Suffix(file);
                    // Language files for which Suffix gives null are skipped.
                    if (suffix != null && names.Contains(suffix))
                        moves.Add((file, Path.Combine(target, "language", Path.GetFileName(file))));
                }
            } catch (Exception) { return; }

            foreach (var move in moves) {
                Directory.CreateDirectory(Path.GetDirectoryName(move.To));
                // A file already waiting under the same name is kept, and the new one gets a
                // local-time stamp appended instead.
                var to = File.Exists(move.To) ? move.To + "." + DateTime.Now.ToString("yyyyMMdd_HHmmss") : move.To;
                File.Move(move.From, to);
                result.Actions.Add("移走旧包文件 " + Path.GetFileName(move.From) + " → cache/retired-packs/" + LanguagePackFiles.SafeName(key) + "/");
            }
        }

        /// <summary>Drops the old keys from the folder snapshot.</summary>
        private static void ForgetSnapshotStamps(string root, IEnumerable<string> keys, Result result)
        {
            var file = Path.Combine(root, SnapshotFile);
            if (!File.Exists(file)) return;
            JObject json;
            try {
                // A leading byte order mark is trimmed before parsing; a missing or unreadable
                // snapshot is left alone.
                json = JObject.Parse(File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF'));
            } catch (Exception) { return; }
            if (!(json["packs"] is JObject packs)) return;

            // Names are compared to the retired keys ignoring case. The file is only rewritten if
            // at least one entry goes.
            var stale = packs.Properties().Where(delegate(JProperty member) {
                return keys.Contains(member.Name, Ci);
            }).ToList();
            if (stale.Count == 0) return;
            foreach (var member in stale) member.Remove();
            Write(file, json.ToString(Formatting.Indented));
            result.Actions.Add("文件夹提醒快照去掉旧包 " + string.Join("、", stale.Select(delegate(JProperty member) { return member.Name; })));
        }

        private static PackList ReadList(string file)
        {
            try {
                // Only a JSON object with a non-blank pack key counts as a list. Unreadable or
                // malformed files give null and are dropped by the caller.
                if (!(JToken.Parse(File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF')) is JObject json))
                    return null;
                var key = ((string)json["pack"] ?? "").Trim();
                if (key.Length == 0) return null;
                return new PackList {
                    Key = key,
                    Groups = json[GroupsFolder] is JArray names
                        ? new HashSet<string>(names.Values<string>().Select(delegate(string match) { return (match ?? "").Trim(); })
                            .Where(delegate(string match) { return match.Length > 0; }), System.StringComparer.Ordinal)
                        : new HashSet<string>(System.StringComparer.Ordinal),
                    Previous = json["previousKeys"] is JArray previous
                        ? previous.Values<string>().Select(delegate(string match) { return (match ?? "").Trim(); })
                            .Where(delegate(string match) { return match.Length > 0 && !match.Equals(key, StringComparison.OrdinalIgnoreCase); })
                            .Distinct(Ci).ToList()
                        : new List<string>(),
                    Path = file,
                    Modified = File.GetLastWriteTimeUtc(file),
                };
            } catch (Exception) { return null; }
        }

        /// <summary>
        /// Any readable JSON object is kept here; Migrate later drops the ones without an id.
        /// </summary>
        private static GroupFile ReadGroup(string file)
        {
            try {
                return JToken.Parse(File.ReadAllText(file, Encoding.UTF8).TrimStart('\uFEFF')) is JObject json
                    ? new GroupFile { Path = file, Json = json } : null;
            } catch (Exception) { return null; }
        }

        private static void Write(string file, string content)
        {
            // The content goes first to a side file, written as UTF-8 without a byte order mark.
            // The target is only touched by the final replace or move, so a failed text write
            // leaves it as it was.
            var temporary = file + ".mce-tmp";
            File.WriteAllText(temporary, content, new UTF8Encoding(false));
            if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
        }
    }
}
