using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ModConfigEnhance.Updating
{
    // One component = one folder tree packaging one or more BepInEx assemblies. MCE's own components are
    // indistinguishable from a 2-DLL pack until they are tagged, so membership is declared (static IDs
    // derived from the manifest or the C# namespace) rather than inferred from file paths.
    public sealed class ComponentDependencyGraph
    {
        public const string MceGuid = "com.ixlavik.modconfigenhance";

        // The PEAKLib components MCE is meaningless without. A declared dependency provides most of
        // these, but a broken stack must not suppress the repair/notice it needs, so check membership too.
        public static readonly string[] MceRequiredIdentities =
        {
            "com.github.PEAKModding.PEAKLib.ModConfig",
            "com.github.PEAKModding.PEAKLib.Core",
            "com.github.PEAKModding.PEAKLib.UI",
        };

        /// <summary>
        /// Every ID, GUID and assembly comparison in the graph ignores case, so IDs that differ
        /// only by case are one node.
        /// </summary>
        private static readonly StringComparer Compare = StringComparer.OrdinalIgnoreCase;

        /// <summary>
        /// One node of the graph. Id is what edges and ReverseTree match against; PluginGuids and
        /// Assemblies are what MceRequiredBy checks.
        /// </summary>
        public sealed class Component
        {
            public string Id = "";
            public string PackageKey = "";
            public readonly List<string> Locations = new List<string>();
            public readonly List<string> PluginGuids = new List<string>();
            public readonly List<string> Assemblies = new List<string>();
        }

        public sealed class Edge
        {
            // `From` is required by `To`; the inverse tree walks the edges flipped.
            public string From = "";
            public string To = "";
            public string Evidence = "";
            public bool Hard = true;
        }

        /// <summary>
        /// One line of ReverseTree output. Depth 0 is the target itself.
        /// </summary>
        public sealed class TreeEntry
        {
            public string Id = "";
            public int Depth;
            public string Evidence = "";
            public bool Cycle;
            public bool Shared;
            public bool Missing;
            public bool Truncated;
        }

        public sealed class FailureScope
        {
            // An empty scope blocks a manager-wide repair; a scoped failure blocks only its subtree.
            public string Node = "";
            public string Path = "";
            public string Reason = "";
        }

        public readonly List<Component> Components = new List<Component>();
        public readonly List<string[]> SharedFileOwners = new List<string[]>();
        public readonly List<Edge> Edges = new List<Edge>();
        public readonly List<string> Failures = new List<string>();
        public readonly List<FailureScope> FailureScopes = new List<FailureScope>();

        // The managers are protected by identity instead of being discovered as MCE's dependents,
        // because MCE is itself a component that another manager could list as a dependency.
        public static bool IsProtected(string guid)
        {
            return !string.IsNullOrEmpty(guid) && (ManagerIdentity.IsManagerGuid(guid)
                                                   || MceRequiredIdentities.Contains(guid, Compare));
        }

        /// <summary>
        /// Lists the required PEAKLib identities this component carries, matched against its plugin
        /// GUIDs or its assembly names. The list is empty when it carries none.
        /// </summary>
        internal static IReadOnlyList<string> MceRequiredBy(Component component)
        {
            var required = new List<string>();
            foreach (string identity in MceRequiredIdentities)
            {
                if (component.PluginGuids.Contains(identity, Compare) || component.Assemblies.Contains(identity, Compare))
                    required.Add(identity);
            }
            return required;
        }

        /// <summary>
        /// Every failure goes into both lists. With no node and no path it records a manager-wide
        /// scope.
        /// </summary>
        public void AddFailure(string reason, string node = "", string path = "")
        {
            Failures.Add(reason);
            FailureScopes.Add(new FailureScope { Node = node, Path = path, Reason = reason });
        }

        // Dependents of `id`, depth-first. Visited nodes are still listed but marked Shared, and the path
        // members are marked Cycle, so a cycle or a diamond bounds the output instead of expanding it.
        public IReadOnlyList<TreeEntry> ReverseTree(string id, int maxDepth = 16, int maxEntries = 256)
        {
            // Depth is clamped to 0..64 and entries to 1..4096. A depth of 0 lists only the
            // target, which is marked Truncated if anything depends on it.
            maxDepth = Math.Max(0, Math.Min(64, maxDepth));
            maxEntries = Math.Max(1, Math.Min(4096, maxEntries));
            var result = new List<TreeEntry>();
            var seen = new HashSet<string>(Compare);

            // `ancestors` is copied per branch, so Cycle means the node is on the current path.
            // `seen` is shared by all branches, so Shared means it was already listed elsewhere. A
            // node met again on its own path is also in `seen`, so it carries both flags.
            void Visit(string node, int depth, HashSet<string> ancestors, string evidence)
            {
                // The target is always listed first and maxEntries is at least 1, so the list is
                // never empty here. Once the cap is reached, the last listed entry is flagged
                // Truncated and nothing more is added.
                if (result.Count >= maxEntries)
                {
                    result[result.Count - 1].Truncated = true;
                    return;
                }
                bool cycle = ancestors.Contains(node);
                bool shared = !seen.Add(node);
                var entry = new TreeEntry { Id = node, Depth = depth, Evidence = evidence, Cycle = cycle,
                                            Shared = shared, Missing = !Components.Any(c => Compare.Equals(c.Id, node)) };
                result.Add(entry);
                // Sorting by From makes the output independent of edge insertion order. The list
                // is built before the early returns because the depth cut needs its count.
                var dependents = Edges.Where(e => Compare.Equals(e.To, node)).OrderBy(e => e.From, Compare).ToList();
                if (cycle || shared) return;
                if (depth >= maxDepth) { entry.Truncated = dependents.Count > 0; return; }
                var onPath = new HashSet<string>(ancestors, Compare) { node };
                foreach (var edge in dependents)
                    Visit(edge.From, depth + 1, onPath, edge.Evidence + (edge.Hard ? " [hard]" : " [soft]"));
            }

            Visit(id, 0, new HashSet<string>(Compare), "target");
            return result;
        }
    }
}
