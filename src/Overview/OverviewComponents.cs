/*
 * Builds the dependency graph and list rows for Core/Patcher packages.
 * InfrastructureDependencyCollector climbs from each confirmed file to its nearest manifest.json
 * under the loader root. It passes ComponentDependencyCollector.Collect a reader that checks each
 * manifest's identity against the confirmed key, then adds any boundary lookup failures to the
 * returned graph. InfrastructureOverviewModel.Create merges package records that share a key into
 * one row with joined versions, merged locations and search fields. ComponentRegistry turns a
 * confirmed key into a display name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using ModConfigEnhance.Updating;
using Newtonsoft.Json.Linq;

namespace ModConfigEnhance.Overview;

/// <summary>Collects confirmed Core/Patcher manifests inside the loader boundary and builds their dependency graph.</summary>
internal static class InfrastructureDependencyCollector
{
    internal static ComponentDependencyGraph Collect(string loaderRoot, IEnumerable<ComponentDependencyCollector.ConfirmedFile> confirmed)
    {
        // Trailing separators are trimmed so that the "root + separator" test below accepts only
        // directories strictly inside the root. For example, "C:\Game\BepInEx\" becomes
        // "C:\Game\BepInEx", so "C:\Game\BepInEx\plugins" passes, while the root itself and
        // "C:\Game\BepInExtra" do not.
        var root = Path.GetFullPath(loaderRoot).TrimEnd('\\', '/');
        // The input is materialized once into new objects, so it is not enumerated again by the
        // boundary search and the graph build.
        var files = confirmed.Select(c => new ComponentDependencyCollector.ConfirmedFile { PackageKey = c.PackageKey, Path = c.Path, Hash = c.Hash }).ToArray();
        var boundaries = files.Select(c =>
        {
            try
            {
                // The climb starts at the file's own directory, and the first manifest.json found
                // marks the package boundary. If no manifest is found before leaving the root,
                // Path is null and Failure is empty.
                var full = Path.GetDirectoryName(Path.GetFullPath(Path.Combine(root, c.Path)));
                while (full != null && full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    // A linked directory between the file and the root stops the search for that
                    // file. The thrown IOException is caught below, and its message is kept as the
                    // failure.
                    if ((File.GetAttributes(full) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked confirmed package directory: " + full);
                    var manifest = Path.Combine(full, "manifest.json");
                    if (File.Exists(manifest)) return (File: c, Path: manifest, Failure: "");
                    full = Path.GetDirectoryName(full);
                }
                return (File: c, Path: (string?)null, Failure: "");
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return (File: c, Path: (string?)null, Failure: e.Message); }
        }).ToArray();
        var graph = ComponentDependencyCollector.Collect(root, path =>
        {
            var json = JObject.Parse(File.ReadAllText(path));
            var name = json.Value<string>("name") ?? "";
            // The owner comes from "namespace", falls back to "author", and is empty when both are
            // absent.
            var owner = json.Value<string>("namespace") ?? json.Value<string>("author") ?? "";
            var version = json.Value<string>("version_number") ?? "";
            // These are the distinct confirmed keys whose boundary search ended at this manifest,
            // compared case-insensitively.
            var exact = boundaries.Where(c => string.Equals(c.Path, path, StringComparison.OrdinalIgnoreCase)).Select(c => c.File.PackageKey).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (exact.Length > 1) throw new IOException("Multiple confirmed packages at manifest boundary: " + path);
            // An ownerless manifest borrows the owner from its single confirmed key when the key's
            // second dash segment equals the manifest name. For example, key "Owner-Tool" with
            // name "Tool" gives owner "Owner" and id "Owner-Tool".
            if (owner.Length == 0 && exact.Length == 1 && ShopInstalled.Key(exact[0]) && string.Equals(exact[0].Split('-')[1], name, StringComparison.OrdinalIgnoreCase)) owner = exact[0].Split('-')[0];
            var id = owner + "-" + name;
            // Version.TryParse accepts only numeric dotted forms such as "1.2.3". A value like
            // "1.2.3-beta" or an empty version is rejected here.
            if (!ShopInstalled.Key(id) || !Version.TryParse(version, out _)) throw new IOException("Unconfirmed component manifest identity/version: " + path);
            if (exact.Length == 1 && !string.Equals(id, exact[0], StringComparison.OrdinalIgnoreCase)) throw new IOException("Manifest contradicts confirmed package: " + path);
            var full = json.Value<string>("FullName") ?? "";
            if (full.Length > 0 && !string.Equals(full, id, StringComparison.OrdinalIgnoreCase)) throw new IOException("Manifest FullName contradicts package: " + path);
            // A missing or non-array "dependencies" gives an empty list, and null entries become
            // "".
            return new ComponentDependencyCollector.Manifest { Key = id, Dependencies = (json["dependencies"] as JArray)?.Values<string>().Select(d => d ?? "").ToArray() ?? [] };
        }, files, Paths.GameRootPath);
        // Boundary failures are added after the graph is built, each tagged with the confirmed
        // file's key and path.
        foreach (var failure in boundaries.Where(b => b.Failure.Length > 0)) graph.AddFailure("Confirmed package boundary: " + failure.Failure, failure.File.PackageKey, failure.File.Path);
        return graph;
    }
}

/// <summary>Resource-free view model for one Core/Patcher identity.</summary>
internal sealed class InfrastructureOverviewModel
{
    internal sealed class InstallationLocation
    {
        internal string Area { get; }
        internal string Path { get; }
        internal bool IdentityConfirmed { get; }
        internal bool ManifestVerified { get; }
        internal InstallationLocation(InfrastructurePackages.Package package)
        {
            Area = package.Area;
            Path = package.Path;
            IdentityConfirmed = package.IdentityConfirmed;
            ManifestVerified = package.ManifestVerified;
        }
    }

    internal string Key { get; }
    internal string Name { get; }
    internal string Area { get; }
    internal static string GroupTitle => Loc.T("Core/Patcher", "基础组件(Core/Patcher)", "基礎組件(Core/Patcher)");
    /// <summary>
    /// More than one area gives the combined title. Otherwise "core" gives Core, and any other area
    /// is labelled Patcher.
    /// </summary>
    internal string TypeTitle =>
        Areas.Count > 1 ? Loc.T("Core + Patcher (Core/Patcher)", "核心组件 + 启动补丁(Core/Patcher)", "核心組件 + 啟動補丁(Core/Patcher)") :
        Area == "core" ? Loc.T("Core", "核心组件(Core)", "核心組件(Core)") :
        Loc.T("Patcher", "启动补丁(Patcher)", "啟動補丁(Patcher)");
    internal string Author { get; }
    internal string Description { get; }
    internal string Version { get; }
    internal string Path { get; }
    internal IReadOnlyList<string> Dependencies { get; }
    internal IReadOnlyList<InstallationLocation> Locations { get; }
    internal IReadOnlyList<string> Areas { get; }
    internal int LocationCount => Locations.Count;
    internal bool IdentityConfirmed { get; }
    internal IReadOnlyList<string> RuntimeFiles { get; }
    internal IReadOnlyList<string> StaleManifests { get; }
    /// <summary>
    /// A row counts as enabled when it has no runtime files or at least one ".dll". Files such as
    /// only "X.dll.old" make it disabled.
    /// </summary>
    internal bool Enabled => RuntimeFiles.Count == 0 || RuntimeFiles.Any(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
    internal string Identity => Key;
    // Search fields of the components section, named like a mod row's.
    internal string DisplayName => Name;
    internal string RuleKey => OverviewListView.ComponentRuleId(this);
    internal string DisplayVersion => Version;
    internal string DisplayDescription => Description;
    internal string Id => Key;
    /// <summary>The key, when the identity is confirmed; "" otherwise.</summary>
    internal string KnownId => IdentityConfirmed ? Key : "";
    internal string PackageVersion => Version;
    internal string Origin => TypeTitle;
    internal string OriginUrl => OverviewListView.ComponentStorePage(this);
    internal string ToolTip => string.Join("\n", Locations.Select(l => l.Area + " · " + l.Path));

    private InfrastructureOverviewModel(IEnumerable<InfrastructurePackages.Package> packages)
    {
        // Sorting makes the first record deterministic. "core" sorts before "patchers", so a core
        // record supplies Key, Name, Area, Author, Description and Path.
        var ordered = packages.OrderBy(p => p.Area, StringComparer.Ordinal).ThenBy(p => p.Path, StringComparer.OrdinalIgnoreCase).ToArray();
        var first = ordered.First(); Key = first.Key; Name = first.Name; Area = first.Area; Version = first.Version; Author = first.Author; Description = first.Description; Path = first.Path;
        // This replaces the first record's version with the distinct non-empty versions joined
        // together. For example, "1.0.0" and "1.1.0" give "1.0.0 / 1.1.0", and the result is ""
        // when none are set.
        Version = string.Join(" / ", ordered.Select(p => p.Version).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase));
        Dependencies = Array.AsReadOnly(ordered.SelectMany(p => p.Dependencies).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        // Records with the same area and path collapse into one location. Sorting a bool
        // descending puts ManifestVerified true first, so a verified record is preferred.
        Locations = Array.AsReadOnly(ordered.GroupBy(p => p.Area + "|" + p.Path, StringComparer.OrdinalIgnoreCase)
            .Select(g => new InstallationLocation(g.OrderByDescending(p => p.ManifestVerified).First())).ToArray());
        Areas = Array.AsReadOnly(Locations.Select(p => p.Area).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        // The identity is confirmed only if every merged record is confirmed.
        IdentityConfirmed = ordered.All(p => p.IdentityConfirmed);
        RuntimeFiles = Array.AsReadOnly(ordered.SelectMany(p => p.RuntimeFiles).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
        StaleManifests = Array.AsReadOnly(ordered.SelectMany(p => p.StaleManifests).Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// Only core and patchers records with a path are kept. Confirmed records need a valid store
    /// key, and unconfirmed ones must carry a "file:" key. Groups use case-insensitive keys, and
    /// rows sort by each model's area and then its key.
    /// </summary>
    internal static IReadOnlyList<InfrastructureOverviewModel> Create(IEnumerable<InfrastructurePackages.Package> packages) =>
        packages.Where(p => (p.Area == "core" || p.Area == "patchers") && p.Path.Length > 0 && (p.IdentityConfirmed ? ShopInstalled.Key(p.Key) : p.Key.StartsWith("file:", StringComparison.Ordinal)))
            .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase).Select(g => new InfrastructureOverviewModel(g))
            .OrderBy(p => p.Area, StringComparer.Ordinal).ThenBy(p => p.Key, StringComparer.OrdinalIgnoreCase).ToArray();

    internal static string ShortText(string text)
    {
        var clean = text.Replace('\r', ' ').Replace('\n', ' ');
        // Line breaks become spaces, and text longer than 140 characters is cut to 140 characters
        // plus "…".
        return clean.Length <= 140 ? clean : clean.Substring(0, 140) + "…";
    }
    /// <summary>
    /// Flags are appended in a fixed order before the evidence. For example, a cycle entry reads
    /// "Id [cycle] · evidence".
    /// </summary>
    internal static string TreeCaption(ComponentDependencyGraph.TreeEntry entry) =>
        entry.Id + (entry.Cycle ? " [cycle]" : "") + (entry.Shared ? " [shared]" : "") + (entry.Missing ? " [unknown]" : "") + (entry.Truncated ? " […]" : "") + " · " + entry.Evidence;

    /// <summary>
    /// Localized category words are searched along with the other fields, so a query such as
    /// "Startup patchers" or "核心组件" finds rows in that area.
    /// </summary>
    internal bool Matches(string query) => MatchesText(query, Key, Name, string.Join(" ", Areas),
        Version, string.Join(" ", Locations.Select(p => p.Path)), Author, Description,
        (Areas.Contains("core") ? "Core components 核心组件 核心組件 " : "") + (Areas.Contains("patchers") ? "Startup patchers 启动补丁 啟動補丁" : ""), string.Join(" ", Dependencies));
    internal static bool MatchesText(string query, params string[] values) => OverviewSearchText.Matches(query, values);
}

/// <summary>Names of confirmed Core/Patcher packages as their store listing shows them.</summary>
internal static class ComponentRegistry
{
    /// <summary>"Owner-Some_Name" reads "Some Name"; null when the id is not a confirmed key.</summary>
    internal static string? StoreName(string id) =>
        !string.IsNullOrEmpty(id) && ShopInstalled.Key(id) ? id.Substring(id.IndexOf('-') + 1).Replace('_', ' ') : null;
}
