/*
 * A static registry keeps at most one dashed outline per target RectTransform. The outline is
 * created the first time it is requested and only toggled after that. Visibility is the per-target
 * request combined with a global switch, so SetEnabled can hide every frame without losing which
 * ones were requested. The graphic rebuilds its mesh whenever its size changes. When destroyed, it
 * unregisters itself so that a later Set creates a new one. ResetFrames destroys every outline and
 * turns the global switch back on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ModConfigEnhance.Overview;

// A dashed, rounded border drawn as a child of an editable container. One
// frame is kept per target and shown or hidden on request.
internal static class OverviewEditableFrame
{
    /// <summary>
    /// Pairs a frame's graphic with the state most recently requested for it, so SetEnabled can
    /// restore it.
    /// </summary>
    sealed class Entry
    {
        internal OverviewEditableFrameGraphic Graphic;
        internal bool Requested;
    }
    static readonly Dictionary<RectTransform, Entry> Frames = new();
    static bool _enabled = true;
    internal static void Set(RectTransform target, bool active)
    {
        if (target == null) return;
        // A graphic that Unity has destroyed compares equal to null, so a stale entry is rebuilt
        // the same way as a missing one.
        if (!Frames.TryGetValue(target, out var entry) || entry.Graphic == null)
        {
            // Hiding a target that has no frame does nothing; no object is created just to stay
            // hidden.
            if (!active) return;
            var go = new GameObject("MCE_EditableFrame", typeof(RectTransform));
            go.transform.SetParent(target, false);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(.5f, .5f);
            // Extend the frame two units past the target on each side.
            rt.offsetMin = new Vector2(-2f, -2f);
            rt.offsetMax = new Vector2(2f, 2f);
            // ignoreLayout keeps the frame out of any layout group on the target, so adding it
            // never moves the target's other children.
            var layout = go.AddComponent<LayoutElement>();
            layout.ignoreLayout = true;
            var g = go.AddComponent<OverviewEditableFrameGraphic>();
            g.Target = target;
            // With raycasts off, clicks pass through the outline to the editable content under it.
            g.raycastTarget = false;
            g.color = new Color(.82f, .75f, .56f, .85f);
            entry = new Entry { Graphic = g };
            Frames[target] = entry;
        }
        entry.Requested = active;
        entry.Graphic.gameObject.SetActive(active && _enabled);
    }
    internal static void SetEnabled(bool active)
    {
        _enabled = active;
        foreach (var entry in Frames.Values)
            if (entry.Graphic != null) entry.Graphic.gameObject.SetActive(active && entry.Requested);
    }
    internal static void ResetFrames()
    {
        foreach (var entry in Frames.Values)
            if (entry.Graphic != null)
            {
                // Destroy only takes effect at the end of the frame, so the object is deactivated
                // first to make the outline vanish at once.
                entry.Graphic.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(entry.Graphic.gameObject);
            }
        // Clearing after the loop avoids changing the dictionary while enumerating it, and the
        // later OnDestroy calls then find nothing to remove.
        Frames.Clear();
        _enabled = true;
    }
    internal static void Remove(RectTransform target, OverviewEditableFrameGraphic graphic)
    {
        if (target is null) return;
        // The reference check stops an old graphic's delayed destruction from removing a newer
        // frame registered for the same target.
        if (Frames.TryGetValue(target, out var entry) && ReferenceEquals(entry.Graphic, graphic)) Frames.Remove(target);
    }
}

internal sealed class OverviewEditableFrameGraphic : MaskableGraphic
{
    internal RectTransform Target;
    public override void OnDestroy()
    {
        OverviewEditableFrame.Remove(Target, this);
        base.OnDestroy();
    }
    public override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();
        SetVerticesDirty();
    }
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Rect r = rectTransform.rect;
        // A rect smaller than 2 units on either side gets an empty mesh.
        if (r.width < 2f || r.height < 2f) return;
        // The corner radius is capped at 7 and at half the shorter side; for example, a 10 by 40
        // rect gets radius 5.
        float radius = Math.Min(7f, Math.Min(r.width, r.height) / 2f);
        float traveled = 0f;
        List<Vector2> points = new(49);
        // The centers are ordered top-right, top-left, bottom-left, bottom-right, so corner k
        // covers angles 90k to 90k+90 degrees.
        Vector2[] centers = { new(r.xMax - radius, r.yMax - radius), new(r.xMin + radius, r.yMax - radius), new(r.xMin + radius, r.yMin + radius), new(r.xMax - radius, r.yMin + radius) };
        for (int corner = 0; corner < 4; ++corner)
            for (int step = 0; step <= 10; ++step)
            {
                // Each corner takes 11 samples 9 degrees apart, giving 44 points plus the closing
                // one. The straight edges are the segments joining one corner's last sample to the
                // next corner's first.
                float angle = (corner * 90 + step * 9) * Mathf.Deg2Rad;
                points.Add(centers[corner] + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius);
            }
        // Close the outline at its first sampled point.
        points.Add(points[0]);
        for (int i = 0; i + 1 < points.Count; i++)
        {
            Vector2 start = points[i]; Vector2 delta = points[i + 1] - start; float length = delta.magnitude;
            if (length < .001f) continue;
            Vector2 direction = delta / length;
            for (float offset = 0f; offset < length; )
            {
                // The dash period is 10 units, drawn for the first 6 and blank for the last 4.
                // Because traveled carries across segments, the pattern continues around corners.
                float phase = traveled % 10f;
                // The step runs to whichever comes first, the segment end or the next dash/gap
                // boundary. For example, with phase 4 it is at most 2, and with phase 7 it is at
                // most 3.
                float step = Math.Min(length - offset, (phase < 6f ? 6f : 10f) - phase);
                // When float remainder leaves phase just short of a boundary, traveled is nudged
                // forward so the loop cannot stall.
                if (step < .001f)
                {
                    if (length - offset < .001f) break;
                    traveled += .001f; continue;
                }
                if (phase < 6f)
                {
                    Vector2 a = start + direction * offset, b = a + direction * step;
                    // This is half the 1.2-unit line width along the normal, so each dash is a
                    // quad centred on the path.
                    Vector2 n = new Vector2(-direction.y, direction.x) * 1.2f * .5f;
                    int base0 = vh.currentVertCount;
                    vh.AddVert(a - n, color, Vector2.zero); vh.AddVert(a + n, color, Vector2.zero);
                    vh.AddVert(b + n, color, Vector2.zero); vh.AddVert(b - n, color, Vector2.zero);
                    vh.AddTriangle(base0, base0 + 1, base0 + 2); vh.AddTriangle(base0, base0 + 2, base0 + 3);
                }
                offset += step; traveled += step;
            }
        }
    }
}
