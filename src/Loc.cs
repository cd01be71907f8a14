using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace ModConfigEnhance;

/// <summary>
/// UI texts and the language files. The plug-in's own texts come in three columns (English,
/// Simplified and Traditional Chinese) and T picks one by the UI language; mods' texts are
/// translated through the selected language group, the files in LanguageDirectory that share a
/// stem ("de.txt", "de_MyPack.txt", "de_mine.txt"). A file holds one "key=value" a line; lines
/// starting with '#' are comments; '\' escapes '=', '\' and line breaks.
/// </summary>
internal static class Loc
{
    internal enum UiLang { En, ZhHans, ZhHant }

    internal sealed class LanguageFile
    {
        internal string Key = "";
        internal string DisplayName = "";
        internal string DisplayOrStem => string.IsNullOrWhiteSpace(DisplayName) ? Key : DisplayName;
    }

    internal sealed class LanguageGroup
    {
        internal string Stem = "";
        internal string DisplayName = "";
        internal List<string> Files = new List<string>();
        internal Dictionary<string, string> Entries = new Dictionary<string, string>(StringComparer.Ordinal);
        internal string DisplayOrStem => string.IsNullOrWhiteSpace(DisplayName) ? Stem : DisplayName;
    }

    internal readonly struct ApplyResult
    {
        internal readonly bool Success;
        internal readonly string Message;
        internal ApplyResult(bool success, string message) { Success = success; Message = message; }
    }

    private const string NameKey = "LANG_NAME", UiKey = "LANG_UI";

    /// <summary>The shipped language files: display name, UI column and the meta texts.</summary>
    private static readonly (string Stem, UiLang Ui, string Name, string Default, string On, string Off, string Follow)[] BuiltIn =
    {
        ("en", UiLang.En, "English", "Default", "On", "Off", "Follow the game"),
        ("zh-Hans", UiLang.ZhHans, "简体中文", "默认值", "开", "关", "跟随游戏"),
        ("zh-Hant", UiLang.ZhHant, "繁體中文", "預設值", "開", "關", "跟隨遊戲"),
    };

    internal static int TranslationRevision { get; private set; }
    internal static string RootDirectory => Path.Combine(Paths.ConfigPath, "ModConfigEnhance");
    internal static string LanguageDirectory => Path.Combine(RootDirectory, "language");
    internal static string RuntimeDirectory => Path.Combine(RootDirectory, "cache");
    internal static string ExportDirectory => Path.Combine(RootDirectory, "export");

    private static LanguageGroup? _selected;
    private static string? _loadedSelection;
    private static UiLang _lastGameLanguage;

    /// <summary>The selected group, loaded from Plugin.LanguageFile on first use; null follows the game.</summary>
    internal static LanguageGroup? SelectedLanguageGroup
    {
        get
        {
            string selection = Plugin.LanguageFile?.Value ?? "";
            if (_loadedSelection != selection) Apply(selection, true, false);
            return _selected;
        }
    }

    /// <summary>With no language file chosen, mods' texts are shown as they are.</summary>
    internal static bool ShowingOriginal => SelectedLanguageGroup == null;

    internal static UiLang UiLanguage
    {
        get
        {
            var group = SelectedLanguageGroup;
            if (group != null && group.Entries.TryGetValue(UiKey, out var ui) && TryParseUi(ui, out var chosen)) return chosen;
            var game = GameLanguage();
            // Following the game: a change of the game's language redraws like a translation change.
            if (game != _lastGameLanguage) { _lastGameLanguage = game; TranslationRevision++; }
            return game;
        }
    }

    internal static string T(string en, string zhHans, string zhHant) => UiLanguage switch
    {
        UiLang.ZhHans => zhHans,
        UiLang.ZhHant => zhHant,
        _ => en,
    };

    internal static string F(string en, string zhHans, string zhHant, params object[] args)
        => string.Format(CultureInfo.CurrentCulture, T(en, zhHans, zhHant), args);

    /// <summary>A meta text (META_DEFAULT, META_ON, META_OFF, LANG_FOLLOW) of the selected file, else the built-in one.</summary>
    internal static string Get(string key)
    {
        if (SelectedLanguageGroup?.Entries.TryGetValue(key, out var value) == true && !string.IsNullOrWhiteSpace(value)) return value;
        var b = BuiltIn.First(x => x.Ui == UiLanguage);
        return key switch
        {
            "META_DEFAULT" => b.Default,
            "META_ON" => b.On,
            "META_OFF" => b.Off,
            "LANG_FOLLOW" => b.Follow,
            _ => key,
        };
    }

    /// <summary>A mod's text through the selected group; unchanged when there is none or no entry.</summary>
    internal static string TranslateExternal(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var group = SelectedLanguageGroup;
        if (group != null && group.Entries.TryGetValue(text.Trim(), out var translated) && !string.IsNullOrWhiteSpace(translated)) return translated;
        return text;
    }

    /// <summary>One entry per language group, keyed by its stem (what Plugin.LanguageFile stores).</summary>
    internal static List<LanguageFile> Scan()
        => ScanGroups().Select(g => new LanguageFile { Key = g.Stem, DisplayName = g.DisplayName }).ToList();

    /// <summary>Switches to the group named by selection ("" follows the game) and raises the revision.</summary>
    internal static ApplyResult Apply(string selection, bool silent, bool raiseRevision)
    {
        selection ??= "";
        _loadedSelection = selection;
        LanguageGroup? group = null;
        string message = "";
        if (selection.Length > 0)
        {
            group = ScanGroups().FirstOrDefault(g => string.Equals(g.Stem, selection, StringComparison.OrdinalIgnoreCase));
            if (group == null) message = F("Language file not found: {0}", "找不到语言文件：{0}", "找不到語言檔案：{0}", selection);
        }
        _selected = group;
        TranslationRevision++;
        if (group == null && message.Length > 0 && !silent) Plugin.Log?.LogWarning("[Loc] " + message);
        return new ApplyResult(message.Length == 0, message);
    }

    /// <summary>Drops the loaded entries; they are read again from disk on next use.</summary>
    internal static void InvalidateEditingTranslations()
    {
        _loadedSelection = null;
        TranslationRevision++;
    }

    /// <summary>
    /// Writes value under each key into the group's edit target (LanguagePackFiles.EditTargets:
    /// the file already holding the key, else the first target); a blank value deletes the keys.
    /// With no language chosen, the built-in file of the UI language is edited.
    /// </summary>
    internal static bool WriteExternalTranslations(string[] keys, string value, out string error)
    {
        error = "";
        try
        {
            var group = SelectedLanguageGroup;
            string stem = group?.Stem ?? BuiltIn.First(x => x.Ui == UiLanguage).Stem;
            string defaultPath = Path.Combine(LanguageDirectory, stem + ".txt");
            var files = group?.Files ?? new List<string>();
            var targets = LanguagePackFiles.EditTargets(files.Where(f => !SamePath(f, defaultPath)), defaultPath,
                LanguagePackFiles.PackKeys(RootDirectory));
            var contents = targets.ToDictionary(t => t, t => ReadFile(t), StringComparer.OrdinalIgnoreCase);
            bool delete = string.IsNullOrWhiteSpace(value);
            foreach (string raw in keys.Where(k => !string.IsNullOrWhiteSpace(k)))
            {
                string key = raw.Trim();
                if (delete) { foreach (var c in contents.Values) c.Remove(key); continue; }
                string target = targets.FirstOrDefault(t => contents[t].ContainsKey(key)) ?? targets[0];
                contents[target][key] = value.Trim();
            }
            Directory.CreateDirectory(LanguageDirectory);
            foreach (var pair in contents)
                if (File.Exists(pair.Key) || pair.Value.Count > 0) WriteFile(pair.Key, pair.Value);
            InvalidateEditingTranslations();
            return true;
        }
        catch (Exception e)
        {
            error = T("Could not write the language file: ", "写入语言文件失败：", "寫入語言檔案失敗：") + e.Message;
            return false;
        }
    }

    internal static string HotkeyStableId(string guid, string section, string key) => $"{guid}/{section}/{key}";
    internal static string HotkeyDescriptionKey(string guid, string section, string key) => "ModConfigEnhance.Hotkey." + HotkeyStableId(guid, section, key);
    internal static string ManagerHotkeyDescriptionKey(string guid, string section, string key) => "ModManager.Hotkey." + HotkeyStableId(guid, section, key);

    /// <summary>The user's own description of a hotkey, else the mod manager's; "" when neither exists.</summary>
    internal static string GetHotkeyDescription(string guid, string section, string key)
    {
        var entries = SelectedLanguageGroup?.Entries;
        if (entries == null) return "";
        foreach (string k in new[] { HotkeyDescriptionKey(guid, section, key), ManagerHotkeyDescriptionKey(guid, section, key) })
            if (entries.TryGetValue(k, out var text) && !string.IsNullOrWhiteSpace(text)) return text;
        return "";
    }

    /// <summary>Writes the shipped language files that are missing. Never throws.</summary>
    internal static void EnsureBuiltInFiles()
    {
        foreach (var b in BuiltIn)
        {
            try
            {
                string path = Path.Combine(LanguageDirectory, b.Stem + ".txt");
                if (File.Exists(path)) continue;
                Directory.CreateDirectory(LanguageDirectory);
                WriteFile(path, new Dictionary<string, string>
                {
                    [NameKey] = b.Name, [UiKey] = b.Stem,
                    ["META_DEFAULT"] = b.Default, ["META_ON"] = b.On, ["META_OFF"] = b.Off, ["LANG_FOLLOW"] = b.Follow,
                });
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Loc] " + e.Message); }
        }
    }

    private static List<LanguageGroup> ScanGroups()
    {
        var groups = new List<LanguageGroup>();
        if (!Directory.Exists(LanguageDirectory)) return groups;
        var packKeys = LanguagePackFiles.PackKeys(RootDirectory);
        foreach (var files in Directory.GetFiles(LanguageDirectory, "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                     .GroupBy(Stem, StringComparer.OrdinalIgnoreCase))
        {
            var group = new LanguageGroup { Stem = files.Key, Files = files.ToList() };
            // Later files win: packs first, then the main file and personal files.
            foreach (string file in LanguagePackFiles.MergeOrder(group.Files, packKeys))
                foreach (var pair in ReadFile(file)) group.Entries[pair.Key] = pair.Value;
            group.DisplayName = group.Entries.TryGetValue(NameKey, out var name) ? name : "";
            groups.Add(group);
        }
        return groups;
    }

    private static string Stem(string path)
    {
        string stem = Path.GetFileNameWithoutExtension(path);
        int i = stem.IndexOf('_');
        return i > 0 ? stem.Substring(0, i) : stem;
    }

    private static bool SamePath(string a, string b) => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);

    private static bool TryParseUi(string value, out UiLang ui)
    {
        ui = value.Trim().ToLowerInvariant() switch
        {
            "zh-hans" or "zh-cn" => UiLang.ZhHans,
            "zh-hant" or "zh-tw" => UiLang.ZhHant,
            "en" => UiLang.En,
            _ => (UiLang)(-1),
        };
        return ui >= 0;
    }

    private static UiLang GameLanguage() => LocalizedText.CurrentLanguage switch
    {
        LocalizedText.Language.SimplifiedChinese => UiLang.ZhHans,
        LocalizedText.Language.TraditionalChinese => UiLang.ZhHant,
        _ => UiLang.En,
    };

    private static Dictionary<string, string> ReadFile(string path)
    {
        var entries = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path)) return entries;
        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
            if (line.TrimStart().StartsWith("#") || line.Trim().Length == 0) continue;
            int split = -1;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '\\') { i++; continue; }
                if (line[i] == '=') { split = i; break; }
            }
            if (split <= 0) continue;
            entries[Unescape(line.Substring(0, split)).Trim()] = Unescape(line.Substring(split + 1)).Trim();
        }
        return entries;
    }

    private static void WriteFile(string path, Dictionary<string, string> entries)
    {
        var sb = new StringBuilder("# ModConfig Enhance language file: one key=value a line.\n");
        foreach (var pair in entries) sb.Append(Escape(pair.Key)).Append('=').Append(Escape(pair.Value)).Append('\n');
        File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
    }

    /// <summary>A key or value in the language-file form (also used by the text export).</summary>
    internal static string Escape(string s) => s.Replace("\\", "\\\\").Replace("=", "\\=").Replace("\r", "").Replace("\n", "\\n");

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '\\' && i + 1 < s.Length) { i++; sb.Append(s[i] == 'n' ? '\n' : s[i]); }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
