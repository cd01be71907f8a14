using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance;

/// <summary>
/// The paper look of this plug-in's panels: the settings page's own 9-sliced panel sprite when the
/// page has one (found by Resolve), else the rounded sprite; buttons get a slight hand-drawn tilt.
/// </summary>
internal static class ModConfigPaperStyle
{
    private static Sprite? _paper;

    /// <summary>Takes the first 9-sliced panel sprite under root (the game's settings page), once found.</summary>
    internal static void Resolve(Transform root)
    {
        if (_paper != null || root == null) return;
        foreach (Image image in root.GetComponentsInChildren<Image>(true))
            if (image.sprite != null && image.type == Image.Type.Sliced && image.sprite.border != Vector4.zero && !image.sprite.name.StartsWith("MCE_"))
            {
                _paper = image.sprite;
                return;
            }
    }

    /// <summary>Gives the image the paper sprite, sliced; pixelsPerUnit scales the corners (higher = smaller).</summary>
    internal static void Apply(Image image, float pixelsPerUnit = 1f)
    {
        if (image == null) return;
        image.sprite = _paper != null ? _paper : ModConfigSidebarWidgets.RoundedSprite;
        image.type = Image.Type.Sliced;
        image.pixelsPerUnitMultiplier = pixelsPerUnit;
    }

    /// <summary>Tilts a button's panel by up to ±0.8°, the same for the same name on every run.</summary>
    internal static void ApplyWobble(Image panel)
    {
        if (panel == null) return;
        int hash = 17;
        foreach (char c in panel.transform.parent != null ? panel.transform.parent.name : panel.name) hash = hash * 31 + c;
        panel.rectTransform.localRotation = Quaternion.Euler(0f, 0f, ((hash & 0x7fffffff) % 5 - 2) * 0.4f);
    }
}
