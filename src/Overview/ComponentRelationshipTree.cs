/*
 * Flattens the dependency graph below one root into ordered rows, following either dependencies or
 * dependents. A per-graph Index holds both edge directions, canonicalized and merged. Build walks
 * it depth first and bounds the walk by depth and row count. A global seen-set marks a repeat
 * visit as shared, and a per-branch ancestor set marks a loop as a cycle. Neither kind of row is
 * expanded further.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ModConfigEnhance.Updating;

namespace ModConfigEnhance.Overview
{
    internal static class ComponentRelationshipTree
    {
        /// <summary>
        /// Each graph's index is built once, using the canonical function passed by the first Build
        /// call for that graph. IndexBuilds counts those builds.
        /// </summary>
        private static readonly ConditionalWeakTable<ComponentDependencyGraph, Index> Indices = new();
        internal static int IndexBuilds { get; private set; }

        internal sealed class Row
        {
            internal string Id = "";
            internal string Path = "";
            internal string Parent = "";
            internal string ParentId = "";
            internal int Depth;
            internal bool Cycle, Shared, Missing, Truncated, Optional, HasChildren;
        }

        private sealed class Index
        {
            internal readonly HashSet<string> Installed;
            internal readonly Dictionary<string, (string Id, bool Hard)[]> Forward;
            internal readonly Dictionary<string, (string Id, bool Hard)[]> Reverse;

            internal Index(ComponentDependencyGraph graph, Func<string, string> canonical)
            {
                // Maps both ends through canonical and drops self-links. Duplicate pairs are
                // merged case-insensitively, and a merged link is hard if any of its duplicates
                // is.
                var links = graph.Edges.Select(e => (From: canonical(e.From), To: canonical(e.To), e.Hard))
                    .Where(e => !e.From.Equals(e.To, StringComparison.OrdinalIgnoreCase))
                    .GroupBy(e => (e.From.ToUpperInvariant(), e.To.ToUpperInvariant()))
                    .Select(g => (g.First().From, g.First().To, Hard: g.Any(e => e.Hard))).ToArray();
                Installed = new HashSet<string>(graph.Components.Select(c => canonical(c.Id)), StringComparer.OrdinalIgnoreCase);
                Forward = Build(false);
                Reverse = Build(true);

                // Neighbour arrays are sorted by id, so the row order does not depend on edge
                // order.
                Dictionary<string, (string Id, bool Hard)[]> Build(bool reverse) =>
                    links.GroupBy(e => reverse ? e.To : e.From, StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.Select(e => (reverse ? e.From : e.To, e.Hard)).OrderBy(e => e.Item1, StringComparer.OrdinalIgnoreCase).ToArray(), StringComparer.OrdinalIgnoreCase);
            }
        }

        internal static IReadOnlyList<Row> Build(ComponentDependencyGraph graph, string root, bool reverse, int maxDepth = 16, int maxEntries = 512, Func<string, string>? canonical = null)
        {
            canonical ??= id => id;
            string start = canonical(root);
            Index index = Indices.GetValue(graph, g => { IndexBuilds++; return new Index(g, canonical); });
            HashSet<string> installed = index.Installed;
            HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase) { start };
            List<Row> result = new();
            // Limits are clamped to between 1 and 32 levels and between 1 and 2048 rows. The root
            // itself gets no row, so rows start at depth 1.
            maxDepth = Math.Max(1, Math.Min(32, maxDepth));
            maxEntries = Math.Max(1, Math.Min(2048, maxEntries));
            Dictionary<string, (string Id, bool Hard)[]> neighbours = reverse ? index.Reverse : index.Forward;
            Walk(start, "", 1, new HashSet<string>(StringComparer.OrdinalIgnoreCase) { start });
            return result;

            void Walk(string parent, string path, int depth, HashSet<string> ancestors)
            {
                if (!neighbours.TryGetValue(parent, out var links)) return;
                foreach (var link in links)
                {
                    // Once the row limit is hit, the last row added is marked Truncated and the
                    // walk stops adding rows.
                    if (result.Count >= maxEntries) { result[result.Count - 1].Truncated = true; return; }
                    bool cycle = ancestors.Contains(link.Id);
                    bool shared = !seen.Add(link.Id);
                    // Each segment is written as length:id, so ids containing "/" cannot be
                    // confused with one another. Example: children "a" then "bc" give the path
                    // "/1:a/2:bc".
                    string childPath = path + "/" + link.Id.Length + ":" + link.Id;
                    bool children = neighbours.ContainsKey(link.Id);
                    // HasChildren and Truncated stay false for cycle and shared rows because those
                    // are never expanded. Truncated marks a node at the depth limit that still has
                    // children.
                    result.Add(new Row { Id = link.Id, Depth = depth, Path = childPath, Parent = path, ParentId = parent, Cycle = cycle, Shared = shared, Missing = !installed.Contains(link.Id), Optional = !link.Hard, HasChildren = children && !cycle && !shared, Truncated = children && depth >= maxDepth && !cycle && !shared });
                    if (cycle || shared || depth >= maxDepth) continue;
                    // Each branch gets its own copy of the ancestors, so only the current path
                    // counts toward cycle detection.
                    var branch = new HashSet<string>(ancestors, StringComparer.OrdinalIgnoreCase) { link.Id };
                    Walk(link.Id, childPath, depth + 1, branch);
                }
            }
        }
    }
}
