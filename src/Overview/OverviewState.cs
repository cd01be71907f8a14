/*
 * Holds the persisted overview layout (groups, per-mod rules, custom colours, collapsed groups,
 * pack groups, the hide-disabled switch) and the in-memory row for each mod. Public fields on the
 * serializable classes carry the saved values. Internal fields on OverviewMod link rows and copies
 * at run time.
 */
using System;
using System.Collections.Generic;

namespace ModConfigEnhance.Overview;

[Serializable]
internal sealed class OverviewState
{
    /// <summary>
    /// Starts at 1 for new state.
    /// </summary>
    public int schemaVersion = 1;
    public List<OverviewGroup> groups = [];
    public List<OverviewModRule> mods = [];
    public List<string> customColors = [];
    public List<string> collapsedGroups = [];
    /// <summary>
    /// Maps a string key to a list of strings, both taken from the saved file.
    /// </summary>
    public Dictionary<string, List<string>> packGroups = [];
    public bool hideDisabled;
}

[Serializable]
internal sealed class OverviewGroup
{
    public int order;
    public string id = "";
    public string name = "";
    /// <summary>
    /// Default colour for a new group, as a hex RGB string.
    /// </summary>
    public string color = "#7CC7E6";
    public string description = "";
    public string parentId = "";
    public string pack = "";
}

[Serializable]
internal sealed class OverviewModRule
{
    public int order;
    public string id = "";
    public string groupId = "";
}

internal sealed class OverviewMod
{
    public string Id = "";
    public string Guid = "";
    public string Name = "";
    public string RawName = "";
    public string RawDescription = "";
    public string SettingDisplayName = "";
    public string PluginVersion = "";
    public string PackageVersion = "";
    public List<string> StaleManifests = [];
    public string Author = "";
    public string Description = "";
    public string Location = "";
    public string PackageRoot = "";
    public string PackageName = "";
    public string PackageNamespace = "";
    /// <summary>
    /// Defaults to true, so a new row is treated as enabled until set otherwise.
    /// </summary>
    public bool TargetEnabled = true;
    public bool Loaded;
    public bool CanToggle = true;
    public string ToggleReason = "";
    internal List<OverviewPluginCopy> PluginCopies = [];
    internal List<OverviewMod> CopyRows = [];
    internal string CopyKey = "";

    /// <summary>
    /// True when more than one row shares this row's copy list.
    /// </summary>
    internal bool DuplicateCopy => CopyRows.Count > 1;

    internal List<OverviewMod> Inner = [];
    public List<string> PluginGuids = [];
    public List<string> AssemblyPaths = [];
    public OverviewModRule Rule = new();
    internal OverviewMod Outer;
    internal bool ResourcePack;
    internal bool LooseFile;
    internal List<OverviewDependency> RuntimeDependencies = [];
    internal List<string> PackageDependencies = [];
    internal bool DependencyMetadataKnown;

    public string DisplayName => Name;
    /// <summary>
    /// The package version wins when set. For example, PackageVersion "" and PluginVersion "1.2"
    /// gives "1.2".
    /// </summary>
    public string DisplayVersion => !string.IsNullOrEmpty(PackageVersion) ? PackageVersion : PluginVersion;
    public string DisplayDescription => Description;

    /// <summary>
    /// An explicit homepage wins. Otherwise the store page URL is built from the package namespace
    /// and name.
    /// </summary>
    public string HomeUrl => HomepageUrl.Length > 0 ? HomepageUrl : OverviewCatalogue.StorePageUrl(PackageNamespace, PackageName);
    public string HomepageUrl = "";
    public string AuthorSource = "";

    public string PreparedVersion = "";
    public string IdentityConflict = "";
}
