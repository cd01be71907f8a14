/*
 * Binds gamepad button combos to existing config entries and replays each entry's bound key while
 * its combo is held. Local bindings and pack preset files are loaded once, on first use, then
 * cleaned and indexed into the set of buttons that any combo holds. Each frame Tick checks the
 * current gamepad against every combo and collects the keyboard keys or gamepad button named by
 * each satisfied entry's value into _held or _pads, stamping the frames where they go down and up.
 * Harmony postfixes on Input.GetKey*, the ButtonControl press getters and InputAction queries
 * merge that state into the real results and hide a combo's main button from game actions.
 * _reentry lets the class read real button state without its own hooks changing the answer.
 */
namespace ModConfigEnhance;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;
using Object = UnityEngine.Object;

// 在已存在的配置项上绑定「手柄组合」。系统里有的键横跨 UnityEngine.Input 和新输入系统两个
// API，没有哪个点覆盖它所有读键的地方，所以这里自己维护一份「当前按住的键集合」，再把 Unity
// 的几个 Input / ButtonControl 读键点挂成去读这份集合。
internal static class GamepadCombos
{
    internal const int MaxButtons = 4;

    /// <summary>
    /// Matched inside Loc.RootDirectory, so a file such as gamepad-combos.pack-base.json is read as
    /// a preset file.
    /// </summary>
    private const string PackFilePattern = "gamepad-combos.pack-*.json";

    /// <summary>
    /// Set before any reading, so a failed load is not retried on later calls and the store stays
    /// as the catch left it.
    /// </summary>
    private static bool _loaded;

    /// <summary>
    /// Shape of both the local file and each pack file; cleared is left out of the JSON when it is
    /// null.
    /// </summary>
    private sealed class Store
    {
        public List<Item> items;

        // 被清除过的预设键：跟着本地库一起读写，否则下一轮预设又会被重新领取。
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<string> cleared;
    }

    [System.Serializable]
    internal sealed class Item
    {
        /// <summary>
        /// id names the binding slot; guid, section and key locate the config entry through
        /// Chainloader in Resolve.
        /// </summary>
        public string id = "";
        public string guid = "";
        public string section = "";
        public string key = "";

        // 旧版的修饰键字段：读入时并进 held，见 Clean。
        public string modifier;

        /// <summary>
        /// The main button, which ends the combo; held lists the buttons that must already be down.
        /// </summary>
        public string button = "";
        public List<string> held = [];

        [JsonIgnore]
        internal IReadOnlyList<string> Held => held;

        /// <summary>
        /// Identity of the combo itself: two items with the same held buttons and main button share
        /// it, which is what Dedupe and Set treat as a conflict.
        /// </summary>
        [JsonIgnore]
        internal string SetKey => GamepadComboRules.SetKey(held, button);
        /// <summary>
        /// Entry is filled lazily by Resolve; Resolved records that the lookup already ran, even if
        /// it found nothing.
        /// </summary>
        [JsonIgnore] internal ConfigEntryBase Entry;
        [JsonIgnore] internal bool Resolved;
        /// <summary>
        /// Keys caches KeysOf for the entry value stored in KeysFor, and is rebuilt by CachedKeys
        /// when that value changes.
        /// </summary>
        [JsonIgnore] internal List<KeyCode> Keys;
        [JsonIgnore] internal object KeysFor;

        // 整合包预设生效的项：从整合包自己的文件（而非本地库）读来、写回时跳过。
        [JsonIgnore] internal bool FromPack;
    }

    private static List<Item> _items = new();
    /// <summary>
    /// Union of every combo's held buttons, rebuilt by Reindex; TrackHeld times these buttons and
    /// Satisfied is handed the set.
    /// </summary>
    private static HashSet<string> _heldButtons = new(StringComparer.Ordinal);
    private static HashSet<string> _cleared = new(StringComparer.Ordinal);
    /// <summary>
    /// Every id seen in any pack file, applied or not; Clear uses it to decide whether a removal
    /// must be remembered in _cleared.
    /// </summary>
    private static HashSet<string> _packIds = new(StringComparer.Ordinal);
    private static string FilePath => Path.Combine(Loc.RootDirectory, "gamepad-combos.json");

    internal static IReadOnlyList<Item> Items
    {
        get { Load(); return _items; }
    }

    internal static Item For(string id)
    {
        Load();
        return _items.FirstOrDefault(i => i.id == id);
    }

    private static void Load()
    {
        if (_loaded) return;
        _loaded = true;
        try
        {
            if (File.Exists(FilePath))
            {
                Store store = JsonConvert.DeserializeObject<Store>(File.ReadAllText(FilePath));
                // A file that deserializes to null gives an empty list rather than failing.
                _items = store?.items ?? [];

                // 空白的清除名筛掉再建表。
                _cleared = new((store?.cleared ?? []).Where(c => !string.IsNullOrEmpty(c)), StringComparer.Ordinal);
            }
            // Runs even when the file is missing; in that case it only works on the empty list.
            Clean(_items);
            // Dedupe runs before packs are added, so it only collapses local items, keeping the
            // first of each combo.
            Dedupe();
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[手柄组合] 读取失败，按空清单处理：{e.Message}");
            // Only the items are reset here; _cleared keeps whatever was set before the exception.
            _items = [];

            // 坏档先截一份，别在下次保存时直接盖掉。
            try
            {
                // Overwrites any earlier .bad copy, so only the latest unreadable file is kept.
                if (File.Exists(FilePath)) File.Copy(FilePath, FilePath + ".bad", true);
            }
            catch { }
        }

        // Packs are read after the local store, so each preset check already sees the local items
        // and the _cleared list.
        LoadPackPresets();

        // Must follow the pack merge so preset combos' held buttons are tracked too.
        Reindex();
    }

    // 把旧的修饰键并进 held，再丢掉缺字段或不可用的项。
    private static void Clean(List<Item> items)
    {
        foreach (Item item in items)
        {
            if (item is null) continue;
            // The old modifier field is merged into held and then dropped, so the next Save writes
            // only held.
            item.held = GamepadComboRules.NormalizeHeld(item.held, item.modifier, item.button);
            item.modifier = null;
        }
        // Null items, items without a guid, items with a null section or key, and items the rules
        // reject for their id, button and held count are all removed.
        items.RemoveAll(i => i is null || string.IsNullOrEmpty(i.guid) || i.section is null
                                       || i.key is null || !GamepadComboRules.IsUsable(i.id, i.button, i.held.Count));
    }

    // ---- 整合包预设（手柄绑定跟着整合包走）----------------------------------------
    // 整合包可随包带一份 gamepad-combos.pack-*.json，格式与本地库一致。
    // 生效的项标上 FromPack，写回时跳过；玩家清除过的预设（清除名单）不再领取。
    // 预设文件按文件名序读。
    private static void LoadPackPresets()
    {
        // Reset on each call; if listing fails the early return leaves it empty, so Clear then
        // records no pack ids.
        _packIds = new(StringComparer.Ordinal);

        string[] files;

        try
        {
            files = Directory.Exists(Loc.RootDirectory)
                ? Directory.GetFiles(Loc.RootDirectory, PackFilePattern)
                : [];
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"[手柄组合] 整合包预设列举失败：{e.Message}");
            return;
        }

        // Case-insensitive name order, so pack-a.json is read before pack-B.json; later files see
        // items added by earlier ones.
        foreach (string file in files.OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                List<Item> items = JsonConvert.DeserializeObject<Store>(File.ReadAllText(file))?.items ?? [];
                // A failure anywhere in one file is logged and skips the rest of that file only.
                Clean(items);

                foreach (Item item in items)
                {
                    // Recorded before the check, so an id counts as a pack id even when its preset
                    // is not applied.
                    _packIds.Add(item.id);
                    if (GamepadComboRules.PackPresetApplies(item.id, item.SetKey,
                            _items.Select(i => (i.id, i.SetKey)), _cleared))
                    {
                        // Marks the item so Save leaves it out of the local file.
                        item.FromPack = true;
                        _items.Add(item);
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[手柄组合] 整合包预设读取失败（{Path.GetFileName(file)}）：{e.Message}");
            }
        }
    }

    private static void Dedupe()
    {
        HashSet<string> seen = new(StringComparer.Ordinal);
        // HashSet.Add returns false for a combo already seen, so every later item with that SetKey
        // is removed.
        _items.RemoveAll(i => !seen.Add(i.SetKey));
    }

    private static void Reindex()
    {
        // Rebuilt from scratch whenever the item list changes, via Load and Save.
        _heldButtons = new(_items.SelectMany(i => i.held), StringComparer.Ordinal);
    }

    // true：最近一次保存失败了。
    internal static bool LastSaveFailed { get; private set; }

    // 先落 .tmp 再换名，中途断掉也不会把旧文件写成半截。Replace 要求目标已存在，首次先 Move。
    private static void Save()
    {
        // Runs before writing, so the in-memory index follows the new items even if the write
        // fails.
        Reindex();

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));

            // 整合包预设（FromPack）不写进主文件；清除名单要写——没它，解除预设的键下一轮就被预设重领。
            Store store = new() { items = _items.Where(i => !i.FromPack).ToList(), cleared = _cleared.Count > 0 ? _cleared.OrderBy(c => c, StringComparer.Ordinal).ToList() : null };
            string temp = FilePath + ".tmp";
            // The temp file is rewritten in full on each save, replacing any leftover one.
            File.WriteAllText(temp, JsonConvert.SerializeObject(store, Formatting.Indented));

            // A null backup path means Replace keeps no copy of the old file.
            if (File.Exists(FilePath)) File.Replace(temp, FilePath, null);
            else File.Move(temp, FilePath);
            LastSaveFailed = false;
        }
        catch (Exception e)
        {
            LastSaveFailed = true;
            Plugin.Log.LogWarning($"[手柄组合] 保存失败：{e.Message}");
        }
    }

    // ---- 窗口写入口：同一组合已被别的键位占用时，返回被顶掉的那个 id ----------------
    internal static string? Set(string id, string guid, string section, string key, IEnumerable<string> held, string button)
    {
        Load();
        // Held drops the main button and duplicates, so held [leftShoulder, buttonSouth,
        // leftShoulder] with button buttonSouth becomes [leftShoulder].
        Item item = new()
        {
            id = id,
            guid = guid,
            section = section,
            key = key,
            button = button,
            held = held.Where(h => h != button).Distinct().ToList(),
        };

        // Read before the removal below, because that removal also deletes the displaced item;
        // null means nothing was displaced.
        string? replaced = _items.FirstOrDefault(i => i.SetKey == item.SetKey && i.id != id)?.id;
        // Removes this id's old binding and whoever owned the same combo, so each id and each
        // combo appears once.
        _items.RemoveAll(i => i.id == id || i.SetKey == item.SetKey);
        _items.Add(item);
        // Binding an id again lifts any earlier clear, so its preset check no longer treats it as
        // cleared.
        _cleared.Remove(id);
        Save();
        return replaced;
    }

    internal static void Clear(string id)
    {
        Load();

        // Pack-applied items are in _items too, so this also removes a preset for the current
        // session.
        bool removed = _items.RemoveAll(i => i.id == id) > 0;

        // 清掉整合包预设项，记下「别再领」，下轮就不复活。
        bool remembered = _packIds.Contains(id) && _cleared.Add(id);

        // Nothing is written when the id was neither bound nor newly remembered.
        if (removed || remembered)
        {
            Save();
        }
    }

    // ---- 配置项的值 → 要按下的键 ----------------------------------------------

    internal static List<KeyCode> KeysOf(ConfigEntryBase entry)
    {
        List<KeyCode> keys = [];
        try
        {
            Overview.OverviewHotkeyAdapter adapter = Overview.OverviewHotkeyAdapter.Create(entry);
            // Requires exactly three ':' parts: a device, the main key, then '+'-joined modifiers;
            // a null adapter gives "" and an empty list.
            string[] parts = (adapter?.Signature(entry.BoxedValue) ?? "").Split(':');
            // Only keyboard or mouse signatures produce keys; gamepad signatures return an empty
            // list here.
            if (parts.Length != 3 || parts[0] is not ("keyboard" or "mouse")) return keys;

            // Modifiers are added first and the main key last, e.g. "keyboard:F:LeftCtrl" yields
            // [LeftControl, F]; unknown names are dropped.
            foreach (string name in parts[2].Split(new[] { '+' }, StringSplitOptions.RemoveEmptyEntries))
            {
                KeyCode code = FromCanonical(name);
                if (code != KeyCode.None) keys.Add(code);
            }

            KeyCode main = FromCanonical(parts[1]);
            if (main != KeyCode.None) keys.Add(main);
        }
        catch { }
        return keys;
    }

    // 这个选项钉下的是不是手柄键。
    internal static bool NativeGamepad(ConfigEntryBase entry)
    {
        // Entries typed as GamepadButton count as gamepad without consulting the adapter.
        if (entry.SettingType == typeof(GamepadButton)) return true;

        // 当前值签名为空时退回默认值的签名。
        Overview.OverviewHotkeyAdapter? adapter = Overview.OverviewHotkeyAdapter.Create(entry);
        if (adapter is null) return false;
        string current = adapter.Signature(entry.BoxedValue);
        // An entry currently unbound is judged by its default binding.
        if (current.Length == 0) current = adapter.Signature(entry.DefaultValue);
        return current.StartsWith("gamepad", StringComparison.Ordinal);
    }

    // 手柄按钮名 → 选项里存的值：GamepadButton 型给枚举值，字符串型给「<Gamepad>/控件」路径。
    internal static object? NativeValue(ConfigEntryBase entry, string button)
    {
        try
        {
            if (entry.SettingType == typeof(GamepadButton))
            {
                // Maps names that do not match enum members by simple capitalization; others are
                // capitalized, e.g. "leftShoulder" becomes "LeftShoulder", then parsed
                // case-insensitively.
                string name = button switch
                {
                    "buttonSouth" => "South",
                    "buttonNorth" => "North",
                    "buttonEast" => "East",
                    "buttonWest" => "West",
                    "dpad/up" => "DpadUp",
                    "dpad/down" => "DpadDown",
                    "dpad/left" => "DpadLeft",
                    "dpad/right" => "DpadRight",
                    "leftStickPress" => "LeftStick",
                    "rightStickPress" => "RightStick",
                    _ => char.ToUpperInvariant(button[0]) + button[1..]
                };
                // A name that does not parse gives null instead of a wrong button.
                return System.Enum.TryParse(name, true, out GamepadButton value) ? value : null;
            }

            // String entries get a control path, e.g. buttonSouth becomes "<Gamepad>/buttonSouth";
            // any other setting type falls through to null.
            if (entry.SettingType == typeof(string)) return $"<Gamepad>/{button}";
        }
        catch { }
        // An empty button throws on button[0] and also ends here, returning null.
        return null;
    }

    // 手柄型选项的当前值 → 要替它按下的那颗手柄按钮。值可以是枚举名，也可以是「<Gamepad>/控件」路径。
    internal static ButtonControl NativeControl(ConfigEntryBase entry, Gamepad pad)
    {
        string value = Convert.ToString(entry.BoxedValue) ?? "";
        // Unbound values ("" or "None" in any case) mean there is no button to press.
        if (value.Length == 0 || value.Equals("None", StringComparison.OrdinalIgnoreCase)) return null;

        // Drops everything up to the first '/', so "<Gamepad>/dpad/up" becomes "dpad/up"; a value
        // without '/' is kept whole.
        string name = value.StartsWith("<", StringComparison.Ordinal) ? value.Substring(value.IndexOf('/') + 1) : value;
        if (name.Length == 0) return null;

        // Accepts face-button aliases and enum names; anything else has its first letter lowered,
        // e.g. "LeftShoulder" becomes "leftShoulder".
        name = name switch
        {
            "South" or "Cross" or "A" => "buttonSouth",
            "East" or "Circle" or "B" => "buttonEast",
            "West" or "Square" or "X" => "buttonWest",
            "North" or "Triangle" or "Y" => "buttonNorth",
            "Start" => "start",
            "Select" => "select",
            "DpadUp" => "dpad/up",
            "DpadDown" => "dpad/down",
            "DpadLeft" => "dpad/left",
            "DpadRight" => "dpad/right",
            "LeftStick" => "leftStickPress",
            "RightStick" => "rightStickPress",
            _ => char.ToLowerInvariant(name[0]) + name[1..]
        };
        // Names Control does not know return null, which callers treat as no button.
        return Control(pad, name);
    }

    // 按住一个组合的主键时，它在游戏动作里是否该被遮掉。
    internal static bool ComboButtonHeld(ButtonControl control)
    {
        Gamepad pad = Gamepad.current;
        // Masking applies only to the current pad, only with combos present, and only in game.
        if (pad is null || control.device != pad || _items.Count == 0 || !InGame()) return false;
        foreach (Item item in _items)
        {
            // A combo with no held buttons is skipped, so a single-button binding never masks its
            // button.
            if (item.held.Count == 0 || Control(pad, item.button) != control || !Satisfied(pad, item)) continue;
            // The rules get the held list, the frame the main button went down (null if untracked)
            // and a lookup of when each held button went down.
            if (GamepadComboRules.MaskLastButton(item.held,
                _pressedAt.TryGetValue(item, out int at) ? at : null,
                n => _heldSince.TryGetValue(n, out int f) ? f : null))
            {
                return true;
            }
        }
        return false;
    }

    private static KeyCode FromCanonical(string canonical)
    {
        // "mouse1" becomes KeyCode.Mouse1 by offset from Mouse0; a bare "mouse" fails the parse
        // and falls through.
        if (canonical.StartsWith("mouse", StringComparison.Ordinal) && int.TryParse(canonical[5..], out int mouseIndex))
            return KeyCode.Mouse0 + mouseIndex;
        // New input system Key names are tried first and converted, then KeyCode names directly.
        if (Enum.TryParse(canonical, true, out Key key) && key != Key.None) return ToKeyCode(key);
        return Enum.TryParse(canonical, true, out KeyCode code) ? code : KeyCode.None;
    }

    // 首次需要时才按 guid / section / key 找到对应的配置项，结果缓存在 item 上。
    private static ConfigEntryBase Resolve(Item item)
    {
        if (item.Resolved) return item.Entry;

        // Set before the search, so an entry that is not found stays null and is not searched for
        // again.
        item.Resolved = true;
        if (Chainloader.PluginInfos.TryGetValue(item.guid, out PluginInfo info) && info.Instance != null)
        {
            foreach (KeyValuePair<ConfigDefinition, ConfigEntryBase> pair in info.Instance.Config)
            {
                if (pair.Key.Section == item.section && pair.Key.Key == item.key)
                {
                    item.Entry = pair.Value;
                    break;
                }
            }
        }
        return item.Entry;
    }

    // ---- 显示名 ---------------------------------------
    internal static string ButtonName(string button)
        => button.Length == 0 ? Loc.T("None", "无", "無") : KeyChips.GamepadName(button);

    // 按住的键在前，主键在最后。
    internal static IEnumerable<string> ButtonsOf(Item item) => item.held.Append(item.button);

    /// <summary>
    /// Buttons are joined with " + " in ButtonsOf order, held first, main last.
    /// </summary>
    internal static string Label(Item item) => string.Join(" + ", ButtonsOf(item).Select(ButtonName));

    // ---- 手柄按钮 ------------------------------------------
    internal static readonly string[] Buttons = GamepadComboRules.Buttons;

    /// <summary>
    /// Unknown names return null; every caller checks for null before use.
    /// </summary>
    internal static ButtonControl Control(Gamepad pad, string button) => button switch
    {
        "buttonSouth" => pad.buttonSouth,
        "buttonEast" => pad.buttonEast,
        "buttonWest" => pad.buttonWest,
        "buttonNorth" => pad.buttonNorth,
        "leftShoulder" => pad.leftShoulder,
        "rightShoulder" => pad.rightShoulder,
        "rightTrigger" => pad.rightTrigger,
        "leftTrigger" => pad.leftTrigger,
        "dpad/up" => pad.dpad.up,
        "dpad/down" => pad.dpad.down,
        "dpad/left" => pad.dpad.left,
        "dpad/right" => pad.dpad.right,
        "leftStickPress" => pad.leftStickButton,
        "rightStickPress" => pad.rightStickButton,
        "start" => pad.startButton,
        "select" => pad.selectButton,
        _ => null
    };

    // ---- 维护「当前按住的键」 -------------------------------------------------

    private static readonly Dictionary<KeyCode, int> _downFrame = new();
    private static readonly Dictionary<KeyCode, int> _upFrame = new();
    /// <summary>
    /// Keys synthesized on the last Tick; _nowHeld is the scratch set built during the next Tick
    /// before they are compared.
    /// </summary>
    private static readonly HashSet<KeyCode> _held = [];
    private static readonly HashSet<KeyCode> _nowHeld = [];
    /// <summary>
    /// Gamepad buttons pressed on behalf of gamepad-bound entries, with the same current/next
    /// pairing and frame stamps as the keys.
    /// </summary>
    private static readonly HashSet<ButtonControl> _pads = [];
    private static readonly HashSet<ButtonControl> _nowPads = [];
    private static readonly Dictionary<ButtonControl, int> _padDown = new();
    private static readonly Dictionary<ButtonControl, int> _padUp = new();
    /// <summary>
    /// Frame on which each combo's main button was first seen pressed; removed once it is released.
    /// </summary>
    private static readonly Dictionary<Item, int> _pressedAt = new();
    /// <summary>
    /// Memo for ToKeyCode, including keys that map to None.
    /// </summary>
    private static readonly Dictionary<Key, KeyCode> _keyMap = new();
    private static int _frame = -1;
    private static int _typingFrame = -1;
    private static bool _typing;
    private static bool _warned;
    /// <summary>
    /// While above zero, every patched getter returns the real result unchanged.
    /// </summary>
    private static int _reentry;   // 我们自己在问状态时（IsPressed 里的 GetKey），别让补丁把自己算进去
    private static bool _installed;

    // 组合里被按住的手柄键 → 从哪一帧开始按住。
    private static readonly Dictionary<string, int> _heldSince = new(StringComparer.Ordinal);

    internal static bool Held(KeyCode code) { Tick(); return _held.Contains(code); }
    internal static bool Down(KeyCode code) { Tick(); return _downFrame.TryGetValue(code, out int f) && f == Time.frameCount; }
    internal static bool Up(KeyCode code) { Tick(); return _upFrame.TryGetValue(code, out int f) && f == Time.frameCount; }

    // 每帧至多算一次。
    internal static void Tick()
    {
        // Later calls in the same frame reuse the state built by the first one.
        if (_frame == Time.frameCount) return;
        _frame = Time.frameCount;
        Load();

        // With no combos and nothing still held there is nothing to release, so the pad is not
        // read.
        if (_items.Count == 0 && _held.Count == 0 && _pads.Count == 0) return;

        try
        {
            Gamepad pad = Gamepad.current;
            _nowHeld.Clear();
            _nowPads.Clear();

            // 没有手柄就等同于一个都没按住。
            if (pad is not null) TrackHeld(pad);

            // 玩家正忙着敲字（含按键重绑定）时一律当没按；只在游戏里生效，回到菜单即清零。
            if (pad is not null && !Typing() && _items.Count > 0 && InGame())
            {
                foreach (Item item in _items)
                {
                    try
                    {
                        ButtonControl control = Control(pad, item.button);
                        if (control is null || !Pressed(control))
                        {
                            // Releasing the main button resets its timing, so the next press
                            // starts a fresh count.
                            _pressedAt.Remove(item);
                            continue;
                        }
                        // Only the first pressed frame is kept, and it is kept even while the held
                        // buttons are not yet satisfied.
                        if (!_pressedAt.ContainsKey(item)) _pressedAt[item] = Time.frameCount;
                        if (!Satisfied(pad, item)) continue;

                        ConfigEntryBase entry = Resolve(item);
                        if (entry is null) continue;

                        // 手柄键位的选项替它按手柄按钮，其它的替它按键盘键。
                        if (NativeGamepad(entry))
                        {
                            // The pressed control is the entry's own gamepad button, so the game
                            // sees that button held.
                            if (NativeControl(entry, pad) is { } native)
                                _nowPads.Add(native);
                        }
                        else
                        {
                            foreach (KeyCode code in CachedKeys(item, entry)) _nowHeld.Add(code);
                        }
                    }
                    catch (Exception e)
                    {
                        // One broken item is skipped without stopping the others.
                        WarnOnce($"[手柄组合] 「{item.guid} / {item.key}」更新失败：{e.Message}");
                    }
                }
            }

            // A key new this frame gets a down stamp; one missing from the new set gets an up
            // stamp. Held over frames 100 to 102, F gets down=100 and up=103.
            foreach (KeyCode code in _nowHeld)
                if (!_held.Contains(code)) _downFrame[code] = Time.frameCount;
            foreach (KeyCode code in _held)
                if (!_nowHeld.Contains(code)) _upFrame[code] = Time.frameCount;

            // The new set replaces the old one only after both stamp passes, since they compare
            // the two.
            _held.Clear();
            foreach (KeyCode code in _nowHeld) _held.Add(code);

            // Same down and up diff for the synthesized gamepad buttons.
            foreach (ButtonControl control in _nowPads)
                if (!_pads.Contains(control)) _padDown[control] = Time.frameCount;
            foreach (ButtonControl control in _pads)
                if (!_nowPads.Contains(control)) _padUp[control] = Time.frameCount;

            _pads.Clear();
            foreach (ButtonControl control in _nowPads) _pads.Add(control);
        }
        catch (Exception e)
        {
            // 报错只提醒一次，而不是每帧提醒。
            WarnOnce($"[手柄组合] 更新失败：{e.Message}");
            // Only the key set is emptied here; the gamepad sets keep their last state.
            _held.Clear();
        }
    }

    private static bool Satisfied(Gamepad pad, Item item)
    {
        // Each button is checked with Pressed, so the real state is read, not state synthesized by
        // this class.
        return GamepadComboRules.Satisfied(item.held, item.button, _heldButtons,
            name => Control(pad, name) is { } control && Pressed(control));
    }

    // 读手柄按钮的真实状态：期间 _reentry 挡住我们自己的补丁。
    private static bool Pressed(ButtonControl control)
    {
        // The counter brackets the read so the patched isPressed getter returns the unmodified
        // value.
        _reentry++;
        try { return control.isPressed; }
        finally { _reentry--; }
    }

    private static void WarnOnce(string message)
    {
        if (_warned) return;
        _warned = true;
        Plugin.Log.LogWarning(message);
    }

    private static List<KeyCode> CachedKeys(Item item, ConfigEntryBase entry)
    {
        object current = entry.BoxedValue;
        // Boxed values are compared with Equals, so rebinding the entry rebuilds the key list on
        // the next frame.
        if (item.Keys is null || !Equals(item.KeysFor, current))
        {
            item.Keys = KeysOf(entry);
            item.KeysFor = current;
        }
        return item.Keys;
    }

    // 玩家正忙着敲字（含按键重绑定）时全部组合当没按；输入框焦点每帧只查一次。
    private static bool Typing()
    {
        // An active guard returns true without the per-frame focus query.
        if (TypingGuard.Active) return true;
        if (_typingFrame != Time.frameCount)
        {
            _typingFrame = Time.frameCount;
            _typing = TypingGuard.FieldFocusedNow();
        }
        return _typing;
    }

    // 玩家是否在一局游戏里（且没开暂停菜单）：组合只在这时生效。
    private static bool InGame()
    {
        // If either game object throws, combos are treated as out of game.
        try { return Character.localCharacter != null && !GUIManager.InPauseMenu; }
        catch { return false; }
    }

    // 新输入系统的 Key → 旧 KeyCode。
    internal static KeyCode ToKeyCode(Key key)
    {
        if (_keyMap.TryGetValue(key, out KeyCode mapped)) return mapped;
        string name = key.ToString();
        // "Digit1" becomes "Alpha1", "Numpad5" becomes "Keypad5" and "NumpadEnter" becomes
        // "KeypadEnter".
        if (name.StartsWith("Digit", StringComparison.Ordinal)) name = "Alpha" + name[5..];
        else if (name.StartsWith("Numpad", StringComparison.Ordinal))
            name = name == "NumpadEnter" ? "KeypadEnter" : "Keypad" + name[6..];
        // Renames the remaining names that differ between the two enums; the rest are parsed
        // case-insensitively as they are.
        name = name switch
        {
            "Enter" => "Return",
            "LeftCtrl" => "LeftControl",
            "RightCtrl" => "RightControl",
            "LeftMeta" => "LeftCommand",
            "RightMeta" => "RightCommand",
            "Backquote" => "BackQuote",
            _ => name
        };
        mapped = Enum.TryParse(name, true, out KeyCode code) ? code : KeyCode.None;
        _keyMap[key] = mapped;
        return mapped;
    }

    // ---- 把读键点挂成去读上面这份集合 ------------------------------------------

    internal static void Install(Harmony harmony)
    {
        // A second call does nothing, so hooks are not stacked.
        if (_installed) return;
        _installed = true;

        // The hooks read _items.Count without loading, so the store is loaded before they go in.
        Load();

        int count = 0;

        foreach ((string name, string target) in new[] { ("GetKey", "LegacyHeld"), ("GetKeyDown", "LegacyDown"), ("GetKeyUp", "LegacyUp") })
        {
            MethodInfo method = AccessTools.Method(typeof(Input), name, [typeof(KeyCode)]);
            // Methods with no IL body are skipped, as are those not found.
            if (method is null || method.GetMethodBody() is null) continue;
            try
            {
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(GamepadCombos), target));
                count++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[手柄组合] Input.{name} 挂不上：{e.Message}");
            }
        }

        foreach ((string name, string target) in new[] { ("isPressed", "ButtonHeld"), ("wasPressedThisFrame", "ButtonDown"), ("wasReleasedThisFrame", "ButtonUp") })
        {
            MethodInfo getter = AccessTools.PropertyGetter(typeof(ButtonControl), name);
            if (getter is null || getter.GetMethodBody() is null) continue;
            try
            {
                harmony.Patch(getter, postfix: new HarmonyMethod(typeof(GamepadCombos), target));
                count++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[手柄组合] ButtonControl.{name} 挂不上：{e.Message}");
            }
        }

        // 游戏动作（InputAction）这一侧：组合的主键按下时，别让它同时触发游戏原本的动作。
        foreach (string name in new[] { "WasPressedThisFrame", "IsPressed", "WasPerformedThisFrame" })
        {
            MethodInfo method = AccessTools.Method(typeof(InputAction), name, Type.EmptyTypes);
            if (method is null || method.GetMethodBody() is null) continue;
            try
            {
                harmony.Patch(method, postfix: new HarmonyMethod(typeof(GamepadCombos), nameof(ActionMask)));
                count++;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning($"[手柄组合] InputAction.{name} 挂不上：{e.Message}");
            }
        }

        // Nine is three Input methods, three ButtonControl getters and three InputAction methods.
        Plugin.Log.LogInfo($"[手柄组合] 已挂载 {count}/9 个读键点。");
    }

    // 记下组合里每颗手柄键从哪一帧开始按住，松开就移除。
    private static void TrackHeld(Gamepad pad)
    {
        // Buttons that are pressed keep their first frame; a released or unknown button loses its
        // entry.
        foreach (string button in _heldButtons)
        {
            ButtonControl control = Control(pad, button);
            bool pressed = control is not null && Pressed(control);
            if (pressed && !_heldSince.ContainsKey(button)) _heldSince[button] = Time.frameCount;
            else if (!pressed) _heldSince.Remove(button);
        }
    }

    private static void LegacyHeld(KeyCode key, ref bool __result)
    {
        // Skipped during this class's own reads and when there are no combos.
        if (_reentry != 0 || _items.Count == 0) return;
        try
        {
            // A synthesized key turns false into true; a real press is never turned off here.
            if (!__result && Held(key))
            {
                __result = true;
            }
            else if (__result && key >= KeyCode.JoystickButton0 && key <= KeyCode.Joystick8Button19 && _held.Count > 0)
            {
                // 组合正在生效时，旧 API 的手柄按钮读作没按下。
                __result = false;
            }
        }
        catch { }
    }

    private static void LegacyDown(KeyCode key, ref bool __result)
    {
        // Only turns false into true on the frame a synthesized key goes down; the Up hook does
        // the same for release.
        if (__result || _reentry != 0 || _items.Count == 0) return;
        try { if (Down(key)) __result = true; } catch { }
    }

    private static void LegacyUp(KeyCode key, ref bool __result)
    {
        if (__result || _reentry != 0 || _items.Count == 0) return;
        try { if (Up(key)) __result = true; } catch { }
    }

    /// <summary>
    /// Kind 0 answers held, 1 pressed this frame, 2 released this frame.
    /// </summary>
    private static void ButtonHeld(ButtonControl __instance, ref bool __result) => Button(__instance, ref __result, 0);
    private static void ButtonDown(ButtonControl __instance, ref bool __result) => Button(__instance, ref __result, 1);
    private static void ButtonUp(ButtonControl __instance, ref bool __result) => Button(__instance, ref __result, 2);

    private static void ActionMask(InputAction __instance, ref bool __result)
    {
        // Only a true result can be masked; nothing is masked while typing.
        if (!__result || _reentry > 0 || _items.Count == 0 || Typing()) return;
        // Keeps the ButtonControl hooks from altering the reads ComboButtonHeld makes on the
        // action's control.
        _reentry++;
        try
        {
            if (__instance.activeControl is ButtonControl { } control && ComboButtonHeld(control))
                __result = false;
        }
        finally { _reentry--; }
    }

    private static void Button(ButtonControl control, ref bool result, int kind)
    {
        // The counter is raised before Held or Tick runs, so their reads of real controls bypass
        // this hook.
        if (_reentry > 0 || _items.Count == 0) return;
        _reentry++;
        try
        {
            if (control is KeyControl { } key && control.device is Keyboard)
            {
                // Skipped unless a synthesized key is held or has an up stamp; a real true result
                // is left alone.
                if (!result && _held.Count + _upFrame.Count > 0)
                {
                    KeyCode code = ToKeyCode(key.keyCode);
                    if (code == KeyCode.None) return;
                    result = kind switch
                    {
                        1 => Down(code),
                        2 => Up(code),
                        _ => Held(code)
                    };
                }
            }

            else if (!result && control.device is Gamepad)
            {
                if (_pads.Count > 0 || _padUp.Count > 0)
                {
                    // Refreshes the pad sets in case this getter runs before anything else has
                    // ticked this frame.
                    Tick();
                    result = kind switch
                    {
                        1 => _padDown.TryGetValue(control, out int f) && f == Time.frameCount,
                        2 => _padUp.TryGetValue(control, out int f) && f == Time.frameCount,
                        _ => _pads.Contains(control)
                    };
                }
            }
        }
        catch { }
        finally { _reentry--; }
    }
}
