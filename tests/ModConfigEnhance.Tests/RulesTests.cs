/*
 * Calls the plug-in's rule helpers directly, with no example process: search matching, group drop
 * zones and names, pack-rename migration, plug-in file-name forms and manifest copies. TempTree
 * gives a scratch folder to tests that touch files. The process-based tests use it as their game
 * folder.
 */
using ModConfigEnhance.Overview;
using ModConfigEnhance.Updating;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ModConfigEnhance.Tests;

/// <summary>A fresh folder under the temp directory, deleted on dispose.</summary>
internal sealed class TempTree : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so each tree gets a folder name of its
    /// own.
    /// </summary>
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "mce-test-" + Guid.NewGuid().ToString("N"));
    internal TempTree() => Directory.CreateDirectory(Root);
    internal string Write(string relative, string content)
    {
        // Paths are written with '/' and turned into the platform's separator.
        var path = Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
        // Missing parent folders are made first, so any depth can be written in one call.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }
    internal string PathOf(string relative) => Path.Combine(Root, relative.Replace('/', Path.DirectorySeparatorChar));
    /// <summary>
    /// An IOException during the delete is ignored, which leaves the folder behind; other
    /// exceptions still propagate.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

public class SearchTermRules
{
    [Fact]
    public void EveryTermMustMatchSomeValue()
    {
        // Each space-separated term must be found in at least one value. Here "lamp" matches "Lamp
        // Mod" despite the case, and "author" matches "by Author".
        Assert.True(OverviewSearchText.Matches("lamp author", "Lamp Mod", "by Author"));
        Assert.False(OverviewSearchText.Matches("lamp nobody", "Lamp Mod", "by Author"));
        // A query of blanks only has no terms, so it matches.
        Assert.True(OverviewSearchText.Matches("  ", "anything"));
    }

    [Fact]
    public void HanNamesMatchByPinyinInitials()
    {
        // "zs" are the initials of zhang san, the pinyin of 张三.
        Assert.True(OverviewSearchText.Matches("zs", "张三"));
        Assert.False(OverviewSearchText.Matches("xyz", "张三"));
    }
}

public class GroupStepRules
{
    [Fact]
    public void DropZonesSplitARowIntoEdgesAndMiddle()
    {
        // The argument is the drop point as a fraction of the row's height: 0.1 lands near the top
        // edge, 0.5 in the middle and 0.9 near the bottom.
        Assert.Equal(GroupSteps.DropZone.Before, GroupSteps.Zone(0.1f));
        Assert.Equal(GroupSteps.DropZone.Inside, GroupSteps.Zone(0.5f));
        Assert.Equal(GroupSteps.DropZone.After, GroupSteps.Zone(0.9f));
        // A NaN position falls to Inside.
        Assert.Equal(GroupSteps.DropZone.Inside, GroupSteps.Zone(float.NaN));
    }

    [Fact]
    public void NumberedNamesSkipTakenOnes()
    {
        // "group 1 " counts as taken despite its case and trailing space, so the next free number
        // is 2.
        Assert.Equal("Group 2", GroupSteps.NumberedName("Group ", new[] { "group 1 ", "Other" }));
    }
}

public class PackRenameRules
{
    [Fact]
    public void OldPackGroupsMergeIntoTheRenamedPackAndTheOldListGoes()
    {
        using var tree = new TempTree();
        var oldList = tree.Write("groups/_pack-Old.json", "{\"pack\":\"Old\",\"groups\":[\"o1\"]}");
        // The old list is dated a day back, so it is older than the new list.
        File.SetLastWriteTimeUtc(oldList, DateTime.UtcNow.AddDays(-1));
        tree.Write("groups/_pack-New.json", "{\"pack\":\"New\",\"previousKeys\":[\"Old\"],\"groups\":[\"g1\"]}");
        tree.Write("groups/g1.json", "{\"id\":\"g1\",\"pack\":\"New\",\"name\":\"Tools\",\"mods\":[{\"id\":\"a\",\"order\":0}]}");
        tree.Write("groups/o1.json", "{\"id\":\"o1\",\"pack\":\"Old\",\"name\":\"Tools\",\"mods\":[{\"id\":\"a\"},{\"id\":\"b\"}]}");

        var result = PackRenames.Migrate(tree.Root);

        // Retired names the old pack key whose files were removed.
        Assert.Equal(new[] { "Old" }, result.Retired);
        Assert.False(File.Exists(tree.PathOf("groups/o1.json")));
        Assert.False(File.Exists(oldList));
        var mods = JObject.Parse(File.ReadAllText(tree.PathOf("groups/g1.json")))["mods"]!.Select(m => (string)m["id"]!);
        // Old's "Tools" group merges into New's group of the same name: "a" is not added twice and
        // "b" is appended.
        Assert.Equal(new[] { "a", "b" }, mods);
    }

    [Fact]
    public void NothingMovesWithoutPreviousKeys()
    {
        using var tree = new TempTree();
        // No previousKeys are given, so no older pack is named for migration.
        tree.Write("groups/_pack-New.json", "{\"pack\":\"New\",\"groups\":[\"g1\"]}");
        tree.Write("groups/g1.json", "{\"id\":\"g1\",\"pack\":\"New\",\"name\":\"Tools\",\"mods\":[]}");
        var result = PackRenames.Migrate(tree.Root);
        Assert.Empty(result.Retired);
        Assert.True(File.Exists(tree.PathOf("groups/g1.json")));
    }
}

public class PluginFileNameRules
{
    [Fact]
    public void DisabledFormsAreToldApartByTheirTail()
    {
        // A ".d" tail marks a file disabled by this plug-in, and ".disabled-by-other.N" marks one
        // disabled by something else. A ".pdb" after ".dll" is not an assembly, and OriginalPath
        // strips ".d".
        Assert.True(PluginFileNames.IsOursDisabled("plugins/A/Mod.dll.d"));
        Assert.True(PluginFileNames.IsForeignDisabled("plugins/A/Mod.dll.disabled-by-other.1"));
        Assert.False(PluginFileNames.IsAssembly("plugins/A/Mod.dll.pdb"));
        Assert.Equal("plugins/A/Mod.dll", PluginFileNames.OriginalPath("plugins/A/Mod.dll.d"));
    }

    [Fact]
    public void StagedCandidatesMapToTheirCanonicalFile()
    {
        // "__mce_<version>" marks a staged update, and ".mce-part" marks an unfinished file.
        // CanonicalPath strips both the version tag and the ".d" tail.
        Assert.True(PluginFileNames.IsUpdateCandidate("Mod.__mce_1.2.3.dll"));
        Assert.True(PluginFileNames.IsUpdateArtifact("Mod.dll.mce-part"));
        Assert.Equal("Mod.dll", PluginFileNames.CanonicalPath("Mod.__mce_1.2.3.dll.d"));
    }

    [Fact]
    public void ACopyBesideTheEnabledFileIsABackup()
    {
        using var tree = new TempTree();
        var enabled = tree.Write("plugins/A/Mod.dll", "");
        var backup = tree.Write("plugins/A/Mod.dll.d", "");
        // A ".d" file next to its enabled original counts as a backup, so only the enabled file is
        // actionable.
        Assert.True(PluginFileNames.IsBackupCompanion(backup));
        // GetFullPath normalises both sides before they are compared.
        Assert.Equal(new[] { Path.GetFullPath(enabled) }, PluginFileNames.ActionableCopies(enabled).Select(Path.GetFullPath));
    }
}

public class ManifestCopyRules
{
    [Fact]
    public void LowerVersionCopiesAreStale()
    {
        // The keys differ only in case and count as one package; the higher version, 1.2.0, is
        // authoritative.
        var verdict = Assert.Single(ManifestCopies.Resolve(new[]
        {
            new ManifestCopies.Copy { Key = "Au-Lamp", Version = "1.0.0", ManifestPath = "old/manifest.json" },
            new ManifestCopies.Copy { Key = "au-lamp", Version = "1.2.0", ManifestPath = "new/manifest.json" },
        }));
        Assert.Equal("new/manifest.json", verdict.Authoritative);
        Assert.Equal("old/manifest.json", Assert.Single(verdict.Stale).ManifestPath);
        // A release outranks a pre-release of the same number.
        Assert.True(ManifestCopies.Compare("2.0.0", "2.0.0-abc") > 0);
    }

    [Fact]
    public void AManifestWithoutNamespaceTakesItFromItsFolder()
    {
        using var tree = new TempTree();
        var path = tree.Write("plugins/Au-Lamp/manifest.json", "{\"name\":\"Lamp\",\"version_number\":\"1.0.0\"}");
        // With no namespace, the key comes from the folder "Au-Lamp", whose tail matches the
        // manifest's name "Lamp".
        Assert.Equal("Au-Lamp", ManifestCopies.Read(path, File.ReadAllText)!.Key);
        var bad = tree.Write("plugins/Other/manifest.json", "{\"name\":\"Lamp\",\"version_number\":\"1.0.0\"}");
        // The folder "Other" does not fit the manifest's name, so no copy is read.
        Assert.Null(ManifestCopies.Read(bad, File.ReadAllText));
    }
}
