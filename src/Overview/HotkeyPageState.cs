/*
 * Keeps the hotkey page's ignored conflicts and collapsed mods in one shared instance, stored as
 * JSON in hotkeys.json under Loc.RootDirectory. Current loads the file on first use and falls back
 * to an empty state when the file is missing or unreadable, and Save writes whatever Current
 * holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace ModConfigEnhance.Overview;

internal sealed class HotkeyPageState
{
    /// <summary>
    /// Stays null until Current is first read, so the file is read at most once while this instance
    /// lives.
    /// </summary>
    private static HotkeyPageState _current;

    public List<OverviewIgnoredHotkeyConflict> ignoredHotkeyConflicts = [];
    public List<string> collapsedHotkeyMods = [];

    private static string FilePath => Path.Combine(Loc.RootDirectory, "hotkeys.json");

    internal static HotkeyPageState Current
    {
        get
        {
            if (_current != null)
            {
                return _current;
            }
            try
            {
                if (File.Exists(FilePath))
                {
                    _current = JsonConvert.DeserializeObject<HotkeyPageState>(File.ReadAllText(FilePath));
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[快捷键] 读取 hotkeys.json 失败，按空状态处理：" + ex.Message);
            }
            // Covers all three failure cases: no file, a failed read, and a file that deserializes
            // to null.
            _current ??= new HotkeyPageState();
            // An older or hand-edited hotkeys.json may lack these fields.
            _current.ignoredHotkeyConflicts ??= [];
            _current.collapsedHotkeyMods ??= [];
            return _current;
        }
    }

    internal static void Save()
    {
        var temp = FilePath + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        // The new JSON is written to a sibling .tmp file first, so a failed write leaves the
        // existing hotkeys.json unchanged.
        File.WriteAllText(temp, JsonConvert.SerializeObject(Current, Formatting.Indented));
        if (File.Exists(FilePath))
        {
            // A null backup name means File.Replace keeps no copy of the old file.
            File.Replace(temp, FilePath, null);
        }
        else
        {
            File.Move(temp, FilePath);
        }
    }
}
