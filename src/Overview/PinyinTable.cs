using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace ModConfigEnhance.Overview;

/// <summary>
/// Toneless lowercase pinyin readings of Han characters (U+4E00–U+9FFF), so a search can match a
/// Han name by its pinyin. The table ships as the embedded resource pinyin.txt, generated once
/// from the Debian package golang-github-mozillazg-go-pinyin-dev 0.19.0 (pinyin_dict.go); each
/// line is a reading, a space and every character that has it.
/// </summary>
internal static class PinyinTable
{
    private static Dictionary<char, string[]>? _table;

    /// <summary>Empty for a character that has no reading (or is not Han).</summary>
    internal static string[] Readings(char c) =>
        c < 0x4E00 || c > 0x9FFF ? Array.Empty<string>()
        : Table.TryGetValue(c, out var readings) ? readings : Array.Empty<string>();

    private static Dictionary<char, string[]> Table => _table ??= Load();

    private static Dictionary<char, string[]> Load()
    {
        var lists = new Dictionary<char, List<string>>();
        using var stream = typeof(PinyinTable).Assembly.GetManifestResourceStream("ModConfigEnhance.Overview.pinyin.txt");
        // A build without the resource searches by plain text only.
        if (stream == null) return new Dictionary<char, string[]>();
        using var reader = new StreamReader(stream, Encoding.UTF8);
        for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
        {
            var space = line.IndexOf(' ');
            if (space <= 0 || line[0] == '#') continue;
            var reading = line.Substring(0, space);
            for (var i = space + 1; i < line.Length; i++)
            {
                if (!lists.TryGetValue(line[i], out var list)) lists[line[i]] = list = new List<string>(1);
                list.Add(reading);
            }
        }
        var table = new Dictionary<char, string[]>(lists.Count);
        foreach (var pair in lists) table[pair.Key] = pair.Value.ToArray();
        return table;
    }
}
