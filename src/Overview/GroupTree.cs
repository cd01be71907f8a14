/*
 * Builds a read-only tree from a flat list of groups and answers structural queries about it,
 * while static helpers edit the list's parentId and order fields in place. The constructor keeps
 * the first group for each non-empty id and resolves each group's effective parent. It then
 * buckets groups under their parents, sorts each level and walks depth-first from the roots to
 * record flat order, positions, depths and subtree ends. Every query reads only these maps, so a
 * tree goes stale once the list changes. Each static helper that reads or edits levels therefore
 * builds a fresh tree from the list first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ModConfigEnhance.Overview
{
    // Derived tree over a group list: walking order is depth-first in
    // (order, id), so siblings keep their relative order whatever the
    // list order is. Nothing here touches storage.
    internal sealed class GroupTree
    {
        // Depth starts at 1 for top-level groups; no group sits deeper
        // than MaxDepth.
        internal const int MaxDepth = 3;

        /// <summary>
        /// Top-level groups, sorted by (order, id); this includes groups whose parent link was
        /// dropped by EffectiveParent.
        /// </summary>
        internal IReadOnlyList<OverviewGroup> Roots { get { return _roots; } }

        /// <summary>
        /// Every kept group in pre-order: each group is followed by its whole subtree before its
        /// next sibling, so a subtree occupies one contiguous index range.
        /// </summary>
        internal IReadOnlyList<OverviewGroup> Flat { get { return _flat; } }

        /// <summary>
        /// One ordinal comparer shared by every map and the tie-break in Sort, so ids differing
        /// only in case or culture stay distinct.
        /// </summary>
        private static readonly StringComparer Ids = StringComparer.Ordinal;

        /// <summary>
        /// The first group seen for each id; later duplicates, nulls and empty ids are ignored by
        /// every query.
        /// </summary>
        private readonly Dictionary<string, OverviewGroup> _byId = new Dictionary<string, OverviewGroup>(Ids);
        /// <summary>
        /// Effective parent id for every kept group, "" for the top level; it can differ from the
        /// group's own parentId.
        /// </summary>
        private readonly Dictionary<string, string> _parent = new Dictionary<string, string>(Ids);
        /// <summary>
        /// Sorted child lists keyed by parent id; a group with no children has no entry.
        /// </summary>
        private readonly Dictionary<string, List<OverviewGroup>> _children = new Dictionary<string, List<OverviewGroup>>(Ids);
        private readonly List<OverviewGroup> _roots = new List<OverviewGroup>();
        private readonly List<OverviewGroup> _flat = new List<OverviewGroup>();
        /// <summary>
        /// Index into _flat, set during Walk.
        /// </summary>
        private readonly Dictionary<string, int> _position = new Dictionary<string, int>(Ids);
        /// <summary>
        /// 1 for a root, parent's depth plus one below it.
        /// </summary>
        private readonly Dictionary<string, int> _depth = new Dictionary<string, int>(Ids);
        /// <summary>
        /// Index in _flat of the last member of the group's subtree. For roots A (children A1, A2)
        /// and B, Flat is A, A1, A2, B, so A's position is 0 and its end is 2.
        /// </summary>
        private readonly Dictionary<string, int> _end = new Dictionary<string, int>(Ids);

        internal GroupTree(IEnumerable<OverviewGroup> groups)
        {
            // The first occurrence of an id wins, so the list order decides which of two same-id
            // groups is kept.
            foreach (OverviewGroup group in groups)
            {
                if (group != null && !string.IsNullOrEmpty(group.id) && !_byId.ContainsKey(group.id))
                {
                    _byId.Add(group.id, group);
                }
            }

            // Runs after _byId is complete because EffectiveParent checks ancestors against the
            // whole set.
            foreach (OverviewGroup group in _byId.Values)
            {
                _parent[group.id] = EffectiveParent(group);
            }

            // Every group lands in exactly one place: the roots list or one parent's child list.
            foreach (OverviewGroup group in _byId.Values)
            {
                string parent = _parent[group.id];
                if (parent.Length == 0)
                {
                    _roots.Add(group);
                    continue;
                }

                List<OverviewGroup> siblings;
                if (!_children.TryGetValue(parent, out siblings))
                {
                    siblings = new List<OverviewGroup>();
                    _children[parent] = siblings;
                }

                siblings.Add(group);
            }

            // Sorting every level makes the walk independent of the order in which groups were
            // enumerated.
            Sort(_roots);
            foreach (List<OverviewGroup> siblings in _children.Values)
            {
                Sort(siblings);
            }

            foreach (OverviewGroup root in _roots)
            {
                // Walking starts at depth 1; EffectiveParent has already capped chains, so
                // recursion never goes deeper than MaxDepth.
                Walk(root, 1);
            }
        }

        /// <summary>
        /// Orders by order first, then by id, so equal orders still yield one stable sequence.
        /// </summary>
        private static void Sort(List<OverviewGroup> list)
        {
            list.Sort(delegate(OverviewGroup a, OverviewGroup b)
            {
                return a.order != b.order ? a.order.CompareTo(b.order) : Ids.Compare(a.id, b.id);
            });
        }

        /// <summary>
        /// Records the position before recursing and the end after, so the group's subtree spans
        /// _position to _end inclusive.
        /// </summary>
        private void Walk(OverviewGroup group, int depth)
        {
            _position[group.id] = _flat.Count;
            _depth[group.id] = depth;
            _flat.Add(group);
            List<OverviewGroup> children;
            if (_children.TryGetValue(group.id, out children))
            {
                foreach (OverviewGroup child in children)
                {
                    Walk(child, depth + 1);
                }
            }
            _end[group.id] = _flat.Count - 1;
        }

        // A dangling parentId or one that would push the group past the
        // depth cap leaves the group visible at the top level.
        private string EffectiveParent(OverviewGroup group)
        {
            // A group naming itself, nothing or an unknown id becomes a root.
            string parentId = group.parentId ?? "";
            if (parentId.Length == 0 || parentId == group.id || !_byId.ContainsKey(parentId))
            {
                return "";
            }

            // The walk climbs raw parentId links, counting levels. For C under B under root A it
            // reaches depth 3 and keeps B; a fourth level gives depth 4 > 3, so that group is
            // placed at the top level instead.
            HashSet<string> seen = new HashSet<string>(Ids) { group.id };
            int depth = 1;
            string cursor = parentId;
            while (cursor.Length > 0)
            {
                OverviewGroup current;
                // Revisiting an id means the chain loops; each group on a loop climbs back to
                // itself and so becomes a root.
                if (!seen.Add(cursor) || !_byId.TryGetValue(cursor, out current))
                {
                    return "";
                }
                depth += 1;
                if (depth > MaxDepth)
                {
                    return "";
                }
                cursor = current.parentId ?? "";
                // An ancestor with a dangling parent ends the climb as if it were a root, which
                // matches its own effective parent.
                if (cursor.Length > 0 && !_byId.ContainsKey(cursor))
                {
                    cursor = "";
                }
            }

            return parentId;
        }

        internal bool Contains(string id) { return _byId.ContainsKey(id); }

        internal OverviewGroup Get(string id)
        {
            OverviewGroup group;
            // A null id is looked up as "", which no group has, so it yields null.
            return _byId.TryGetValue(id ?? "", out group) ? group : null;
        }

        internal string Parent(string id)
        {
            string parent;
            // Returns "" both for a root and for an unknown id.
            return _parent.TryGetValue(id ?? "", out parent) ? parent : "";
        }

        internal IReadOnlyList<OverviewGroup> Children(string id)
        {
            List<OverviewGroup> children;
            // An unknown or leaf id gets a shared empty array instead of null.
            return _children.TryGetValue(id ?? "", out children) ? (IReadOnlyList<OverviewGroup>)children : Array.Empty<OverviewGroup>();
        }

        internal int Depth(string id)
        {
            int depth;
            // 0 means the id is not in the tree.
            return _depth.TryGetValue(id ?? "", out depth) ? depth : 0;
        }

        internal int Position(string id)
        {
            int position;
            // Unknown ids get int.MaxValue, so they sort after every known group.
            return _position.TryGetValue(id ?? "", out position) ? position : int.MaxValue;
        }

        /// <summary>
        /// Root-first path ending at the group itself, built from effective parents, so it always
        /// ends; an unknown id gives an empty list.
        /// </summary>
        internal List<OverviewGroup> Chain(string id)
        {
            List<OverviewGroup> chain = new List<OverviewGroup>();
            string cursor = id ?? "";
            while (cursor.Length > 0 && _byId.TryGetValue(cursor, out OverviewGroup group))
            {
                chain.Insert(0, group);
                cursor = Parent(cursor);
            }

            return chain;
        }

        internal List<OverviewGroup> Ancestors(string id)
        {
            // Drops the last entry, the group itself, leaving only strict ancestors.
            List<OverviewGroup> chain = Chain(id);
            if (chain.Count > 0)
            {
                chain.RemoveAt(chain.Count - 1);
            }

            return chain;
        }

        /// <summary>
        /// Joins names root-first, e.g. "Root › Mid › Leaf"; an unknown id gives "".
        /// </summary>
        internal string Path(string id, string separator = " › ") { return string.Join(separator, Chain(id).Select(g => g.name)); }

        // The group plus every descendant.
        internal HashSet<string> Subtree(string id)
        {
            // An unknown id returns an empty set rather than failing.
            HashSet<string> result = new HashSet<string>(Ids);
            if (!_byId.ContainsKey(id ?? ""))
            {
                return result;
            }

            Stack<string> todo = new Stack<string>();
            todo.Push(id);
            while (todo.Count > 0)
            {
                string current = todo.Pop();
                // The Add check skips any id already collected.
                if (result.Add(current))
                {
                    foreach (OverviewGroup child in Children(current))
                    {
                        todo.Push(child.id);
                    }
                }
            }

            return result;
        }

        // Levels from the group down to its deepest descendant, itself at
        // least one.
        internal int Height(string id)
        {
            // Stays 0 for an unknown id because its subtree is empty. For a top-level group whose
            // deepest descendant sits at depth 3, the result is 3 - 1 + 1 = 3.
            int height = 0;
            foreach (string member in Subtree(id))
            {
                height = Math.Max(height, Depth(member) - Depth(id) + 1);
            }

            return height;
        }

        // Whether `parent` ("" for the top level) may receive `child`: no
        // cycle and the subtree still fits under the depth cap.
        internal bool CanAttach(string child, string parent, out string reason)
        {
            // On success reason stays ""; otherwise it is "missing", "cycle" or "depth".
            reason = "";
            if (!_byId.ContainsKey(child ?? ""))
            {
                reason = "missing";
                return false;
            }

            // Null or "" targets the top level, which any existing group may join.
            if (string.IsNullOrEmpty(parent))
            {
                return true;
            }

            if (!_byId.ContainsKey(parent))
            {
                reason = "missing";
                return false;
            }
            // Attaching under itself or under a descendant would create a loop.
            if (parent == child || Subtree(child).Contains(parent))
            {
                reason = "cycle";
                return false;
            }
            // Depth 2 plus height 2 gives 4 > 3, so it is rejected; a leaf under a depth-2 parent
            // gives 3 and is allowed.
            if (Depth(parent) + Height(child) > MaxDepth)
            {
                reason = "depth";
                return false;
            }

            return true;
        }

        // Whether the group itself or any of its ancestors is collapsed.
        internal bool HiddenByCollapse(string groupId, ICollection<string> collapsed)
        {
            // Chain includes the group itself, so a collapsed group counts as hidden here.
            foreach (OverviewGroup group in Chain(groupId))
            {
                if (collapsed.Contains(group.id))
                {
                    return true;
                }
            }

            return false;
        }

        // Whether a collapsed strict ancestor hides the group's header: a
        // folded group's own header stays visible.
        internal bool HeaderHidden(string groupId, ICollection<string> collapsed)
        {
            foreach (OverviewGroup group in Ancestors(groupId))
            {
                if (collapsed.Contains(group.id))
                {
                    return true;
                }
            }

            return false;
        }

        // Members of the group's subtree whose groupId resolves into it.
        internal int SubtreeCount<T>(string id, IEnumerable<T> members, Func<T, string> groupOf)
        {
            HashSet<string> subtree = Subtree(id);
            // A null group id is treated as "" and so never matches.
            return members.Count(m => subtree.Contains(groupOf(m) ?? ""));
        }

        // Sort key for a group's header row, from the end of its subtree
        // in walking order and its depth.
        internal int RowKey(string groupId)
        {
            int end;
            // Unknown ids sort last with int.MaxValue; the key itself comes from
            // GroupSteps.MemberRank.
            return !_end.TryGetValue(groupId ?? "", out end) ? int.MaxValue : GroupSteps.MemberRank(end, Depth(groupId), MaxDepth);
        }

        internal int SubtreeEnd(string id)
        {
            int end;
            // -1 marks an unknown id.
            return _end.TryGetValue(id ?? "", out end) ? end : -1;
        }

        // Removes the group, splicing its children into its place with
        // their relative order kept, and rehomes any rule that pointed at
        // it to the parent (or the ungrouped bucket at the top level).
        internal static void Remove(List<OverviewGroup> groups, IEnumerable<OverviewModRule> rules, string id, ICollection<string> collapsed = null)
        {
            // The tree is built before any mutation, so the sibling and child lists reflect the
            // old structure.
            GroupTree tree = new GroupTree(groups);
            OverviewGroup group = tree.Get(id);
            if (group == null)
            {
                return;
            }

            string parent = tree.Parent(id);
            List<OverviewGroup> children = tree.Children(id).ToList();
            List<OverviewGroup> siblings = (parent.Length == 0 ? tree.Roots : tree.Children(parent)).ToList();
            int slot = siblings.IndexOf(group);
            // Splices children into the removed group's slot: siblings P, G, Q with G's children
            // c1, c2 become P, c1, c2, Q, later numbered 0 to 3.
            List<OverviewGroup> replacement = siblings.Take(slot).Concat(children).Concat(siblings.Skip(slot + 1)).ToList();
            // Removes every entry with that id, including duplicates the tree ignored.
            groups.RemoveAll(g => g.id == id);
            foreach (OverviewGroup child in children)
            {
                // Children move up one level, so their subtrees shrink in depth and still fit the
                // cap.
                child.parentId = parent;
            }

            foreach (OverviewModRule rule in rules)
            {
                if (rule.groupId == id)
                {
                    rule.groupId = parent;
                }
            }

            if (collapsed != null)
            {
                collapsed.Remove(id);
            }

            // Renumbering the spliced level also sets the promoted children's order to their new
            // slots.
            for (int i = 0; i < replacement.Count; i++)
            {
                replacement[i].order = i;
            }
        }

        // Reparents under `parent` ("" for the top level), appended after
        // that level's groups; the old level is renumbered.
        internal static bool Attach(List<OverviewGroup> groups, string id, string parent, out string reason)
        {
            GroupTree tree = new GroupTree(groups);
            if (!tree.CanAttach(id, parent, out reason))
            {
                return false;
            }

            OverviewGroup group = tree.Get(id);
            string oldParent = tree.Parent(id);
            group.parentId = parent ?? "";
            // Each candidate's parent is resolved from a fresh tree over the list, which already
            // carries the group's new parentId.
            List<OverviewGroup> siblings = groups.Where(g => !ReferenceEquals(g, group) && new GroupTree(groups).Parent(g.id) == group.parentId).ToList();
            // Max plus one, not the count, so existing gaps in order values cannot collide with
            // the new slot.
            group.order = siblings.Count == 0 ? 0 : siblings.Max(g => g.order) + 1;
            // Renumber builds its own tree from the updated list, so the moved group is no longer
            // counted in the old level.
            Renumber(groups, oldParent);
            return true;
        }

        // Places `id` immediately before or after `targetId` in the
        // target's level, adopting that level's parent.
        internal static bool PlaceBeside(List<OverviewGroup> groups, string id, string targetId, bool after, out string reason)
        {
            reason = "";
            GroupTree tree = new GroupTree(groups);
            if (string.IsNullOrEmpty(id) || id == targetId || !tree.Contains(id) || !tree.Contains(targetId))
            {
                reason = "missing";
                return false;
            }

            string parent = tree.Parent(targetId);
            if (!tree.CanAttach(id, parent, out reason))
            {
                return false;
            }

            OverviewGroup group = tree.Get(id);
            string oldParent = tree.Parent(id);
            // The moved group is excluded first, so its old slot does not shift the target's index
            // when moving within one level.
            List<OverviewGroup> siblings = (parent.Length == 0 ? tree.Roots : tree.Children(parent)).Where(g => g.id != id).ToList();
            int slot = siblings.FindIndex(g => g.id == targetId);
            if (slot < 0)
            {
                reason = "missing";
                return false;
            }

            // Siblings A, T, B with X placed after T become A, T, X, B, numbered 0 to 3.
            siblings.Insert(after ? slot + 1 : slot, group);
            group.parentId = parent;
            for (int i = 0; i < siblings.Count; i++)
            {
                siblings[i].order = i;
            }

            // A move within one level is already renumbered above; only a different old level
            // needs compacting.
            if (!string.Equals(oldParent, parent, StringComparison.Ordinal))
            {
                Renumber(groups, oldParent);
            }

            return true;
        }

        internal static void Renumber(List<OverviewGroup> groups, string parent)
        {
            GroupTree tree = new GroupTree(groups);
            // Orders become 0 to n-1 in current sort order, closing any gaps.
            List<OverviewGroup> siblings = (string.IsNullOrEmpty(parent) ? tree.Roots : tree.Children(parent)).ToList();
            for (int i = 0; i < siblings.Count; i++)
            {
                siblings[i].order = i;
            }
        }

        // Swaps the group with its adjacent sibling and renumbers the level.
        internal static bool MoveAmongSiblings(List<OverviewGroup> groups, string id, int direction)
        {
            GroupTree tree = new GroupTree(groups);
            string parent = tree.Parent(id);
            List<OverviewGroup> siblings = (parent.Length == 0 ? tree.Roots : tree.Children(parent)).ToList();
            int slot = siblings.FindIndex(g => g.id == id);
            // Only the sign of direction counts, so any negative value moves one step toward the
            // front. Moving B by -5 in A, B, C gives B, A, C. A first or last group cannot move
            // past its end.
            int target = slot + Math.Sign(direction);
            if (slot < 0 || target < 0 || target >= siblings.Count)
            {
                return false;
            }

            (siblings[slot], siblings[target]) = (siblings[target], siblings[slot]);
            for (int i = 0; i < siblings.Count; i++)
            {
                siblings[i].order = i;
            }

            return true;
        }

        // A position past the level's current last member, so a new group
        // appends after every existing one.
        internal static int NextOrder(List<OverviewGroup> groups, string parent)
        {
            GroupTree tree = new GroupTree(groups);
            IReadOnlyList<OverviewGroup> members = string.IsNullOrEmpty(parent) ? tree.Roots : tree.Children(parent);
            // Max plus one rather than the count, so gaps in existing orders cannot yield a
            // duplicate.
            return members.Count == 0 ? 0 : members.Max(g => g.order) + 1;
        }

        // Whether any group in the list carries a parent link.
        internal static bool HasNesting(IEnumerable<OverviewGroup> groups) { return groups != null && groups.Any(g => !string.IsNullOrEmpty(g?.parentId)); }

        /// <summary>
        /// Lists with any parent link, even a dangling one, get schema 2; flat lists get 1.
        /// </summary>
        internal static int SchemaFor(IEnumerable<OverviewGroup> groups) { return HasNesting(groups) ? 2 : 1; }

        /// <summary>
        /// Only schemas 1 and 2 are accepted.
        /// </summary>
        internal static bool SupportedSchema(int version) { return version == 1 || version == 2; }
    }
}
