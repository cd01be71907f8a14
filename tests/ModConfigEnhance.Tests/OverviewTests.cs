/*
 * Checks the mod overview's rules against small inputs built in each test: scanning a game folder
 * into catalogue rows, dependency version states and graphs, duplicate plug-in copies, saved
 * groups and the group tree, folder-layout change detection and pack unwrapping, and grouping
 * proposals from a folder listing. Tests that read a game folder set BepInEx's static Paths to a
 * TempTree root, which `using var` disposes when the test ends. Manifests and group files are
 * written as literal JSON, and plug-in DLLs are generated with Mono.Cecil.
 */
using BepInEx;
using ModConfigEnhance.Overview;
using ModConfigEnhance.Updating;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Xunit;

namespace ModConfigEnhance.Tests;

/// <summary>Tests that point BepInEx's Paths at a game folder of their own run one at a time.</summary>
[CollectionDefinition("GameFolder", DisableParallelization = true)]
public class GameFolderCollection { }

[Collection("GameFolder")]
public class CatalogueRules
{
    /// <summary>A plug-in assembly whose one type carries BepInEx.BepInPlugin(guid, name, version).</summary>
    private static void WritePlugin(string path, string guid, string name, string version)
    {
        // A fresh GUID in the assembly name gives each written DLL its own assembly identity, even
        // when two DLLs share a plug-in guid and version.
        var assembly = AssemblyDefinition.CreateAssembly(new AssemblyNameDefinition("Sample" + Guid.NewGuid().ToString("N"), new Version(1, 0)), "Sample", ModuleKind.Dll);
        var module = assembly.MainModule;
        // The attribute type is defined inside the sample assembly under the full name
        // BepInEx.BepInPlugin, so the DLL needs no reference to BepInEx and is recognized only by
        // that name and its three string arguments.
        var attribute = new TypeDefinition("BepInEx", "BepInPlugin", TypeAttributes.Public | TypeAttributes.Class, module.ImportReference(typeof(Attribute)));
        var ctor = new MethodDefinition(".ctor", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName | MethodAttributes.RTSpecialName, module.TypeSystem.Void);
        for (var i = 0; i < 3; i++) ctor.Parameters.Add(new ParameterDefinition(module.TypeSystem.String));
        // Nothing runs this constructor while metadata is read; a lone ret just gives it a valid
        // body.
        ctor.Body.GetILProcessor().Emit(OpCodes.Ret);
        attribute.Methods.Add(ctor);
        module.Types.Add(attribute);
        var plugin = new TypeDefinition("Sample", "Plugin", TypeAttributes.Public | TypeAttributes.Class, module.TypeSystem.Object);
        var marker = new CustomAttribute(ctor);
        // The arguments go in the order guid, name, version, as BepInPlugin's constructor takes
        // them.
        foreach (var value in new[] { guid, name, version }) marker.ConstructorArguments.Add(new CustomAttributeArgument(module.TypeSystem.String, value));
        plugin.CustomAttributes.Add(marker);
        module.Types.Add(plugin);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        assembly.Write(path);
    }

    [Fact]
    public void CopiesOfOnePluginInAPackageBecomeOneRowAndAManifestAloneIsAResourcePack()
    {
        using var game = new TempTree();
        Paths.SetGameRoot(game.Root);
        game.Write("BepInEx/plugins/Au-Lamp/manifest.json", "{\"name\":\"Lamp\",\"namespace\":\"Au\",\"version_number\":\"1.0.0\"}");
        WritePlugin(game.PathOf("BepInEx/plugins/Au-Lamp/Lamp.dll"), "au.lamp", "Lamp", "1.0.0");
        // Same guid, newer version, and a "__mce_1.1.0" infix in the file name: the test expects
        // this to count as a second copy in Lamp's one row, reported as PreparedVersion while
        // PluginVersion stays 1.0.0 from Lamp.dll.
        WritePlugin(game.PathOf("BepInEx/plugins/Au-Lamp/Lamp.__mce_1.1.0.dll"), "au.lamp", "Lamp", "1.1.0");
        // Au-Pack has a manifest but no DLL; the test expects a row keyed "resource:" plus the
        // folder name, marked as a resource pack.
        game.Write("BepInEx/plugins/Au-Pack/manifest.json", "{\"name\":\"Pack\",\"namespace\":\"Au\",\"version_number\":\"2.0.0\"}");

        // The repository is rooted at a config folder this test writes nothing to.
        var rows = new OverviewCatalogue().Scan(new OverviewRepository(game.PathOf("config")));

        var lamp = Assert.Single(rows, r => r.Guid == "au.lamp");
        Assert.Equal("1.0.0", lamp.PluginVersion);
        Assert.Equal("1.1.0", lamp.PreparedVersion);
        Assert.Equal(2, lamp.PluginCopies.Count);
        Assert.True(lamp.TargetEnabled);
        var pack = Assert.Single(rows, r => r.Guid == "resource:Au-Pack");
        Assert.True(pack.ResourcePack);
    }
}

[Collection("GameFolder")]
public class DependencyRules
{
    [Fact]
    public void VersionStatesSayWhatIsMissingOrOld()
    {
        // An empty state means nothing to report: 1.3.0 meets 1.2.0, and a mod that is not
        // installed gets no version state; an older install names both versions, and an installed
        // mod with no version is reported too.
        Assert.Equal("", OverviewDependencies.VersionState(new OverviewDependencyItem { Installed = true, Version = "1.3.0", Required = "1.2.0" }));
        Assert.Equal("", OverviewDependencies.VersionState(new OverviewDependencyItem { Installed = false, Required = "1.2.0" }));
        Assert.Contains("1.0.0 < 1.2.0", OverviewDependencies.VersionState(new OverviewDependencyItem { Installed = true, Version = "1.0.0", Required = "1.2.0" }));
        Assert.NotEqual("", OverviewDependencies.VersionState(new OverviewDependencyItem { Installed = true, Version = "", Required = "1.2.0" }));
    }

    [Fact]
    public void ADependencyFromPluginAndManifestIsOneItemWithTheFailingRequirement()
    {
        using var game = new TempTree();
        Paths.SetGameRoot(game.Root);
        game.Write("BepInEx/plugins/Au-Lamp/manifest.json", "{\"name\":\"Lamp\",\"namespace\":\"Au\",\"version_number\":\"1.0.0\"}");
        var lamp = new OverviewMod { Id = "au.lamp", Guid = "au.lamp", Name = "Lamp", PluginVersion = "1.0.0", PackageName = "Lamp", PackageRoot = game.PathOf("BepInEx/plugins/Au-Lamp") };
        var rope = new OverviewMod { Id = "au.rope", Guid = "au.rope", Name = "Rope" };
        rope.PackageDependencies.Add("Au-Lamp-1.2.0");
        // Lamp is 1.0.0, so the runtime minimum 0.9 is met but the package's 1.2.0 is not; the
        // test expects both to merge into one item carrying 1.2.0, the requirement that fails.
        rope.RuntimeDependencies.Add(new OverviewDependency { Id = "au.lamp", MinimumVersion = "0.9" });

        var graph = new OverviewDependencies(new[] { lamp, rope });

        var item = Assert.Single(graph.Forward(rope));
        Assert.Same(lamp, item.Mod);
        Assert.Equal("1.2.0", item.Required);
        // Reverse lists the mods that depend on a mod, so Rope shows up under Lamp.
        Assert.Contains(graph.Reverse(lamp), i => i.Name == "Rope");
    }

    [Fact]
    public void AComponentNodeFindsItsModByPackageKeyAlone()
    {
        // No Id or PackageRoot here: only PackageNamespace "Au" and PackageName "Lamp" can tie
        // this mod to the component key "Au-Lamp".
        var lamp = new OverviewMod { Guid = "au.lamp", Name = "Lamp", PluginVersion = "1.0.0", PackageNamespace = "Au", PackageName = "Lamp" };
        var raw = new ComponentDependencyGraph();
        raw.Components.Add(new ComponentDependencyGraph.Component { Id = "Au-Lamp", PackageKey = "Au-Lamp" });
        var graph = SharedRelationshipSnapshot.Get(new[] { lamp }, Array.Empty<InfrastructureOverviewModel>(), raw);

        Assert.Equal("1.0.0", new ComponentRelationshipLabels(graph, new[] { lamp }, Array.Empty<InfrastructureOverviewModel>()).Version("Au-Lamp"));
    }
}

public class ConflictRules
{
    [Fact]
    public void OneGuidAtTwoPathsIsAConflict()
    {
        var a = new OverviewMod { Guid = "au.lamp", Location = "/g/plugins/A/Lamp.dll" };
        // The guid differs from a's only in case and the path differs, yet the test expects one
        // duplicate set of exactly two, so guids are matched without case; c, with its own guid,
        // stays out.
        var b = new OverviewMod { Guid = "AU.LAMP", Location = "/g/plugins/B/Lamp.dll" };
        var c = new OverviewMod { Guid = "au.rope", Location = "/g/plugins/C/Rope.dll" };
        var duplicates = OverviewPluginCopies.Duplicates(new[] { a, b, c });
        Assert.Equal(2, Assert.Single(duplicates).Count);
        Assert.True(OverviewPluginCopies.Contains(b, duplicates));
        Assert.False(OverviewPluginCopies.Contains(c, duplicates));
    }
}

public class GroupStoreRules
{
    [Fact]
    public void GroupsAndRulesSurviveARestartOnTheSameFolder()
    {
        using var tree = new TempTree();
        var repo = new OverviewRepository(tree.Root);
        repo.State.groups.Add(new OverviewGroup { id = "g1", name = "Tools" });
        repo.GetRule("au.lamp").groupId = "g1";
        // The save is expected to write overview.json plus one file per group, named by the group
        // id, under groups/.
        repo.Save();
        Assert.True(File.Exists(tree.PathOf("overview.json")));
        Assert.True(File.Exists(tree.PathOf("groups/g1.json")));

        // A second repository on the same folder must read back both the group and the rule that
        // places au.lamp in it.
        var again = new OverviewRepository(tree.Root);
        Assert.Equal("Tools", Assert.Single(again.State.groups).name);
        Assert.Equal("g1", again.GroupOf("au.lamp"));
    }

    [Fact]
    public void AGroupItsPackNoLongerListsIsDeleted()
    {
        using var tree = new TempTree();
        // The pack file lists only g1, while g2.json still names pack P and the dictionary passed
        // lists both; the test expects g2 dropped, its file deleted and PackGroupsChanged set.
        tree.Write("groups/_pack-P.json", "{\"pack\":\"P\",\"groups\":[\"g1\"]}");
        tree.Write("groups/g1.json", "{\"id\":\"g1\",\"pack\":\"P\",\"name\":\"Kept\"}");
        tree.Write("groups/g2.json", "{\"id\":\"g2\",\"pack\":\"P\",\"name\":\"Dropped\"}");
        var loaded = GroupFileStore.Load(tree.Root, new Dictionary<string, List<string>> { ["P"] = new() { "g1", "g2" } });
        Assert.Equal(new[] { "g1" }, loaded.Groups.Select(g => g.id));
        Assert.True(loaded.PackGroupsChanged);
        Assert.False(File.Exists(tree.PathOf("groups/g2.json")));
    }

    [Fact]
    public void RemovingAGroupSplicesItsChildrenAndAttachKeepsTheDepthCap()
    {
        var groups = new List<OverviewGroup>
        {
            new() { id = "a", order = 0 }, new() { id = "b", parentId = "a", order = 0 },
            new() { id = "c", parentId = "a", order = 1 }, new() { id = "x", order = 1 },
        };
        var rules = new List<OverviewModRule> { new() { id = "m", groupId = "a" } };
        // Removing a lifts its children b and c into a's place ahead of x (a had order 0, x order
        // 1), and the rule m that pointed at a ends up with an empty groupId.
        GroupTree.Remove(groups, rules, "a");
        Assert.Equal(new[] { "b", "c", "x" }, new GroupTree(groups).Flat.Select(g => g.id));
        Assert.Equal("", rules[0].groupId);

        var deep = new List<OverviewGroup>
        {
            new() { id = "a" }, new() { id = "b", parentId = "a" }, new() { id = "c", parentId = "b" }, new() { id = "d" },
        };
        // a > b > c is already three levels, and Depth counts a top-level group as 1; d under c
        // would make four and is refused as "depth", a under its own descendant c is a "cycle",
        // and d under b reaches depth 3 and is allowed.
        Assert.False(GroupTree.Attach(deep, "d", "c", out var reason));
        Assert.Equal("depth", reason);
        Assert.False(GroupTree.Attach(deep, "a", "c", out reason));
        Assert.Equal("cycle", reason);
        Assert.True(GroupTree.Attach(deep, "d", "b", out _));
        Assert.Equal(3, new GroupTree(deep).Depth("d"));
    }
}

public class FolderLayoutRules
{
    /// <summary>
    /// One package folder holding a single guid, named after that guid; an empty group means
    /// ungrouped.
    /// </summary>
    private static FolderLayoutWatch.Row Row(string root, string guid, string group) =>
        new() { PackageRoot = root, Guids = { guid }, Name = guid, GroupId = group };

    [Fact]
    public void AModMovedIntoAGroupsFolderIsReportedAndApplied()
    {
        var groups = new List<OverviewGroup> { new() { id = "t", name = "Tools" } };
        var before = FolderLayoutWatch.SnapshotOf(FolderLayoutWatch.Build(new[]
        {
            Row("plugins/Misc/Au-Lamp", "au.lamp", ""), Row("plugins/Misc/Au-Hook", "au.hook", ""), Row("plugins/Tools/Au-Rope", "au.rope", "t"),
        }));
        // Only Lamp moves, from plugins/Misc into plugins/Tools, the folder named like group t;
        // Hook and Rope stay where they were.
        var now = FolderLayoutWatch.Build(new[]
        {
            Row("plugins/Tools/Au-Lamp", "au.lamp", ""), Row("plugins/Misc/Au-Hook", "au.hook", ""), Row("plugins/Tools/Au-Rope", "au.rope", "t"),
        });

        var change = Assert.Single(FolderLayoutWatch.Detect(now, before, groups));
        Assert.Equal(FolderLayoutWatch.Kind.Move, change.Kind);
        Assert.Equal("t", change.GroupId);
        var rules = new Dictionary<string, OverviewModRule>();
        // The lookup creates a rule on first use, so Apply can set au.lamp's group to t and count
        // the one move.
        var result = FolderLayoutWatch.Apply(new[] { change }, groups, id => rules.TryGetValue(id, out var r) ? r : rules[id] = new OverviewModRule { id = id });
        Assert.Equal(1, result.Moved);
        Assert.Equal("t", rules["au.lamp"].groupId);
        // Nothing moved since the last snapshot: nothing to report.
        Assert.Empty(FolderLayoutWatch.Detect(now, FolderLayoutWatch.SnapshotOf(now), groups));
    }

    [Fact]
    public void APacksOwnFolderIsUnwrappedAndItsUpdateStaysQuiet()
    {
        using var tree = new TempTree();
        tree.Write("groups/_pack-P.json", "{\"pack\":\"P\"}");
        tree.Write("groups/g1.json", "{\"id\":\"g1\",\"pack\":\"P\",\"mods\":[{\"id\":\"au.lamp\"}]}");
        // Members of a pack come from the mods listed in its groups' files, here au.lamp through
        // g1.
        var packs = FolderLayoutPacks.Read(tree.Root);
        Assert.Contains("au.lamp", Assert.Single(packs).Members);

        var rows = new[] { Row("plugins/Team-P/Tools/Au-Lamp", "au.lamp", "") };
        var packOf = new Dictionary<string, string>();
        // The pack's own folder Team-P is taken out of the path, and au.lamp is recorded as
        // belonging to pack P.
        Assert.Equal("plugins/Tools/Au-Lamp", Assert.Single(FolderLayoutPacks.Unwrap(rows, packs, packOf)).PackageRoot);
        Assert.Equal("P", packOf["au.lamp"]);
        // A folder named exactly after another pack's key belongs to that pack, not to the key it ends with.
        Assert.Equal("Team-P", FolderLayoutPacks.LayerKey("Team-P", new[] { packs[0], new FolderLayoutPacks.Pack { Key = "Team-P" } }));

        var groups = new List<OverviewGroup> { new() { id = "t", name = "Tools" } };
        // Without stamps Detect reports nothing for the unwrapped row; with the packs' own stamps
        // passed in, it reports one change.
        Assert.Empty(FolderLayoutPacks.Detect(rows, null, null, groups, packs, out _));
        Assert.Single(FolderLayoutPacks.Detect(rows, null, FolderLayoutPacks.Stamps(packs), groups, packs, out _));
    }
}

public class SmartGroupingRules
{
    [Fact]
    public void FoldersHoldingPackagesBecomeGroupsAndTopLevelPackagesStayUngrouped()
    {
        var entries = new List<FolderEntry>
        {
            new() { Path = "plugins/Items", IsDirectory = true },
            new() { Path = "plugins/Items/Lantern", IsDirectory = true, HasManifest = true },
            new() { Path = "plugins/Loose", IsDirectory = true, HasManifest = true },
            new() { Path = "plugins/Empty", IsDirectory = true },
        };
        // plugins/Items has no manifest but holds a package folder, so it is a container;
        // plugins/Empty holds nothing; plugins/Loose is itself a package at top level.
        var classified = GroupFolderPlanner.Classify(entries);
        Assert.Equal(new[] { "plugins/Items" }, classified.Containers);
        Assert.Contains("plugins/Empty", classified.Empties);
        Assert.True(SmartGrouping.HasCategories(entries));

        var next = 0;
        // Group ids come from the counter ("g1", "g2", ...); the test expects one top-level group
        // named after Items, holding Lantern's package, and no group for Loose.
        var proposal = SmartGrouping.Propose(entries, () => "g" + ++next);
        var group = Assert.Single(proposal.Groups);
        Assert.Equal("Items", group.name);
        Assert.Equal("", group.parentId);
        Assert.Equal(group.id, proposal.PackageGroup["plugins/Items/Lantern"]);
        Assert.False(proposal.PackageGroup.ContainsKey("plugins/Loose"));
    }
}
