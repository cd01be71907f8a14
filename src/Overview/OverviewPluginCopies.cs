using System;
using System.Collections.Generic;
using System.Linq;

namespace ModConfigEnhance.Overview;

internal sealed class OverviewPluginCopy
{
    internal string Guid = "";
    internal string Name = "";
    internal string Version = "";
    internal string Path = "";
}

// Names and versions may differ between copies; the physical copy path is
// what identifies a file.
internal static class OverviewPluginCopies
{
    internal static IEnumerable<OverviewPluginCopy> For(OverviewMod mod)
    {
        // A mod with no recorded copies counts as its own single copy.
        return mod.PluginCopies.Count <= 0
            ? (new[] { new OverviewPluginCopy { Guid = mod.Guid, Name = mod.Name, Version = mod.PluginVersion, Path = mod.Location } })
            : mod.PluginCopies;
    }
    internal static List<List<OverviewPluginCopy>> Duplicates(IEnumerable<OverviewMod> mods)
    {
        // Copies without GUID or path are ignored, and the same path under one GUID collapses to
        // one. Only GUIDs with two or more distinct paths are reported.
        return mods.SelectMany(For)
            .Where(p => p.Guid.Length > 0 && p.Path.Length > 0)
            .GroupBy(p => p.Guid, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.GroupBy(p => p.Path, StringComparer.OrdinalIgnoreCase).Select(p => p.First()).ToList())
            .Where(g => g.Count > 1).ToList();
    }
    internal static bool Contains(OverviewMod mod, IEnumerable<List<OverviewPluginCopy>> groups)
    {
        // A copy matches on both GUID and path, ignoring case.
        return groups.Any(g => For(mod).Any(p => g.Any(c =>
            c.Guid.Equals(p.Guid, StringComparison.OrdinalIgnoreCase) &&
            c.Path.Equals(p.Path, StringComparison.OrdinalIgnoreCase))));
    }

    // Within one package, groups mods that share an original name but carry
    // different GUIDs.
    internal static List<List<OverviewMod>> SameNameCopies(IEnumerable<OverviewMod> mods)
    {
        return mods
            .Where(m => m.Guid.Length > 0 && m.PackageRoot.Length > 0 && OriginalName(m).Length > 0)
            .GroupBy(m => m.PackageRoot, StringComparer.OrdinalIgnoreCase)
            .SelectMany(package => package
                .GroupBy(OriginalName, StringComparer.OrdinalIgnoreCase)
                .Where(name => name.Select(m => m.Guid).Distinct(StringComparer.OrdinalIgnoreCase).Count() > 1)
                .Select(name => name.ToList()))
            .ToList();
    }

    private static string OriginalName(OverviewMod mod)
    {
        // A whitespace-only raw name falls back to the shown name.
        return !string.IsNullOrWhiteSpace(mod.RawName) ? mod.RawName : mod.Name;
    }
}

internal static class PluginCopyMatch
{
    /// <summary>
    /// Whether a row's file is the copy the loader runs: the plug-in has an instance and its
    /// runtime location is the row's file (full paths, case ignored).
    /// </summary>
    internal static bool IsLoadedCopy(bool hasInstance, string runtimeLocation, string rowLocation)
    {
        if (!hasInstance || string.IsNullOrEmpty(runtimeLocation) || string.IsNullOrEmpty(rowLocation)) return false;
        try
        {
            return string.Equals(System.IO.Path.GetFullPath(runtimeLocation), System.IO.Path.GetFullPath(rowLocation),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or System.IO.PathTooLongException) { return false; }
    }
}
