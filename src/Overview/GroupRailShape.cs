using UnityEngine;

namespace ModConfigEnhance.Overview;

// Pure geometry of the mod-list connector rail.
internal static class GroupRailShape
{
    /// <summary>A group's run height: full for depth 0, -25% per level, 50% floor.</summary>
    internal static float Height(int level) => Mathf.Max(0.5f, 1f - 0.25f * Mathf.Max(0, level));

    /// <summary>A group's rail width: -1px per level, half width as the floor.</summary>
    internal static float Width(float baseWidth, int level) =>
        Mathf.Max(baseWidth * 0.5f, baseWidth - Mathf.Max(0, level));

    /// <summary>Left x of a level's run: every shallower width plus a gap.</summary>
    internal static float X(float left, float baseWidth, float gap, int level)
    {
        float x = left;
        for (int step = 0; step < level; step++) x += Width(baseWidth, step) + gap;
        return x;
    }

    /// <summary>
    /// Vertical placement of a level's run inside a row of
    /// <paramref name="fullHeight"/>, shortened by the level's
    /// <see cref="Height"/>. Returns the run's (bottom, height).
    /// </summary>
    internal static (float Bottom, float Height) Vertical(float y, float fullHeight, int level)
    {
        // Example: full height 40 at level 1 gives a height of 30 and a bottom at y + 10, so the
        // run ends flush with y + fullHeight.
        float height = fullHeight * Height(level);
        return (y + fullHeight - height, height);
    }

    /// <summary>
    /// Anchor/offset geometry of a level's run: spans the full row height
    /// (<paramref name="inset"/> above and below at depth 0), shrinks to the
    /// run's <see cref="Height"/> and stretches off its bottom edge, whatever
    /// height the row has.
    /// </summary>
    internal static void Stretch(RectTransform rect, float x, float width, float inset, int level)
    {
        float height = Height(level);
        rect.anchorMin = new Vector2(0f, 0f);
        rect.anchorMax = new Vector2(0f, height);
        rect.offsetMin = new Vector2(x, inset);
        // Example: at level 0 the top sits inset below the row top. At level 1 the anchor top is
        // 0.75 of the row and the offset is -0.5 × inset.
        rect.offsetMax = new Vector2(x + width, inset - 2f * inset * height);
    }
}
