// Stand-in for TextMeshPro's text components: TMP_Text, TextMeshProUGUI, text info and enums; text is measured by a simple function.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

[Flags]
public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64, Superscript = 128, Subscript = 256, Highlight = 512 }
public enum FontWeight { Thin = 100, ExtraLight = 200, Light = 300, Regular = 400, Medium = 500, SemiBold = 600, Bold = 700, Heavy = 800, Black = 900 }
public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

// Each value is a horizontal flag (1 left, 2 centre, 4 right, 8 justified, 16 flush, 32 geometry)
// combined with a vertical one (256 top, 512 middle, 1024 bottom, 2048 baseline, 4096 midline, 8192 capline).
public enum TextAlignmentOptions
{
    TopLeft = 257, Top = 258, TopRight = 260, TopJustified = 264, TopFlush = 272, TopGeoAligned = 288,
    Left = 513, Center = 514, Right = 516, Justified = 520, Flush = 528, CenterGeoAligned = 544,
    BottomLeft = 1025, Bottom = 1026, BottomRight = 1028, BottomJustified = 1032, BottomFlush = 1040, BottomGeoAligned = 1056,
    BaselineLeft = 2049, Baseline = 2050, BaselineRight = 2052, BaselineJustified = 2056, BaselineFlush = 2064, BaselineGeoAligned = 2080,
    MidlineLeft = 4097, Midline = 4098, MidlineRight = 4100, MidlineJustified = 4104, MidlineFlush = 4112, MidlineGeoAligned = 4128,
    CaplineLeft = 8193, Capline = 8194, CaplineRight = 8196, CaplineJustified = 8200, CaplineFlush = 8208, CaplineGeoAligned = 8224,
    Converted = 65535,
}

public struct TMP_CharacterInfo
{
    public char character;
    public int lineNumber;
    public float pointSize;
    public float origin;
    public float xAdvance;
    public Vector3 bottomLeft;
    public Vector3 topRight;
    public bool isVisible;
}

public struct TMP_LineInfo
{
    public float ascender;
    public float descender;
}

public class TMP_TextInfo
{
    public int characterCount;
    public int lineCount;
    public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[8];
    public TMP_LineInfo[] lineInfo = new TMP_LineInfo[2];
}

/// <summary>
/// Sizes and positions come from the fixed per-character measure below, not from glyphs of the font
/// asset. So font, bold or italic, auto-sizing, overflow mode and maxVisibleLines change nothing
/// here, while TextMeshPro measures real glyph metrics.
/// </summary>
public abstract class TMP_Text : MaskableGraphic, ILayoutElement
{
    // The measure: every character is half the font size wide; a line is 1.2 font sizes high.
    private const float CharWidth = 0.5f, LineHeight = 1.2f;
    private const char SpriteChar = '\uFFFC';

    [SerializeField] public string m_text = "";
    [SerializeField] public TMP_FontAsset m_fontAsset;
    [SerializeField] public float m_fontSize = 36f;
    private TMP_TextInfo m_TextInfo;

    public virtual string text
    {
        get => m_text;
        set
        {
            value ??= "";
            if (m_text == value) return;
            m_text = value;
            SetVerticesDirty();
            SetLayoutDirty();
        }
    }

    public void SetText(string sourceText) => text = sourceText;

    public TMP_FontAsset font { get => m_fontAsset; set { m_fontAsset = value; SetLayoutDirty(); } }
    private Material m_sharedMaterial;
    public virtual Material fontSharedMaterial { get => m_sharedMaterial != null ? m_sharedMaterial : m_fontAsset != null ? m_fontAsset.material : null; set => m_sharedMaterial = value; }
    public TMP_SpriteAsset spriteAsset { get; set; }
    public float fontSize { get => m_fontSize; set { if (m_fontSize != value) { m_fontSize = value; SetLayoutDirty(); SetVerticesDirty(); } } }
    public float fontSizeMin { get; set; } = 18f;
    public float fontSizeMax { get; set; } = 72f;
    public bool enableAutoSizing { get; set; }
    public FontStyles fontStyle { get; set; }
    public FontWeight fontWeight { get; set; } = FontWeight.Regular;
    public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
    public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
    public TextOverflowModes overflowMode { get; set; }
    public bool richText { get; set; } = true;
    public bool parseCtrlCharacters { get; set; } = true;
    public Vector4 margin { get; set; }
    public float characterSpacing { get; set; }
    public float lineSpacing { get; set; }
    public int maxVisibleLines { get; set; } = 99999;
    public float outlineWidth { get; set; }
    public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

    public event Action<TMP_TextInfo> OnPreRenderText;

    // The characters shown: rich-text tags dropped, a sprite tag counted as one character.
    private string Visible(string source)
    {
        if (string.IsNullOrEmpty(source)) return "";
        var s = source;
        if (richText)
        {
            s = Regex.Replace(s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
            s = Regex.Replace(s, @"<sprite[^<>]*>", SpriteChar.ToString(), RegexOptions.IgnoreCase);
            // Every tag-shaped run is dropped, known tag or not. TextMeshPro shows unrecognised
            // tags as literal text.
            s = Regex.Replace(s, @"</?[a-zA-Z#/][^<>]*>", "");
        }
        if (parseCtrlCharacters) s = s.Replace("\\n", "\n").Replace("\\t", "\t");
        if ((fontStyle & FontStyles.UpperCase) != 0) s = s.ToUpperInvariant();
        else if ((fontStyle & FontStyles.LowerCase) != 0) s = s.ToLowerInvariant();
        return s.Replace("\r", "");
    }

    private bool Wraps => textWrappingMode is TextWrappingModes.Normal or TextWrappingModes.PreserveWhitespace;

    // Lines of (start index, length) in the visible text; wraps at a space when it can.
    private List<(int start, int length)> Lines(string visible, float width)
    {
        var lines = new List<(int, int)>();
        float charWidth = fontSize * CharWidth + characterSpacing * 0.01f * fontSize;
        int max = Wraps && width > 0f && !float.IsInfinity(width) && charWidth > 0f ? Math.Max(1, (int)Math.Floor(width / charWidth + 0.001f)) : int.MaxValue;
        int start = 0;
        foreach (var paragraph in visible.Split('\n'))
        {
            int p = 0;
            while (paragraph.Length - p > max)
            {
                int cut = paragraph.LastIndexOf(' ', p + max, max);
                int length = cut > p ? cut - p + 1 : max;
                lines.Add((start + p, length));
                p += length;
            }
            lines.Add((start + p, paragraph.Length - p));
            start += paragraph.Length + 1;
        }
        return lines;
    }

    private static int LineWidthChars(string visible, (int start, int length) line)
    {
        int n = line.length;
        while (n > 0 && visible[line.start + n - 1] == ' ') n--;
        return n;
    }

    // Width of the longest line and height of all lines of the text, wrapped at width.
    private Vector2 Measure(string source, float width)
    {
        var visible = Visible(source);
        if (visible.Length == 0) return Vector2.zero;
        var lines = Lines(visible, width);
        int longest = 0;
        foreach (var line in lines) longest = Math.Max(longest, LineWidthChars(visible, line));
        float charWidth = fontSize * CharWidth + characterSpacing * 0.01f * fontSize;
        return new Vector2(longest * charWidth, lines.Count * LineHeightUnits);
    }

    private float LineHeightUnits => fontSize * LineHeight + lineSpacing * 0.01f * fontSize;
    private float InnerWidth => rectTransform != null ? rectTransform.rect.width - margin.x - margin.z : 0f;

    public virtual float preferredWidth => Measure(m_text, float.PositiveInfinity).x + margin.x + margin.z;
    public virtual float preferredHeight => Measure(m_text, InnerWidth).y + margin.y + margin.w;
    public virtual float minWidth => 0f;
    public virtual float flexibleWidth => -1f;
    public virtual float minHeight => 0f;
    public virtual float flexibleHeight => -1f;
    public virtual int layoutPriority => 0;
    public virtual void CalculateLayoutInputHorizontal() { }
    public virtual void CalculateLayoutInputVertical() { }

    public Vector2 GetPreferredValues(string text) => GetPreferredValues(text, float.PositiveInfinity, float.PositiveInfinity);
    public Vector2 GetPreferredValues(string text, float width, float height)
    {
        var size = Measure(text, width - margin.x - margin.z);
        return new Vector2(size.x + margin.x + margin.z, size.y + margin.y + margin.w);
    }

    public TMP_TextInfo textInfo => m_TextInfo ??= new TMP_TextInfo();

    // Lays the characters out in the rect (alignment and margins), fills textInfo and raises OnPreRenderText.
    public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false)
    {
        // Both arguments are ignored, and layout runs even on an inactive object. TextMeshPro
        // skips inactive objects unless ignoreActiveState is true.
        var info = textInfo;
        var visible = Visible(m_text);
        var r = rectTransform != null ? rectTransform.rect : default;
        var lines = Lines(visible, InnerWidth);
        float charWidth = fontSize * CharWidth + characterSpacing * 0.01f * fontSize;
        float lineHeight = LineHeightUnits;
        // Horizontal: centre (2) or right (4) flags; vertical: bottom (1024) low, top (256) or capline (8192) high, others middle.
        int align = (int)alignment;
        float h = (align & 2) != 0 ? 0.5f : (align & 4) != 0 ? 1f : 0f;
        int vertical = align & 0xFF00;
        float v = vertical == 1024 ? 1f : vertical is 256 or 8192 ? 0f : 0.5f;
        float innerHeight = r.height - margin.y - margin.w;
        float top = r.yMax - margin.y - (innerHeight - lines.Count * lineHeight) * v;
        info.characterCount = visible.Length;
        info.lineCount = lines.Count;
        if (info.characterInfo.Length < visible.Length) info.characterInfo = new TMP_CharacterInfo[visible.Length + 8];
        if (info.lineInfo.Length < lines.Count) info.lineInfo = new TMP_LineInfo[lines.Count + 2];
        for (int l = 0; l < lines.Count; l++)
        {
            var (start, _) = lines[l];
            float x = r.xMin + margin.x + (InnerWidth - LineWidthChars(visible, lines[l]) * charWidth) * h;
            float ascender = top - l * lineHeight, descender = ascender - fontSize * LineHeight;
            info.lineInfo[l] = new TMP_LineInfo { ascender = ascender, descender = descender };
            // A line break belongs to the line it ends.
            int end = l + 1 < lines.Count ? lines[l + 1].start : visible.Length;
            for (int i = start; i < end; i++)
            {
                char c = visible[i];
                float origin = x + (i - start) * charWidth;
                info.characterInfo[i] = new TMP_CharacterInfo
                {
                    character = c, lineNumber = l, pointSize = fontSize,
                    origin = origin, xAdvance = c == '\n' ? origin : origin + charWidth,
                    bottomLeft = new Vector3(origin, descender), topRight = new Vector3(origin + charWidth, ascender),
                    isVisible = !char.IsWhiteSpace(c),
                };
            }
        }
        OnPreRenderText?.Invoke(info);
    }

    public override void Rebuild()
    {
        if (IsActive()) ForceMeshUpdate();
    }

    /// <summary>
    /// No geometry is produced, so nothing is drawn. TextMeshPro fills the mesh with glyph quads.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper vh) => vh.Clear();
}

public class TextMeshProUGUI : TMP_Text { }

public static class TMP_TextUtilities
{
    // A case-insensitive hash of a name, as used to key assets by name.
    public static int GetHashCode(string s)
    {
        int hash = 0;
        foreach (var c in s) hash = ((hash << 5) + hash) ^ char.ToUpperInvariant(c);
        return hash;
    }

    // The index of the character whose box lies nearest to the screen point, or -1 without characters.
    public static int FindNearestCharacter(TMP_Text text, Vector3 position, Camera camera, bool visibleOnly)
    {
        var info = text.textInfo;
        // The camera argument is never used: position is passed to InverseTransformPoint as a
        // world point. TextMeshPro first maps the screen point through the camera onto the rect's
        // plane.
        var local = text.rectTransform.InverseTransformPoint(position);
        int best = -1;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < info.characterCount; i++)
        {
            var c = info.characterInfo[i];
            if (visibleOnly && !c.isVisible) continue;
            float dx = Math.Max(0f, Math.Max(c.bottomLeft.x - local.x, local.x - c.topRight.x));
            float dy = Math.Max(0f, Math.Max(c.bottomLeft.y - local.y, local.y - c.topRight.y));
            float d = dx * dx + dy * dy;
            if (d < bestDistance) { bestDistance = d; best = i; }
        }
        return best;
    }
}
