/*
 * Turns binding strings into short key labels and lays them out as a row of chips in Unity UI.
 * Describe turns raw binding text (Input System paths, KeyCode names, gamepad paths) into a label
 * and a gamepad flag. Build takes a list of those pairs and draws each one as the game's own glyph
 * found by OfficialIcon, as a dash-outlined muted label, or as a light rounded chip whose text
 * comes from LocalName. OfficialIcon maps the short labels back to input paths, so the label
 * spellings from Describe and GamepadName must stay in step with its tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;

namespace ModConfigEnhance;

/// <summary>
/// Stateless helpers whose only shared data are the read-only colours below, so no call order is
/// needed between the methods.
/// </summary>
internal static class KeyChips
    {

        /// <summary>
        /// Bright and Dim share one warm off-white; Dim keeps only 42% alpha, and Build gives it to
        /// the "+" separators.
        /// </summary>
        internal static readonly Color Bright = new(0.92f, 0.89f, 0.80f, 1f);
        internal static readonly Color Dim = new(0.92f, 0.89f, 0.80f, 0.42f);
        /// <summary>
        /// Dark text colour of the rounded chips; FaceInk returns it for every label other than A,
        /// B, X and Y.
        /// </summary>
        private static readonly Color Ink = new(0.12f, 0.13f, 0.15f, 1f);

        /// <summary>A dashed outline with a transparent middle.</summary>
        private sealed class DashedOutline : MaskableGraphic
        {
            /// <summary>
            /// Rebuilds the mesh whenever Unity UI marks the graphic dirty: straight edges become
            /// runs of short dash quads, and each corner becomes a solid quarter ring, all in the
            /// graphic's colour.
            /// </summary>
            protected override void OnPopulateMesh(VertexHelper mesh)
            {
                mesh.Clear();
                var r = rectTransform.rect;
                // Insets one unit from every side so the 1.5-wide stroke stays inside the rect.
                float left = r.xMin + 1f, right = r.xMax - 1f, bottom = r.yMin + 1f, top = r.yMax - 1f;
                const float stroke = 1.5f, dash = 4f, gap = 3f;
                // The corner radius is 4, or half the inset height for short chips, so the two
                // corner arcs of a side never overlap; for example, an inset height of 6 gives
                // radius 3.
                var arc = Mathf.Min(4f, (top - bottom) * 0.5f);

                // Appends four vertices and two triangles that share the first vertex, so callers
                // must pass the corners in order around the quad.
                void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
                {
                    var i = mesh.currentVertCount;
                    mesh.AddVert(a, color, Vector2.zero);
                    mesh.AddVert(b, color, Vector2.zero);
                    mesh.AddVert(c, color, Vector2.zero);
                    mesh.AddVert(d, color, Vector2.zero);
                    mesh.AddTriangle(i, i + 1, i + 2);
                    mesh.AddTriangle(i, i + 2, i + 3);
                }

                void Horizontal(float y, float from, float to)
                {
                    // A dash starts every dash + gap = 7 units and the last one is clipped at to;
                    // for example, from 5 to 35 draws 5–9, 12–16, 19–23, 26–30 and 33–35.
                    for (var x = from; x < to; x += dash + gap)
                    {
                        var x2 = Mathf.Min(to, x + dash);
                        Quad(new Vector2(x, y), new Vector2(x2, y), new Vector2(x2, y + stroke), new Vector2(x, y + stroke));
                    }
                }
                void Vertical(float x, float from, float to)
                {
                    for (var y = from; y < to; y += dash + gap)
                    {
                        var y2 = Mathf.Min(to, y + dash);
                        Quad(new Vector2(x, y), new Vector2(x + stroke, y), new Vector2(x + stroke, y2), new Vector2(x, y2));
                    }
                }

                // Straight edges stop short of each corner by the radius, and the top and right
                // edges are shifted in by the stroke so every line falls inside the inset
                // rectangle.
                Horizontal(bottom, left + arc, right - arc);
                Horizontal(top - stroke, left + arc, right - arc);
                Vertical(left, bottom + arc, top - arc);
                Vertical(right - stroke, bottom + arc, top - arc);

                // the four corner arcs
                for (var corner = 0; corner < 4; corner++)
                {
                    // Corner 0 is top-right, 1 top-left, 2 bottom-left and 3 bottom-right,
                    // matching the angle ranges 0–90°, 90–180°, 180–270° and 270–360° used below.
                    var centre = new Vector2(corner == 0 || corner == 3 ? right - arc : left + arc,
                                             corner < 2 ? top - arc : bottom + arc);
                    for (var step = 0; step < 4; step++)
                    {
                        // Each quarter circle is split into four 22.5° steps, and each step is a
                        // quad between the outer radius and the radius minus the stroke.
                        var a0 = (corner * 90 + step * 22.5f) * Mathf.Deg2Rad;
                        var a1 = (corner * 90 + (step + 1) * 22.5f) * Mathf.Deg2Rad;
                        var u0 = new Vector2(Mathf.Cos(a0), Mathf.Sin(a0));
                        var u1 = new Vector2(Mathf.Cos(a1), Mathf.Sin(a1));
                        Quad(centre + u0 * arc, centre + u1 * arc, centre + u1 * (arc - stroke), centre + u0 * (arc - stroke));
                    }
                }
            }
        }

        /// <summary>A face button's printed colour; every other key uses the dark ink.</summary>
        private static Color FaceInk(string label) => label switch
        {
            "A" => new Color(0.22f, 0.50f, 0.18f),
            "B" => new Color(0.66f, 0.18f, 0.16f),
            "X" => new Color(0.16f, 0.36f, 0.66f),
            "Y" => new Color(0.62f, 0.48f, 0.06f),
            _ => Ink,
        };

        /// <summary>The short label of a gamepad control, from its path or name.</summary>
        internal static string GamepadName(string control)
        {
            // Keeps only the text after the last '>' and drops leading slashes, so
            // "<Gamepad>/buttonSouth" becomes "buttonSouth" and "<Gamepad>/dpad/up" becomes
            // "dpad/up"; a bare name such as "South" passes through.
            var name = control;
            var end = name.LastIndexOf('>');
            if (end >= 0) name = name.Substring(end + 1).TrimStart('/');
            // Lower-casing and removing spaces lets paths, GamepadButton names and spaced names
            // such as "Left Shoulder" match one table.
            name = name.ToLowerInvariant().Replace(" ", "");
            // For example, "buttonsouth", "cross" and "a" all give "A". A name not in the table
            // returns the original control argument unchanged, with any path prefix still on it.
            return name switch
            {
                "buttonsouth" or "south" or "cross" or "a" => "A",
                "buttoneast" or "east" or "circle" or "b" => "B",
                "buttonwest" or "west" or "square" or "x" => "X",
                "buttonnorth" or "north" or "triangle" or "y" => "Y",
                "leftshoulder" => "LB",
                "rightshoulder" => "RB",
                "lefttrigger" => "LT",
                "righttrigger" => "RT",
                "leftstickpress" or "leftstick" => "LS",
                "rightstick" or "rightstickpress" => "RS",
                "start" => "Start",
                "select" => "Back",
                "dpadup" or "dpad/up" => "↑",
                "dpaddown" or "dpad/down" => "↓",
                "dpadleft" or "dpad/left" => "←",
                "dpad/right" or "dpadright" => "→",
                _ => control,
            };
        }

        /// <summary>A raw binding as a chip label, and whether it is a gamepad control.</summary>
        internal static (string label, bool gamepad) Describe(string raw)
        {
            // Empty or whitespace-only input yields an empty, non-gamepad label.
            var key = raw.Trim();
            if (key.Length == 0) return ("", false);
            // Paths of the three named gamepad layouts go straight to GamepadName and are flagged
            // as gamepad; the prefix test ignores case.
            if (key.StartsWith("<Gamepad>", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("<XInputController>", StringComparison.OrdinalIgnoreCase)
                || key.StartsWith("<DualShockGamepad>", StringComparison.OrdinalIgnoreCase))
                return (GamepadName(key), true);

            if (key.StartsWith("<Keyboard>/", StringComparison.OrdinalIgnoreCase))
            {
                // Removes the 11-character "<Keyboard>/" prefix so the rest is handled like a
                // KeyCode name; for example, "<Keyboard>/leftCtrl" → "leftCtrl" → "LCtrl".
                key = key.Substring(11);
            }
            else if (key.StartsWith("<Mouse>/", StringComparison.OrdinalIgnoreCase))
            {
                var button = key.Substring(8);
                // The three main mouse buttons become KeyCode-style names so the shared table
                // below turns them into "LMB", "RMB" and "MMB". This match is case-sensitive, and
                // other buttons keep their Input System name.
                key = button switch
                {
                    "leftButton" => "Mouse0",
                    "rightButton" => "Mouse1",
                    "middleButton" => "Mouse2",
                    _ => button,
                };
            }

            // A bare name counts as a gamepad control only if GamepadButton knows it and KeyCode
            // does not. So "South" becomes "A", but "A" itself parses as a KeyCode and stays a
            // keyboard key.
            if (Enum.TryParse<GamepadButton>(key, true, out _) && !Enum.TryParse<KeyCode>(key, true, out _))
                return (GamepadName(key), true);
            // Legacy joystick KeyCodes are flagged as gamepad with "Joystick" replaced; for
            // example, "Joystick1Button0" → "Pad 1Button0".
            if (key.StartsWith("Joystick", StringComparison.OrdinalIgnoreCase))
                return (key.Replace("Joystick", "Pad "), true);

            var name = key;
            // Six-character digit names lose their prefix: KeyCode "Alpha7" (case-sensitive) and
            // Input System "digit7" (any case) both give "7".
            if (name.StartsWith("Alpha", StringComparison.Ordinal) && name.Length == 6) name = name.Substring(5);
            else if (name.StartsWith("digit", StringComparison.OrdinalIgnoreCase) && name.Length == 6) name = name.Substring(5);

            // KeyCode and Input System spellings of modifiers, Enter, Esc, arrows and the main
            // mouse buttons map to one short label. Any other name keeps its text with the first
            // letter capitalised ("f5" → "F5", "tab" → "Tab"), and a single character is
            // upper-cased ("q" → "Q").
            name = name switch
            {
                "LeftControl" or "leftCtrl" => "LCtrl",
                "RightControl" or "rightCtrl" => "RCtrl",
                "LeftShift" or "leftShift" => "LShift",
                "RightShift" or "rightShift" => "RShift",
                "LeftAlt" or "leftAlt" => "LAlt",
                "RightAlt" or "rightAlt" => "RAlt",
                "Return" or "enter" => "Enter",
                "Escape" or "escape" => "Esc",
                "BackQuote" or "backquote" => "`",
                "Space" or "space" => "Space",
                "UpArrow" or "upArrow" => "↑",
                "DownArrow" or "downArrow" => "↓",
                "LeftArrow" or "leftArrow" => "←",
                "RightArrow" or "rightArrow" => "→",
                "Mouse0" => "LMB",
                "Mouse1" => "RMB",
                "Mouse2" => "MMB",
                _ => name.Length != 1 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name.ToUpperInvariant(),
            };
            return (name, false);
        }

        /// <summary>
        /// Gives a label the game's main base font from FontFallbackSwapper when that instance and
        /// its font exist, otherwise the font passed in. It then clears any outline before
        /// Overview.MceTextWeight.Apply runs.
        /// </summary>
        private static void SetRegular(TextMeshProUGUI text, TMP_FontAsset fallback, string label)
        {
            var regular = FontFallbackSwapper.instance != null && FontFallbackSwapper.instance.mainBaseFont != null
                ? FontFallbackSwapper.instance.mainBaseFont : fallback;
            // Font and material are set together so the shared material matches the chosen font;
            // if neither font is available, the text keeps its current font.
            if (regular != null) { text.font = regular; text.fontSharedMaterial = regular.material; }
            text.outlineWidth = 0;
            Overview.MceTextWeight.Apply(text);
        }

        /// <summary>
        ///  The game's own glyph for this key, looked up from its input path in the
        ///  game's input sprite data.
        /// </summary>
        internal static bool OfficialIcon(string label, bool gamepad, out string tag, out TMP_SpriteAsset sheet)
        {
            // The outs start empty, so every false return leaves tag "" and sheet null. Any
            // exception from the lookups also yields false, and Build then draws a chip instead.
            tag = ""; sheet = null;
            try
            {
                // If the sprite data asset isn't available, no glyph is offered.
                var data = Zorro.Core.SingletonAsset<InputSpriteData>.Instance;
                if (data == null) return false;
                if (gamepad)
                {
                    // Reverses GamepadName, turning each short label back into a control name
                    // under "<Gamepad>/" ("A" → "<Gamepad>/buttonSouth"). Labels with no entry,
                    // such as "Pad 1Button0", get no glyph.
                    var slot = label switch
                    {
                        "A" => "buttonSouth", "B" => "buttonEast", "X" => "buttonWest", "Y" => "buttonNorth",
                        "LB" => "leftShoulder", "RB" => "rightShoulder",
                        "LT" => "leftTrigger", "RT" => "rightTrigger",
                        "LS" => "leftStickPress", "RS" => "rightStickPress",
                        "Start" => "start", "Back" => "select",
                        "↑" => "up", "↓" => "down", "←" => "left", "→" => "right",
                        _ => null,
                    };
                    if (slot == null) return false;
                    var path = "<Gamepad>/" + slot;
                    // the sprite sheet of the pad kind in use
                    var padTag = data.GetSpriteTagFromInputPathGamepad(path);
                    sheet = GamepadIntent.SpriteSet(data);
                    // Both a tag and a sprite sheet are required; otherwise the caller falls back
                    // to a drawn chip.
                    if (string.IsNullOrEmpty(padTag) || sheet == null) return false;
                    tag = padTag; return true;
                }
                // Reverses Describe for keyboard and mouse labels. Listed labels map to fixed
                // paths, and "Keypad5" becomes "<Keyboard>/numpad5". Any other label has its first
                // letter lowered ("F5" → "<Keyboard>/f5", "Tab" → "<Keyboard>/tab"), and an empty
                // label maps to nothing.
                var bind = label switch
                {
                    "LCtrl" => "<Keyboard>/leftCtrl", "RCtrl" => "<Keyboard>/rightCtrl",
                    "LShift" => "<Keyboard>/leftShift", "RShift" => "<Keyboard>/rightShift",
                    "LAlt" => "<Keyboard>/leftAlt", "RAlt" => "<Keyboard>/rightAlt",
                    "Enter" => "<Keyboard>/enter", "Esc" => "<Keyboard>/esc", "Space" => "<Keyboard>/space",
                    "LMB" => "<Mouse>/leftButton", "RMB" => "<Mouse>/rightButton", "MMB" => "<Mouse>/middleButton",
                    "`" => "<Keyboard>/backquote",
                    "↑" => "<Keyboard>/upArrow", "↓" => "<Keyboard>/downArrow",
                    "←" => "<Keyboard>/leftArrow", "→" => "<Keyboard>/rightArrow",
                    _ when label.StartsWith("Keypad", StringComparison.Ordinal) && label.Length > 6 =>
                        "<Keyboard>/numpad" + label.Substring(6),
                    _ when label.Length > 0 => "<Keyboard>/" + char.ToLowerInvariant(label[0]) + label.Substring(1),
                    _ => "",
                };
                if (bind.Length == 0) return false;
                var keyTag = data.GetSpriteTagFromInputPathKeyboard(bind);
                // keys the sheet lacks resolve to a blank or placeholder tag and fall back
                // to their written name
                if (string.IsNullOrEmpty(keyTag) || keyTag == "<sprite=124 tint=1>" || data.keyboardSprites == null) return false;
                // Keyboard and mouse glyphs both come from the single keyboardSprites sheet.
                tag = keyTag; sheet = data.keyboardSprites;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>How a bound key reads in the game language.</summary>
        internal static string LocalName(string key)
        {
            // k keeps the original spelling for the fallback, while l is the lower-cased,
            // space-free form used for matching.
            var k = key.Trim();
            var l = k.ToLowerInvariant().Replace(" ", "");
            // KeyCode-style "Keypad" names are rewritten to the "numpad" spelling so both
            // spellings share the cases below.
            if (l.StartsWith("keypad") && l.Length > 6) l = "numpad" + l.Substring(6);
            // A numpad digit is the localised "Numpad " prefix plus the digit; for example,
            // "Keypad5" → "numpad5" → "Numpad 5" in English.
            if (l.StartsWith("numpad") && l.Length == 7 && char.IsDigit(l[6])) return Loc.T("Numpad ", "小键盘 ", "數字鍵盤 ") + l[6];
            // Loc.T receives English, Simplified Chinese and Traditional Chinese text for each
            // known key, and the cases accept KeyCode and Input System spellings alike ("mouse0"
            // or "leftbutton"). Unknown keys return the trimmed input, except "Alpha" digits, so
            // "Alpha3" gives "3" and "F5" stays "F5".
            return l switch
            {
                "mouse0" or "leftbutton" => Loc.T("Left mouse button", "鼠标左键", "滑鼠左鍵"),
                "mouse1" or "rightbutton" => Loc.T("Right mouse button", "鼠标右键", "滑鼠右鍵"),
                "mouse2" or "middlebutton" => Loc.T("Middle mouse button", "鼠标中键", "滑鼠中鍵"),
                "mouse3" or "backbutton" => Loc.T("Mouse button 4", "鼠标第 4 键", "滑鼠第 4 鍵"),
                "mouse4" or "forwardbutton" => Loc.T("Mouse button 5", "鼠标第 5 键", "滑鼠第 5 鍵"),
                "comma" => Loc.T("Comma", "逗号", "逗號"),
                "period" => Loc.T("Period", "句号", "句號"),
                "slash" => Loc.T("Slash", "斜杠", "斜線"),
                "semicolon" => Loc.T("Semicolon", "分号", "分號"),
                "quote" => Loc.T("Quote", "引号", "引號"),
                "minus" => Loc.T("Minus", "减号", "減號"),
                "plus" => Loc.T("Plus", "加号", "加號"),
                "equals" => Loc.T("Equals", "等号", "等號"),
                "space" => Loc.T("Space", "空格", "空白鍵"),
                "enter" or "return" => Loc.T("Enter", "回车", "回車"),
                "escape" or "esc" => Loc.T("Esc", "退出键", "退出鍵"),
                "backspace" => Loc.T("Backspace", "退格", "退格"),
                "delete" => Loc.T("Delete", "删除", "刪除"),
                "insert" => Loc.T("Insert", "插入", "插入"),
                "tab" => Loc.T("Tab", "制表键", "定位鍵"),
                "capslock" => Loc.T("Caps Lock", "大写锁定", "大寫鎖定"),
                "leftshift" => Loc.T("Left Shift", "左 Shift", "左 Shift"),
                "rightshift" => Loc.T("Right Shift", "右 Shift", "右 Shift"),
                "leftctrl" or "leftcontrol" => Loc.T("Left Ctrl", "左 Ctrl", "左 Ctrl"),
                "rightctrl" or "rightcontrol" => Loc.T("Right Ctrl", "右 Ctrl", "右 Ctrl"),
                "leftalt" => Loc.T("Left Alt", "左 Alt", "左 Alt"),
                "rightalt" => Loc.T("Right Alt", "右 Alt", "右 Alt"),
                "leftwindows" or "leftmeta" or "leftcommand" => Loc.T("Left Win", "左 Win", "左 Win"),
                "rightwindows" or "rightmeta" or "rightcommand" => Loc.T("Right Win", "右 Win", "右 Win"),
                "uparrow" => Loc.T("Up arrow", "上方向键", "上方向鍵"),
                "downarrow" => Loc.T("Down arrow", "下方向键", "下方向鍵"),
                "leftarrow" => Loc.T("Left arrow", "左方向键", "左方向鍵"),
                "rightarrow" => Loc.T("Right arrow", "右方向键", "右方向鍵"),
                "home" => Loc.T("Home", "行首", "行首"),
                "end" => Loc.T("End", "行尾", "行尾"),
                "pageup" => Loc.T("Page Up", "上翻页", "上翻頁"),
                "pagedown" => Loc.T("Page Down", "下翻页", "下翻頁"),
                "numlock" => Loc.T("Num Lock", "数字锁定", "數字鎖定"),
                "printscreen" or "print" => Loc.T("Print Screen", "截屏键", "截圖鍵"),
                "scrolllock" => Loc.T("Scroll Lock", "滚动锁定", "捲動鎖定"),
                "pause" => Loc.T("Pause", "暂停键", "暫停鍵"),
                "none" => Loc.T("None", "无", "無"),
                "numpadplus" => Loc.T("Numpad +", "小键盘 +", "數字鍵盤 +"),
                "numpadminus" => Loc.T("Numpad -", "小键盘 -", "數字鍵盤 -"),
                "numpadmultiply" => Loc.T("Numpad *", "小键盘 *", "數字鍵盤 *"),
                "numpaddivide" => Loc.T("Numpad /", "小键盘 /", "數字鍵盤 /"),
                "numpadenter" => Loc.T("Numpad Enter", "小键盘回车", "數字鍵盤回車"),
                "numpadperiod" => Loc.T("Numpad .", "小键盘 .", "數字鍵盤 ."),
                "backquote" => Loc.T("Backquote", "反引号", "反引號"),
                "backslash" => Loc.T("Backslash", "反斜杠", "反斜線"),
                "leftbracket" => Loc.T("Left bracket", "左方括号", "左方括號"),
                "rightbracket" => Loc.T("Right bracket", "右方括号", "右方括號"),
                _ => k.StartsWith("Alpha", StringComparison.Ordinal) && k.Length == 6 ? k.Substring(5) : k,
            };
        }
        /// <summary>
        /// Localises a "+"-joined chord part by part, trimming each part and dropping empty ones,
        /// then rejoins with " + "; for example, "LeftShift+Tab" → "Left Shift + Tab" in English.
        /// </summary>
        internal static string LocalizeKeys(string text) => string.Join(" + ",
            text.Split('+').Select(part => part.Trim()).Where(part => part.Length > 0).Select(LocalName));

/// <summary>
///  Build a strip of key chips as children of host, in row order, ending at
///  the host's right edge (the row is right-aligned). Returns the total width.
///  Icons are sprites; the dim "+" separators are text in the UI font.
/// </summary>
internal static float Build(RectTransform host, IReadOnlyList<(string label, bool gamepad)> keys,
    TMP_FontAsset font, float height, bool dimFirst = false, bool centre = false, float fontSize = 14f,
    bool muted = false, bool officialIcons = true)
        {
            // Remove every chip this host built before, so a rebuild doesn't stack them.
            for (var index = host.childCount - 1; index >= 0; index--)
            {
                // Only children named "KeyChip" are removed, which covers both chips and "+"
                // separators; any other child of host stays.
                var old = host.GetChild(index);
                // Deactivating first hides the old object at once, because Destroy only takes
                // effect later in the frame.
                if (old.name == "KeyChip") { old.gameObject.SetActive(false); UnityEngine.Object.Destroy(old.gameObject); }
            }
            // Each chip is paired with its measured width. Layout waits until all chips are
            // measured, because the start position depends on the total width.
            var widths = new List<(RectTransform chip, float width)>();

            for (var i = 0; i < keys.Count; i++)
            {
                var (label, gamepad) = keys[i];
                // Chips are named "KeyChip" and parented without keeping world position, so the
                // next Build finds and removes them.
                var go = new GameObject("KeyChip", typeof(RectTransform));
                var rt = go.GetComponent<RectTransform>();
                rt.SetParent(host, false);

                // With dimFirst, every key of a chord but the last dims to show which
                // are held first ("Ctrl + F").
                var first = dimFirst && !muted && i < keys.Count - 1;
                // Official glyphs unless the caller asks for plain labels.
                if (!muted && officialIcons && OfficialIcon(label, gamepad, out var tag, out var officialSprites))
                {
                    // Glyph branch: the sprite tag is rendered as rich text in a TextMeshProUGUI
                    // stretched over the chip, with no background, and the label is not localised.
                    var icon = new GameObject("Icon", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                    icon.transform.SetParent(rt, false);
                    // A bare TextMeshProUGUI gets TMP's default font asset where one is set.
                    if (TMP_Settings.defaultFontAsset != null) icon.font = TMP_Settings.defaultFontAsset;
                    icon.spriteAsset = officialSprites;
                    icon.richText = true;
                    icon.parseCtrlCharacters = false;
                    // Keyboard labels of an "F" followed by a digit and at most one more character
                    // ("F1"–"F12") get sprite text 25% larger.
                    var bareF = !gamepad && label.Length >= 2 && label.Length <= 3 && label[0] == 'F' && char.IsDigit(label[1]);
                    icon.text = tag;
                    icon.fontSize = bareF ? height * 1.25f : height;
                    icon.enableAutoSizing = false;
                    icon.alignment = TextAlignmentOptions.Center;
                    icon.textWrappingMode = TextWrappingModes.NoWrap;
                    icon.raycastTarget = false;
                    // Leading chord keys keep a white tint at 45% alpha.
                    icon.color = first ? new Color(1f, 1f, 1f, 0.45f) : Color.white;
                    var iconRt = icon.rectTransform;
                    iconRt.anchorMin = Vector2.zero; iconRt.anchorMax = Vector2.one;
                    iconRt.offsetMin = iconRt.offsetMax = Vector2.zero;
                    // The width is the measured sprite width plus 2, rounded up, but never under
                    // 0.8 × height; for example, height 20 gives a minimum of 16.
                    var iconWidth = Mathf.Max(height * 0.8f, Mathf.Ceil(icon.GetPreferredValues(tag, float.PositiveInfinity, icon.fontSize).x) + 2f);
                    widths.Add((rt, iconWidth));
                } else if (muted)
                {
                    // muted: just the dash-outlined name, no rounded fill
                    var outline = go.AddComponent<DashedOutline>();
                    outline.raycastTarget = false;
                    // Muted branch: the label is shown as given, neither localised nor dimmed,
                    // since first is false whenever muted is set.
                    outline.color = new Color(0.93f, 0.89f, 0.78f, 0.55f);

                    var l = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                    l.transform.SetParent(rt, false);
                    SetRegular(l, font, label);
                    l.text = label;
                    l.fontSize = fontSize;
                    l.fontStyle = FontStyles.Normal;
                    l.richText = false;
                    l.parseCtrlCharacters = false;
                    l.alignment = TextAlignmentOptions.Center;
                    l.raycastTarget = false;
                    l.textWrappingMode = TextWrappingModes.NoWrap;
                    l.color = new Color(0.93f, 0.89f, 0.78f, 0.75f);
                    var labelRect = l.rectTransform;
                    labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
                    labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;

                    // The width is the text measured at a font size equal to height, plus 16 of
                    // padding, and never less than height, so a one-letter label stays square.
                    widths.Add((rt, Mathf.Max(height, Mathf.Ceil(l.GetPreferredValues(label, float.PositiveInfinity, height).x) + 16f)));
                } else
                {

                    // light rounded fill with dark ink
                    var bg = go.AddComponent<Overview.RoundedChip>();
                    bg.raycastTarget = false;
                    var fill = new Color(0.93f, 0.89f, 0.78f, 1f);
                    // Leading chord keys get the fill at 38% alpha, and below, their text at 55%.
                    bg.color = first ? new Color(fill.r, fill.g, fill.b, 0.38f) : fill;

                    var l = new GameObject("Label", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                    l.transform.SetParent(rt, false);
                    // Keyboard labels show their localised name ("LCtrl" → "Left Ctrl"), while
                    // gamepad labels stay short and take their face-button colour.
                    var shown = gamepad ? label : LocalName(label);
                    SetRegular(l, font, shown);
                    l.text = shown;
                    l.fontSize = fontSize;
                    l.fontStyle = FontStyles.Normal;
                    l.richText = false;
                    l.parseCtrlCharacters = false;
                    l.alignment = TextAlignmentOptions.Center;
                    l.raycastTarget = false;
                    l.textWrappingMode = TextWrappingModes.NoWrap;
                    l.color = gamepad ? FaceInk(shown) : Ink;
                    if (first) l.color = new Color(l.color.r, l.color.g, l.color.b, 0.55f);
                    var labelRect = l.rectTransform;
                    labelRect.anchorMin = Vector2.zero; labelRect.anchorMax = Vector2.one;
                    labelRect.offsetMin = labelRect.offsetMax = Vector2.zero;

                    // The width is the text width at size height plus 10, rounded up, with height
                    // as the minimum.
                    var w = Mathf.Max(height, Mathf.Ceil(l.GetPreferredValues(shown, float.PositiveInfinity, height).x) + 10f);
                    widths.Add((rt, w));
                }
            }

            // separators inside the strip: plain "+" appended
            var gaps = new List<RectTransform>();
            // Every separator is the same "+", so sepW ends as the width of any one of them; it
            // stays 0 with fewer than two chips.
            var sepW = 0f;
            for (int i = 1; i < widths.Count; i++)
            {
                // Separators go directly under host and are named "KeyChip" so a rebuild removes
                // them too; one fewer is made than there are chips.
                var plus = new GameObject("KeyChip", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
                plus.transform.SetParent(host, false);
                SetRegular(plus, font, "+");
                plus.text = "+";
                plus.fontSize = fontSize;
                plus.color = Dim;
                plus.alignment = TextAlignmentOptions.Center;
                plus.raycastTarget = false;
                sepW = Mathf.Ceil(plus.GetPreferredValues("+", float.PositiveInfinity, height).x) + 2f;
                gaps.Add(plus.rectTransform);
            }

            float total = 0;
            foreach (var w in widths) total += w.width;
            // Each gap between chips costs 3 + separator + 3. For example, chips 30 and 40 wide
            // with sepW 10 give 70 + 16 = 86.
            total += (6f + sepW) * Math.Max(0, widths.Count - 1);

            // Layout. Default is right-aligned on host (left to right, cursor ending at
            // the host's right edge); centred instead starts at -width/2 around the
            // host centre.
            var cursor = centre ? -total / 2f : -total;
            // Continuing the example, a right-aligned strip starts at −86: chip one sits at −86,
            // the separator at −53 and chip two at −40, so chip two's right edge lands on 0. A
            // centred strip runs from −43 to 43.
            for (int i = 0; i < widths.Count; i++)
            {
                var (chip, w) = widths[i];

                // Anchors sit at the host's right-middle or centre, and with a left pivot,
                // anchoredPosition is the chip's left edge measured from that point.
                chip.anchorMin = chip.anchorMax = new Vector2(centre ? 0.5f : 1f, 0.5f);
                chip.pivot = new Vector2(0f, 0.5f);
                chip.sizeDelta = new Vector2(w, height);
                chip.anchoredPosition = new Vector2(cursor, 0f);
                // The 3-unit spacing after each chip and each separator makes up the 6 per gap
                // counted in total; the trailing 3 after the last chip is not counted.
                cursor += w + 3f;

                if (i < gaps.Count)
                {
                    var sep = gaps[i];
                    sep.anchorMax = sep.anchorMin = chip.anchorMin;
                    sep.pivot = new Vector2(0f, 0.5f);
                    sep.sizeDelta = new Vector2(sepW, height);
                    sep.anchoredPosition = new Vector2(cursor, 0f);
                    cursor += sepW + 3f;
                }
            }
            // Returns the strip width, which is 0 for an empty key list.
            return total;
        }
    }
