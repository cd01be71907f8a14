using System;
using System.Collections.Generic;
using System.Linq;

namespace ModConfigEnhance.Overview;

/// <summary>
/// Picks group colors so a group and its descendants stay in one hue family.
/// </summary>
internal static class GroupPalette
{
    /// <summary>
    /// Hue-matched families; index 0 is the family's own top-level color, the
    /// rest are children of the same hue, each shade different.
    /// </summary>
    internal static readonly string[][] Families =
    [
        ["#7CC7E6", "#9ED8F0", "#6FA3C7", "#8EA9BF", "#5DB3D9"],
        ["#69B87B", "#8FCB98", "#5E9E6B", "#A5BE78", "#7FB59A"],
        ["#DDC374", "#E8D598", "#C9AA5C", "#E0B29B", "#CFBE8A"],
        ["#B091C5", "#C7AEDA", "#9579AD", "#BB91AA", "#A79BC9"],
        ["#C77772", "#D99A95", "#B0605C", "#DEA775", "#C98A86"],
        ["#82B5AC", "#A3CAC3", "#6E9C94", "#A1C2CA", "#8FB8A8"],
        ["#A4AEC3", "#BFC6D5", "#8399B8", "#B5B2A1", "#9AA4B6"],
        ["#C6A793", "#D8C0B0", "#AE8F7B", "#D4A88A", "#BFA08C"],
    ];
    private static readonly StringComparer Hex = StringComparer.OrdinalIgnoreCase;

    /// <summary>Family index of a color, -1 when it belongs to none.</summary>
    internal static int FamilyOf(string color)
    {
        if (string.IsNullOrEmpty(color)) return -1;
        for (int i = 0; i < Families.Length; i++)
            if (Families[i].Contains(color, Hex)) return i;
        return -1;
    }

    /// <summary>
    /// First unused family head; once all eight are taken, cycle deterministically
    /// by the number of top-level colors so the fallback still spreads across the hues.
    /// </summary>
    internal static string NextTopColor(IEnumerable<string> usedTopColors)
    {
        // Colours outside every family are not counted as used.
        var used = new HashSet<int>(usedTopColors.Select(FamilyOf).Where(f => f >= 0));
        for (int i = 0; i < Families.Length; i++)
            if (!used.Contains(i)) return Families[i][0];
        // Example: all eight heads taken and 10 top-level colours gives 10 % 8 = 2, the third
        // family's head. The count includes duplicates and colours outside any family.
        return Families[usedTopColors.Count() % Families.Length][0];
    }

    /// <summary>
    /// Child color inside the parent's family: an unused shade, else a reused one.
    /// A parent outside every family keeps its own color for every child.
    /// </summary>
    internal static string NextChildColor(string parentColor, IEnumerable<string> siblingColors)
    {
        int family = FamilyOf(parentColor);
        // No parent colour at all falls back to the first family's head.
        if (family < 0) return string.IsNullOrEmpty(parentColor) ? Families[0][0] : parentColor;

        // The parent's own colour counts as used, so a child differs from its parent while any
        // other shade is free.
        var used = new HashSet<string>(siblingColors.Where(c => !string.IsNullOrEmpty(c)), Hex) { parentColor };
        foreach (string shade in Families[family].Skip(1))
            if (!used.Contains(shade)) return shade;
        // Reached only when every shade is taken. The head can still be free if the parent itself
        // is a shade.
        foreach (string shade in Families[family])
            if (!used.Contains(shade)) return shade;
        // Example: five used colours gives 1 + 5 % 4 = 2, the family's third entry. Index 0 is
        // never picked here.
        return Families[family][1 + (used.Count % (Families[family].Length - 1))];
    }

    /// <summary>Color a brand-new group row starts from.</summary>
    internal static string ForNewGroup(IReadOnlyList<OverviewGroup> groups, string parentId)
    {
        var tree = new GroupTree(groups);
        // An unknown parent id is treated as top level.
        return string.IsNullOrEmpty(parentId) || !tree.Contains(parentId)
            ? NextTopColor(tree.Roots.Select(g => g.color))
            : NextChildColor(tree.Get(parentId).color, tree.Children(parentId).Select(g => g.color));
    }
}
