/*
 * Builds the list of installed mods shown in the overview by combining plugins the BepInEx
 * chainloader has loaded with plugin assemblies and manifest.json package files found on disk.
 * Scan takes runtime plugins first. It then reads the BepInPlugin and BepInDependency attributes
 * of each unloaded assembly through Mono.Cecil and adds manifest-only folders as resource packs.
 * Consolidate then merges rows per package folder and GUID, applies toggle locks and links nested
 * packages. Parsed assemblies and manifests sit in static caches keyed by path and checked against
 * a size and timestamp stamp, and the folder scan is kept as a snapshot. A shared generation
 * counter, bumped by InvalidateCaches, stops background prefetch and keeps reads that began before
 * an invalidation from writing back into the caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Mono.Cecil;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ModConfigEnhance;
using ModConfigEnhance.Updating;

namespace ModConfigEnhance.Overview
{
    /// <summary>
    /// Every field is static, so Scan on any instance reads the same caches and snapshot: each call
    /// builds fresh rows but can reuse metadata parsed by earlier calls.
    /// </summary>
    internal sealed class OverviewCatalogue
    {
        /// <summary>
        /// Metadata read from one BepInPlugin attribute; the string fields start as empty strings
        /// rather than null.
        /// </summary>
        private sealed class PluginRecord
        {
            internal string Guid = "";
            internal string Name = "";
            internal string Version = "";
            internal readonly List<OverviewDependency> Dependencies = new List<OverviewDependency>();
        }

        /// <summary>
        /// Identity of a file on disk for cache checks: a cached entry is reused only while length,
        /// last write time and creation time (UTC) all still match, so a file rewritten under the
        /// same path is read again.
        /// </summary>
        private readonly struct Stamp
        {
            internal readonly long Size;
            internal readonly DateTime Written;
            internal readonly DateTime Created;
            internal Stamp(FileInfo info)
            {
                Size = info.Length;
                Written = info.LastWriteTimeUtc;
                Created = info.CreationTimeUtc;
            }
            internal bool Matches(FileInfo info) { return info.Length == Size && info.LastWriteTimeUtc == Written && info.CreationTimeUtc == Created; }
        }

        private sealed class DependencyEvidence
        {
            internal string Id { get; }
            internal string MinimumVersion { get; }
            internal bool Optional { get; }
            internal DependencyEvidence(OverviewDependency value)
            {
                Id = value.Id;
                MinimumVersion = value.MinimumVersion;
                Optional = value.Optional;
            }
        }

        /// <summary>
        /// Read-only copy of a PluginRecord; records come from AssemblyCache and are shared between
        /// calls, so the snapshot copies them instead of holding the cached lists.
        /// </summary>
        private sealed class PluginEvidence
        {
            internal string Guid { get; }
            internal string Name { get; }
            internal string Version { get; }
            internal ReadOnlyCollection<DependencyEvidence> Dependencies { get; }
            internal PluginEvidence(PluginRecord value)
            {
                Guid = value.Guid; Name = value.Name; Version = value.Version;
                Dependencies = value.Dependencies.Select(d => new DependencyEvidence(d)).ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// What a scan needs about one assembly file: its nearest manifest, that manifest's JSON
        /// flattened to text, and its plugin records. Keeping the JSON as text lets each Create
        /// call parse its own JObject instead of sharing the cached one.
        /// </summary>
        private sealed class PhysicalEvidence
        {
            internal string Path { get; }
            internal string ManifestPath { get; }
            internal string ManifestJson { get; }
            internal ReadOnlyCollection<PluginEvidence> Records { get; }
            internal PhysicalEvidence(string path)
            {
                Path = path;
                ManifestPath = FindManifest(path);
                // ManifestData returns null for an unreadable manifest, leaving ManifestJson null
                // while ManifestPath is set.
                ManifestJson = ManifestPath == null ? null : ManifestData(ManifestPath)?.ToString(Formatting.None);
                Records = AssemblyRecords(path).Select(p => new PluginEvidence(p)).ToList().AsReadOnly();
            }
        }

        /// <summary>
        /// Snapshot of one plugins-folder scan, tagged with the cache generation and the two root
        /// paths it was built for, so DiscoverScan can tell whether it still applies.
        /// </summary>
        private sealed class ScanEvidence
        {
            internal readonly int Generation;
            internal readonly string Plugins, BepInEx;
            internal readonly OverviewScanInventory Inventory;
            internal readonly ReadOnlyCollection<PhysicalEvidence> Files;
            internal ScanEvidence(int generation, string plugins, string bepinex)
            {
                Generation = generation; Plugins = plugins; BepInEx = bepinex;
                Inventory = new OverviewScanInventory(plugins, PluginFileNames.IsAssembly);
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                string root = bepinex.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // For each assembly, walk up from its folder to the BepInEx root and register
                // manifest.json and manifest.json.old in every folder on the way, the same files
                // FindManifest probes, so the inventory tracks each manifest an assembly could
                // pick.
                foreach (string assembly in Inventory.Assemblies)
                    for (string folder = Path.GetDirectoryName(assembly); folder != null && (folder + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase); folder = Path.GetDirectoryName(folder))
                    {
                        // A seen folder means its ancestors were walked too, so the walk stops;
                        // e.g. a DLL in plugins/A/B registers B, A, plugins and the root, and a
                        // second DLL in plugins/A stops at once.
                        if (!seen.Add(folder)) break;
                        Inventory.WatchFile(Path.Combine(folder, "manifest.json"));
                        Inventory.WatchFile(Path.Combine(folder, "manifest.json.old"));
                    }
                // Each file goes through AssemblyRecords and ManifestData, so a snapshot built
                // after Prefetch finishes is mostly cache hits.
                Files = Inventory.Assemblies.Select(p => new PhysicalEvidence(p)).ToList().AsReadOnly();
            }
            /// <summary>
            /// Paths compare case-insensitively like the caches; the inventory check comes last and
            /// is skipped when the cheaper fields already differ.
            /// </summary>
            internal bool Matches(int generation, string plugins, string bepinex)
            { return Generation == generation && Plugins.Equals(plugins, StringComparison.OrdinalIgnoreCase) && BepInEx.Equals(bepinex, StringComparison.OrdinalIgnoreCase) && Inventory.IsCurrent(); }
        }

        /// <summary>
        /// Per-path caches shared by all threads, including the Prefetch task, with
        /// case-insensitive keys. Entries are replaced whole, and a stale stamp only causes a
        /// re-read.
        /// </summary>
        private static readonly ConcurrentDictionary<string, (Stamp Stamp, List<PluginRecord> Records)> AssemblyCache = new ConcurrentDictionary<string, (Stamp, List<PluginRecord>)>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, (Stamp Stamp, JObject Value)> ManifestCache = new ConcurrentDictionary<string, (Stamp, JObject)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// _prefetch is the last background warm-up, _cacheGeneration counts invalidations and is
        /// read through Volatile so other threads see a bump, and _scanEvidence is the published
        /// scan snapshot or null.
        /// </summary>
        private static Task _prefetch;
        private static int _cacheGeneration;
        private static ScanEvidence _scanEvidence;
        /// <summary>
        /// Bumping the generation first makes any read already in flight skip storing its result,
        /// so a slow read that began before the clear cannot refill the caches with old data.
        /// </summary>
        internal static void InvalidateCaches()
        { Interlocked.Increment(ref _cacheGeneration); AssemblyCache.Clear(); ManifestCache.Clear(); InvalidateScanEvidence(); }

        /// <summary>
        /// Starts a background pass that parses plugin assemblies and their manifests into the
        /// caches so a later Scan is faster; it returns at once and keeps no result.
        /// </summary>
        internal static void Prefetch()
        {
            // While a warm-up is still running, further calls do nothing.
            if (_prefetch != null && !_prefetch.IsCompleted) return;
            string plugins = Paths.PluginPath;
            // The generation is captured before the task starts; the loop stops as soon as
            // InvalidateCaches moves it on.
            int generation = Volatile.Read(ref _cacheGeneration);
            _prefetch = Task.Run(() =>
            {
                try
                {
                    foreach (string path in OverviewRepository.SafeFiles(plugins))
                    {
                        if (generation != Volatile.Read(ref _cacheGeneration)) break;
                        if (!PluginFileNames.IsAssembly(path)) continue;
                        AssemblyRecords(path); // warms repeatedly scanned metadata only
                        string manifest = FindManifest(path);
                        if (manifest != null) ManifestData(manifest);
                    }
                }
                catch (Exception e) { Plugin.Log.LogDebug("[概览预热] 元数据预读结束：" + e.Message); }
            });
        }

        /// <summary>
        /// Returns the plugins declared in one assembly, from cache while the file's stamp is
        /// unchanged. A missing or inaccessible file yields an uncached empty list; a file Cecil
        /// fails to read yields an empty list that is cached under its stamp, so it is not retried
        /// until the file changes.
        /// </summary>
        private static List<PluginRecord> AssemblyRecords(string path)
        {
            int generation = Volatile.Read(ref _cacheGeneration);
            FileInfo info;
            try { info = new FileInfo(path); if (!info.Exists) return new List<PluginRecord>(); }
            catch { return new List<PluginRecord>(); }
            // Cached lists are handed out as-is and shared by every caller.
            if (AssemblyCache.TryGetValue(path, out var cached) && cached.Stamp.Matches(info)) return cached.Records;
            var rows = new List<PluginRecord>();
            try
            {
                // Cecil reads metadata without loading the assembly; deferred mode and no symbols
                // keep the work to the attributes walked below.
                using (var resolver = OverviewAssemblyReader.ResolverFor(path))
                using (var assembly = AssemblyDefinition.ReadAssembly(path, new ReaderParameters
                {
                    ReadSymbols = false,
                    ReadingMode = ReadingMode.Deferred,
                    AssemblyResolver = resolver
                }))
                    foreach (var type in assembly.MainModule.Types)
                        foreach (var attribute in type.CustomAttributes.Where(a =>
                            a.AttributeType.FullName == "BepInEx.BepInPlugin" && a.ConstructorArguments.Count == 3))
                        {
                            // Only top-level types of the main module are inspected, and only
                            // BepInPlugin attributes with three constructor arguments (GUID, name,
                            // version). A blank GUID skips the attribute; a missing name falls
                            // back to the type name.
                            string guid = attribute.ConstructorArguments[0].Value as string ?? "";
                            if (string.IsNullOrWhiteSpace(guid)) continue;
                            var row = new PluginRecord
                            {
                                Guid = guid,
                                Name = attribute.ConstructorArguments[1].Value as string ?? type.Name,
                                Version = attribute.ConstructorArguments[2].Value as string ?? ""
                            };
                            foreach (var dependency in type.CustomAttributes.Where(a =>
                                a.AttributeType.FullName == "BepInEx.BepInDependency" && a.ConstructorArguments.Count > 0))
                            {
                                var item = new OverviewDependency { Id = dependency.ConstructorArguments[0].Value as string ?? "" };
                                // BepInDependency arrives as (id, version string) or (id, flags).
                                // A string is the minimum version; otherwise bit 2, BepInEx's
                                // SoftDependency flag, marks it optional, e.g. flags 2 gives true
                                // and flags 1 gives false.
                                if (dependency.ConstructorArguments.Count > 1)
                                {
                                    var second = dependency.ConstructorArguments[1].Value;
                                    if (second is string version) item.MinimumVersion = version;
                                    else item.Optional = (Convert.ToInt32(second) & 2) != 0;
                                }
                                row.Dependencies.Add(item);
                            }
                            rows.Add(row);
                        }
            }
            catch (Exception e) { Plugin.Log.LogDebug("[概览] 跳过无法读取的程序集 " + Path.GetFileName(path) + ": " + e.Message); }
            // Store only if no invalidation happened during the read. The stamp holds the values
            // FileInfo read before parsing, so a file changed mid-read fails the next stamp check
            // and is read again.
            if (generation == Volatile.Read(ref _cacheGeneration))
                AssemblyCache[path] = (new Stamp(info), rows);
            return rows;
        }

        /// <summary>
        /// Builds the overview rows: loaded plugins from the chainloader, then unloaded assemblies
        /// on disk, then manifest-only resource packs, all merged by Consolidate. A plugin both
        /// loaded and on disk yields one row because its runtime location is recorded first.
        /// </summary>
        public List<OverviewMod> Scan(OverviewRepository repository)
        {
            var rows = new List<OverviewMod>();
            var runtimePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in Chainloader.PluginInfos)
            {
                string location = pair.Value.Location;
                if (!string.IsNullOrEmpty(location))
                {
                    location = Path.GetFullPath(location);
                    // If the loaded file is gone from its startup path and exactly one actionable
                    // copy of it exists, that copy's path is used; with zero or several copies the
                    // original path is kept.
                    if (!File.Exists(location))
                    {
                        var actionableCopies = PluginFileNames.ActionableCopies(location);
                        if (actionableCopies.Count == 1) location = actionableCopies[0];
                    }
                    runtimePaths.Add(location);
                    var runtime = Create(repository, pair.Value.Metadata.GUID, pair.Value.Metadata.Name,
                        pair.Value.Metadata.Version.ToString(), location, true);
                    // Dependency data comes from the chainloader; soft dependencies become
                    // optional and a missing minimum version becomes an empty string.
                    runtime.DependencyMetadataKnown = true;
                    foreach (var dependency in pair.Value.Dependencies)
                        runtime.RuntimeDependencies.Add(new OverviewDependency
                        {
                            Id = dependency.DependencyGUID,
                            MinimumVersion = dependency.MinimumVersion?.ToString() ?? "",
                            Optional = (dependency.Flags & BepInDependency.DependencyFlags.SoftDependency) != 0
                        });
                    rows.Add(runtime);
                }
            }
            ScanEvidence evidence = DiscoverScan();
            foreach (var item in evidence.Files)
            {
                // Files already listed as loaded, and backup companions, add no rows. One assembly
                // can declare several plugins, giving one row each.
                if (runtimePaths.Contains(item.Path) || PluginFileNames.IsBackupCompanion(item.Path)) continue;
                foreach (var record in item.Records)
                {
                    var row = Create(repository, record.Guid, record.Name, record.Version,
                        item.Path, false, item.ManifestPath, item.ManifestJson, true);
                    row.DependencyMetadataKnown = true;
                    foreach (var dependency in record.Dependencies)
                        row.RuntimeDependencies.Add(new OverviewDependency
                        {
                            Id = dependency.Id,
                            MinimumVersion = dependency.MinimumVersion,
                            Optional = dependency.Optional
                        });
                    rows.Add(row);
                }
            }
            // Resource packs see the rows built so far, so folders already owned by a plugin
            // package are not listed again.
            AddResourcePacks(repository, rows, evidence.Inventory);
            return Consolidate(rows);
        }

        /// <summary>
        /// Adds a row for each manifest folder that holds no scanned assembly and is not already a
        /// package. The row's Location is the manifest file itself and it owns no assembly paths.
        /// </summary>
        private static void AddResourcePacks(OverviewRepository repository, List<OverviewMod> rows, OverviewScanInventory inventory)
        {
            string pluginsRoot = Path.GetFullPath(Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar);
            // Known package folders; grown below as packs are added, so a second manifest in the
            // same folder is skipped.
            var packageRoots = new HashSet<string>(rows.Select(r => Path.GetFullPath(r.PackageRoot).TrimEnd(Path.DirectorySeparatorChar)), StringComparer.OrdinalIgnoreCase);
            var sourceFolders = inventory.Assemblies.Select(a => Path.GetDirectoryName(Path.GetFullPath(a))).ToList();
            // Keys of infrastructure packages whose identity is confirmed, compared with
            // namespace-name below so those packages are not also shown as resource packs.
            var detectedPackages = new HashSet<string>(InfrastructurePackages.Scan()
                .Where(p => p.IdentityConfirmed)
                .Select(p => p.Key), StringComparer.OrdinalIgnoreCase);
            // Ordering by path length puts manifest.json before manifest.json.old in the same
            // folder, so the active file creates the row and the .old one is then skipped through
            // packageRoots.
            foreach (var file in inventory.Manifests.OrderBy(m => m.Length))
            {
                string folder = Path.GetDirectoryName(Path.GetFullPath(file)).TrimEnd(Path.DirectorySeparatorChar);
                if (folder.Equals(pluginsRoot, StringComparison.OrdinalIgnoreCase) || packageRoots.Contains(folder)) continue;
                // A "plugins" folder directly inside a known package belongs to that package.
                string parent = Path.GetDirectoryName(folder);
                if (Path.GetFileName(folder).Equals("plugins", StringComparison.OrdinalIgnoreCase) &&
                    parent != null && packageRoots.Contains(parent.TrimEnd(Path.DirectorySeparatorChar))) continue;
                // Skip a folder that is an ancestor of a known package, e.g. plugins/Pack when
                // plugins/Pack/Sub already is one.
                if (packageRoots.Any(o => o.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;
                // Skip folders that contain an assembly directly or in any subfolder; those belong
                // to plugin rows.
                if (sourceFolders.Any(s => s.Equals(folder, StringComparison.OrdinalIgnoreCase) || s.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) continue;
                var manifest = ManifestData(file);
                if (manifest == null) continue;
                string name = manifest.Value<string>("name") ?? Path.GetFileName(folder);
                string ns = manifest.Value<string>("namespace") ?? manifest.Value<string>("author") ?? "";
                string sourceNs, sourceName;
                // When the manifest's namespace is unusable, take it from a folder name like
                // Team-Pack-1.0.0, but only if its name part equals the manifest name.
                if (!ValidPart(ns) && TryParseSource(Path.GetFileName(folder), out sourceNs, out sourceName) && sourceName == name)
                    ns = sourceNs;
                if (detectedPackages.Contains(ns + "-" + name))
                    continue;
                // Id example: namespace Team and name Pack give resource:Team-Pack; if either
                // fails ValidPart, the folder name follows the prefix instead.
                string id = "resource:" + (ValidPart(ns) && ValidPart(name) ? ns + "-" + name : Path.GetFileName(folder));
                var row = Create(repository, id, name, manifest.Value<string>("version_number") ?? "",
                    file, false, file, manifest.ToString(Formatting.None), true);
                row.PackageRoot = folder;
                row.ResourcePack = true;
                row.DependencyMetadataKnown = true;
                row.AssemblyPaths = new List<string>();
                row.PluginGuids = new List<string> { id };
                row.PluginCopies = new List<OverviewPluginCopy>();
                // A pack counts as enabled unless its manifest was found only under the .old name.
                row.TargetEnabled = !file.EndsWith(".old", StringComparison.OrdinalIgnoreCase);
                rows.Add(row);
                packageRoots.Add(folder);
            }
        }

        /// <summary>
        /// Merges duplicates and fills package-wide fields. Rows with the same package folder and
        /// GUID collapse to one; every row of a package then gets the package's assembly and GUID
        /// lists, enabled state and toggle locks; finally copy keys, cross-package copy groups and
        /// nesting links are set and rows are sorted by rule order, then name.
        /// </summary>
        private static List<OverviewMod> Consolidate(List<OverviewMod> rows)
        {
            rows = rows.GroupBy(r => r.PackageRoot, StringComparer.OrdinalIgnoreCase).SelectMany(package =>
                package.GroupBy(r => r.Guid, StringComparer.OrdinalIgnoreCase).Select(copies =>
                {
                    // Survivor order: loaded first, then not an update candidate (false sorts
                    // first), then enabled, then highest version. E.g. a loaded 1.0 copy beats an
                    // unloaded 2.0 update candidate, which then shows only as PreparedVersion.
                    var chosen = copies.OrderByDescending(r => r.Loaded).ThenBy(r => IsUpdateCandidate(r.Location)).ThenByDescending(r => r.TargetEnabled).ThenByDescending(r => ParsedVersion(r.PluginVersion)).First();
                    // The survivor keeps every copy of all merged rows, one entry per file path.
                    chosen.PluginCopies = copies.SelectMany(OverviewPluginCopies.For)
                        .GroupBy(p => p.Path, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
                    chosen.AssemblyPaths = copies.SelectMany(r => r.AssemblyPaths).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                    // Highest version among unloaded update-candidate copies, or empty when there
                    // is none.
                    chosen.PreparedVersion = copies.Where(r => !r.Loaded && IsUpdateCandidate(r.Location))
                        .OrderByDescending(r => ParsedVersion(r.PluginVersion)).Select(r => r.PluginVersion).FirstOrDefault() ?? "";
                    return chosen;
                })).ToList();
            foreach (var package in rows.GroupBy(r => r.PackageRoot, StringComparer.OrdinalIgnoreCase))
            {
                var allPhysical = package.SelectMany(r => r.AssemblyPaths).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                var allGuids = package.Select(r => r.Guid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // Toggle targets are the non-candidate files; if every file is an update
                // candidate, all of them are targets so the package still has a state.
                var targets = allPhysical.Where(p => !IsUpdateCandidate(p)).ToList();
                if (targets.Count == 0) targets = allPhysical;
                // Taken from the locks Create set, before the loop, so one locked row locks every
                // row of its package.
                bool baseLibrary = package.Any(r => !r.CanToggle);
                foreach (var row in package)
                {
                    row.AssemblyPaths = new List<string>(allPhysical);
                    row.PluginGuids = new List<string>(allGuids);
                    // The package counts as enabled when any target still has a ".dll" name; a
                    // resource pack (no DLL) keeps the state its manifest name gave it.
                    if (!row.ResourcePack) row.TargetEnabled = targets.Any(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase));
                    // More than one actionable copy of a target's original file name is an
                    // identity conflict; the row then cannot be toggled and the conflict text is
                    // its reason.
                    if (targets.Any(p => PluginFileNames.ActionableCopies(PluginFileNames.OriginalPath(p)).Count > 1))
                    {
                        row.IdentityConflict = OverviewFileConflicts.Copies(row.DisplayName, targets.SelectMany(p => PluginFileNames.ExistingCopies(PluginFileNames.OriginalPath(p))));
                        row.CanToggle = false;
                        row.ToggleReason = row.IdentityConflict;
                    }
                    // Applied only to rows still toggleable, so a conflict reason set just above
                    // is kept.
                    if (baseLibrary && row.CanToggle)
                    {
                        row.CanToggle = false;
                        row.ToggleReason = Loc.T(
                            "This package contains a base library.",
                            "同一资料包包含基础库", "同一資料包包含基礎庫");
                    }
                }
            }
            // Copy keys are package folders relative to the BepInEx root with forward slashes,
            // e.g. root C:\G\BepInEx and package C:\G\BepInEx\plugins\A-B give plugins/A-B.
            string readRoot = Path.GetFullPath(BepInEx.Paths.BepInExRootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            foreach (var row in rows) row.CopyKey = CopyKey(readRoot, row.PackageRoot);
            // A GUID found in more than one package gives every such row the same CopyRows list;
            // GUIDs found once get none assigned here.
            foreach (var group in rows.GroupBy(r => r.Guid, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1))
            {
                var copies = group.ToList();
                foreach (var row in copies) row.CopyRows = copies;
            }
            LinkNested(rows);
            return rows.OrderBy(r => r.Rule.order).ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// Links rows whose package folder lies inside another package's folder. Only existing
        /// folders take part, grouped by normalized path; NestedMods.OuterOf maps each inner folder
        /// key to its outer one.
        /// </summary>
        private static void LinkNested(List<OverviewMod> rows)
        {
            var byRoot = rows.Where(r => !string.IsNullOrEmpty(r.PackageRoot) && Directory.Exists(r.PackageRoot))
                .GroupBy(r => NestedMods.Normalize(Path.GetFullPath(r.PackageRoot)), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            var outer = NestedMods.OuterOf(byRoot.Keys, NestedMods.ManifestName);
            // Links are reset on every row, including rows left out of byRoot, so repeated scans
            // keep no stale parent or duplicate child.
            foreach (var row in rows) { row.Outer = null; row.Inner.Clear(); }
            foreach (var pair in outer)
            {
                List<OverviewMod> outers, innerRows;
                if (string.IsNullOrEmpty(pair.Value) || !byRoot.TryGetValue(pair.Value, out outers) || !byRoot.TryGetValue(pair.Key, out innerRows)) continue;
                // Inner rows point to one parent, a loaded one if present; every row of the outer
                // package lists the children, with Contains preventing duplicates.
                var parent = outers.OrderByDescending(r => r.Loaded).First();
                foreach (var child in innerRows)
                {
                    child.Outer = parent;
                    foreach (var owner in outers) if (!owner.Inner.Contains(child)) owner.Inner.Add(child);
                }
            }
        }

        /// <summary>
        /// Paths outside the root stay absolute; only separators change and trailing ones are
        /// dropped.
        /// </summary>
        private static string CopyKey(string bepinex, string packageRoot)
        {
            string full = Path.GetFullPath(packageRoot);
            if (full.StartsWith(bepinex, StringComparison.OrdinalIgnoreCase)) full = full.Substring(bepinex.Length);
            return full.Replace('\\', '/').TrimEnd('/');
        }

        /// <summary>
        /// Allows only ASCII letters, digits and underscore, so a part never holds a hyphen and
        /// namespace-name joins stay unambiguous.
        /// </summary>
        internal static bool ValidPart(string value)
        { return !string.IsNullOrWhiteSpace(value) && Regex.IsMatch(value, "^[A-Za-z0-9_]+$"); }

        /// <summary>
        /// Extracts a package namespace and name from a Thunderstore package page address or a
        /// folder-style string; on failure both outputs are empty and false is returned.
        /// </summary>
        internal static bool TryParseSource(string value, out string ns, out string name)
        {
            ns = name = "";
            value = (value ?? "").Trim();
            // Only http or https on the Thunderstore host or its subdomains pass; any other
            // absolute URI fails without trying the folder pattern.
            if (Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
            {
                if ((uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) ||
                    (uri.Host != "thunderstore.io" && !uri.Host.EndsWith(".thunderstore.io", StringComparison.OrdinalIgnoreCase)))
                    return false;
                var parts = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                // The two segments after the first p or package segment are namespace and name,
                // e.g. c, peak, p, Team, Pack give Team and Pack; fewer than two following
                // segments fail.
                int index = Array.FindIndex(parts, s => s == "p" || s == "package");
                if (index < 0 || index + 2 >= parts.Length) return false;
                ns = parts[index + 1]; name = parts[index + 2];
            }
            else
            {
                // Folder form is namespace-name with an optional three-part version:
                // Team-Pack-1.2.0 gives Team and Pack, while Team-Pack-beta or a four-part version
                // fails.
                var match = Regex.Match(value, "^([A-Za-z0-9_]+)-([A-Za-z0-9_]+)(?:-\\d+\\.\\d+\\.\\d+)?$");
                if (!match.Success) return false;
                ns = match.Groups[1].Value; name = match.Groups[2].Value;
            }
            // Address segments are not pattern-checked above, so both parts are validated here.
            if (ValidPart(ns) && ValidPart(name)) return true;
            ns = name = ""; return false;
        }

        /// <summary>
        /// Returns an empty string unless both parts pass ValidPart, which also keeps separators
        /// and query characters out of the built link.
        /// </summary>
        internal static string StorePageUrl(string ns, string name)
        {
            if (!ValidPart(ns) || !ValidPart(name)) return "";
            return "https://thunderstore.io/c/peak/p/" + ns + "/" + name + "/";
        }

        /// <summary>
        /// Unparsable versions become 0.0 and sort below real ones; Version.TryParse needs two to
        /// four numeric parts, so 1.2.3-beta also becomes 0.0.
        /// </summary>
        private static Version ParsedVersion(string version) { return Version.TryParse(version, out var parsed) ? parsed : new Version(); }

        internal static bool IsUpdateCandidate(string path)
        { return PluginFileNames.IsUpdateCandidate(path); }
        internal static string CanonicalPluginPath(string path)
        { return PluginFileNames.CanonicalPath(path); }

        /// <summary>
        /// Returns the nearest manifest at or above the assembly's folder, stopping at the BepInEx
        /// root, or null. Within a folder manifest.json wins over manifest.json.old, and nearer
        /// folders win over farther ones.
        /// </summary>
        private static string FindManifest(string path)
        {
            string folder = Path.GetDirectoryName(path);
            if (folder == null) return null;
            string manifest = null, bepinex = Path.GetFullPath(Paths.BepInExRootPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Appending the separator lets the BepInEx root match its own prefix, so the root is
            // probed last and its parent is not.
            for (string current = folder; current != null && (current + Path.DirectorySeparatorChar).StartsWith(bepinex, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current))
            {
                string candidate = Path.Combine(current, "manifest.json");
                if (File.Exists(candidate)) { manifest = candidate; break; }
                if (File.Exists(candidate + ".old")) { manifest = candidate + ".old"; break; }
            }
            return manifest;
        }

        // Compares every manifest below the package folder that describes the same package,
        // takes the newest version and records the stale copies.
        private static void ReconcileNestedManifests(OverviewMod row, string manifest)
        {
            try
            {
                ManifestCopies.Copy read(string p)
                    => ManifestCopies.Read(p, item => File.ReadAllText(item));
                var self = read(manifest);
                if (self == null) return;
                var folder = Path.GetDirectoryName(manifest);
                var copies = new List<ManifestCopies.Copy> { self };
                foreach (var file in Directory.EnumerateFiles(folder, "manifest.json",
                    SearchOption.AllDirectories))
                {
                    if (string.Equals(file, manifest, StringComparison.OrdinalIgnoreCase)) continue;
                    var copy = read(file);
                    if (copy != null && copy.Key.Equals(self.Key, StringComparison.OrdinalIgnoreCase))
                        copies.Add(copy);
                }
                // A lone manifest leaves nothing to reconcile.
                if (copies.Count < 2) return;
                var decision = ManifestCopies.Resolve(copies).FirstOrDefault();
                if (decision == null) return;
                // Nested copies can only raise PackageVersion, never lower it; StaleManifests is
                // replaced on each call.
                if (ManifestCopies.Compare(decision.Version, row.PackageVersion) > 0)
                    row.PackageVersion = decision.Version;
                row.StaleManifests = decision.Stale.Select(c => c.ManifestPath).ToList();
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Reads and parses a manifest with the same stamp check and generation guard as
        /// AssemblyRecords. A parse failure is logged and cached as null, so a broken manifest is
        /// not re-read until its file changes.
        /// </summary>
        private static JObject ManifestData(string manifest)
        {
            int generation = Volatile.Read(ref _cacheGeneration);
            FileInfo info;
            try { info = new FileInfo(manifest); if (!info.Exists) return null; } catch { return null; }
            // The cached JObject is returned as-is and shared by every caller.
            if (ManifestCache.TryGetValue(manifest, out var cached) && cached.Stamp.Matches(info)) return cached.Value;
            JObject value = null;
            try { value = JObject.Parse(File.ReadAllText(manifest)); }
            catch (Exception e) { Plugin.Log.LogDebug("[概览] manifest读取失败：" + e.Message); }
            if (generation == Volatile.Read(ref _cacheGeneration))
                ManifestCache[manifest] = (new Stamp(info), value);
            return value;
        }

        /// <summary>
        /// Builds one row from plugin identity and a file path, then fills package fields from the
        /// manifest and sets toggle locks. With physicalEvidence the manifest path and JSON come
        /// from the scan snapshot; otherwise FindManifest and ManifestData look them up now.
        /// </summary>
        private static OverviewMod Create(OverviewRepository repository, string guid, string name, string version, string path, bool loaded, string evidenceManifest = null, string evidenceJson = null, bool physicalEvidence = false)
        {
            string pluginsRoot = Path.GetFullPath(Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string manifest = physicalEvidence ? evidenceManifest : FindManifest(path);
            string packageRoot = manifest != null ? Path.GetDirectoryName(manifest) : Path.GetDirectoryName(path);
            // When the root resolves to the plugins folder itself (no manifest, or one lying
            // there), the assembly's canonical path becomes its root so loose files do not merge
            // into one package.
            if (string.Equals(packageRoot.TrimEnd(Path.DirectorySeparatorChar), pluginsRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                packageRoot = CanonicalPluginPath(path);
            bool loose = string.Equals(Path.GetDirectoryName(Path.GetFullPath(path)).TrimEnd(Path.DirectorySeparatorChar), pluginsRoot.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase)
                && PluginFileNames.IsAssembly(path);
            // TargetEnabled follows the file name: a .dll extension means enabled, any other
            // suffix disabled.
            var row = new OverviewMod
            {
                Id = guid, Guid = guid, Name = name, RawName = name, SettingDisplayName = Plugin.FixNaming(name),
                PluginVersion = version,
                Location = path, PackageRoot = packageRoot, Loaded = loaded,
                TargetEnabled = path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase),
                Rule = repository.GetRule(guid), AssemblyPaths = new List<string> { path },
                PluginGuids = new List<string> { guid }, PluginCopies = new List<OverviewPluginCopy> { new OverviewPluginCopy { Guid = guid, Name = name, Version = version, Path = path } },
                LooseFile = loose
            };
            // Snapshot JSON is parsed again for each row, giving each row its own JObject.
            JObject json = physicalEvidence ? (evidenceJson == null ? null : JObject.Parse(evidenceJson)) : (manifest != null ? ManifestData(manifest) : null);
            if (json != null)
            {
                try
                {
                    row.PackageDependencies = json["dependencies"]?.Values<string>().Where(d => !string.IsNullOrWhiteSpace(d)).ToList() ?? new List<string>();
                    row.PackageName = json.Value<string>("name") ?? "";
                    string packageVersion = json.Value<string>("version_number") ?? "";
                    // Only versions like 1.2.3, optionally followed by a -tag or +tag suffix, are
                    // kept; 1.2 or v1.2.3 leave PackageVersion unchanged.
                    if (Regex.IsMatch(packageVersion, "^\\d+\\.\\d+\\.\\d+(?:[-+][A-Za-z0-9.-]+)?$"))
                        row.PackageVersion = packageVersion;
                    // Nested manifests are compared only on the lookup path and only after a
                    // version was accepted.
                    if (!physicalEvidence && manifest != null && row.PackageVersion.Length > 0) ReconcileNestedManifests(row, manifest);
                    row.Description = json.Value<string>("description") ?? "";
                    row.RawDescription = row.Description;
                    row.Author = json.Value<string>("author") ?? json.Value<string>("namespace") ?? "";
                    if (!string.IsNullOrWhiteSpace(row.Author)) row.AuthorSource = "manifest";
                    Uri homepageUri;
                    if (Uri.TryCreate(json.Value<string>("website_url") ?? "", UriKind.Absolute, out homepageUri))
                    {
                        if (homepageUri.Scheme == Uri.UriSchemeHttps || homepageUri.Scheme == Uri.UriSchemeHttp)
                            row.HomepageUrl = homepageUri.AbsoluteUri;
                    }
                    string manifestNs = json.Value<string>("namespace") ?? json.Value<string>("author") ?? "";
                    string ns, n;
                    // Namespace sources in order: the manifest field when it and the package name
                    // pass ValidPart, then the package folder name, then the website address; the
                    // last two count only when their name part equals the manifest name.
                    if (ValidPart(manifestNs) && ValidPart(row.PackageName)) row.PackageNamespace = manifestNs;
                    else if (TryParseSource(Path.GetFileName(packageRoot), out ns, out n) && n == row.PackageName) row.PackageNamespace = ns;
                    if (row.PackageNamespace.Length == 0 && TryParseSource(json.Value<string>("website_url") ?? "", out ns, out n) && n == row.PackageName) row.PackageNamespace = ns;
                }
                catch (Exception e) { Plugin.Log.LogDebug("[概览] manifest读取失败：" + e.Message); }
            }
            // With no manifest author, a GitHub or Codeberg homepage supplies one from its first
            // path segment, e.g. an owner/repo page gives owner; a page with one segment is
            // ignored.
            if (string.IsNullOrWhiteSpace(row.Author))
            {
                Uri homepage;
                if (Uri.TryCreate(row.HomepageUrl, UriKind.Absolute, out homepage) && (homepage.Host.Equals("github.com", StringComparison.OrdinalIgnoreCase) || homepage.Host.Equals("codeberg.org", StringComparison.OrdinalIgnoreCase)))
                {
                    var parts = homepage.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length >= 2 && Regex.IsMatch(parts[0], "^[A-Za-z0-9_.-]+$")) { row.Author = parts[0]; row.AuthorSource = "homepage"; }
                }
            }
            // Protected libraries and files under BepInEx/core are exclusive checks; the
            // foreign-disabled check runs last and its reason overwrites either.
            bool protectedLibrary = Updating.ComponentDependencyGraph.IsProtected(guid);
            string corePath = Path.GetFullPath(Path.Combine(Paths.BepInExRootPath, "core")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (protectedLibrary)
            {
                row.CanToggle = false;
                row.ToggleReason = Loc.T("Base library: ModConfig Enhance runs on it.",
                    "基础库：ModConfig Enhance 运行依赖它。", "基礎庫：ModConfig Enhance 執行依賴它。");
            }
            else if (path.StartsWith(corePath, StringComparison.OrdinalIgnoreCase))
            {
                row.CanToggle = false;
                row.ToggleReason = Loc.T(
                    "Files in BepInEx/core are part of the loader.",
                    "BepInEx/core 中的文件属于加载器本身。",
                    "BepInEx/core 中的檔案屬於載入器本身。");
            }
            if (PluginFileNames.IsForeignDisabled(path))
            {
                row.CanToggle = false;
                row.ToggleReason = Loc.T("Disabled by another tool. Restore it using that tool.",
                    "由其他工具停用，请使用原工具恢复",
                    "由其他工具停用，請使用原工具恢復");
            }
            return row;
        }

        private static void InvalidateScanEvidence()
        { Volatile.Write(ref _scanEvidence, null); }
        private static ReadOnlyCollection<PhysicalEvidence> DiscoverPhysicalEvidence()
        { return DiscoverScan().Files; }
        /// <summary>
        /// Returns the scan snapshot, reusing the published one while generation and root paths
        /// match and its inventory is current; otherwise it builds a new one.
        /// </summary>
        private static ScanEvidence DiscoverScan()
        {
            int generation = Volatile.Read(ref _cacheGeneration);
            string plugins = Path.GetFullPath(Paths.PluginPath), bepinex = Path.GetFullPath(Paths.BepInExRootPath);
            var current = Volatile.Read(ref _scanEvidence);
            if (current != null && current.Matches(generation, plugins, bepinex)) return current;
            var fresh = new ScanEvidence(generation, plugins, bepinex);
            // The new snapshot is published only if no invalidation happened during the build and
            // it is still current; it is returned to this caller either way.
            if (generation == Volatile.Read(ref _cacheGeneration) && fresh.Matches(generation, plugins, bepinex))
                Volatile.Write(ref _scanEvidence, fresh);
            return fresh;
        }
    }
}
