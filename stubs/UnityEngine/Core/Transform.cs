// Stand-in for UnityEngine.Transform, RectTransform and RectTransformUtility: hierarchy and rects in screen pixels.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform? m_Parent;
    internal readonly List<Transform> m_Children = new();
    internal Vector3 m_LocalPosition;
    Quaternion m_LocalRotation = Quaternion.identity;
    Vector3 m_LocalScale = Vector3.one;

    internal Transform() { }

    public Transform? parent { get => m_Parent; set => SetParent(value, true); }
    public int childCount => m_Children.Count;
    /// <summary>
    /// An out-of-range index throws the list's ArgumentOutOfRangeException here, where Unity throws
    /// a UnityException for a child out of bounds.
    /// </summary>
    public Transform GetChild(int index) => m_Children[index];
    public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();

    public void SetParent(Transform? p) => SetParent(p, true);
    public void SetParent(Transform? p, bool worldPositionStays)
    {
        if (p == this || (p != null && p.IsChildOf(this))) return;
        if (p is null && m_Parent is null) return;
        var wasActive = gameObject.activeInHierarchy;
        Vector3 world = position; var rot = rotation;
        var oldScene = gameObject.scene;
        if (wasActive && p != null && !p.gameObject.activeInHierarchy) Activation.Deactivate(gameObject);
        if (m_Parent != null) m_Parent.m_Children.Remove(this); else SceneManager.Roots.Remove(this);
        m_Parent = p;
        if (p != null) p.m_Children.Add(this);
        else { SceneManager.Roots.Add(this); gameObject.m_Scene = oldScene; }
        // Only world position and rotation are restored; Unity's SetParent with worldPositionStays
        // also keeps the world scale, which this stub leaves as the old local scale.
        if (worldPositionStays) { position = world; rotation = rot; }
        if (!wasActive && gameObject.activeInHierarchy) Activation.Activate(gameObject);
    }
    // Hands parent, children and place over to the RectTransform that replaces this Transform.
    internal void MoveTo(Transform t)
    {
        t.m_Parent = m_Parent; t.m_LocalPosition = m_LocalPosition; t.m_LocalRotation = m_LocalRotation; t.m_LocalScale = m_LocalScale;
        var list = m_Parent != null ? m_Parent.m_Children : SceneManager.Roots;
        list[list.IndexOf(this)] = t;
        foreach (var c in m_Children) { c.m_Parent = t; t.m_Children.Add(c); }
        m_Children.Clear();
        m_Destroyed = true; Live.Remove(this);
    }
    public bool IsChildOf(Transform? p) { for (var t = this; t != null; t = t.m_Parent) if (t == p) return true; return false; }
    List<Transform> Siblings => m_Parent != null ? m_Parent.m_Children : SceneManager.Roots;
    public int GetSiblingIndex() => Siblings.IndexOf(this);
    public void SetSiblingIndex(int index)
    {
        var list = Siblings; list.Remove(this);
        list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
    }
    public void SetAsFirstSibling() => SetSiblingIndex(0);
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
    public Transform? Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
        {
            Transform? next = null;
            foreach (var c in t.m_Children) if (c.name == part) { next = c; break; }
            if (next == null) return null;
            t = next;
        }
        return t;
    }

    internal virtual Vector3 GetLocalPosition() => m_LocalPosition;
    internal virtual void SetLocalPosition(Vector3 v) => m_LocalPosition = v;
    public Vector3 localPosition { get => GetLocalPosition(); set => SetLocalPosition(value); }
    public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value; }
    public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
    public Vector3 position
    {
        get => m_Parent == null ? localPosition : m_Parent.TransformPoint(localPosition);
        set => localPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
        set => m_LocalRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
    }
    public Vector3 TransformPoint(Vector3 p)
    {
        var q = localPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
        return m_Parent == null ? q : m_Parent.TransformPoint(q);
    }
    public Vector3 InverseTransformPoint(Vector3 world)
    {
        var q = (m_Parent == null ? world : m_Parent.InverseTransformPoint(world)) - localPosition;
        q = Quaternion.Inverse(m_LocalRotation) * q;
        return new Vector3(Div(q.x, m_LocalScale.x), Div(q.y, m_LocalScale.y), Div(q.z, m_LocalScale.z));
    }
    static float Div(float a, float b) => b == 0 ? 0 : a / b;
}

public sealed class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }
    Vector2 m_AnchorMin = new(0.5f, 0.5f), m_AnchorMax = new(0.5f, 0.5f), m_Pivot = new(0.5f, 0.5f);
    Vector2 m_SizeDelta = new(100, 100), m_AnchoredPosition;

    public Vector2 anchorMin { get => m_AnchorMin; set => m_AnchorMin = value; }
    public Vector2 anchorMax { get => m_AnchorMax; set => m_AnchorMax = value; }
    public Vector2 pivot { get => m_Pivot; set => m_Pivot = value; }
    public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
    public Vector2 anchoredPosition { get => m_AnchoredPosition; set => m_AnchoredPosition = value; }
    public Vector2 offsetMin
    {
        get => m_AnchoredPosition - Vector2.Scale(m_SizeDelta, m_Pivot);
        set { var max = offsetMax; m_SizeDelta = max - value; m_AnchoredPosition = value + Vector2.Scale(m_SizeDelta, m_Pivot); }
    }
    public Vector2 offsetMax
    {
        get => m_AnchoredPosition + Vector2.Scale(m_SizeDelta, Vector2.one - m_Pivot);
        set { var min = offsetMin; m_SizeDelta = value - min; m_AnchoredPosition = min + Vector2.Scale(m_SizeDelta, m_Pivot); }
    }

    // A root canvas covers the screen, its lower left corner at the world origin.
    bool IsRootCanvas => m_Parent is not RectTransform && gameObject.GetComponent<Canvas>() != null;
    static Vector2 ScreenSize => new(Screen.width, Screen.height);
    // The parent's rect in the parent's local space (zero-size when the parent has none).
    Rect ParentRect => m_Parent is RectTransform p ? p.rect : default;
    public Rect rect
    {
        get
        {
            // A root canvas takes the full screen size in pixels; in Unity its size is the screen
            // divided by the canvas scale factor, which this stub does not apply.
            var size = IsRootCanvas ? ScreenSize : Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin) + m_SizeDelta;
            return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
        }
    }
    Vector2 AnchorReference
    {
        get
        {
            var pr = ParentRect;
            var min = pr.position + Vector2.Scale(pr.size, m_AnchorMin);
            var max = pr.position + Vector2.Scale(pr.size, m_AnchorMax);
            return min + Vector2.Scale(max - min, m_Pivot);
        }
    }
    internal override Vector3 GetLocalPosition()
    {
        if (IsRootCanvas) { Vector3 at = Vector2.Scale(ScreenSize, m_Pivot); return m_Parent == null ? at : m_Parent.InverseTransformPoint(at); }
        var p = AnchorReference + m_AnchoredPosition;
        return new Vector3(p.x, p.y, m_LocalPosition.z);
    }
    internal override void SetLocalPosition(Vector3 v)
    {
        m_LocalPosition.z = v.z;
        if (!IsRootCanvas) m_AnchoredPosition = (Vector2)v - AnchorReference;
    }

    public void GetLocalCorners(Vector3[] corners)
    {
        var r = rect;
        corners[0] = new Vector3(r.xMin, r.yMin); corners[1] = new Vector3(r.xMin, r.yMax);
        corners[2] = new Vector3(r.xMax, r.yMax); corners[3] = new Vector3(r.xMax, r.yMin);
    }
    public void GetWorldCorners(Vector3[] corners)
    {
        GetLocalCorners(corners);
        for (var i = 0; i < 4; i++) corners[i] = TransformPoint(corners[i]);
    }
    Vector2 m_SeenSize; int m_SeenFrame = -1; bool m_Resized;
    // Whether the rect is new or its size differs from what the last frame saw (asked once a frame, for every component).
    internal bool Resized()
    {
        if (m_SeenFrame == EngineLoop.FrameCount) return m_Resized;
        var size = rect.size;
        m_Resized = m_SeenFrame < 0 || size != m_SeenSize;
        m_SeenFrame = EngineLoop.FrameCount; m_SeenSize = size;
        return m_Resized;
    }
    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        var i = (int)axis; var s = m_SizeDelta;
        s[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
        m_SizeDelta = s;
    }
}

public static class RectTransformUtility
{
    // Screen space overlay: world coordinates are screen pixels, the camera is not needed.
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
    /// <summary>
    /// The camera is ignored: Unity projects the screen point through a non-null camera onto the
    /// rect's plane, while this stub always treats the point as overlay pixels.
    /// </summary>
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera? cam)
        => rect != null && rect.rect.Contains((Vector2)rect.InverseTransformPoint(screenPoint));
    public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera? cam, out Vector2 localPoint)
    {
        // This always returns true and never uses the camera; Unity returns false when the ray
        // from the screen point misses the rect's plane.
        localPoint = rect.InverseTransformPoint(screenPoint);
        return true;
    }
    public static Vector2 WorldToScreenPoint(Camera? cam, Vector3 worldPoint) => cam != null ? (Vector2)cam.WorldToScreenPoint(worldPoint) : (Vector2)worldPoint;
}
