/*
 * Produces display labels for dependency rows: a canonical id, the matching mod or component, a
 * name, a version, an original name and a state string. Each instance works over one graph, a mod
 * list and a component list, and falls back to the shared snapshot's components when the list
 * given is empty. Index tables and memoized answers live in a Lookup. That Lookup is kept per
 * graph and reused only while later instances pass the very same list objects. Otherwise a private
 * Lookup is built. Resolution tries snapshot metadata first, then the indexes, and falls back to
 * plain id parsing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ModConfigEnhance.Updating;

namespace ModConfigEnhance.Overview
{
    internal sealed class ComponentRelationshipLabels
    {
        /// <summary>
        /// Keyed weakly by graph, so a cached Lookup goes away together with its graph.
        /// </summary>
        private static readonly ConditionalWeakTable<ComponentDependencyGraph, Lookup> Lookups = new();
        private readonly Lookup _lookup;
        private readonly ComponentDependencyGraph _graph;
        private readonly IReadOnlyList<OverviewMod> _mods;
        private readonly IReadOnlyList<InfrastructureOverviewModel> _components;

        /// <summary>
        /// Holds the indexes and the memo caches for one set of inputs. Ready is set once
        /// BuildIndex has filled the index tables. Results cached here stay for as long as the
        /// Lookup is reused.
        /// </summary>
        private sealed class Lookup
        {
            internal IReadOnlyList<OverviewMod> ModsInput = null!;
            internal IReadOnlyList<InfrastructureOverviewModel> ComponentsInput = null!;
            internal bool Ready;
            internal readonly Dictionary<string, OverviewMod?> Mods = new(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, InfrastructureOverviewModel?> Components = new(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, string> Canonical = new(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Each index maps a key to the mod's position in the mod list and the mod itself.
            /// ResolveMod uses that position to prefer earlier mods.
            /// </summary>
            internal readonly Dictionary<string, (int Order, OverviewMod Mod)> Direct = new(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, (int Order, OverviewMod Mod)> Packages = new(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, (int Order, OverviewMod Mod)> Guids = new(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, ComponentDependencyGraph.Component> Nodes = new(StringComparer.OrdinalIgnoreCase);
        }

        internal ComponentRelationshipLabels(ComponentDependencyGraph graph, IReadOnlyList<OverviewMod> mods, IReadOnlyList<InfrastructureOverviewModel> components)
        {
            _graph = graph;
            _mods = mods;
            _components = components.Count > 0 ? components : SharedRelationshipSnapshot.Components(graph);
            var lookup = Lookups.GetValue(graph, _ => new Lookup { ModsInput = _mods, ComponentsInput = _components });
            // The list inputs are compared by reference. A graph seen with different list objects
            // gets a fresh Lookup that is not stored in the table, so those indexes are rebuilt
            // for every such instance.
            _lookup = lookup.ModsInput == _mods && lookup.ComponentsInput == _components ? lookup : new Lookup { ModsInput = _mods, ComponentsInput = _components };
            if (!_lookup.Ready) BuildIndex();
        }

        /// <summary>
        /// Fills the index tables in list order. Each add is guarded by ContainsKey, so the first
        /// mod, node or component with a given key wins and later duplicates are ignored.
        /// </summary>
        private void BuildIndex()
        {
            for (int i = 0; i < _mods.Count; i++)
            {
                var mod = _mods[i];
                var value = (i, mod);
                if (mod.Guid.Length > 0)
                {
                    if (!_lookup.Direct.ContainsKey(mod.Guid)) _lookup.Direct[mod.Guid] = value;
                    // Each mod guid is indexed both bare and with a "guid:" prefix, so ids of
                    // either form resolve directly.
                    if (!_lookup.Direct.ContainsKey("guid:" + mod.Guid)) _lookup.Direct["guid:" + mod.Guid] = value;
                }
                string package = mod.PackageNamespace + "-" + mod.PackageName;
                // The package key is "namespace-name". It is indexed only when both parts are
                // non-empty, so a key of just "-" is never added.
                if (mod.PackageNamespace.Length > 0 && mod.PackageName.Length > 0 && !_lookup.Packages.ContainsKey(package)) _lookup.Packages[package] = value;
                // The main guid is added alongside the plugin guids. A graph node listing the
                // mod's own guid then still finds it.
                foreach (string guid in mod.PluginGuids.Concat(new[] { mod.Guid }))
                {
                    if (guid.Length > 0 && !_lookup.Guids.ContainsKey(guid)) _lookup.Guids[guid] = value;
                }
            }
            foreach (var node in _graph.Components)
            {
                if (!_lookup.Nodes.ContainsKey(node.Id)) _lookup.Nodes[node.Id] = node;
            }
            foreach (var component in _components)
            {
                if (!_lookup.Components.ContainsKey(component.Key)) _lookup.Components[component.Key] = component;
            }
            _lookup.Ready = true;
        }

        internal string Canonical(string id)
        {
            if (_lookup.Canonical.TryGetValue(id, out string cached)) return cached;
            string value = ResolveCanonical(id);
            _lookup.Canonical[id] = value;
            return value;
        }

        /// <summary>
        /// Uses the snapshot's mapping when it changes the id. Otherwise a "file:" id is turned
        /// into a path under the BepInEx root and given to the first component with a location
        /// containing that path. Example: "file:plugins/Foo/a.dll" becomes root/plugins/Foo/a.dll
        /// and matches a location ".../plugins/Foo/". Trailing slashes are trimmed and one
        /// separator is appended, so a location ".../plugins/Fo" does not match.
        /// </summary>
        private string ResolveCanonical(string id)
        {
            string canonical = SharedRelationshipSnapshot.Canonical(_graph, id);
            if (!canonical.Equals(id, StringComparison.OrdinalIgnoreCase)) return canonical;
            if (!id.StartsWith("file:", StringComparison.OrdinalIgnoreCase)) return id;
            string relative = id.Substring(5).Replace('/', Path.DirectorySeparatorChar);
            string full = Path.Combine(BepInEx.Paths.BepInExRootPath, relative);
            return _components.FirstOrDefault(c => c.Locations.Any(location =>
                full.StartsWith(location.Path.TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))?.Key ?? id;
        }

        /// <summary>
        /// Null results are memoized too, so an unresolved id is looked up only once. The returned
        /// value can still be null despite the `!`, which is why callers test it.
        /// </summary>
        internal OverviewMod Mod(string id)
        {
            if (_lookup.Mods.TryGetValue(id, out OverviewMod? cached)) return cached!;
            OverviewMod? value = ResolveMod(id);
            _lookup.Mods[id] = value;
            return value!;
        }

        private OverviewMod? ResolveMod(string id)
        {
            // Snapshot metadata that carries a mod takes priority over every index match.
            OverviewMod? metadata = SharedRelationshipSnapshot.Metadata(_graph, id)?.Mod;
            if (metadata != null) return metadata;
            _lookup.Nodes.TryGetValue(id, out ComponentDependencyGraph.Component? node);
            int order = int.MaxValue;
            OverviewMod? best = null;
            // Keeps the candidate with the lowest mod-list position. Example: a direct guid hit at
            // position 5 and a plugin-guid hit at position 2 give the mod at position 2, whichever
            // is considered first.
            void Consider((int Order, OverviewMod Mod) value)
            {
                if (value.Order >= order) return;
                order = value.Order;
                best = value.Mod;
            }
            if (_lookup.Direct.TryGetValue(id, out var direct)) Consider(direct);
            // The package key comes from the graph node when the id names a known node. Otherwise
            // the id itself is tried as a "namespace-name" key.
            if (_lookup.Packages.TryGetValue(node?.PackageKey ?? id, out var package)) Consider(package);
            if (node != null) foreach (string guid in node.PluginGuids)
                    if (_lookup.Guids.TryGetValue(guid, out var plugin)) Consider(plugin);
            return best;
        }

        internal InfrastructureOverviewModel? Component(string id)
        {
            // Misses are cached as null, so the linear scan below runs once per unknown id.
            if (_lookup.Components.TryGetValue(id, out InfrastructureOverviewModel? cached)) return cached;
            InfrastructureOverviewModel? value = _components.FirstOrDefault(c => c.Key.Equals(id, StringComparison.OrdinalIgnoreCase));
            _lookup.Components[id] = value;
            return value;
        }

        /// <summary>
        /// Tries, in order, the mod display name, the component name and the snapshot metadata
        /// name. After that it derives a name from the id's own form.
        /// </summary>
        internal string Name(string id)
        {
            OverviewMod? mod = Mod(id);
            if (mod != null) return OverviewLanguageBridge.GetDisplayName(mod);
            InfrastructureOverviewModel? component = Component(id);
            if (component != null) return component.Name;
            OverviewDependencyItem? metadata = SharedRelationshipSnapshot.Metadata(_graph, id);
            if (metadata != null) return metadata.Name;
            if (id.StartsWith("file:", StringComparison.OrdinalIgnoreCase) || id.StartsWith("shared:", StringComparison.OrdinalIgnoreCase))
                return Path.GetFileName(id.Substring(id.IndexOf(':') + 1).Replace('/', Path.DirectorySeparatorChar));
            // 8 is the length of "missing:", so only the prefix is removed.
            return id.StartsWith("missing:", StringComparison.OrdinalIgnoreCase) ? id.Substring(8) : id;
        }

        internal string Version(string id)
        {
            OverviewMod? mod = Mod(id);
            // For a mod, the package version is preferred and the plugin version is used when it
            // is empty. Without a mod, the chain ends in an empty string rather than null.
            return mod == null
                ? Component(id)?.Version ?? SharedRelationshipSnapshot.Metadata(_graph, id)?.Version ?? ""
                : mod.PackageVersion.Length > 0 ? mod.PackageVersion : mod.PluginVersion;
        }

        internal string Original(string id)
        {
            OverviewMod? mod = Mod(id);
            // A mod's raw name is used unless it is blank. Without a mod, the component name is
            // used, then the general Name chain.
            return mod == null ? Component(id)?.Name ?? Name(id) : string.IsNullOrWhiteSpace(mod.RawName) ? mod.Name : mod.RawName;
        }

        /// <summary>
        /// Builds a " · "-joined list of localized labels. A missing row gets only "Not found" for
        /// its install state, even if a mod resolves. A cycle is reported in place of a shared
        /// reference, never with it.
        /// </summary>
        internal string State(ComponentRelationshipTree.Row row)
        {
            var parts = new List<string>();
            OverviewMod? mod = Mod(row.Id);
            if (row.Missing) parts.Add(Loc.T("Not found", "未找到", "找不到"));
            else if (mod != null)
            {
                parts.Add(mod.Loaded ? Loc.T("Loaded", "已加载", "已加載") : Loc.T("Not loaded", "未加载", "未加載"));
                if (!mod.TargetEnabled) parts.Add(Loc.T("Disabled", "已停用", "已停用"));
            }
            else
            {
                InfrastructureOverviewModel? component = Component(row.Id);
                if (component != null)
                {
                    parts.Add(Loc.T("Installed", "已安装", "已安裝"));
                    if (!component.IdentityConfirmed) parts.Add(Loc.T("Identity unconfirmed", "身份未确认", "身分未確認"));
                }
            }
            if (row.Optional) parts.Add(Loc.T("Optional", "可选", "可選"));
            if (row.Cycle) parts.Add(Loc.T("Circular dependency", "循环依赖", "循環依賴"));
            else if (row.Shared) parts.Add(Loc.T("Shared reference", "共享引用", "共用參照"));
            return string.Join(" · ", parts);
        }
    }
}
