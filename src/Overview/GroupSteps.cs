using System;
using System.Collections.Generic;
using System.Linq;

namespace ModConfigEnhance.Overview;

/// <summary>
/// Rules behind drop targets: the vertical band choosing
/// before/inside/after, numbered names, and member ranking.
/// </summary>
internal static class GroupSteps
{
    /// <summary>
    /// Vertical band of a row, 0 at its top: the top and bottom quarters are
    /// the edges, the middle spans 50%.
    /// </summary>
    internal const float EdgeFraction = 0.25f;

    internal enum DropZone { Before, Inside, After }

    /// <summary>
    /// A header label that starts with a fold arrow shows it pointing right while folded:
    /// "▾  Mods" folded reads "▸  Mods". Other labels are left as they are.
    /// </summary>
    internal static string HeaderLabel(string label, bool collapsed) =>
        collapsed && label.StartsWith("▾", StringComparison.Ordinal) ? "▸" + label.Substring(1) : label;

    internal static DropZone Zone(float fromTop)
    {
        // NaN, from a zero-height row, drops inside.
        if (float.IsNaN(fromTop)) return DropZone.Inside;
        // Exactly 0.25 and 0.75 count as Inside.
        if (fromTop < EdgeFraction) return DropZone.Before;
        if (fromTop > 1 - EdgeFraction) return DropZone.After;
        return DropZone.Inside;
    }

    /// <summary>Next unused "prefix N" name, trimmed and `OrdinalIgnoreCase`.</summary>
    internal static string NumberedName(string prefix, IEnumerable<string> existing)
    {
        var taken = new HashSet<string>(
            existing.Where(n => n != null).Select(n => n.Trim()),
            StringComparer.OrdinalIgnoreCase);
        // No separator is added, so the prefix carries its own space: "Group " with "group 1"
        // taken gives "Group 2". Existing names are trimmed, the prefix is not.
        for (int n = 1; ; n++)
        {
            string name = prefix + n;
            if (!taken.Contains(name)) return name;
        }
    }

    /// <summary>
    /// Lower = earlier. Ranks by subtree end first, then a deeper depth
    /// before a shallower one; a negative subtree end ranks last.
    /// </summary>
    internal static int MemberRank(int subtreeEnd, int depth, int maxDepth)
    {
        if (subtreeEnd < 0) return int.MaxValue;
        // Computed in long so large inputs cannot wrap. Example: maxDepth 3, end 2, depth 1 gives
        // 2 * 4 + 2 = 10. A depth above maxDepth is clamped to 0.
        long rank = (long)subtreeEnd * (maxDepth + 1) + Math.Max(0, maxDepth - depth);
        // Capped one below MaxValue, so an overflowing rank still sorts before a negative subtree
        // end.
        return rank < int.MaxValue ? (int)rank : int.MaxValue - 1;
    }
}
