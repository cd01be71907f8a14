/*
 * Works out the Mod Config screen's palette from the colour-theme setting and, in PurpleAtNight
 * mode, from TimeThemeBridge's day/night flag. The light/dark result is cached per frame, and an
 * epoch counter is bumped each time that result flips, so callers can tell when to repaint. Blue
 * colours are read once by reflection from the game's settings colour fields, with built-in
 * constants kept if that read fails. ApplyMain and ApplyOptions repaint existing UI trees by
 * swapping colours that match the other theme for the current theme's colours, keeping each
 * graphic's alpha. ToneFor shifts greys, warm tones and, in purple, cool blues onto the theme hue.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance
{
    /// <summary>
    /// Mod Config 界面的配色
    /// 主题由「界面 → 配色」决定：Blue / Purple / PurpleAtNight。
    /// 蓝色直接用游戏 `Peak.UI.SettingsMenu.SettingsColors` 上的字段，紫色用这里的常量。
    /// 点睛色（PinAccent）不受主题影响，主题相关的色相换算统一走 ToneFor。
    /// </summary>
    internal static class ModConfigLook
    {
        // ==================== 主题 ====================

        /// <summary>对应「界面 → 配色」里的 ModConfigColourTheme 配置项。</summary>
        internal enum ThemeMode { Blue, Purple, PurpleAtNight }

        /// <summary>
        /// Resolve looks this type up by full name; if it is not found, the blue palette keeps the
        /// constants declared below.
        /// </summary>
        private const string SettingsColorsTypeName = "Peak.UI.SettingsMenu.SettingsColors";

        /// <summary>蓝色主题的色相。</summary>
        internal const float BlueHue = 0.575f;
        /// <summary>紫色主题的色相。</summary>
        internal const float PurpleHue = 0.75555557f;

        /// <summary>
        /// Resolve sets this before it tries the lookup, so reflection runs at most once even when
        /// the lookup fails or throws.
        /// </summary>
        private static bool _resolved;
        private static bool _darkCache;
        /// <summary>
        /// Time.frameCount is never negative, so -1 forces the first read to compute.
        /// </summary>
        private static int _darkFrame = -1;   // 一帧内只解析一次主题 + 时间（主菜单要逐框给一堆对象上色）
        /// <summary>
        /// Nullable, so the very first resolution always counts as a change and moves the epoch
        /// from 0 to 1.
        /// </summary>
        private static bool? _lastDark;       // 上一次解析出来的明暗（前台探针把它的变化当作换肤信号，兼顾「改了主题」和「过了昼夜边界」）
        private static int _epoch;            // 配色代际，每次「解析出来的明暗」变了就 +1：补画按它判断要不要把对象色重涂一遍（Dark 读时间 → 会跟着边界变）
        /// <summary>
        /// Becomes true only when all three game fields were read; State reports it.
        /// </summary>
        private static bool _resolvedFromGame;

        /// <summary>当前是否走的紫色主题。每变一次内部的「解析出来的明暗」，Epoch 就 +1（探针靠这个触发补画）。</summary>
        internal static bool IsDark
        {
            get
            {
                // 主菜单每帧几十次来读这些颜色：同一帧里时间和设置不会变 → 只算一次。
                int frame = Time.frameCount;
                // A cache hit also skips the epoch check, so the epoch can advance at most once
                // per frame.
                if (frame == _darkFrame) return _darkCache;
                _darkFrame = frame;

                // A null config entry, for example before binding, falls back to Blue.
                ThemeMode mode = Plugin.ColourTheme != null ? Plugin.ColourTheme.Value : ThemeMode.Blue;
                bool computed;
                switch (mode)
                {
                    case ThemeMode.Purple:
                        computed = true;
                        break;
                    case ThemeMode.PurpleAtNight:
                        // Only this mode can flip without user action, because the bridge's flag
                        // follows the time of day.
                        computed = TimeThemeBridge.IsDark;
                        break;
                    default:
                        computed = false;
                        break;
                }
                _darkCache = computed;
                // Example: the first read in Blue compares null with false and moves the epoch
                // 0→1; switching to Purple later compares false with true and moves it 1→2.
                if (_lastDark != _darkCache)
                {
                    _lastDark = _darkCache;
                    _epoch++;
                }
                return _darkCache;
            }
        }

        /// <summary>当前配色代际（读一次 <see cref="IsDark"/> 顺带刷新，保证和在用的明暗一致）。</summary>
        internal static int Epoch
        {
            // The discarded read refreshes the per-frame state first, so the epoch returned
            // matches the light/dark value other getters see this frame.
            get { _ = IsDark; return _epoch; }
        }

        /// <summary>设置页「配色」那一行底下的当前状态一句话。</summary>
        internal static string State
        {
            get
            {
                // Runs the lookup first so the "read / not found" part reflects an actual attempt.
                Resolve();
                ThemeMode mode = Plugin.ColourTheme != null ? Plugin.ColourTheme.Value : ThemeMode.Blue;
                return string.Format("{0}（当前{1}；游戏配色{2}；TimeTheme {3}）",
                    mode,
                    IsDark ? "紫" : "蓝",
                    _resolvedFromGame ? "已读取" : "未找到，用同值常量",
                    TimeThemeBridge.Available ? "在场" : "未装");
            }
        }

        /// <summary>底板深色（面板 / 勾选框 / 卡片）。</summary>
        internal static Color Box { get { return BoxFor(IsDark); } }

        /// <summary>指定明暗下的底板深色。</summary>
        internal static Color BoxOf(bool dark) { return BoxFor(dark); }

        /// <summary>指定明暗下的米色（蓝色主题用 BlueCream，紫色用 PurpleCream）</summary>
        internal static Color CreamOf(bool dark) { return dark ? PurpleCream : BlueCream; }

        /// <summary>强调色：色相随主题。</summary>
        internal static Color Accent
        {
            // These two accent colours are inline literals, not among the constants below.
            get { return IsDark ? new Color(0.392f, 0.184f, 0.624f, 1f) : new Color(0.185f, 0.394f, 0.6226f, 1f); }
        }

        /// <summary>米色（跟着主题走）</summary>
        internal static Color Cream { get { return IsDark ? PurpleCream : BlueCream; } }

        /// <summary>选项值的颜色：蓝色主题下是白色，紫色主题下是紫亮色</summary>
        internal static Color Prominent { get { return IsDark ? PurpleProminent : Color.white; } }

        /// <summary>选项文字：跟随主题的正文文字色</summary>
        internal static Color TextDefault { get { return IsDark ? PurpleProminent : GameTextColor; } }

        /// <summary>选项文字（选中行的字）</summary>
        internal static Color TextSelected
        {
            get
            {
                Resolve();
                // Resolve must run before reading _gameTextSelected, or the constant default would
                // be returned even when the game value is available.
                return IsDark ? PurpleTextSelected : _gameTextSelected;
            }
        }

        /// <summary>选中行的底色：跟着主题走</summary>
        internal static Color SelectedFill { get { return IsDark ? PurpleSelectedFill : GameTextColor; } }

        /// <summary>
        /// Serves as both the blue text colour and the blue selected-row fill.
        /// </summary>
        private static Color GameTextColor { get { Resolve(); return _gameText; } }

        private static Color BoxFor(bool dark)
        {
            // Blue 读游戏的 SettingsColors.BoxColor；Purple 读紫色主题常量
            Resolve();
            // The dark branch never uses game values; only the blue box depends on Resolve.
            return dark ? PurpleBox : _gameBox;
        }

        // ==================== 游戏配色 ====================

        private static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;

            try
            {
                Type colors = AccessTools.TypeByName(SettingsColorsTypeName);
                // Captures colors; it is declared before the null check but only called after it.
                Color? ReadColor(string name)
                {
                    FieldInfo f = AccessTools.Field(colors, name);
                    // A missing field gives null here, and a field that is not a Color also ends
                    // as null.
                    object v = f?.GetValue(null);
                    return v is Color c ? c : (Color?)null;
                }
                // Returns without a warning; _resolvedFromGame stays false.
                if (colors == null) return;
                Color? b = ReadColor("BoxColor");
                Color? t = ReadColor("TextDefaultColor");
                Color? ts = ReadColor("TextSelectedColor");
                // All-or-nothing: if any one field is missing, all three constants stay, so the
                // blue palette is never a mix of game and built-in values.
                if (!b.HasValue || !t.HasValue || !ts.HasValue)
                {
                    Plugin.Log.LogWarning("[配色] 游戏的 SettingsColors 结构变了，蓝色主题用内置同值常量。");
                    return;
                }
                _gameBox = b.Value;
                _gameText = t.Value;
                _gameTextSelected = ts.Value;
                _resolvedFromGame = true;
            }
            catch (Exception ex)
            {
                // Any exception from the lookup or a GetValue call is logged, and the constants
                // stay in use.
                Plugin.Log.LogWarning("[配色] 读取游戏配色失败，蓝色主题用内置同值常量：" + ex.Message);
            }
        }

        // ==================== 上色 ====================

        /// <summary>给主界面换肤：另一主题的底板 / 旧底板换成当前底板，另一主题的米色换成当前米色（保留各自的 α）。</summary>
        internal static void ApplyMain(Transform root)
        {
            if (root == null) return;

            // Read once so every colour in this pass comes from the same theme, even if the theme
            // flips mid-frame.
            bool dark = IsDark;
            Color box = BoxFor(dark);
            Color otherBox = BoxFor(!dark);
            Color cream = dark ? PurpleCream : BlueCream;
            Color otherCream = dark ? BlueCream : PurpleCream;

            // Passing true includes inactive children, so hidden panels are repainted too.
            foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true))
            {
                if (g == null) continue;
                Color current = g.color;
                // Graphics already in current colours match nothing and are left alone, so
                // repeated calls are harmless. Example: in Purple, a graphic with the blue box RGB
                // and alpha 0.5 becomes the purple box RGB with alpha 0.5.
                if (SameRgb(current, otherBox) || SameRgb(current, LegacyBrown))
                    g.color = new Color(box.r, box.g, box.b, current.a);
                else if (SameRgb(current, otherCream))
                    g.color = new Color(cream.r, cream.g, cream.b, current.a);
            }
        }

        /// <summary>给选项区换肤：输入框 / 下拉框换成主题的 ColorBlock，其余另一主题的选项值色换成当前的。</summary>
        internal static void ApplyOptions(Transform root)
        {
            if (root == null) return;

            bool dark = IsDark;
            Color prominent = dark ? PurpleProminent : Color.white;
            Color otherProminent = dark ? Color.white : PurpleProminent;
            // Graphics collected here are skipped by the generic pass, leaving their tint to the
            // ColorBlock.
            HashSet<Graphic> controlTargets = new HashSet<Graphic>();

            foreach (TMP_InputField input in root.GetComponentsInChildren<TMP_InputField>(true))
            {
                Selectable control = input;
                // Must run before the block is assigned, so the target is recorded and washed
                // first.
                PrepareControlTarget(control, controlTargets);
                control.colors = OptionBlock(dark);
            }
            foreach (TMP_Dropdown dropdown in root.GetComponentsInChildren<TMP_Dropdown>(true))
            {
                Selectable control = dropdown;
                PrepareControlTarget(control, controlTargets);
                control.colors = OptionBlock(dark);
            }

            foreach (Graphic g in root.GetComponentsInChildren<Graphic>(true))
            {
                if (g == null || controlTargets.Contains(g)) continue;
                Color current = g.color;
                // Only the other theme's prominent colour is swapped; for example, in Purple a
                // white value label becomes the bright purple.
                if (SameRgb(current, otherProminent))
                    g.color = new Color(prominent.r, prominent.g, prominent.b, current.a);
            }
        }

        /// <summary>控件的目标图形交给 ColorBlock 着色：先记下来，再把之前涂上的紫色洗回白色。</summary>
        private static void PrepareControlTarget(Selectable control, HashSet<Graphic> targets)
        {
            Graphic target = control.targetGraphic;
            if (target == null) return;

            targets.Add(target);
            Color current = target.color;
            // Unity's colour-tint transition multiplies the graphic's own colour, so leaving
            // purple on the graphic would tint it twice. Both plain and dimmed purple are washed
            // back to white.
            if (SameRgb(current, PurpleProminent) || SameRgb(current, Dim(PurpleProminent)))
                target.color = new Color(1f, 1f, 1f, current.a);
        }

        private static ColorBlock OptionBlock(bool dark)
        {
            // Starting from Unity's default block keeps the fields not set here at their defaults.
            ColorBlock block = ColorBlock.defaultColorBlock;
            if (dark)
            {
                block.normalColor = Dim(PurpleProminent);
                block.highlightedColor = Dim(new Color(0.745f, 0.463f, 0.937f, 1f));
                block.selectedColor = block.highlightedColor;
                block.pressedColor = new Color(0.572f, 0.29f, 0.753f, 1f);
                // Disabled reuses the pressed colour at half alpha.
                block.disabledColor = new Color(0.572f, 0.29f, 0.753f, 0.5f);
            }
            else
            {
                block.normalColor = Color.white;
                block.highlightedColor = new Color(0.96f, 0.96f, 0.96f, 1f);
                block.selectedColor = block.highlightedColor;
                block.pressedColor = new Color(0.784f, 0.784f, 0.784f, 1f);
                block.disabledColor = new Color(0.784f, 0.784f, 0.784f, 0.5f);
            }
            block.colorMultiplier = 1f;
            block.fadeDuration = 0.1f;
            return block;
        }

        /// <summary>
        /// Scales RGB by 0.82 and keeps alpha; bright purple (0.784, 0.498, 0.976) becomes about
        /// (0.643, 0.408, 0.800).
        /// </summary>
        private static Color Dim(Color color)
        {
            return new Color(color.r * 0.82f, color.g * 0.82f, color.b * 0.82f, color.a);
        }

        private static bool SameRgb(Color a, Color b)
        {
            // Alpha is ignored, and 0.004 is about one 8-bit step. The game box RGB and the
            // selected-text RGB differ by less than that, so the two count as equal.
            return Mathf.Abs(a.r - b.r) < 0.004f && Mathf.Abs(a.g - b.g) < 0.004f && Mathf.Abs(a.b - b.b) < 0.004f;
        }

        // ==================== 色相换算 ====================

        internal static Color Tone(Color color) { return ToneFor(color, IsDark); }

        /// <summary>
        /// Identical to Tone.
        /// </summary>
        internal static Color Surface(Color color) { return ToneFor(color, IsDark); }

        internal static Color SurfaceFor(Color color, bool dark) { return ToneFor(color, dark); }

        /// <summary>把灰色、暖色（以及紫色主题下的蓝色）换到当前主题的色相上，亮度和 α 不变。</summary>
        internal static Color ToneFor(Color color, bool dark)
        {
            float h, s, v;
            Color.RGBToHSV(color, out h, out s, out v);
            float hue = dark ? PurpleHue : BlueHue;

            // 已经是主题色相的不动
            if (s >= 0.08f && HueDistance(h, hue) < 0.041666668f) return color;

            Color toned;
            // Light, low-saturation colours. In Purple, white (s 0, v 1) becomes hue 0.7556,
            // saturation 0.22, brightness 1.
            if (v > 0.7f && s < 0.32f)
            {
                // 浅色：蓝色主题保持原样，紫色主题染一点紫
                if (!dark) return color;
                toned = Color.HSVToRGB(hue, Mathf.Min(1f, s * 0.6f + 0.22f), v);
            }
            else
            {
                bool grey = s < 0.08f;
                // Warm covers hue 15°–65°; cool covers hue 165°–232°.
                bool warm = h >= 0.041666668f && h <= 0.18055555f && s < 0.7f && v < 0.8f;
                bool cool = h >= 0.45833334f && h <= 0.64444447f && s < 0.8f;
                if (!(grey || warm || cool)) return color;
                // Blue theme leaves cool colours alone, since they already sit near its hue.
                if (cool && !dark) return color;

                // Example: grey 0.5 in Purple becomes HSV(0.7556, 0.3, 0.5). A warm colour with s
                // 0.4 gets saturation 0.54 in Blue and 0.46 in Purple, clamped to at most 0.8.
                float saturation = grey
                    ? (dark ? 0.3f : 0.34f)
                    : Mathf.Clamp(s * (dark ? 1.15f : 1.35f), 0f, 0.8f);
                toned = Color.HSVToRGB(hue, saturation, v);
            }
            // HSVToRGB returns alpha 1, so the input alpha is put back.
            toned.a = color.a;
            return toned;
        }

        private static float HueDistance(float a, float b)
        {
            // Hue wraps around: 0.95 and 0.05 give d = 0.9, and the distance is min(0.9, 0.1) =
            // 0.1.
            float d = Mathf.Abs(a - b);
            return Mathf.Min(d, 1f - d);
        }

        // 蓝色主题：游戏 SettingsColors 的同值常量
        private static readonly Color GameBox = new Color(0.07075472f, 0.1818232f, 0.2830189f, 0.7294118f);   // 深蓝底板（α≈0.729）
        private static readonly Color GameText = new Color(0.874f, 0.857f, 0.762f, 1f);                      // 米色
        private static readonly Color GameTextSelected = new Color(0.071f, 0.182f, 0.283f, 1f);              // 深蓝（选中态的字）

        // 紫色主题
        private static readonly Color PurpleBox = new Color(0.086f, 0.043f, 0.137f, 0.7294118f);             // 紫黑（α≈0.729）
        private static readonly Color PurpleCream = new Color(0.651f, 0.376f, 0.753f, 1f);                   // 紫色米色
        private static readonly Color PurpleProminent = new Color(0.784f, 0.498f, 0.976f, 1f);               // 紫亮
        private static readonly Color PurpleTextSelected = new Color(0.102f, 0.039f, 0.161f, 1f);            // 紫黑（选中态的字）
        private static readonly Color PurpleSelectedFill = new Color(0.611f, 0.380f, 0.769f, 1f);            // 紫色（选中行底色）

        // 蓝色主题
        /// <summary>蓝色主题的米色。</summary>
        internal static readonly Color BlueCream = new Color(0.8745098f, 0.854902f, 0.7607843f, 1f);         // 米色

        // 旧版底板的棕色，换肤时一并换成当前底板
        private static readonly Color LegacyBrown = new Color(0.1792453f, 0.1253449f, 0.09046815f, 0.7294118f);

        // 两个主题共用
        internal static readonly Color PinAccent = new Color(0.784f, 0.941f, 0.353f, 1f);                    // 点睛色，不随主题

        /// <summary>
        /// These start as the constants and are overwritten by Resolve only after all three game
        /// fields are read.
        /// </summary>
        private static Color _gameBox = GameBox;
        private static Color _gameText = GameText;
        private static Color _gameTextSelected = GameTextSelected;
    }
}
