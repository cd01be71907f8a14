using System;
using System.Collections.Generic;
using System.Linq;
using ModConfigEnhance.Updating;

namespace ModConfigEnhance.Overview
{
    /// <summary>Turns folders someone already sorted into the overview's own group tree, without writing it.</summary>
    internal static class SmartGrouping
    {
        internal static bool HasCategories(IEnumerable<FolderEntry> entries)
        {
            // Only containers count; folders that are packages themselves do not make categories.
            return GroupFolderPlanner.Classify(entries).Containers.Count > 0;
        }

        internal sealed class Proposal
        {
            internal bool Any => Groups.Count > 0;

            internal readonly List<OverviewGroup> Groups = new();
            internal readonly Dictionary<string, string> PackageGroup = new(StringComparer.OrdinalIgnoreCase);
        }

        internal static Proposal Propose(IEnumerable<FolderEntry> entries, Func<string> newId = null)
        {
            newId ??= () => Guid.NewGuid().ToString("N");
            var classified = GroupFolderPlanner.Classify(entries.ToList());
            var proposal = new Proposal();
            var chainGroup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var byId = new Dictionary<string, OverviewGroup>(StringComparer.Ordinal);
            // Shallower folders come first, so a parent's group exists before its children look it
            // up. The name tiebreak keeps ids and order stable between runs.
            foreach (var folder in classified.Containers.OrderBy(f => f.Count(c => c == '/')).ThenBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var parentChain = Parent(folder);
                // A parent folder that has no group puts this folder at the top level.
                string parentGroup = chainGroup.TryGetValue(parentChain, out var owner) ? owner : "";
                // Depth counts the parent group and its ancestors. A parent at depth 3 would make
                // a fourth level, so the folder maps onto that parent instead.
                if (1 + Depth(byId, parentGroup) > 3)
                {
                    // More folder steps than the tree may nest. Folding the step away would collide with a
                    // same-named folder, so flatten onto the deepest group instead.
                    chainGroup[folder] = parentGroup;
                    continue;
                }
                // order is the count of siblings made so far, so the first child gets 0.
                var siblings = proposal.Groups.Where(g => g.parentId == parentGroup).ToList();
                var group = new OverviewGroup
                {
                    id = newId(),
                    name = GroupFolderPlanner.Leaf(folder),
                    parentId = parentGroup,
                    order = siblings.Count,
                    color = parentGroup.Length == 0
                        ? GroupPalette.NextTopColor(proposal.Groups.Where(g => g.parentId.Length == 0).Select(g => g.color))
                        : GroupPalette.NextChildColor(byId[parentGroup].color, siblings.Select(g => g.color)),
                };
                proposal.Groups.Add(group);
                byId[group.id] = group;
                chainGroup[folder] = group.id;
            }
            // A package reports its nested repack and loose plugins too. Those are not folders of their own,
            // so they follow their outermost package.
            foreach (var package in classified.Packages.OrderBy(package => package.Count(c => c == '/')))
            {
                var outer = classified.OuterOf.TryGetValue(package, out var found) ? found : "";
                if (outer.Length > 0)
                {
                    // If the outer package got no group, the nested one gets none either.
                    if (proposal.PackageGroup.TryGetValue(outer, out var joined)) proposal.PackageGroup[package] = joined;
                    continue;
                }
                // The nearest ancestor folder with a mapped group wins. The walk stops once the
                // chain is no longer than "plugins".
                for (var ancestorChain = Parent(package); ancestorChain.Length > "plugins".Length; ancestorChain = Parent(ancestorChain))
                    if (chainGroup.TryGetValue(ancestorChain, out var ancestorGroup))
                    {
                        if (ancestorGroup.Length <= 0) break; // plugins root
                        proposal.PackageGroup[package] = ancestorGroup;
                        break;
                    }
            }
            // Keep only the groups that hold a package, together with their ancestors.
            var keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var add in proposal.PackageGroup.Values.Distinct())
                for (var id = add; id.Length > 0 && byId.TryGetValue(id, out var held) && keep.Add(id); id = held.parentId) { }
            proposal.Groups.RemoveAll(g => !keep.Contains(g.id));
            // Removing an empty sibling leaves `order` with holes. Renumber whatever survives.
            foreach (var parent in proposal.Groups.Select(g => g.parentId).Distinct().ToList())
            {
                var siblings = proposal.Groups.Where(g => g.parentId == parent).ToList();
                for (var at = 0; at < siblings.Count; at++) siblings[at].order = at;
            }
            return proposal;
        }

        private static int Depth(Dictionary<string, OverviewGroup> byId, string id)
        {
            var depth = 0;
            // The cap of 10 ends the walk even if parentIds form a cycle.
            for (var owner = id; owner.Length > 0 && byId.TryGetValue(owner, out var held) && depth < 10; owner = held.parentId) depth++;
            return depth;
        }

        /// <summary>The folder that contains the last step of <paramref name="path"/>, or "" at the top level.</summary>
        internal static string Parent(string path)
        {
            return GroupFolderPlanner.Parent(path);
        }
    }
}
