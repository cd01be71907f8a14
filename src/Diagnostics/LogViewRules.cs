using System;
using System.Collections.Generic;

namespace ModConfigEnhance.Diagnostics;

/// <summary>Small rules of the log window's view.</summary>
internal static class LogViewRules
{
    /// <summary>A record of more rows than this is folded unless expanded.</summary>
    internal const int FoldRows = 8;

    /// <summary>Steps through 0 … count - 1 and wraps around at either end.</summary>
    internal static int CycleLevel(int current, int direction, int count)
        => ((current + direction) % count + count) % count;

    /// <summary>
    /// A long record keeps its first FoldRows - 1 rows and one "···+N" row standing for the N rows
    /// hidden; pressing that row expands the record.
    /// </summary>
    internal static IReadOnlyList<string> Collapse(string[] lines, bool expanded)
    {
        if (expanded || lines.Length <= FoldRows) return lines;
        var shown = new string[FoldRows];
        Array.Copy(lines, shown, FoldRows - 1);
        shown[FoldRows - 1] = "···+" + (lines.Length - (FoldRows - 1));
        return shown;
    }
}

/// <summary>Breaks text into rows no wider than a width, at spaces where it can.</summary>
internal static class LogTextWrap
{
    internal static string[] Lines(string text, float width, Func<string, float> measure)
    {
        var rows = new List<string>();
        foreach (var raw in text.Split('\n'))
        {
            var rest = raw.TrimEnd('\r');
            while (measure(rest) > width && rest.Length > 1)
            {
                // The longest prefix that fits (at least one character) is found by halving.
                int low = 1, high = rest.Length - 1;
                while (low < high)
                {
                    int mid = (low + high + 1) / 2;
                    if (measure(rest.Substring(0, mid)) <= width) low = mid; else high = mid - 1;
                }
                // A break at the last space within or right after the fitting prefix keeps words whole.
                int space = rest.LastIndexOf(' ', low, low + 1);
                int cut = space > 0 ? space + 1 : low;
                rows.Add(rest.Substring(0, cut).TrimEnd());
                rest = rest.Substring(cut);
            }
            rows.Add(rest);
        }
        return rows.ToArray();
    }
}
