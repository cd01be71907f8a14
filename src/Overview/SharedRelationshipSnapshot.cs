/*
 * Builds and caches a display-only dependency graph that merges a raw component graph, the mod
 * list, infrastructure components and the registered dependencies into one set of canonical ids.
 * Get is the entry point: under a lock it compares its inputs and the page counters with the last
 * call, returns the cached graph when nothing relevant changed, and otherwise calls Build. Build
 * first fills an alias table that maps package, guid, missing and raw node ids onto one key, then
 * adds nodes, metadata and edges through local helpers that resolve every id through that table.
 * Each built graph is registered in a weak table, so the lookup methods can find its aliases,
 * metadata and required versions from the graph alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using ModConfigEnhance.Updating;

namespace ModConfigEnhance.Overview;

internal static class SharedRelationshipSnapshot
{
    /// <summary>
    /// Per-graph state kept beside a built display graph: the raw graph it came from, the alias
    /// table, each mod's final root id, item metadata and the highest required version per edge.
    /// </summary>
    private sealed class Snapshot
    {
        internal ComponentDependencyGraph Raw;
        internal readonly ComponentDependencyGraph Graph = new();
        internal readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase);
        internal readonly Dictionary<OverviewMod, string> Roots = new();
        internal readonly Dictionary<string, OverviewDependencyItem> Items = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keyed by EdgeKey(from, to) after both ends are resolved, so lookups must build the key
        /// the same way.
        /// </summary>
        internal readonly Dictionary<string, string> Required = new(StringComparer.OrdinalIgnoreCase);
        internal IReadOnlyList<InfrastructureOverviewModel> Components = Array.Empty<InfrastructureOverviewModel>();
    }

    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by the display graph that Get returns, so an entry lives only as long as that graph is
    /// referenced.
    /// </summary>
    private static readonly ConditionalWeakTable<ComponentDependencyGraph, Snapshot> Snapshots = new();
    private static Snapshot? _current;
    private static OverviewDependencies? _ordinary;
    /// <summary>
    /// The last inputs and their stamps, compared by reference and by value to decide whether Get
    /// can reuse _current.
    /// </summary>
    private static IReadOnlyList<OverviewMod>? _modsInput;
    private static IReadOnlyList<InfrastructureOverviewModel>? _componentsInput;
    private static IReadOnlyList<InfrastructureOverviewModel> _components = Array.Empty<InfrastructureOverviewModel>();
    private static string _context = "", _ordinaryStamp = "", _stamp = "";
    /// <summary>
    /// Start at -1 so the first call never matches the counters it reads.
    /// </summary>
    private static int _inventory = -1, _content = -1;

    internal static ComponentDependencyGraph Get(IReadOnlyList<OverviewMod> mods, IReadOnlyList<InfrastructureOverviewModel> components, ComponentDependencyGraph? rawGraph)
    {
        lock (Gate)
        {
            // A display graph passed back in is unwrapped to its raw graph, so a snapshot is never
            // built on top of another snapshot.
            if (rawGraph is not null && Snapshots.TryGetValue(rawGraph, out var display)) rawGraph = display.Raw;
            var context = OverviewDependencyGraphCache.Context;
            var inventory = OverviewPageCache.Inventory;
            var content = OverviewPageCache.Content;
            // An empty component list is not treated as a change; the previously remembered
            // components stay in use.
            var componentsChanged = components.Count > 0 && !ReferenceEquals(components, _componentsInput);
            // Fast path: same mod list instance, no new components, same raw graph and unchanged
            // counters and context.
            if (_current != null && ReferenceEquals(_modsInput, mods) && !componentsChanged &&
                ReferenceEquals(_current.Raw, rawGraph) && _inventory == inventory &&
                _content == content && _context == context) return _current.Graph;
            _modsInput = mods;
            if (components.Count > 0) _componentsInput = components;
            // Content is stored before the stamp check, which is why the second reuse test below
            // does not compare it.
            _content = content;
            // A new context drops the remembered components and the registered dependencies, since
            // both belong to the old context.
            if (_context != context) { _components = Array.Empty<InfrastructureOverviewModel>(); _ordinary = null; }
            if (components.Count > 0) _components = components.ToArray();
            var modStamp = ModStamp(mods);
            // The registered dependency set is rebuilt only when the inventory, the context or the
            // mod stamp changed, not for a content change alone.
            if (_ordinary is null || _inventory != inventory || _context != context || _ordinaryStamp != modStamp)
            { _ordinary = new(mods); _ordinaryStamp = modStamp; }
            // The full stamp is the mod stamp followed by every remembered component's key,
            // version, identity flag, locations and dependency strings.
            var componentStamp = new StringBuilder(modStamp);
            foreach (var component in _components)
            {
                _ = componentStamp.Append('|').Append(component.Key).Append('|').Append(component.Version)
                    .Append('|').Append(component.IdentityConfirmed);
                foreach (var location in component.Locations) _ = componentStamp.Append('|').Append(location.Area)
                    .Append('|').Append(location.Path);
                foreach (var dependency in component.Dependencies) _ = componentStamp.Append('|').Append(dependency);
            }
            var stamp = componentStamp.ToString();
            // Slow-path reuse: a new list instance or content counter with identical stamped data
            // still returns the cached graph.
            if (_current is not null && ReferenceEquals(_current.Raw, rawGraph) && _stamp == stamp &&
                _inventory == inventory && _context == context) return _current.Graph;
            _current = Build(mods, _components, rawGraph, _ordinary);
            _stamp = stamp; _inventory = inventory; _context = context; Snapshots.Add(_current.Graph, _current);
            return _current.Graph;
        }
    }

    /// <summary>
    /// Clearing _current makes the next Get rebuild even when every input and stamp is unchanged.
    /// </summary>
    internal static void InvalidateDisplay() { lock (Gate) { _modsInput = null; _current = null; } }

    /// <summary>
    /// Serialises every mod field that affects the graph, one line per mod, so equal strings mean
    /// equal inputs.
    /// </summary>
    private static string ModStamp(IReadOnlyList<OverviewMod> mods)
    {
        var stamp = new StringBuilder();
        foreach (var mod in mods)
        {
            // The identity hash makes a replaced OverviewMod instance change the stamp even when
            // its data is equal, since Roots and Items hold the instances themselves.
            _ = stamp.Append(RuntimeHelpers.GetHashCode(mod)).Append('|').Append(mod.Guid).Append('|')
                .Append(mod.PackageNamespace).Append('|').Append(mod.PackageName).Append('|')
                .Append(mod.IdentityConflict).Append('|').Append(mod.Location)
                .Append('|').Append(mod.PackageRoot).Append('|').Append(mod.PackageVersion)
                .Append('|').Append(mod.PluginVersion).Append('|').Append(mod.Name)
                .Append('|').Append(mod.RawName).Append('|').Append(mod.DependencyMetadataKnown);
            foreach (var guid in mod.PluginGuids) _ = stamp.Append("|g:").Append(guid);
            foreach (var path in mod.AssemblyPaths) _ = stamp.Append("|f:").Append(path);
            foreach (var packageDependency in mod.PackageDependencies) _ = stamp.Append("|p:").Append(packageDependency);
            foreach (var dependency in mod.RuntimeDependencies)
                _ = stamp.Append("|d:").Append(dependency.Id).Append('|').Append(dependency.MinimumVersion).Append('|').Append(dependency.Optional);
            _ = stamp.Append('\n');
        }
        return stamp.ToString();
    }

    /// <summary>
    /// For a graph not built here, falls back to the plain identity of the mod.
    /// </summary>
    internal static string RootId(OverviewMod mod, ComponentDependencyGraph graph) =>
        Snapshots.TryGetValue(graph, out var snapshot) && snapshot.Roots.TryGetValue(mod, out var id)
            ? id : OverviewDependencies.Identity(mod);
    /// <summary>
    /// Follows the alias chain of the snapshot; an unknown graph returns the id unchanged.
    /// </summary>
    internal static string Canonical(ComponentDependencyGraph graph, string id) =>
        !Snapshots.TryGetValue(graph, out var snapshot) ? id : Resolve(snapshot, id);
    internal static IReadOnlyList<InfrastructureOverviewModel> Components(ComponentDependencyGraph graph) =>
        Snapshots.TryGetValue(graph, out var snapshot) ? snapshot.Components : Array.Empty<InfrastructureOverviewModel>();
    internal static OverviewDependencyItem? Metadata(ComponentDependencyGraph graph, string id) =>
        Snapshots.TryGetValue(graph, out var snapshot) && snapshot.Items.TryGetValue(Resolve(snapshot, id), out var item) ? item : null;

    /// <summary>
    /// Builds a tree row's display item; the required version is read from the parent-to-child
    /// edge, or child-to-parent when reverse is set, matching the edge direction in the reversed
    /// tree.
    /// </summary>
    internal static OverviewDependencyItem Item(ComponentDependencyGraph graph, ComponentRelationshipTree.Row row, bool reverse)
    {
        var metadata = Metadata(graph, row.Id);
        string? required = null;
        if (Snapshots.TryGetValue(graph, out var snapshot))
            _ = snapshot.Required.TryGetValue(EdgeKey(reverse ? row.Id : row.ParentId, reverse ? row.ParentId : row.Id), out required);
        return new()
        {
            Identity = row.Id, Name = metadata?.Name ?? row.Id, Mod = metadata?.Mod,
            Installed = !row.Missing, Unknown = metadata?.Unknown == true,
            Version = metadata?.Version ?? "", Required = required ?? "", Optional = row.Optional
        };
    }
    /// <summary>
    /// True for the loader itself, matched by exact package or file name, or by a core path ending
    /// in /BepInEx.dll; such ids are left out of the display graph.
    /// </summary>
    internal static bool IsFramework(string id)
    {
        var value = id.Replace('\\', '/');
        // Prefixes are stripped in this order, each at most once, so "package:guid:BepInEx"
        // reduces to "BepInEx" but "guid:package:BepInEx" keeps "package:".
        foreach (var prefix in new[] { "package:", "missing:", "guid:" })
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) value = value[prefix.Length..];
        if (value.Equals("BepInEx-BepInExPack", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("BepInEx-BepInExPack_PEAK", StringComparison.OrdinalIgnoreCase) ||
            value.Equals("BepInEx", StringComparison.OrdinalIgnoreCase) || value.Equals("BepInEx.dll", StringComparison.OrdinalIgnoreCase)) return true;
        // Example: "file:core/BepInEx.dll" passes, while "file:plugins/BepInEx.dll" fails because
        // the path is not under core.
        return (value.StartsWith("file:core/", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("shared:core/", StringComparison.OrdinalIgnoreCase) ||
                value.IndexOf("/BepInEx/core/", StringComparison.OrdinalIgnoreCase) >= 0) &&
               value.EndsWith("/BepInEx.dll", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Walks aliases until an id has no alias or points to itself; the seen set stops a cycle, so
    /// a→b, b→a started at a returns a.
    /// </summary>
    private static string Resolve(Snapshot snapshot, string id)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (seen.Add(id) && snapshot.Aliases.TryGetValue(id, out var next) &&
               !id.Equals(next, StringComparison.OrdinalIgnoreCase)) id = next;
        return id;
    }
    /// <summary>
    /// Turns a file: or shared: id or a plain path into an absolute path without trailing
    /// separators; relative paths are taken from the BepInEx root, and invalid paths give "", which
    /// callers filter out.
    /// </summary>
    private static string FullPath(string path)
    {
        try
        {
            if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase) ||
                path.StartsWith("shared:", StringComparison.OrdinalIgnoreCase))
                path = path[(path.IndexOf(':') + 1)..];
            return System.IO.Path.GetFullPath(System.IO.Path.IsPathRooted(path) ? path :
                System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, path.Replace('/', System.IO.Path.DirectorySeparatorChar)))
                .TrimEnd('\\', '/');
        }
        catch (ArgumentException) { return ""; }
        catch (NotSupportedException) { return ""; }
        catch (System.IO.IOException) { return ""; }
    }
    /// <summary>
    /// The length prefix keeps pairs apart: ("ab","c") gives "2:abc" and ("a","bc") gives "1:abc".
    /// </summary>
    private static string EdgeKey(string from, string to) => from.Length + ":" + from + to;
    private static Snapshot Build(IReadOnlyList<OverviewMod> mods, IReadOnlyList<InfrastructureOverviewModel> components,
        ComponentDependencyGraph? raw, OverviewDependencies ordinary)
    {
        var snapshot = new Snapshot { Raw = raw, Components = components.ToArray() };
        // Maps every non-empty plugin guid or main guid to the distinct mods declaring it; a guid
        // may map to several mods.
        var guidMods = mods.SelectMany(m => m.PluginGuids.Concat(new[] { m.Guid })
            .Where(g => g.Length > 0).Select(g => (g, m)))
            .GroupBy(p => p.g, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(p => p.m).Distinct().ToArray(), StringComparer.OrdinalIgnoreCase);
        // The same mapping keyed by the full paths of each mod's assemblies and location.
        var pathMods = mods.SelectMany(m => m.AssemblyPaths.Concat(new[] { m.Location })
            .Where(p => p.Length > 0).Select(p => (p: FullPath(p), m)))
            .Where(p => p.p.Length > 0).GroupBy(p => p.p, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(p => p.m).Distinct().ToArray(), StringComparer.OrdinalIgnoreCase);

        // First pass: every mod's root is its identity with a case-sensitive "package:" prefix
        // removed, and its identity and guids alias to that root.
        foreach (var mod in mods)
        {
            var root = OverviewDependencies.Identity(mod);
            if (root.StartsWith("package:", StringComparison.Ordinal)) root = root[8..];
            snapshot.Roots[mod] = root;
            snapshot.Aliases[OverviewDependencies.Identity(mod)] = root;
            foreach (var guid in mod.PluginGuids.Concat(new[] { mod.Guid }).Where(g => g.Length > 0))
            { snapshot.Aliases["guid:" + guid] = root; snapshot.Aliases[guid] = root; }
        }
        // Missing runtime dependencies are redirected to their guid form, which the raw nodes
        // below may alias further.
        foreach (var dependency in mods.SelectMany(m => m.RuntimeDependencies).Where(d => d.Id.Length > 0))
            snapshot.Aliases["missing:" + dependency.Id] = "guid:" + dependency.Id;
        foreach (var component in components)
            snapshot.Aliases["package:" + component.Key] = component.Key;

        if (raw is not null)
            foreach (var node in raw.Components)
            {
                // A node whose package is the loader aliases to that package key, which later
                // resolves as framework and is dropped; a node whose own id is the loader is
                // skipped.
                if (IsFramework(node.PackageKey)) { snapshot.Aliases[node.Id] = node.PackageKey; continue; }
                else if (IsFramework(node.Id)) continue;
                // Owning mods are found by guid first and by assembly or location path only when
                // no guid matches.
                var owner = node.PluginGuids.Where(guidMods.ContainsKey)
                    .SelectMany(g => guidMods[g]).Distinct().ToArray();
                if (owner.Length == 0) owner = node.Locations.Select(FullPath).Where(pathMods.ContainsKey)
                    .SelectMany(p => pathMods[p]).Distinct().ToArray();
                // The first component having a location that contains one of the node's locations,
                // matched as a directory prefix followed by a separator.
                var fallback = components.FirstOrDefault(c => node.Locations.Any(p =>
                    c.Locations.Any(l => FullPath(p).StartsWith(FullPath(l.Path) +
                        System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))));
                // Key choice: the node's own package key when ShopInstalled.Key accepts it, else
                // the containing component, else the single root all owners resolve to, else the
                // node id resolved; several owners with different roots fall to the node id.
                var key = ShopInstalled.Key(node.PackageKey) ? node.PackageKey :
                    fallback?.Key ?? (owner.Select(m => Resolve(snapshot, snapshot.Roots[m])).Distinct(StringComparer.OrdinalIgnoreCase).Count() == 1
                        ? Resolve(snapshot, snapshot.Roots[owner[0]]) : Resolve(snapshot, node.Id));
                snapshot.Aliases[node.Id] = key;
                if (ShopInstalled.Key(node.PackageKey)) snapshot.Aliases["package:" + node.PackageKey] = key;
                foreach (var guid in node.PluginGuids.Where(g => g.Length > 0))
                { snapshot.Aliases["guid:" + guid] = key; snapshot.Aliases[guid] = key; snapshot.Aliases["missing:" + guid] = key; }
                // Owning mods are moved onto the key: their old root and identity alias to it and
                // Roots is updated, so a later node can move the same mod again.
                foreach (var mod in owner)
                {
                    snapshot.Aliases[snapshot.Roots[mod]] = key; snapshot.Roots[mod] = key;
                    snapshot.Aliases[OverviewDependencies.Identity(mod)] = key;
                    foreach (var guid in mod.PluginGuids.Concat(new[] { mod.Guid }).Where(g => g.Length > 0))
                    { snapshot.Aliases["guid:" + guid] = key; snapshot.Aliases[guid] = key; }
                }
            }

        // Resolves an id and drops a "package:" prefix when ShopInstalled.Key accepts the rest, so
        // package ids and bare keys land on one node.
        string Id(string id)
        {
            var resolved = Resolve(snapshot, id);
            return resolved.StartsWith("package:", StringComparison.OrdinalIgnoreCase) &&
                ShopInstalled.Key(resolved[8..]) ? resolved[8..] : resolved;
        }
        // Finds a node by case-insensitive id with a linear scan, or adds one; the package key is
        // set only for ids ShopInstalled.Key accepts.
        ComponentDependencyGraph.Component Node(string id)
        {
            id = Id(id);
            var node = snapshot.Graph.Components.FirstOrDefault(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase));
            if (node is null) { node = new() { Id = id, PackageKey = ShopInstalled.Key(id) ? id : "" }; snapshot.Graph.Components.Add(node); }
            return node;
        }
        // The first metadata for an id is kept unless a later item adds a mod or marks it
        // installed; only installed items get a graph node.
        void Meta(string id, OverviewDependencyItem item)
        {
            id = Id(id);
            if (IsFramework(id)) return;
            if (!snapshot.Items.TryGetValue(id, out var old) || (old.Mod is null && item.Mod is not null) ||
                (!old.Installed && item.Installed)) snapshot.Items[id] = new()
            { Identity = id, Name = item.Name, Version = item.Version, Mod = item.Mod, Installed = item.Installed, Unknown = item.Unknown };
            if (item.Installed) Node(id);
        }
        // Framework ends and self-edges are dropped; edges are not deduplicated, and for each pair
        // the highest parseable required version is kept, so "1.2.0" then "1.10.0" keeps "1.10.0",
        // while a non-parseable value only replaces nothing.
        void Edge(string from, string to, bool hard, string evidence, string required = "")
        {
            from = Id(from); to = Id(to);
            if (IsFramework(from) || IsFramework(to) || from.Equals(to, StringComparison.OrdinalIgnoreCase)) return;
            snapshot.Graph.Edges.Add(new() { From = from, To = to, Hard = hard, Evidence = evidence });
            if (required.Length > 0)
            {
                var key = EdgeKey(from, to);
                if (!snapshot.Required.TryGetValue(key, out var old) || (Version.TryParse(required, out var newer) &&
                    (!Version.TryParse(old, out var current) || newer > current))) snapshot.Required[key] = required;
            }
        }
        if (raw is not null)
        {
            // Raw nodes that resolve to the same id are merged into one display node by appending
            // their guids, locations and assemblies.
            foreach (var node in raw.Components)
            {
                var id = Id(node.Id);
                if (IsFramework(id)) continue;
                var target = Node(id);
                target.PluginGuids.AddRange(node.PluginGuids);
                target.Locations.AddRange(node.Locations);
                target.Assemblies.AddRange(node.Assemblies);
            }
            // Counts how many distinct raw components contain each assembly name.
            var assemblyCounts = raw.Components.SelectMany(c => c.Assemblies.Distinct(StringComparer.OrdinalIgnoreCase)
                .Select(a => (a, c.Id))).GroupBy(p => p.a, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.Select(p => p.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count(), StringComparer.OrdinalIgnoreCase);
            var installed = new HashSet<string>(raw.Components.Select(c => c.Id), StringComparer.OrdinalIgnoreCase);
            foreach (var edge in raw.Edges)
            {
                if (edge.Evidence.StartsWith("assembly ref ", StringComparison.Ordinal))
                {
                    var assembly = edge.Evidence["assembly ref ".Length..];
                    // A reference to an assembly held by one component at most stays a direct
                    // edge; a shared assembly gets its own "assembly:" node so the edge does not
                    // pick one owner.
                    if (!assemblyCounts.TryGetValue(assembly, out var owners) || owners <= 1) Edge(edge.From, edge.To, edge.Hard, edge.Evidence);
                    else
                    {
                        var id = "assembly:" + assembly; var found = installed.Contains(edge.To);
                        Meta(id, new() { Name = assembly + ".dll", Installed = found });
                        Edge(edge.From, id, edge.Hard, edge.Evidence);
                    }
                }
                else if (!edge.Evidence.StartsWith("possible provider for unresolved ", StringComparison.Ordinal))
                    Edge(edge.From, edge.To, edge.Hard, edge.Evidence);
            }
        }
        foreach (var mod in mods)
        {
            // Roots are resolved again and written back so RootId returns the final key.
            var id = Id(snapshot.Roots[mod]); snapshot.Roots[mod] = id;
            // The package version is preferred; the plugin version is used when it is empty.
            Meta(id, new()
            { Name = mod.Name, Mod = mod, Installed = true, Version = mod.PackageVersion.Length > 0 ? mod.PackageVersion : mod.PluginVersion });
            Node(id).PluginGuids.AddRange(mod.PluginGuids.Concat(new[] { mod.Guid }).Where(g => g.Length > 0));
        }
        // Components unmarked as identity confirmed are shown as unknown.
        foreach (var framework in components)
            Meta(framework.Key, new() { Name = framework.Name, Version = framework.Version, Installed = true, Unknown = !framework.IdentityConfirmed });
        foreach (var item in ordinary.Nodes) Meta(item.Identity, item);
        // Registered dependencies are hard unless optional, and carry their required version.
        foreach (var (from, to) in ordinary.Relationships)
        { Meta(to.Identity, to); Edge(from.Identity, to.Identity, !to.Optional, "registered dependency", to.Required); }
        foreach (var framework in components) foreach (var dependency in framework.Dependencies)
        {
            // Accepts "Namespace-Name-x.y.z" with an optional suffix, as in "Foo-Bar-1.2.3-beta",
            // which gives target "Foo-Bar" and version "1.2.3-beta"; strings that do not match add
            // no edge.
            var match = System.Text.RegularExpressions.Regex.Match(dependency,
                @"^([A-Za-z0-9_]+-[A-Za-z0-9_]+)-(\d+\.\d+\.\d+(?:[-+][A-Za-z0-9.-]+)?)$");
            if (match.Success) Edge(framework.Key, "package:" + match.Groups[1].Value, true, "component manifest", match.Groups[2].Value);
        }
        // The message records that this graph is for display and that file operations need the raw
        // backend graph.
        snapshot.Graph.AddFailure("Display-only relationship snapshot; file operations require the original backend graph.");
        return snapshot;
    }
}
