using System;
using PEAKLib.UI.Elements;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.UI;

namespace ModConfigEnhance;

/// <summary>Small drawn parts shared by the sidebar and the overview: sprites, tick boxes, the own-row tint.</summary>
internal static class ModConfigSidebarWidgets
{
    private static Sprite? _rounded, _sun, _moon;

    /// <summary>A white rounded rectangle, 9-sliced (8-pixel corners), tinted by the Image colour.</summary>
    internal static Sprite RoundedSprite => _rounded != null ? _rounded : _rounded = Draw("MCE_Rounded", 32, (x, y) =>
    {
        // Distance outside the 8-pixel corner arcs; inside the straight edges it is 0.
        float dx = Mathf.Max(0f, Mathf.Abs(x - 15.5f) - 7.5f), dy = Mathf.Max(0f, Mathf.Abs(y - 15.5f) - 7.5f);
        return Mathf.Clamp01(8.5f - Mathf.Sqrt(dx * dx + dy * dy));
    }, new Vector4(10f, 10f, 10f, 10f));

    /// <summary>The theme's cream (slider fills, ticks).</summary>
    internal static Color Cream => ModConfigLook.Cream;

    /// <summary>Keeps the border lines of a menu button thin on short buttons: 6% of its height, 1 to 3 units.</summary>
    internal static void FitBorders(PeakMenuButton button)
    {
        if (button == null) return;
        float thickness = Mathf.Clamp(Mathf.Round(button.RectTransform.rect.height * 0.06f), 1f, 3f);
        foreach (Image line in new[] { button.BorderTop, button.BorderBottom })
            if (line != null) line.rectTransform.sizeDelta = new Vector2(line.rectTransform.sizeDelta.x, thickness);
    }

    /// <summary>The theme button's icon: a sun in the blue theme, a moon in the purple one.</summary>
    internal static Sprite ThemeIconSprite() => ModConfigLook.IsDark
        ? (_moon != null ? _moon : _moon = Draw("MCE_ThemeMoon", 64, (x, y) =>
            Mathf.Clamp01(26f - Dist(x, y, 31.5f, 31.5f)) * Mathf.Clamp01(Dist(x, y, 44f, 42f) - 22f), Vector4.zero))
        : (_sun != null ? _sun : _sun = Draw("MCE_ThemeSun", 64, (x, y) =>
            Mathf.Clamp01(18f - Dist(x, y, 31.5f, 31.5f))
            + (Dist(x, y, 31.5f, 31.5f) > 22f && Mathf.Abs(Mathf.Sin(Mathf.Atan2(y - 31.5f, x - 31.5f) * 4f)) < 0.25f ? Mathf.Clamp01(30f - Dist(x, y, 31.5f, 31.5f)) : 0f),
            Vector4.zero));

    /// <summary>Steps the colour theme: Blue, Purple, PurpleAtNight, then Blue again.</summary>
    internal static void ToggleTheme()
    {
        if (Plugin.ColourTheme == null) return;
        Plugin.ColourTheme.Value = Plugin.ColourTheme.Value switch
        {
            ModConfigLook.ThemeMode.Blue => ModConfigLook.ThemeMode.Purple,
            ModConfigLook.ThemeMode.Purple => ModConfigLook.ThemeMode.PurpleAtNight,
            _ => ModConfigLook.ThemeMode.Blue,
        };
    }

    /// <summary>A tick box (a Button on a bordered square, a tick label inside) at position in parent.</summary>
    internal static CheckBox MakeCheckBox(string name, Transform parent, Vector2 position, bool value)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button));
        var rect = (RectTransform)go.transform;
        rect.SetParent(parent, false);
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 0.5f);
        rect.sizeDelta = new Vector2(24f, 24f);
        rect.anchoredPosition = position;
        var box = go.AddComponent<CheckBox>();
        box.Border = go.GetComponent<Image>();
        box.Border.sprite = RoundedSprite;
        box.Border.type = Image.Type.Sliced;
        box.Border.color = ModConfigLook.Box;
        var tick = new GameObject("Tick", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
        tick.rectTransform.SetParent(rect, false);
        tick.rectTransform.anchorMin = Vector2.zero;
        tick.rectTransform.anchorMax = Vector2.one;
        tick.rectTransform.offsetMin = tick.rectTransform.offsetMax = Vector2.zero;
        tick.text = "✓";
        tick.fontSize = 20f;
        tick.alignment = TextAlignmentOptions.Center;
        tick.color = Cream;
        tick.raycastTarget = false;
        box.Tick = tick;
        var button = go.GetComponent<Button>();
        button.targetGraphic = box.Border;
        button.onClick.AddListener(() => { box.SetSilently(!box.Value); box.Changed?.Invoke(box.Value); });
        box.SetSilently(value);
        return box;
    }

    internal sealed class CheckBox : MonoBehaviour
    {
        internal Image Border = null!;
        internal TextMeshProUGUI Tick = null!;
        internal bool Value;
        internal Action<bool>? Changed;

        /// <summary>Shows the value without raising Changed.</summary>
        internal void SetSilently(bool value)
        {
            Value = value;
            if (Tick != null) Tick.gameObject.SetActive(value);
        }
    }

    /// <summary>Keeps this plug-in's own row label in its highlight colour (over the tab's own colouring).</summary>
    internal sealed class SelfRowTint : MonoBehaviour
    {
        internal static readonly Color Day = new(0.98f, 0.80f, 0.40f, 1f);
        internal static readonly Color Night = new(0.82f, 0.70f, 1f, 1f);
        internal static readonly Color NightSelected = new(1f, 0.90f, 0.60f, 1f);
        internal TextMeshProUGUI? Text;

        private void LateUpdate()
        {
            if (Text == null) return;
            TAB_Button? tab = GetComponentInParent<TAB_Button>();
            Text.color = !ModConfigLook.IsDark ? Day : tab != null && tab.Selected ? NightSelected : Night;
        }
    }

    private static float Dist(float x, float y, float cx, float cy) => Mathf.Sqrt((x - cx) * (x - cx) + (y - cy) * (y - cy));

    // A white square texture with the given alpha per pixel, as a sprite.
    private static Sprite Draw(string name, int size, Func<int, int, float> alpha, Vector4 border)
    {
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = name, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
        var pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(alpha(x, y)) * 255f));
        texture.SetPixels32(pixels);
        texture.Apply(false, true);
        var sprite = Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border);
        sprite.name = name;
        return sprite;
    }
}
