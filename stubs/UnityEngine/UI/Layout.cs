// Stand-in for Unity's UnityEngine.UI layout: layout elements and groups, ContentSizeFitter, LayoutRebuilder, LayoutUtility.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI;

public interface ILayoutElement
{
    void CalculateLayoutInputHorizontal();
    void CalculateLayoutInputVertical();
    float minWidth { get; }
    float preferredWidth { get; }
    float flexibleWidth { get; }
    float minHeight { get; }
    float preferredHeight { get; }
    float flexibleHeight { get; }
    int layoutPriority { get; }
}

public interface ILayoutController { void SetLayoutHorizontal(); void SetLayoutVertical(); }
public interface ILayoutGroup : ILayoutController { }
public interface ILayoutSelfController : ILayoutController { }
public interface ILayoutIgnorer { bool ignoreLayout { get; } }

public class LayoutElement : UIBehaviour, ILayoutElement, ILayoutIgnorer
{
    private bool m_IgnoreLayout;
    private float m_MinWidth = -1, m_MinHeight = -1, m_PreferredWidth = -1, m_PreferredHeight = -1, m_FlexibleWidth = -1, m_FlexibleHeight = -1;
    private int m_LayoutPriority = 1;
    public virtual bool ignoreLayout { get => m_IgnoreLayout; set { m_IgnoreLayout = value; SetDirty(); } }
    public virtual float minWidth { get => m_MinWidth; set { m_MinWidth = value; SetDirty(); } }
    public virtual float minHeight { get => m_MinHeight; set { m_MinHeight = value; SetDirty(); } }
    public virtual float preferredWidth { get => m_PreferredWidth; set { m_PreferredWidth = value; SetDirty(); } }
    public virtual float preferredHeight { get => m_PreferredHeight; set { m_PreferredHeight = value; SetDirty(); } }
    public virtual float flexibleWidth { get => m_FlexibleWidth; set { m_FlexibleWidth = value; SetDirty(); } }
    public virtual float flexibleHeight { get => m_FlexibleHeight; set { m_FlexibleHeight = value; SetDirty(); } }
    public virtual int layoutPriority { get => m_LayoutPriority; set { m_LayoutPriority = value; SetDirty(); } }
    public virtual void CalculateLayoutInputHorizontal() { }
    public virtual void CalculateLayoutInputVertical() { }
    public override void OnEnable() => SetDirty();
    public override void OnDisable() => SetDirty();
    private void SetDirty() { if (transform is RectTransform rt) LayoutRebuilder.MarkLayoutForRebuild(rt); }
}

[RequireComponent(typeof(RectTransform))]
public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutGroup
{
    private RectOffset m_Padding = new();
    private TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
    public RectOffset padding { get => m_Padding; set { m_Padding = value; SetDirty(); } }
    public TextAnchor childAlignment { get => m_ChildAlignment; set { m_ChildAlignment = value; SetDirty(); } }
    public RectTransform rectTransform => transform as RectTransform;

    // The active children that take part in the layout, in sibling order.
    public List<RectTransform> rectChildren
    {
        get
        {
            var list = new List<RectTransform>();
            for (int i = 0; i < transform.childCount; i++)
            {
                if (transform.GetChild(i) is not RectTransform child || !child.gameObject.activeInHierarchy) continue;
                if (child.GetComponents<Component>().Any(c => c is ILayoutIgnorer { ignoreLayout: true } && c is Behaviour { isActiveAndEnabled: true })) continue;
                list.Add(child);
            }
            return list;
        }
    }

    public virtual void CalculateLayoutInputHorizontal() { }
    public virtual void CalculateLayoutInputVertical() { }
    public abstract void SetLayoutHorizontal();
    public abstract void SetLayoutVertical();
    public virtual float minWidth => GetTotal(0, 0);
    public virtual float preferredWidth => GetTotal(0, 1);
    public virtual float flexibleWidth => GetTotal(0, 2);
    public virtual float minHeight => GetTotal(1, 0);
    public virtual float preferredHeight => GetTotal(1, 1);
    public virtual float flexibleHeight => GetTotal(1, 2);
    public virtual int layoutPriority => 0;

    // kind: 0 min, 1 preferred, 2 flexible; measured from the children now.
    public abstract float GetTotal(int axis, int kind);

    public float Padding(int axis) => axis == 0 ? padding.horizontal : padding.vertical;
    public float Alignment(int axis) => axis == 0 ? (int)childAlignment % 3 * 0.5f : (int)childAlignment / 3 * 0.5f;

    // The offset from the start edge that places `required` space by the alignment.
    public float GetStartOffset(int axis, float required)
    {
        float available = rectTransform.rect.size[axis] - Padding(axis);
        return (axis == 0 ? padding.left : padding.top) + (available - required) * Alignment(axis);
    }

    // Places a child along an axis, measured from the group's left or top edge.
    public void SetChildAlongAxis(RectTransform rect, int axis, float pos, float? size = null)
    {
        if (rect == null) return;
        var min = rect.anchorMin; var max = rect.anchorMax;
        min[axis] = max[axis] = axis == 0 ? 0f : 1f;
        rect.anchorMin = min; rect.anchorMax = max;
        var sd = rect.sizeDelta;
        if (size.HasValue) { sd[axis] = size.Value; rect.sizeDelta = sd; }
        float s = sd[axis];
        var p = rect.anchoredPosition;
        p[axis] = axis == 0 ? pos + s * rect.pivot.x : -pos - s * (1f - rect.pivot.y);
        rect.anchoredPosition = p;
    }

    public override void OnEnable() { Enabled.Add(this); SetDirty(); }
    public override void OnDisable() { Enabled.Remove(this); SetDirty(); }
    public override void OnRectTransformDimensionsChange() => SetDirty();
    public virtual void OnTransformChildrenChanged() => SetDirty();
    public void SetDirty() { if (rectTransform != null) LayoutRebuilder.MarkLayoutForRebuild(rectTransform); }

    // The engine has no change messages here: a group whose size or children changed is marked
    // at the next canvas update.
    internal static readonly HashSet<LayoutGroup> Enabled = new();
    private int m_Signature;
    internal void CheckChanged(bool mark = true)
    {
        var hash = rectTransform.rect.size.GetHashCode();
        for (int i = 0; i < transform.childCount; i++)
            if (transform.GetChild(i) is RectTransform child && child.gameObject.activeSelf)
                hash = hash * 31 + child.GetHashCode() * 7 + child.sizeDelta.GetHashCode();
        if (hash != m_Signature) { m_Signature = hash; if (mark) SetDirty(); }
    }
}

public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
{
    private float m_Spacing;
    private bool m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true, m_ChildControlWidth = true, m_ChildControlHeight = true;
    public float spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
    public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set { m_ChildForceExpandWidth = value; SetDirty(); } }
    public bool childForceExpandHeight { get => m_ChildForceExpandHeight; set { m_ChildForceExpandHeight = value; SetDirty(); } }
    public bool childControlWidth { get => m_ChildControlWidth; set { m_ChildControlWidth = value; SetDirty(); } }
    public bool childControlHeight { get => m_ChildControlHeight; set { m_ChildControlHeight = value; SetDirty(); } }

    public abstract bool IsVertical { get; }
    private int MainAxis => IsVertical ? 1 : 0;

    private void ChildSizes(RectTransform child, int axis, out float min, out float pref, out float flex)
    {
        bool control = axis == 0 ? childControlWidth : childControlHeight;
        bool expand = axis == 0 ? childForceExpandWidth : childForceExpandHeight;
        if (control)
        {
            min = LayoutUtility.GetMinSize(child, axis);
            pref = Mathf.Max(min, LayoutUtility.GetPreferredSize(child, axis));
            flex = LayoutUtility.GetFlexibleSize(child, axis);
        }
        else
        {
            min = pref = child.sizeDelta[axis];
            flex = 0f;
        }
        if (expand) flex = Mathf.Max(flex, 1f);
    }

    public override float GetTotal(int axis, int kind)
    {
        var children = rectChildren;
        float total = 0f;
        foreach (var child in children)
        {
            ChildSizes(child, axis, out var min, out var pref, out var flex);
            float v = kind == 0 ? min : kind == 1 ? pref : flex;
            total = axis == MainAxis ? total + v : Mathf.Max(total, v);
        }
        if (kind == 2) return total;
        if (axis == MainAxis && children.Count > 1) total += spacing * (children.Count - 1);
        return total + Padding(axis);
    }

    public override void SetLayoutHorizontal() => Arrange(0);
    public override void SetLayoutVertical() => Arrange(1);

    private void Arrange(int axis)
    {
        var children = rectChildren;
        bool control = axis == 0 ? childControlWidth : childControlHeight;
        float inner = rectTransform.rect.size[axis] - Padding(axis);
        if (axis != MainAxis)
        {
            foreach (var child in children)
            {
                ChildSizes(child, axis, out var min, out var pref, out var flex);
                float space = Mathf.Clamp(inner, min, flex > 0f ? inner : pref);
                float start = GetStartOffset(axis, space);
                if (control) SetChildAlongAxis(child, axis, start, space);
                else SetChildAlongAxis(child, axis, start + (space - child.sizeDelta[axis]) * Alignment(axis));
            }
            return;
        }
        float totalMin = GetTotal(axis, 0) - Padding(axis), totalPref = GetTotal(axis, 1) - Padding(axis), totalFlex = GetTotal(axis, 2);
        float ratio = totalPref > totalMin ? Mathf.Clamp01((inner - totalMin) / (totalPref - totalMin)) : 1f;
        float extra = totalFlex > 0f ? Mathf.Max(0f, inner - totalPref) / totalFlex : 0f;
        // When the children overflow and none is flexible, the start is still shifted by the
        // alignment. For example, with inner space 100, preferred total 140 and middle alignment,
        // the start is padding.left - 20. Unity uses the alignment only when there is space to
        // spare and otherwise starts at the padding.
        float pos = totalFlex > 0f ? (axis == 0 ? padding.left : padding.top) : GetStartOffset(axis, totalPref);
        foreach (var child in children)
        {
            ChildSizes(child, axis, out var min, out var pref, out var flex);
            float size = Mathf.Lerp(min, pref, ratio) + extra * flex;
            if (control) SetChildAlongAxis(child, axis, pos, size);
            else SetChildAlongAxis(child, axis, pos + (size - child.sizeDelta[axis]) * Alignment(axis));
            pos += size + spacing;
        }
    }
}

public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { public override bool IsVertical => false; }
public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { public override bool IsVertical => true; }

public class GridLayoutGroup : LayoutGroup
{
    public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }

    private Vector2 m_CellSize = new(100f, 100f), m_Spacing;
    private Constraint m_Constraint;
    private int m_ConstraintCount = 2;
    public Vector2 cellSize { get => m_CellSize; set { m_CellSize = value; SetDirty(); } }
    public Vector2 spacing { get => m_Spacing; set { m_Spacing = value; SetDirty(); } }
    public Constraint constraint { get => m_Constraint; set { m_Constraint = value; SetDirty(); } }
    public int constraintCount { get => m_ConstraintCount; set { m_ConstraintCount = Math.Max(1, value); SetDirty(); } }

    private int Columns(int count)
    {
        if (count == 0) return 1;
        if (constraint == Constraint.FixedColumnCount) return constraintCount;
        if (constraint == Constraint.FixedRowCount) return Mathf.CeilToInt(count / (float)constraintCount);
        float width = rectTransform.rect.width - padding.horizontal + spacing.x;
        return Mathf.Clamp(Mathf.FloorToInt(width / (cellSize.x + spacing.x)), 1, count);
    }

    /// <summary>
    /// A Flexible grid takes both its minimum and preferred width from the columns that fit its
    /// current width. Unity reports one column as the minimum and the square root of the child
    /// count, rounded up, as preferred, so five children prefer three columns there.
    /// </summary>
    public override float GetTotal(int axis, int kind)
    {
        if (kind == 2) return 0f;
        int count = rectChildren.Count, columns = Columns(count);
        int cells = axis == 0 ? columns : Mathf.CeilToInt(count / (float)columns);
        return Padding(axis) + cells * cellSize[axis] + Mathf.Max(0, cells - 1) * spacing[axis];
    }

    public override void SetLayoutHorizontal() => Arrange(0);
    public override void SetLayoutVertical() => Arrange(1);

    /// <summary>
    /// Cells fill row by row from the aligned top-left corner. Unity's startCorner and startAxis
    /// choices have no counterpart here.
    /// </summary>
    private void Arrange(int axis)
    {
        var children = rectChildren;
        int columns = Columns(children.Count), rows = Mathf.CeilToInt(children.Count / (float)columns);
        int cells = axis == 0 ? Math.Min(columns, children.Count) : rows;
        float start = GetStartOffset(axis, cells * cellSize[axis] + Mathf.Max(0, cells - 1) * spacing[axis]);
        for (int i = 0; i < children.Count; i++)
        {
            int index = axis == 0 ? i % columns : i / columns;
            SetChildAlongAxis(children[i], axis, start + index * (cellSize[axis] + spacing[axis]), cellSize[axis]);
        }
    }
}

[RequireComponent(typeof(RectTransform))]
public class ContentSizeFitter : UIBehaviour, ILayoutSelfController
{
    public enum FitMode { Unconstrained, MinSize, PreferredSize }
    private FitMode m_HorizontalFit, m_VerticalFit;
    public FitMode horizontalFit { get => m_HorizontalFit; set { m_HorizontalFit = value; SetDirty(); } }
    public FitMode verticalFit { get => m_VerticalFit; set { m_VerticalFit = value; SetDirty(); } }

    public virtual void SetLayoutHorizontal() => Fit(0, m_HorizontalFit);
    public virtual void SetLayoutVertical() => Fit(1, m_VerticalFit);

    private void Fit(int axis, FitMode fit)
    {
        if (fit == FitMode.Unconstrained || transform is not RectTransform rt) return;
        float size = fit == FitMode.MinSize ? LayoutUtility.GetMinSize(rt, axis) : LayoutUtility.GetPreferredSize(rt, axis);
        rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
    }

    public override void OnEnable() => SetDirty();
    public override void OnRectTransformDimensionsChange() => SetDirty();
    private void SetDirty() { if (transform is RectTransform rt) LayoutRebuilder.MarkLayoutForRebuild(rt); }
}

public static class LayoutUtility
{
    // The value of the highest-priority layout element that sets it (>= 0); ties take the larger.
    private static float Get(RectTransform rect, Func<ILayoutElement, float> value, float fallback)
    {
        if (rect == null) return 0f;
        float result = fallback;
        int priority = int.MinValue;
        foreach (var c in rect.GetComponents<Component>())
        {
            if (c is not ILayoutElement e || (c is Behaviour b && !b.isActiveAndEnabled)) continue;
            float v = value(e);
            if (v < 0f) continue;
            if (e.layoutPriority > priority) { priority = e.layoutPriority; result = v; }
            else if (e.layoutPriority == priority && v > result) result = v;
        }
        return result;
    }

    public static float GetMinSize(RectTransform rect, int axis) => axis == 0 ? GetMinWidth(rect) : GetMinHeight(rect);
    public static float GetPreferredSize(RectTransform rect, int axis) => axis == 0 ? GetPreferredWidth(rect) : GetPreferredHeight(rect);
    public static float GetFlexibleSize(RectTransform rect, int axis) => axis == 0 ? GetFlexibleWidth(rect) : GetFlexibleHeight(rect);
    public static float GetMinWidth(RectTransform rect) => Get(rect, e => e.minWidth, 0f);
    public static float GetMinHeight(RectTransform rect) => Get(rect, e => e.minHeight, 0f);
    public static float GetPreferredWidth(RectTransform rect) => Mathf.Max(GetMinWidth(rect), Get(rect, e => e.preferredWidth, 0f));
    public static float GetPreferredHeight(RectTransform rect) => Mathf.Max(GetMinHeight(rect), Get(rect, e => e.preferredHeight, 0f));
    public static float GetFlexibleWidth(RectTransform rect) => Get(rect, e => e.flexibleWidth, 0f);
    public static float GetFlexibleHeight(RectTransform rect) => Get(rect, e => e.flexibleHeight, 0f);
}

public class LayoutRebuilder
{
    private static readonly HashSet<RectTransform> Pending = new();

    // Marks the outermost layout root above the rect; it is laid out at the next canvas update.
    public static void MarkLayoutForRebuild(RectTransform rect)
    {
        if (rect == null) return;
        CanvasUpdateLoop.Ensure();
        var root = rect;
        for (var parent = rect.parent as RectTransform; parent != null && parent.GetComponent<ILayoutGroup>() != null; parent = parent.parent as RectTransform)
            root = parent;
        Pending.Add(root);
    }

    /// <summary>
    /// This rebuild calls neither CalculateLayoutInputHorizontal nor CalculateLayoutInputVertical,
    /// so an element that computes its sizes there is not refreshed. Unity runs those methods
    /// bottom-up before each axis's control pass.
    /// </summary>
    public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot)
    {
        if (layoutRoot == null) return;
        Pending.Remove(layoutRoot);
        var controllers = new List<ILayoutController>();
        Collect(layoutRoot, controllers);
        // Widths first (top-down), then heights, which can depend on the widths.
        foreach (var c in controllers) c.SetLayoutHorizontal();
        foreach (var c in controllers) c.SetLayoutVertical();
    }

    // Self controllers before groups on each object, parents before children.
    private static void Collect(Transform t, List<ILayoutController> into)
    {
        if (!t.gameObject.activeInHierarchy) return;
        var here = t.GetComponents<Component>().Where(c => c is ILayoutController && c is Behaviour { isActiveAndEnabled: true }).Cast<ILayoutController>();
        into.AddRange(here.OrderBy(c => c is ILayoutSelfController ? 0 : 1));
        for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), into);
    }

    internal static void RebuildPending()
    {
        int guard = 0;
        // At most four passes run. Marks raised while laying out are handled in the next pass, and
        // any still left after the fourth pass are dropped.
        while (Pending.Count > 0 && guard++ < 4)
        {
            var roots = Pending.Where(r => r != null).ToList();
            Pending.Clear();
            foreach (var root in roots) ForceRebuildLayoutImmediate(root);
        }
        Pending.Clear();
    }
}

// The canvas update of the stand-in: pending layouts, then dirty meshes, once a frame.
internal static class CanvasUpdateLoop
{
    static CanvasUpdateLoop() { Canvas.willRenderCanvases += Run; }
    /// <summary>
    /// Calling this empty method makes the static constructor run first, which hooks Run to
    /// Canvas.willRenderCanvases before the first mark is made.
    /// </summary>
    internal static void Ensure() { }

    internal static void Run()
    {
        foreach (var group in LayoutGroup.Enabled.ToArray())
            if (group != null && group.isActiveAndEnabled) group.CheckChanged();
        LayoutRebuilder.RebuildPending();
        // The second check marks nothing. It records the sizes the layout itself just produced, so
        // they are not taken as a new change on the next frame.
        foreach (var group in LayoutGroup.Enabled.ToArray())
            if (group != null && group.isActiveAndEnabled) group.CheckChanged(false);
        var dirty = Graphic.Dirty.ToArray();
        Graphic.Dirty.Clear();
        foreach (var g in dirty)
        {
            if (g == null) continue;
            try { g.Rebuild(); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}
