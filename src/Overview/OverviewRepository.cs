/*
 * Loads and saves the overview page's stored state: overview.json under the config root plus the
 * separate group files that GroupFileStore reads and writes. Reload parses the JSON, falling back
 * to an empty state and a read-failure flag, fills null lists and drops entries without an id,
 * then LoadGroupFiles migrates renamed packs, merges file groups and rules with the personal ones
 * and may write everything back. GetRule hands out stored or temporary rules, and Save folds the
 * meaningful temporary ones into State.mods and writes under a lock. Each save bumps a static
 * revision shared by every instance, so other instances report IsStale.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using ModConfigEnhance.Diagnostics;

namespace ModConfigEnhance.Overview;
internal sealed class OverviewRepository
{
    /// <summary>
    /// Static, so it is shared by all repositories; Save increments it, and any instance whose
    /// _loadedRevision lags behind reports IsStale until it reloads.
    /// </summary>
    private static int _sharedRevision;
    public string ConfigRootDirectory { get; }
    public string StatePath => Path.Combine(ConfigRootDirectory, "overview.json");
    public OverviewState State { get; private set; } = new();
    private readonly object _saveLock = new();
    private int _loadedRevision = -1;
    public bool IsStale => _loadedRevision != _sharedRevision;
    /// <summary>
    /// Rules created by GetRule for ids with no stored record; Save adds only those with a group or
    /// a non-zero order, and Reload discards them.
    /// </summary>
    private readonly Dictionary<string, OverviewModRule> _temporaryRules = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set when overview.json exists but cannot be parsed or has an unsupported schema; it blocks
    /// the automatic rewrite in LoadGroupFiles and makes the first Save keep a .bad copy.
    /// </summary>
    private bool _readFailed;
    private GroupFileStore.Loaded _groupFiles = new();

    public OverviewRepository(string? rootDirectory = null)
    {
        ConfigRootDirectory = rootDirectory ?? Loc.RootDirectory;
        Reload();
    }

    public void Reload()
    {
        _temporaryRules.Clear();
        _readFailed = false;
        var loaded = new OverviewState();
        try
        {
            if (File.Exists(StatePath))
            {
                // A file holding only JSON null deserializes to null and becomes an empty state.
                loaded = JsonConvert.DeserializeObject<OverviewState>(File.ReadAllText(StatePath, Encoding.UTF8)) ?? new();
                // 写入端只会落格式 1（见 Write）。别去读没见过的版本。
                if (!GroupTree.SupportedSchema(loaded.schemaVersion))
                    throw new InvalidDataException("unsupported schemaVersion " + loaded.schemaVersion);
            }
        }
        catch (Exception ex)
        {
            // 这里会把状态清成空，意味着下一次 Save 会覆盖原文件。所以：Save 先留一份拷贝，再写盘。
            _readFailed = true;
            loaded = new();
            Plugin.Log.LogWarning("[概览] 读取 overview.json 失败，按空状态显示（下次保存前会先把原文件留成 overview.json.bad）：" + ex.Message);
        }
        // Filling null lists and removing id-less entries lets every later lookup iterate and
        // compare ids without null checks.
        loaded.groups ??= new();
        loaded.mods ??= new();
        loaded.customColors ??= new();
        loaded.collapsedGroups ??= new();
        loaded.groups.RemoveAll(g => g == null || string.IsNullOrEmpty(g.id));
        loaded.mods.RemoveAll(r => r == null || string.IsNullOrEmpty(r.id));
        loaded.packGroups ??= new();
        State = loaded;
        _loadedRevision = _sharedRevision;
        LoadGroupFiles();
    }
    private void LoadGroupFiles()
    {
        // These are the groups and rules read from overview.json itself, captured before the
        // merged lists replace them.
        var fromEnhance = State.groups;
        var personalRules = State.mods;
        bool rewrite = false;
        try
        {
            // 先按重命名表迁移改过名的整合包，再把已退役的旧名从分组表里去掉。
            var renamed = PackRenames.Migrate(ConfigRootDirectory);
            foreach (string action in renamed.Actions)
                Plugin.Log.LogInfo("[整合包改名] " + action);
            // The matching keys are copied with ToList first because removing from packGroups
            // while enumerating its Keys would throw.
            foreach (string retired in State.packGroups.Keys.Where(k =>
                renamed.Retired.Contains(k, StringComparer.OrdinalIgnoreCase)).ToList())
            {
                State.packGroups.Remove(retired);
                rewrite = true;
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[整合包改名] 迁移旧包分组失败，下次再试：" + ex.Message);
        }

        _groupFiles = GroupFileStore.Load(ConfigRootDirectory, State.packGroups);
        foreach (string warning in _groupFiles.Warnings)
            Plugin.Log.LogWarning("[概览] 分组文件读不了，已跳过：" + warning);
        State.packGroups = _groupFiles.PackGroups;

        var groups = _groupFiles.Groups.ToList();
        // File groups come first; a group from overview.json is added only when no file group has
        // the same id, compared case-sensitively. For example, file group a plus JSON groups a and
        // b gives a from the file, then b.
        groups.AddRange(fromEnhance.Where(g => groups.All(k => k.id != g.id)));
        var rules = personalRules.ToList();
        // 分组文件里的规则只补上个人记录里没有的 id；已有但未分组的个人记录就地接过文件里的归组和顺序。
        rules.AddRange(_groupFiles.Rules.Where(r => rules.All(k =>
            !k.id.Equals(r.id, StringComparison.OrdinalIgnoreCase) ||
            (k.groupId.Length == 0 && Promote(k, r)))));
        State.groups = groups;
        State.mods = rules;
        // No write when the read failed, since that would overwrite the unreadable file, or when
        // there were no inline groups to move out, no pack-group change and no retired name
        // removed.
        if (_readFailed || (fromEnhance.Count == 0 && !_groupFiles.PackGroupsChanged && !rewrite)) return;
        try
        {
            // The .pre-groups copy is made once, before inline groups are first moved out, and is
            // never overwritten afterwards.
            if (fromEnhance.Count > 0 && File.Exists(StatePath) && !File.Exists(StatePath + ".pre-groups"))
                File.Copy(StatePath, StatePath + ".pre-groups");
            lock (_saveLock) Write();
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning("[概览] 把分组拆成单独文件失败，下次保存时再试：" + ex.Message);
        }
    }
    /// <summary>
    /// Runs inside the All predicate while AddRange enumerates: it copies the file's group and
    /// order onto the ungrouped personal rule and returns false, so that file rule counts as
    /// already present and is not appended. For example, personal X with no group and file rule x
    /// in g1 with order 3 leaves one rule X in g1 with order 3.
    /// </summary>
    private static bool Promote(OverviewModRule personal, OverviewModRule fromFile)
    {
        personal.groupId = fromFile.groupId;
        personal.order = fromFile.order;
        return false;
    }
    /// <summary>
    /// Both callers hold _saveLock; GroupFileStore.Save writes the group files through AtomicWrite
    /// and returns the snapshot kept for the next save.
    /// </summary>
    private void Write()
    {
        _groupFiles = GroupFileStore.Save(
            ConfigRootDirectory, State, _groupFiles, (file, content) => AtomicWrite(file, content));
        var json = JObject.FromObject(State);
        json["schemaVersion"] = 1;
        // 分组已写进单独的分组文件，这里不再写出分组；只留没有归到已知分组的规则。
        json["groups"] = new JArray();
        json["mods"] = JArray.FromObject(State.mods.Where(r => r.groupId.Length == 0 ||
            State.groups.All(g => g.id != r.groupId)));
        AtomicWrite(StatePath, json.ToString(Formatting.Indented));
    }

    /// <summary>
    /// The stored lookup and the temporary lookup both ignore case. An unknown id
    /// always gets a temporary rule, never a null.
    /// </summary>
    public OverviewModRule GetRule(string id)
        => State.mods.FirstOrDefault(r => r.id.Equals(id, StringComparison.OrdinalIgnoreCase))
           ?? _temporaryRules.GetValueOrDefault(id)
           ?? (_temporaryRules[id] = new OverviewModRule { id = id });
    /// <summary>
    /// Unlike GetRule, this matches ids case-sensitively, and it returns an empty string when there
    /// is no record, no group, or a group id missing from State.groups.
    /// </summary>
    public string GroupOf(string id) => State.mods.FirstOrDefault(r => r.id == id)?.groupId is { Length: > 0 } g
        && State.groups.Any(x => x.id == g) ? g : "";

    /// <summary>
    /// After State.mods was replaced in place (an undone group edit), a rule handed out for an id
    /// that now has a stored record is dropped, so GetRule finds the stored one again.
    /// </summary>
    public void RefindMods()
    {
        // The keys are materialized before removal, since removing from the dictionary while
        // enumerating it would throw.
        foreach (var id in _temporaryRules.Keys.Where(id => State.mods.Any(r => r.id == id)).ToList())
            _temporaryRules.Remove(id);
    }

    /// <summary>Saves UI state that is not worth an error message; a failure is only logged.</summary>
    public void SaveSilently()
    {
        try { Save(); }
        catch (Exception ex) { Plugin.Log.LogWarning("[概览] 保存界面状态失败：" + ex.Message); }
    }

    public bool PlannedEnabled(OverviewMod mod) => mod.TargetEnabled;

    // 按外层的目标状态算：外层下次启动不启用时，内层就被挡住。
    public bool BlockedByOuter(OverviewMod mod) => mod.Outer is { } o && mod.CanToggle && !PlannedEnabled(o);
    /// <summary>
    /// A rule with no group and order 0 carries nothing worth storing, so it stays temporary.
    /// </summary>
    private static bool MeaningfulRule(OverviewModRule r) => r.groupId.Length > 0 || r.order != 0;
    private void MergeEditedRules()
    {
        foreach (var rule in _temporaryRules.Values.Where(MeaningfulRule))
            if (!State.mods.Any(r => r.id.Equals(rule.id, StringComparison.OrdinalIgnoreCase)))
                State.mods.Add(rule);
    }
    public void Save()
    {
        lock (_saveLock)
        {
        MergeEditedRules();
        // The version is set on State here, but Write still stores 1 in the file.
        State.schemaVersion = GroupTree.SchemaFor(State.groups);
        // The revision check ensures no instance has saved since the failed load; otherwise the
        // file on disk is no longer the unreadable one and is not copied to .bad.
        if (_readFailed && _loadedRevision == _sharedRevision && File.Exists(StatePath))
        {
            // 读取失败后的第一次保存：先把读不了的原文件留成 .bad，再覆盖。
            try { File.Copy(StatePath, StatePath + ".bad", true); }
            catch (Exception ex) { Plugin.Log.LogWarning("[概览] 备份读不了的 overview.json 失败：" + ex.Message); }
        }
        Write();
        // Reached only if Write did not throw; after a failed write the flag stays, so the next
        // save tries the backup again.
        _readFailed = false;
        }
        // The increment happens outside the lock, and this instance takes the new value so it does
        // not see itself as stale.
        _loadedRevision = ++_sharedRevision;
        OverviewPageCache.ConfigurationSaved();
    }

    /// <summary>
    /// Walks the tree depth-first with an explicit stack, skipping reparse points and folders named
    /// backup, backups, bin or obj (any case) or the Chinese backup name (exact). A directory that
    /// throws an IO or access error is skipped, but files already listed from it stay in the
    /// result.
    /// </summary>
    internal static IEnumerable<string> SafeFiles(string root)
    {
        var files = new List<string>();
        var stack = new Stack<string>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            string current = stack.Pop();
            try
            {
                files.AddRange(Directory.GetFiles(current));
                foreach (string directory in Directory.GetDirectories(current))
                {
                    string name = Path.GetFileName(directory);
                    if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) == 0 &&
                        !name.Equals("备份", StringComparison.Ordinal) &&
                        !name.Equals("backup", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("backups", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("bin", StringComparison.OrdinalIgnoreCase) &&
                        !name.Equals("obj", StringComparison.OrdinalIgnoreCase))
                        stack.Push(directory);
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        return files;
    }

    // 原子写：先写到 "<目标>.tmp"，再 Replace 换上，原件留成 .bak。
    internal static void AtomicWrite(string file, string content)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        string temporary = file + ".tmp";
        // UTF-8 without a byte-order mark.
        File.WriteAllText(temporary, content, new UTF8Encoding(false));
        // Replace swaps the temporary file in and keeps the previous contents as .bak; when there
        // is no target yet, the temporary file is simply moved.
        if (File.Exists(file)) File.Replace(temporary, file, file + ".bak");
        else File.Move(temporary, file);
    }

    /// <summary>
    /// Only core or patchers packages with a path are kept: confirmed ones when ShopInstalled.Key
    /// accepts their key, unconfirmed ones only with a file: key. They are grouped and sorted by
    /// key, ignoring case.
    /// </summary>
    internal JObject CaptureDiagnosticMetadata(IReadOnlyList<OverviewMod> installedMods)
    {
        var components = InfrastructurePackages.Scan()
            .Where(p => (p.Area == "core" || p.Area == "patchers") && p.Path.Length > 0 &&
                (p.IdentityConfirmed ? ShopInstalled.Key(p.Key) : p.Key.StartsWith("file:", StringComparison.Ordinal)))
            .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToArray();
        string raw = Application.version;
        // Captures two to four dotted numbers at the start, immediately followed by optional
        // spaces and --. For example, 1.2.3 -- x yields 1.2.3; without a match the raw string is
        // reported.
        var match = System.Text.RegularExpressions.Regex.Match(raw, @"^(\d+\.\d+(?:\.\d+){0,2})(?=\s*--)");
        return (JObject)LogExport.Scrub(new JObject
        {
            ["schemaVersion"] = 1,
            ["purpose"] = "仅用于 Debug 和故障排查",
            ["captured"] = DateTimeOffset.Now,
            ["gameVersion"] = match.Success ? match.Groups[1].Value : raw,
            ["gameVersionRaw"] = raw,
            ["unityVersion"] = Application.unityVersion,
            ["bepInExVersion"] = typeof(BepInEx.BaseUnityPlugin).Assembly.GetName().Version?.ToString(),
            ["mceVersion"] = "1.1.1",
            ["mods"] = new JArray(installedMods.Select(m =>
            {
                var info = BepInEx.Bootstrap.Chainloader.PluginInfos.GetValueOrDefault(m.Guid);
                bool loaded = info != null && PluginCopyMatch.IsLoadedCopy(info.Instance != null, info.Location, m.Location);
                return new JObject
                {
                    ["name"] = m.RawName, ["guid"] = m.Guid,
                    ["version"] = m.PluginVersion, ["installed"] = File.Exists(m.Location),
                    ["loaded"] = loaded,
                    ["enabledNextStart"] = File.Exists(m.Location) && (m.ResourcePack
                        ? Path.GetFileName(m.Location).Equals("manifest.json", StringComparison.OrdinalIgnoreCase)
                        : m.Location.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)),
                    ["path"] = Relative(m.Location)
                };
            })),
            ["components"] = new JArray(components.Select(group =>
            {
                // Sorting by area and then path makes the first record, which supplies name and
                // key, the same on every run.
                var records = group.OrderBy(p => p.Area, StringComparer.Ordinal).ThenBy(p => p.Path, StringComparer.OrdinalIgnoreCase).ToArray();
                var first = records[0];
                string[] files = records.SelectMany(p => p.RuntimeFiles).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                return new JObject
                {
                    ["name"] = first.Name, ["packageKey"] = first.Key,
                    ["version"] = string.Join(" / ", records.Select(p => p.Version).Where(v => v.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)),
                    ["identityConfirmed"] = records.All(p => p.IdentityConfirmed),
                    ["installed"] = files.Any(File.Exists),
                    ["enabledNextStart"] = files.Length == 0 || files.Any(f => f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)),
                    ["areas"] = new JArray(records.Select(p => p.Area).Distinct(StringComparer.OrdinalIgnoreCase)),
                    ["locations"] = new JArray(records.GroupBy(p => p.Area + "|" + p.Path, StringComparer.OrdinalIgnoreCase)
                        .Select(l => l.OrderByDescending(p => p.ManifestVerified).First())
                        .Select(l => new JObject
                        {
                            ["area"] = l.Area, ["path"] = Relative(l.Path),
                            ["identityConfirmed"] = l.IdentityConfirmed, ["manifestVerified"] = l.ManifestVerified
                        })),
                    ["runtimeFiles"] = new JArray(files.Select(f => new JObject
                    {
                        ["path"] = Relative(f), ["exists"] = File.Exists(f),
                        ["enabled"] = f.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)
                    }))
                };
            })),
            ["notes"] = "日志正文保留原文；元信息遮盖已识别的敏感字段。ModConfig Enhance 没有方案 / 整合包，不附配置差异。"
        }, "");
    }
    private static string Relative(string path)
    {
        // Paths are reported relative to the BepInEx root; an empty path stays empty, and an
        // ArgumentException falls back to the bare file name.
        try { return path.Length == 0 ? "" : Path.GetRelativePath(Paths.BepInExRootPath, path); }
        catch (ArgumentException) { return Path.GetFileName(path); }
    }
}
