/*
 * Provides small building blocks for an overview screen. Two graphics build their meshes from
 * code: line-art icons chosen by name, and a slanted tab. One component recenters a menu button's
 * pivot and resizes its text when its height changes, and another keeps a dropdown panel placed
 * against an anchor box, closing it once the anchor goes away. Button layout work goes through
 * OverviewMaintenance: enabling registers Refresh, a size change marks it, and disabling removes
 * it. The dropdown component reads only fields set by Initialize, so Initialize has to run before
 * its first LateUpdate.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using PEAKLib.UI.Elements;

namespace ModConfigEnhance.Overview;

/// <summary>
/// Only holds a callback that takes a bool; nothing in this class invokes it, so the code that adds
/// the component also sets Sync and calls it.
/// </summary>
internal sealed class OverviewToggleVisual : MonoBehaviour
{
    internal Action<bool>? Sync;
}

internal sealed class OverviewButtonLayout : MonoBehaviour
{
    internal PeakMenuButton? Peak;
    /// <summary>
    /// Starts at -1 so the first Refresh, with any real height of zero or more, differs by at least
    /// 0.1 and runs the full layout.
    /// </summary>
    private float _height = -1.0f;

    /// <summary>
    /// Moves the pivot to the center without moving the rect on screen. A pivot change alone shifts
    /// the corners: with pivot (0,0) and width 100, moving to 0.5 puts the bottom-left corner 50
    /// units left. Comparing the bottom-left world corner before and after gives that shift, and
    /// adding it back to position undoes it. Scale is set to one while measuring and restored at
    /// the end.
    /// </summary>
    internal static void CenterPivot(RectTransform rect)
    {
        // Returns early for rects that are already centered, which Refresh hits on every call
        // after the first.
        if (rect.pivot == new Vector2(0.5f, 0.5f)) return;
        var localScale = rect.localScale;
        rect.localScale = Vector3.one;
        // GetWorldCorners fills the four slots in the order bottom-left, top-left, top-right,
        // bottom-right, so slot 0 is the bottom-left corner.
        rect.GetWorldCorners(Corners);
        var oldBottomLeft = Corners[0];
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.GetWorldCorners(Corners);
        rect.position += oldBottomLeft - Corners[0];
        rect.localScale = localScale;
    }

    private void OnEnable() => OverviewMaintenance.RegisterEvent(this, Refresh);
    private void OnDisable() => OverviewMaintenance.Remove(this);
    private void OnRectTransformDimensionsChange() => OverviewMaintenance.Mark(this, Refresh);

    /// <summary>
    /// Recenters the pivot on every call, but refits borders and text only when the height has
    /// changed by 0.1 or more since the last full pass.
    /// </summary>
    private void Refresh()
    {
        if (Peak == null || Peak!.RectTransform == null) return;
        CenterPivot(Peak!.RectTransform);
        var height = Peak!.RectTransform.rect.height;
        if (Math.Abs(height - _height) < 0.1f) return;
        _height = height;
        ModConfigSidebarWidgets.FitBorders(Peak!);
        var text = Peak!.Text;
        if (text != null && !text.enableAutoSizing)
        {
            // Sets the font to 42% of the button height, capped at 30: a height of 50 gives 21,
            // and 80 gives 33.6, which is capped to 30. This is skipped when auto sizing is on, so
            // that setting keeps control of the size.
            text.fontSize = Math.Min(30.0f, height * 0.42f);
        }
    }

    /// <summary>
    /// One buffer shared by every instance, so CenterPivot allocates nothing on each call.
    /// </summary>
    private static readonly Vector3[] Corners = new Vector3[4];
}

/// <summary>
/// Draws line-art icons in a unit square from (0,0) to (1,1) that is scaled into the rect. Kind
/// selects the shape, and any value not matched below, including the default "home", falls through
/// to the house drawn at the end.
/// </summary>
internal sealed class OverviewIconGraphic : MaskableGraphic
{
    internal string Kind = "home";

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        var r = rectTransform.rect;
        // Fits the largest centered square: for a 100 by 60 rect, s is 60 and origin is the center
        // minus (30,30).
        var s = Math.Min(r.width, r.height);
        var origin = r.center - new Vector2(s / 2.0f, s / 2.0f);
        // Draws one segment as a quad, offset by half the thickness on each side of the line, so
        // the stroke is thickness times s wide: with s 60 and the default 0.075, it is 4.5 units
        // wide. If both ends are equal, the direction is zero and the quad has no area.
        void Line(float ax, float ay, float bx, float by, float thickness = 0.075f)
        {
            var a = origin + new Vector2(ax, ay) * s;
            var b = origin + new Vector2(bx, by) * s;
            var direction = (b - a).normalized;
            var normal = new Vector2(-direction.y, direction.x) * s * thickness / 2.0f;
            // Takes the vertex count before adding, so the two triangles point at this quad's four
            // new vertices.
            var i = vh.currentVertCount;
            vh.AddVert(a - normal, color, Vector2.zero);
            vh.AddVert(a + normal, color, Vector2.zero);
            vh.AddVert(b + normal, color, Vector2.zero);
            vh.AddVert(b - normal, color, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
        // Fills four points as a fan of two triangles from a, which covers the shape only when the
        // points are given in order around a convex outline.
        void Polygon(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
        {
            var i = vh.currentVertCount;
            vh.AddVert(origin + a * s, color, Vector2.zero);
            vh.AddVert(origin + b * s, color, Vector2.zero);
            vh.AddVert(origin + c * s, color, Vector2.zero);
            vh.AddVert(origin + d * s, color, Vector2.zero);
            vh.AddTriangle(i, i + 1, i + 2);
            vh.AddTriangle(i, i + 2, i + 3);
        }
        if (Kind == "plus") { Line(0.18f, 0.5f, 0.82f, 0.5f); Line(0.5f, 0.18f, 0.5f, 0.82f); return; }
        if (Kind == "arrow-right") { Line(0.18f, 0.5f, 0.8f, 0.5f); Line(0.52f, 0.24f, 0.82f, 0.52f); Line(0.52f, 0.76f, 0.82f, 0.48f); return; }
        if (Kind == "triangle-right" || Kind == "triangle-down")
        {
            var a = Kind == "triangle-right" ? new Vector2(0.3f, 0.18f) : new Vector2(0.18f, 0.68f);
            var b = Kind == "triangle-right" ? new Vector2(0.3f, 0.82f) : new Vector2(0.82f, 0.68f);
            var c = Kind == "triangle-right" ? new Vector2(0.78f, 0.5f) : new Vector2(0.5f, 0.2f);
            vh.AddVert(origin + a * s, color, Vector2.zero);
            vh.AddVert(origin + b * s, color, Vector2.zero);
            vh.AddVert(origin + c * s, color, Vector2.zero);
            // Uses fixed indices 0 to 2, which is only valid because the helper was cleared and
            // nothing has been added before this branch.
            vh.AddTriangle(0, 1, 2);
            return;
        }
        if (Kind == "import")
        {
            Line(0.5f, 0.9f, 0.5f, 0.35f, 0.095f);
            Line(0.28f, 0.57f, 0.5f, 0.35f, 0.095f);
            Line(0.5f, 0.35f, 0.72f, 0.57f, 0.095f);
            Line(0.15f, 0.38f, 0.15f, 0.12f);
            Line(0.15f, 0.12f, 0.85f, 0.12f);
            Line(0.85f, 0.12f, 0.85f, 0.38f);
            return;
        }
        if (Kind == "gear")
        {
            // Twenty chords of pi/10 each approximate a full ring of radius 0.29. The eight spokes
            // after it run from radius 0.25 to 0.43 at 45 degree steps.
            for (int i = 0; i < 20; i++)
            {
                float a = i * MathF.PI / 10.0f, b = a + MathF.PI / 10.0f;
                Line(0.5f + 0.29f * MathF.Cos(a), 0.5f + 0.29f * MathF.Sin(a), 0.5f + 0.29f * MathF.Cos(b), 0.5f + 0.29f * MathF.Sin(b), 0.095f);
            }
            for (int i = 0; i < 8; i++)
            {
                float angle = i * MathF.PI / 4.0f;
                Line(0.5f + 0.25f * MathF.Cos(angle), 0.5f + 0.25f * MathF.Sin(angle), 0.5f + 0.43f * MathF.Cos(angle), 0.5f + 0.43f * MathF.Sin(angle), 0.12f);
            }
            return;
        }
        if (Kind == "palette")
        {
            for (int i = 0; i < 20; i++)
            {
                float a = i * MathF.PI / 10.0f, b = a + MathF.PI / 10.0f;
                Line(0.5f + 0.4f * MathF.Cos(a), 0.5f + 0.4f * MathF.Sin(a), 0.5f + 0.4f * MathF.Cos(b), 0.5f + 0.4f * MathF.Sin(b), 0.065f);
            }
            // Very short segments with thick strokes show up as dots. The last, longer one forms a
            // wider mark near the bottom.
            Line(0.32f, 0.66f, 0.34f, 0.66f, 0.13f); Line(0.63f, 0.7f, 0.65f, 0.7f, 0.13f); Line(0.73f, 0.4f, 0.75f, 0.4f, 0.13f); Line(0.24f, 0.39f, 0.26f, 0.39f, 0.13f); Line(0.45f, 0.2f, 0.6f, 0.2f, 0.15f);
            return;
        }
        // A segment 0.6 long with a 0.6 stroke fills a 0.6 by 0.6 square swatch.
        if (Kind == "color") { Line(0.2f, 0.5f, 0.8f, 0.5f, 0.6f); return; }
        if (Kind == "pencil") { Line(0.12f, 0.12f, 0.76f, 0.76f, 0.18f); Line(0.15f, 0.08f, 0.03f, 0.03f, 0.1f); Line(0.79f, 0.79f, 0.89f, 0.89f, 0.18f); return; }
        if (Kind == "hide")
        {
            for (int i = 0; i < 10; i++)
            {
                // Each arc spans pi/8, but the steps are pi/5 apart, so the circle is drawn dashed
                // with gaps between its pieces.
                float a = i * MathF.PI / 5.0f, b = a + MathF.PI / 8.0f;
                Line(0.5f + 0.27f * MathF.Cos(a), 0.5f + 0.27f * MathF.Sin(a), 0.5f + 0.27f * MathF.Cos(b), 0.5f + 0.27f * MathF.Sin(b), 0.065f);
            }
            for (int i = 0; i < 3; i++)
            {
                float a = 0.3f + i * 0.15f, b = a + 0.1f;
                Line(a, a, b, b, 0.1f);
                Line(a, 1.0f - a, b, 1.0f - b, 0.1f);
            }
            return;
        }
        if (Kind == "speaker" || Kind == "speaker-muted")
        {
            Polygon(new Vector2(0.1f, 0.38f), new Vector2(0.1f, 0.62f), new Vector2(0.28f, 0.62f), new Vector2(0.28f, 0.38f));
            Polygon(new Vector2(0.28f, 0.38f), new Vector2(0.28f, 0.62f), new Vector2(0.5f, 0.84f), new Vector2(0.5f, 0.16f));
            if (Kind == "speaker-muted") { Line(0.62f, 0.36f, 0.88f, 0.64f, 0.09f); Line(0.62f, 0.64f, 0.88f, 0.36f, 0.09f); return; }
            // Two wave arcs from -0.75 to 0.75 radians, each in six 0.25 radian pieces, sit at
            // radii 0.17 and 0.31 around the icon center.
            foreach (float radius in new[] { 0.17f, 0.31f })
            {
                for (int i = 0; i < 6; i++)
                {
                    float a = -0.75f + i * 0.25f, b = a + 0.25f;
                    Line(0.5f + radius * MathF.Cos(a), 0.5f + radius * MathF.Sin(a), 0.5f + radius * MathF.Cos(b), 0.5f + radius * MathF.Sin(b), 0.07f);
                }
            }
            return;
        }
        if (Kind == "folder")
        {
            Line(0.1f, 0.18f, 0.9f, 0.18f); Line(0.9f, 0.18f, 0.9f, 0.68f); Line(0.9f, 0.68f, 0.1f, 0.68f); Line(0.1f, 0.68f, 0.1f, 0.18f); Line(0.1f, 0.68f, 0.14f, 0.8f); Line(0.14f, 0.8f, 0.4f, 0.8f); Line(0.4f, 0.8f, 0.46f, 0.68f);
            return;
        }
        if (Kind == "check") { Line(0.16f, 0.52f, 0.4f, 0.26f, 0.13f); Line(0.4f, 0.26f, 0.86f, 0.78f, 0.13f); return; }
        if (Kind == "cross") { Line(0.2f, 0.2f, 0.8f, 0.8f, 0.13f); Line(0.2f, 0.8f, 0.8f, 0.2f, 0.13f); return; }
        if (Kind == "warn") { Line(0.5f, 0.88f, 0.08f, 0.14f, 0.09f); Line(0.08f, 0.14f, 0.92f, 0.14f, 0.09f); Line(0.92f, 0.14f, 0.5f, 0.88f, 0.09f); Line(0.5f, 0.34f, 0.5f, 0.62f, 0.1f); Line(0.5f, 0.22f, 0.5f, 0.25f, 0.11f); return; }
        if (Kind == "star")
        {
            for (int i = 0; i < 5; i++)
            {
                // Each step advances 144 degrees around a pentagon that starts at the top, so
                // joining every second vertex traces a five-pointed star in five strokes.
                float a = MathF.PI / 2.0f + i * 4.0f * MathF.PI / 5.0f, b = MathF.PI / 2.0f + (i + 1) * 4.0f * MathF.PI / 5.0f;
                Line(0.5f + 0.42f * MathF.Cos(a), 0.5f + 0.42f * MathF.Sin(a), 0.5f + 0.42f * MathF.Cos(b), 0.5f + 0.42f * MathF.Sin(b), 0.08f);
            }
            return;
        }
        if (Kind == "file") { Line(0.2f, 0.1f, 0.2f, 0.9f, 0.08f); Line(0.2f, 0.9f, 0.62f, 0.9f, 0.08f); Line(0.62f, 0.9f, 0.82f, 0.7f, 0.08f); Line(0.82f, 0.7f, 0.82f, 0.1f, 0.08f); Line(0.82f, 0.1f, 0.2f, 0.1f, 0.08f); Line(0.62f, 0.9f, 0.62f, 0.7f, 0.07f); Line(0.62f, 0.7f, 0.82f, 0.7f, 0.07f); Line(0.32f, 0.52f, 0.7f, 0.52f, 0.07f); Line(0.32f, 0.32f, 0.7f, 0.32f, 0.07f); return; }
        if (Kind == "mod") { Line(0.5f, 0.92f, 0.12f, 0.72f, 0.08f); Line(0.12f, 0.72f, 0.12f, 0.28f, 0.08f); Line(0.12f, 0.28f, 0.5f, 0.08f, 0.08f); Line(0.5f, 0.08f, 0.88f, 0.28f, 0.08f); Line(0.88f, 0.28f, 0.88f, 0.72f, 0.08f); Line(0.88f, 0.72f, 0.5f, 0.92f, 0.08f); Line(0.12f, 0.72f, 0.5f, 0.52f, 0.07f); Line(0.5f, 0.52f, 0.88f, 0.72f, 0.07f); Line(0.5f, 0.52f, 0.5f, 0.08f, 0.07f); return; }
        if (Kind == "gearfile") { Line(0.2f, 0.1f, 0.2f, 0.9f, 0.08f); Line(0.2f, 0.9f, 0.82f, 0.9f, 0.08f); Line(0.82f, 0.9f, 0.82f, 0.1f, 0.08f); Line(0.82f, 0.1f, 0.2f, 0.1f, 0.08f); Line(0.32f, 0.66f, 0.7f, 0.66f, 0.07f); Line(0.32f, 0.5f, 0.7f, 0.5f, 0.07f); Line(0.32f, 0.34f, 0.56f, 0.34f, 0.07f); return; }
        if (Kind == "dot") { Line(0.44f, 0.5f, 0.56f, 0.5f, 0.24f); return; }
        if (Kind == "refresh")
        {
            for (int index = 0; index < 2; index++)
            {
                // Two arcs half a turn apart each sweep 2.25 radians clockwise, because the angle
                // decreases, in ten chords.
                float start = 0.18f + index * MathF.PI;
                const float sweep = 2.25f;
                float radius = 0.34f;
                const int steps = 10;
                for (int i = 0; i < steps; i++)
                {
                    float a = start - i * sweep / steps, b = start - (i + 1) * sweep / steps;
                    Line(0.5f + radius * MathF.Cos(a), 0.5f + radius * MathF.Sin(a), 0.5f + radius * MathF.Cos(b), 0.5f + radius * MathF.Sin(b), 0.08f);
                }
                float angle = start - sweep;
                var arrow = new Vector2(0.5f + radius * MathF.Cos(angle), 0.5f + radius * MathF.Sin(angle));
                var tangent = new Vector2(-MathF.Sin(angle), MathF.Cos(angle));
                var outward = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                // The arc travels with a decreasing angle, so the positive tangent points back
                // along it. The two prongs, set 0.09 to either side of the arc, therefore form a
                // head pointing in the direction of travel.
                var a0 = arrow + tangent * 0.14f + outward * 0.09f;
                var a1 = arrow + tangent * 0.14f - outward * 0.09f;
                Line(arrow.x, arrow.y, a0.x, a0.y, 0.08f);
                Line(arrow.x, arrow.y, a1.x, a1.y, 0.08f);
            }
            return;
        }
        // The default house shape: a roof, two walls, and a floor line broken by a door outline.
        Line(0.08f, 0.54f, 0.5f, 0.91f); Line(0.5f, 0.91f, 0.92f, 0.54f); Line(0.21f, 0.59f, 0.21f, 0.12f); Line(0.79f, 0.59f, 0.79f, 0.12f); Line(0.21f, 0.12f, 0.38f, 0.12f); Line(0.38f, 0.12f, 0.38f, 0.43f); Line(0.38f, 0.43f, 0.62f, 0.43f); Line(0.62f, 0.43f, 0.62f, 0.12f); Line(0.62f, 0.12f, 0.79f, 0.12f);
    }
}

/// <summary>
/// Fills the rect with a slanted quad: the top edge is shifted 12 local units to the right of the
/// bottom edge. The shift is fixed and does not scale with the rect.
/// </summary>
internal sealed class OverviewTabGraphic : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        var r = rectTransform.rect;
        const float skew = 12.0f;
        vh.AddVert(new Vector3(r.xMin, r.yMin), color, Vector2.zero);
        vh.AddVert(new Vector3(r.xMin + skew, r.yMax), color, Vector2.zero);
        vh.AddVert(new Vector3(r.xMax, r.yMax), color, Vector2.zero);
        vh.AddVert(new Vector3(r.xMax - skew, r.yMin), color, Vector2.zero);
        vh.AddTriangle(0, 1, 2);
        vh.AddTriangle(0, 2, 3);
    }
}

/// <summary>
/// Data for one option. Entry is created when the option is made so it is never null, while the
/// read, write and hint callbacks and the label color are optional.
/// </summary>
internal sealed class SourceToolOption
{
    internal UiMenuEntry Entry = new UiMenuEntry();
    internal Func<bool>? ReadValue;
    internal Action<bool>? WriteValue;
    internal Func<string>? Hint;
    internal Color? LabelColor;
    internal bool RowInvokes;
}

/// <summary>
/// Keeps its label, tint and the given options list reference, and has no way to change them after
/// construction.
/// </summary>
internal sealed class SourceToolGroup
{
    internal readonly string Label;
    internal readonly Color Tint;
    internal readonly IReadOnlyList<SourceToolOption> Options;

    internal SourceToolGroup(string label, Color tint, IReadOnlyList<SourceToolOption> options)
    {
        Label = label;
        Tint = tint;
        Options = options;
    }
}

/// <summary>
/// Keeps a dropdown panel placed as a popover inside its host, next to a fixed anchor box, and
/// closes it when the anchor is gone.
/// </summary>
internal sealed class SourceToolsDropdownLayout : MonoBehaviour
{
    private RectTransform? _host;
    private RectTransform? _panel;
    private RectTransform? _anchor;
    /// <summary>
    /// Fixed at Initialize, so if the anchor moves the panel does not follow; only a change in host
    /// size leads to a new placement.
    /// </summary>
    private UiGeometry.Box _anchorBox;
    private Vector2 _hostSize;
    private float _width;
    private float _height;
    private Action? _close;

    internal void Initialize(
        RectTransform host,
        RectTransform panel,
        RectTransform anchor,
        UiGeometry.Box anchorBox,
        float width,
        float height,
        Action close)
    {
        _host = host;
        _panel = panel;
        _anchor = anchor;
        _anchorBox = anchorBox;
        _width = width;
        _height = height;
        _close = close;
        // Places the panel right away, so it is already in position before the first LateUpdate.
        Reposition();
    }

    private void Reposition()
    {
        // Caches the host size that LateUpdate compares against to detect a resize.
        _hostSize = _host!.rect.size;
        var place = UiGeometry.Popover(_hostSize.x, _hostSize.y, _anchorBox, _width, _height);
        OverviewUi.Place(_panel!, place.X, place.Y, place.Width, place.Height);
    }

    private void LateUpdate()
    {
        // Closes when the host or anchor has been destroyed, which Unity reports as null, or when
        // the anchor is inactive in the hierarchy.
        if (_host == null || _anchor == null || !_anchor!.gameObject.activeInHierarchy)
        {
            _close!.Invoke();
            return;
        }
        // Unity's Vector2 inequality is approximate, so tiny float noise in the host size does not
        // trigger a new placement.
        if (_hostSize != _host!.rect.size) Reposition();
    }
}
