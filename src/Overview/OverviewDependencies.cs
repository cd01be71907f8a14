/*
 * Builds a dependency graph over installed mods from two sources: the runtime dependencies each
 * loaded plugin declares, and package manifests found under the plugin, patchers and core folders.
 * The constructor does all the work up front. It maps GUIDs to mods, reads manifests into packages
 * keyed "author-name", and builds each mod's direct list. It then extends those lists into
 * identity-keyed chains that also cover packages with no matching mod, and inverts them into
 * reverse lists. The query members only read these maps, while a separate static cache holds a
 * component graph tied to an inventory revision.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using BepInEx;
using System.Text.RegularExpressions;
using ModConfigEnhance.Updating;

namespace ModConfigEnhance.Overview;

internal sealed class OverviewDependencies
{
    /// <summary>
    /// Direct dependencies of each mod passed to the constructor, merged so each identity appears
    /// once.
    /// </summary>
    private readonly Dictionary<OverviewMod, List<OverviewDependencyItem>> _forward = new();
    /// <summary>
    /// Identity-keyed adjacency: each mod's direct list, plus the parsed manifest dependencies of
    /// packages that have no linked mod.
    /// </summary>
    private readonly Dictionary<string, List<OverviewDependencyItem>> _chainForward = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Inverse of _chainForward, keyed by target identity. Every target gets a list, even when its
    /// source has no node.
    /// </summary>
    private readonly Dictionary<string, List<OverviewDependencyItem>> _chainReverse = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One node per mod identity and per mod-less package, used as the source side of Relationships
    /// and reverse edges.
    /// </summary>
    private readonly Dictionary<string, OverviewDependencyItem> _nodes = new(StringComparer.OrdinalIgnoreCase);

    internal OverviewDependencies(IReadOnlyList<OverviewMod> mods)
    {
        // Maps each plugin GUID and the mod's own GUID to that mod, ignoring empty strings. When
        // two mods claim one GUID, the first in the list wins.
        var byGuid = mods
            .SelectMany(m => m.PluginGuids.Concat(new[] { m.Guid }).Where(g => g.Length > 0).Select(g => (g, m)))
            .GroupBy(m => m.g, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().m, StringComparer.OrdinalIgnoreCase);
        // Packages keyed "author-name". manifest.json and manifest.json.old in one folder feed the
        // same entry, so whichever is read last sets the version and dependency list.
        var bundled = new Dictionary<string, Package>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in new[] { Paths.PluginPath, Path.Combine(Paths.BepInExRootPath, "patchers"), Path.Combine(Paths.BepInExRootPath, "core") }
            .Where(Directory.Exists)
            .SelectMany(OverviewRepository.SafeFiles)
            .Where(f => Path.GetFileName(f).Equals("manifest.json", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(f).Equals("manifest.json.old", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var man = JObject.Parse(File.ReadAllText(file));
                var packageName = man.Value<string>("name") ?? "";
                string packageAuthor;
                // The author comes from "namespace", then "author". If that is not valid, it is
                // parsed from the folder name, then from website_url, and accepted only when the
                // parsed package name equals the manifest's name. Otherwise the file is skipped.
                if (!OverviewCatalogue.ValidPart(packageAuthor = man.Value<string>("namespace") ?? man.Value<string>("author") ?? ""))
                {
                    if (!OverviewCatalogue.TryParseSource(Path.GetFileName(Path.GetDirectoryName(file)), out packageAuthor, out var legacyPackageName) ||
                        !legacyPackageName.Equals(packageName, StringComparison.OrdinalIgnoreCase))
                        if (!OverviewCatalogue.TryParseSource(man.Value<string>("website_url") ?? "", out packageAuthor, out var websitePackageName) ||
                            !websitePackageName.Equals(packageName, StringComparison.OrdinalIgnoreCase))
                            continue;
                }
                if (!OverviewCatalogue.ValidPart(packageName) || !OverviewCatalogue.ValidPart(packageAuthor)) continue;
                var key = $"{packageAuthor}-{packageName}";
                // Name starts as the combined key, e.g. author "Foo" and name "Bar" give both Key
                // and Name "Foo-Bar".
                if (!bundled.TryGetValue(key, out var package)) bundled[key] = package = new Package { Key = key, Name = key };
                package.Version = man.Value<string>("version_number") ?? package.Version;
                package.Dependencies = man["dependencies"]?.Values<string>().Where(d => !string.IsNullOrWhiteSpace(d)).Select(d => d!).ToList() ?? new();
                package.Mod ??= mods.FirstOrDefault(m => string.Equals(m.PackageRoot, Path.GetDirectoryName(file), StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex) { Plugin.Log.LogDebug("[依赖] 资料包读取失败：" + ex.Message); }
        }
        foreach (var mod in mods)
        {
            var list = new List<OverviewDependencyItem>();
            foreach (var d in mod.RuntimeDependencies)
            {
                // The loader itself is not listed as a dependency, whether its id is "BepInEx" or
                // starts with "BepInEx.".
                if (d.Id.Equals("BepInEx", StringComparison.OrdinalIgnoreCase) ||
                    d.Id.StartsWith("BepInEx.", StringComparison.OrdinalIgnoreCase)) continue;
                // A GUID with no installed mod becomes an uninstalled item with identity
                // "guid:<id>".
                byGuid.TryGetValue(d.Id, out var installed);
                list.Add(new OverviewDependencyItem
                {
                    Identity = installed is null ? $"guid:{d.Id}" : Identity(installed),
                    Name = installed?.Name ?? d.Id,
                    Mod = installed,
                    Installed = installed is not null,
                    Version = installed?.PluginVersion ?? "",
                    Required = d.MinimumVersion,
                    Optional = d.Optional
                });
            }
            // Package dependencies come from the mod itself and from any manifest linked to it,
            // deduplicated case-insensitively.
            foreach (var raw in mod.PackageDependencies.Concat(bundled.Values.Where(p => p.Mod == mod).SelectMany(p => p.Dependencies)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // Expects "Author-Name-Major.Minor.Patch" with an optional suffix, e.g.
                // "Foo-Bar-1.2.3" gives key "Foo-Bar" and Required "1.2.3". Any other text is kept
                // as an Unknown item under its raw string.
                var m = Regex.Match(raw, @"^([A-Za-z0-9_]+)-([A-Za-z0-9_]+)-(\d+\.\d+\.\d+(?:[-+][A-Za-z0-9.-]+)?)$");
                if (!m.Success) { list.Add(new OverviewDependencyItem { Identity = raw, Name = raw, Unknown = true }); continue; }
                var key = m.Groups[1].Value + "-" + m.Groups[2].Value;
                // BepInExPack entries, with or without the _PEAK suffix, are dropped here like the
                // loader GUIDs above.
                var framework = key.Equals("BepInEx-BepInExPack_PEAK", StringComparison.OrdinalIgnoreCase) || key.Equals("BepInEx-BepInExPack", StringComparison.OrdinalIgnoreCase);
                if (framework) continue;
                bundled.TryGetValue(key, out var pack);
                // Unknown marks a dependency with no manifest under its author-name key while some
                // mod still has the same package name.
                list.Add(new OverviewDependencyItem
                {
                    Identity = pack?.Mod is null ? $"package:{key}" : Identity(pack.Mod),
                    Name = pack?.Mod?.Name ?? key,
                    Mod = pack?.Mod,
                    Installed = pack is not null || framework,
                    Framework = framework,
                    Unknown = pack is null && !framework && mods.Any(x => x.PackageName.Equals(m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)),
                    Version = pack?.Version ?? "",
                    Required = m.Groups[3].Value
                });
            }
            // Merges items that share an identity, such as a GUID entry and a package entry
            // resolving to one mod. The first item is kept and mutated: it stays optional only if
            // every duplicate is optional. It also takes Required and Version from the first
            // duplicate whose VersionState reports a problem, so a warning is not hidden by a
            // satisfied duplicate.
            _forward[mod] = list.GroupBy(i => i.Identity, StringComparer.OrdinalIgnoreCase).Select(g => { var first = g.First(); first.Optional = g.All(i => i.Optional); var best = g.FirstOrDefault(i => VersionState(i) != ""); if (best is not null) { first.Required = best.Required; first.Version = best.Version; } return first; }).ToList();
        }

        var nodes = _nodes;
        // Each mod becomes a node. When two mods share an identity, the first node is kept and
        // both forward lists are merged into one chain entry without repeated targets.
        foreach (var mod in mods)
        {
            var id = Identity(mod);
            if (!nodes.ContainsKey(id))
                nodes[id] = new OverviewDependencyItem { Identity = id, Name = mod.Name, Mod = mod, Installed = true, Version = mod.PluginVersion };
            if (!_chainForward.TryGetValue(id, out var direct)) _chainForward[id] = direct = new List<OverviewDependencyItem>();
            foreach (var item in _forward[mod])
                if (!direct.Any(e => e.Identity.Equals(item.Identity, StringComparison.OrdinalIgnoreCase))) direct.Add(item);
        }
        // Packages with no linked mod become nodes of their own under "package:<key>", so chains
        // that pass through them stay connected.
        foreach (var package in bundled.Values.Where(p => p.Mod is null))
        {
            var id = "package:" + package.Key;
            nodes[id] = new OverviewDependencyItem { Identity = id, Name = package.Name, Installed = true, Version = package.Version };
            var packageItems = new List<OverviewDependencyItem>();
            foreach (var raw in package.Dependencies)
            {
                var m = Regex.Match(raw, @"^([A-Za-z0-9_]+)-([A-Za-z0-9_]+)-(\d+\.\d+\.\d+(?:[-+][A-Za-z0-9.-]+)?)$");
                if (!m.Success) { packageItems.Add(new OverviewDependencyItem { Identity = raw, Name = raw, Unknown = true }); continue; }
                var key = m.Groups[1].Value + "-" + m.Groups[2].Value;
                if (key.Equals("BepInEx-BepInExPack_PEAK", StringComparison.OrdinalIgnoreCase) || key.Equals("BepInEx-BepInExPack", StringComparison.OrdinalIgnoreCase)) continue;
                bundled.TryGetValue(key, out var target);
                packageItems.Add(new OverviewDependencyItem
                {
                    Identity = target?.Mod is null ? "package:" + key : Identity(target.Mod),
                    Name = target?.Mod?.Name ?? key,
                    Mod = target?.Mod,
                    Installed = target is not null,
                    Version = target?.Version ?? "",
                    Required = m.Groups[3].Value,
                    Unknown = target is null && mods.Any(x => x.PackageName.Equals(m.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
                });
            }
            // Duplicates here keep only their first item, without the optional and version merge
            // used for mods.
            _chainForward[id] = packageItems.GroupBy(i => i.Identity, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        }
        foreach (var pair in _chainForward)
            foreach (var item in pair.Value)
            {
                // The reverse list is created before the node check, so every target identity has
                // an entry, possibly empty.
                if (!_chainReverse.TryGetValue(item.Identity, out var reverse)) _chainReverse[item.Identity] = reverse = new List<OverviewDependencyItem>();
                if (!nodes.TryGetValue(pair.Key, out var source)) continue;
                // Reverse items describe the source and carry the edge's Optional flag. A source
                // appears at most once per target.
                if (!reverse.Any(i => i.Identity.Equals(source.Identity, StringComparison.OrdinalIgnoreCase)))
                    reverse.Add(new OverviewDependencyItem { Identity = source.Identity, Name = source.Name, Mod = source.Mod, Installed = true, Version = source.Version, Optional = item.Optional });
            }
    }

    /// <summary>
    /// Lookups for an unknown mod or identity return an empty array rather than null.
    /// </summary>
    internal IReadOnlyList<OverviewDependencyItem> Forward(OverviewMod mod) => _forward.TryGetValue(mod, out var v) ? v : Array.Empty<OverviewDependencyItem>();
    /// <summary>
    /// Goes through the identity string, so it also finds edges that come from mod-less packages.
    /// </summary>
    internal IReadOnlyList<OverviewDependencyItem> Reverse(OverviewMod mod) => Reverse(Identity(mod));
    internal IReadOnlyList<OverviewDependencyItem> Forward(string identity) => _chainForward.TryGetValue(identity, out var v) ? v : Array.Empty<OverviewDependencyItem>();
    internal IReadOnlyList<OverviewDependencyItem> Reverse(string identity) => _chainReverse.TryGetValue(identity, out var v) ? v : Array.Empty<OverviewDependencyItem>();
    internal IEnumerable<OverviewDependencyItem> Nodes => _nodes.Values;

    /// <summary>
    /// Lazily yields one (source, target) pair per chain edge, skipping keys that have no node.
    /// </summary>
    internal IEnumerable<(OverviewDependencyItem Source, OverviewDependencyItem Target)> Relationships
    {
        get
        {
            foreach (var pair in _chainForward)
            {
                if (!_nodes.TryGetValue(pair.Key, out var source)) continue;
                foreach (var target in pair.Value) yield return (source, target);
            }
        }
    }

    /// <summary>
    /// Prefers the GUID, then the file location, then the package root. With none of these it falls
    /// back to the instance's RuntimeHelpers hash code.
    /// </summary>
    internal static string Identity(OverviewMod mod) => mod.Guid.Length > 0 ? "guid:" + mod.Guid : mod.Location.Length > 0 ? "file:" + mod.Location : mod.PackageRoot.Length > 0 ? "path:" + mod.PackageRoot : "local:" + RuntimeHelpers.GetHashCode(mod);

    /// <summary>
    /// Returns "" when there is nothing to report: the item is not installed, has no requirement,
    /// or meets it. For example, Version "1.0.0" against Required "1.2.0" parses to 1.0.0 &lt;
    /// 1.2.0 and gives the outdated message. "1.2.3-beta" fails Version.TryParse and gives the
    /// unconfirmed message.
    /// </summary>
    internal static string VersionState(OverviewDependencyItem item)
    {
        if (!item.Installed || string.IsNullOrEmpty(item.Required)) return "";
        if (string.IsNullOrEmpty(item.Version)) return Loc.F("Version unknown (requires ≥ {0})", "版本待确认（需 ≥ {0}）", "版本待確認（需 ≥ {0}）", item.Required);
        return Version.TryParse(item.Version, out var current) && Version.TryParse(item.Required, out var required)
            ? current >= required ? "" : Loc.F("Outdated version ({0} < {1})", "版本不足（{0} < {1}）", "版本不足（{0} < {1}）", item.Version, item.Required)
            : Loc.F("Version unconfirmed ({0}; requires ≥ {1})", "版本待确认（{0}；需 ≥ {1}）", "版本待確認（{0}；需 ≥ {1}）", item.Version, item.Required);
    }

    /// <summary>
    /// One manifest read from disk, optionally linked to a mod through its folder.
    /// </summary>
    private sealed class Package
    {
        internal OverviewMod? Mod;
        internal string Key = "";
        internal string Name = "";
        internal string Version = "";
        internal List<string> Dependencies = new();
    }
}

/// <summary>
/// Keeps the last published component graph and hands it out only while its revision equals
/// OverviewPageCache.Inventory. A change to that counter hides stale data without clearing it.
/// </summary>
internal static class OverviewDependencyGraphCache
{
    private static ComponentDependencyGraph? _graph;
    private static int _revision = -1;
    private static IReadOnlyList<InfrastructureOverviewModel> _components = Array.Empty<InfrastructureOverviewModel>();
    /// <summary>
    /// Full path of the BepInEx root folder.
    /// </summary>
    internal static string Context => Path.GetFullPath(Paths.BepInExRootPath);
    internal static ComponentDependencyGraph? Graph => _graph is not null && _revision == OverviewPageCache.Inventory ? _graph : null;
    /// <summary>
    /// Components are hidden whenever Graph is, even if a list was published.
    /// </summary>
    internal static IReadOnlyList<InfrastructureOverviewModel> Components => Graph is null ? Array.Empty<InfrastructureOverviewModel>() : _components;
    /// <summary>
    /// Leaves _revision as it is. Graph stays null until the next Publish because _graph is
    /// cleared.
    /// </summary>
    internal static void Invalidate() { _graph = null; _components = Array.Empty<InfrastructureOverviewModel>(); }
    /// <summary>
    /// Replaces all three fields together, and a null components list is stored as an empty array.
    /// </summary>
    internal static void Publish(ComponentDependencyGraph graph, int revision, IReadOnlyList<InfrastructureOverviewModel>? components = null)
    {
        _graph = graph; _revision = revision; _components = components ?? Array.Empty<InfrastructureOverviewModel>();
    }
}
