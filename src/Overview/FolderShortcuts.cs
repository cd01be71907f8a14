/*
 * Builds a list of folder shortcuts for one mod or one infrastructure component, then either opens
 * a folder directly or shows them in a dropdown menu. Each path is resolved through a delegate
 * inside Add. A path that fails or does not exist becomes a disabled menu entry with a reason
 * instead of stopping the build. Show groups the entries under one header per group. Groups and
 * entries keep the order in which Open called Add.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace ModConfigEnhance.Overview;

/// <summary>Opens local folders from the overview.</summary>
internal static class FolderShortcuts
{
    /// <summary>
    /// Path holds the full path, or stays empty when it could not be resolved; Reason is shown as
    /// the disabled reason whenever Exists is false.
    /// </summary>
    private sealed class Folder
    {
        public string Group = "";
        public string Label = "";
        public string Path = "";
        public bool Exists;
        public string Reason = "";
    }

    /// <summary>
    /// The path is a delegate so that exceptions thrown while computing it are caught below;
    /// unavailable replaces the default text only for the empty and failure cases, not for a
    /// missing folder.
    /// </summary>
    private static void Add(List<Folder> folders, string group, string label,
        Func<string> path, string unavailable = null)
    {
        var entry = new Folder { Group = group, Label = label };
        try
        {
            string value = path();
            if (string.IsNullOrWhiteSpace(value))
                entry.Reason = unavailable ?? Loc.T("Folder unavailable",
                    "目录暂不可用", "資料夾暫時無法使用");
            else
            {
                // Relative values are resolved against the process's current directory, and
                // invalid path characters throw ArgumentException, which the filter below catches.
                entry.Path = Path.GetFullPath(value);
                entry.Exists = Directory.Exists(entry.Path);
                if (!entry.Exists)
                    entry.Reason = Loc.T("Folder not found",
                        "目录不存在", "資料夾不存在");
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or ArgumentException
                or InvalidOperationException or JsonException)
        {
            entry.Reason = unavailable ?? Loc.T("Folder unavailable",
                "目录暂不可用", "資料夾暫時無法使用");
        }
        // Entries with the same group, label and path (case-insensitive) are added once, so two
        // failed lookups with equal group and label, both with an empty Path, collapse into one
        // entry.
        if (!folders.Exists(f => f.Group == group && f.Label == label &&
                f.Path.Equals(entry.Path, StringComparison.OrdinalIgnoreCase)))
            folders.Add(entry);
    }

    /// <summary>
    /// An empty console log path falls back to the game root, and a relative one is joined onto it,
    /// so "Logs/Player.log" yields &lt;game root&gt;/Logs.
    /// </summary>
    private static string GameLogDirectory()
    {
        string consolePath = Application.consoleLogPath;
        if (string.IsNullOrWhiteSpace(consolePath))
            return BepInEx.Paths.GameRootPath;
        if (!Path.IsPathRooted(consolePath))
            consolePath = Path.Combine(BepInEx.Paths.GameRootPath, consolePath);
        // GetDirectoryName returns null for a root path, which also falls back to the game root.
        return Path.GetDirectoryName(consolePath) ?? BepInEx.Paths.GameRootPath;
    }

    private static void Show(IReadOnlyList<Folder> folders, RectTransform anchor,
        Action<string> status)
    {
        // Only a single existing folder skips the menu; a single missing folder still gets the
        // menu, so its disabled reason is shown.
        if (folders.Count == 1 && folders[0].Exists)
        {
            OverviewListView.OpenFolder(folders[0].Path, status);
            return;
        }
        var entries = new List<UiMenuEntry>();
        // GroupBy keeps groups in order of first appearance, so headers follow the order of the
        // Add calls.
        foreach (var group in folders.GroupBy(f => f.Group))
        {
            entries.Add(new UiMenuEntry { Label = group.Key, Header = true });
            foreach (var folder in group)
            {
                // CanInvoke checks the directory again when the entry is used, while Enabled keeps
                // the state from when the menu was built.
                entries.Add(new UiMenuEntry
                {
                    Label = folder.Label,
                    Enabled = folder.Exists,
                    DisabledReason = folder.Reason,
                    CanInvoke = () => Directory.Exists(folder.Path),
                    Invoke = () => OverviewListView.OpenFolder(folder.Path, status)
                });
            }
        }
        OverviewUi.Dropdown(anchor, Loc.T("Folder shortcuts",
            "目录快捷方式", "資料夾捷徑"), entries, 360f);
    }

    /// <summary>
    /// The mod's own folder; for this mod itself also the configuration,
    /// translation and log folders.
    /// </summary>
    internal static void Open(OverviewMod mod, RectTransform anchor, Action<string> status)
    {
        var folders = new List<Folder>();
        string mods = Loc.T("Mod", "模组", "模組");
        // PackageRoot is preferred; otherwise the directory of Location is used, and a null
        // directory becomes "" so Add reports the folder as unavailable.
        Add(folders, mods, Loc.T("Mod folder", "模组目录", "模組資料夾"),
            () => string.IsNullOrEmpty(mod.PackageRoot)
                ? Path.GetDirectoryName(mod.Location) ?? "" : mod.PackageRoot);
        // Any mod other than the one with this hard-coded Guid (compared case-insensitively) gets
        // only its mod folder.
        if (!string.Equals(mod.Guid, "com.ixlavik.modconfigenhance", StringComparison.OrdinalIgnoreCase))
        {
            Show(folders, anchor, status);
            return;
        }
        Add(folders, mods, Loc.T("Configuration folder", "配置目录", "設定資料夾"),
            () => BepInEx.Paths.ConfigPath);
        string translation = Loc.T("Translation", "翻译", "翻譯");
        Add(folders, translation, Loc.T("Language folder", "翻译目录", "翻譯資料夾"),
            () => Loc.LanguageDirectory);
        Add(folders, translation, Loc.T("Translation exports", "翻译导出", "翻譯匯出"),
            () => Loc.ExportDirectory);
        string maintenance = Loc.T("Maintenance", "维护", "維護");
        Add(folders, maintenance, Loc.T("BepInEx log folder", "BepInEx 日志目录", "BepInEx 日誌資料夾"),
            () => BepInEx.Paths.BepInExRootPath);
        Add(folders, maintenance, Loc.T("Game log folder", "游戏日志目录", "遊戲日誌資料夾"),
            GameLogDirectory);
        Show(folders, anchor, status);
    }

    /// <summary>One shortcut per installation location.</summary>
    internal static void Open(InfrastructureOverviewModel component,
        RectTransform anchor, Action<string> status)
    {
        var folders = new List<Folder>();
        foreach (var location in component.Locations)
        {
            // Every area other than exactly "core" is labeled as a patcher.
            string area = location.Area == "core"
                ? Loc.T("Core", "核心组件(Core)", "核心組件(Core)")
                : Loc.T("Patcher", "启动补丁(Patcher)", "啟動補丁(Patcher)");
            // All locations share one heading; the label joins the area with the location's file
            // name.
            Add(folders, Loc.T("Mod", "模组", "模組"), area + " · " + Path.GetFileName(location.Path), () => location.Path);
        }
        Show(folders, anchor, status);
    }
}
