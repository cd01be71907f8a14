// Stand-in for UnityEngine.Object, Component, Behaviour and GameObject: null semantics, components, active state.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine;

public class Object
{
    static int s_nextId;
    // Every live object (scene objects and assets), for Find*/Resources.FindObjectsOfTypeAll.
    internal static readonly HashSet<Object> Live = new();
    internal bool m_Destroyed;
    readonly int m_InstanceID = --s_nextId;
    string m_Name = "";
    public virtual string name { get => m_Name; set => m_Name = value; }

    public Object() { Live.Add(this); }

    public int GetInstanceID() => m_InstanceID;
    public override string ToString() => $"{name} ({GetType().Name})";

    public static bool operator ==(Object? a, Object? b)
    {
        bool an = a is null || a.m_Destroyed, bn = b is null || b.m_Destroyed;
        if (an || bn) return an && bn;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public static implicit operator bool(Object? o) => o is not null && !o.m_Destroyed;
    public override bool Equals(object? o) => o is Object u ? this == u : o is null && m_Destroyed;
    public override int GetHashCode() => m_InstanceID;

    // At the end of the frame.
    public static void Destroy(Object? obj)
    {
        if (obj is null || obj.m_Destroyed) return;
        EngineLoop.QueueDestroy(obj);
    }
    public static void DestroyImmediate(Object? obj)
    {
        if (obj is null || obj.m_Destroyed) return;
        obj.DestroyNow();
    }
    internal virtual void DestroyNow() { m_Destroyed = true; Live.Remove(this); }

    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go is null) return;
        if (go.transform.parent != null) { Debug.LogWarning("DontDestroyOnLoad only works for root GameObjects or components on root GameObjects."); return; }
        go.m_Scene = SceneManager.DontDestroyScene;
    }

    public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null);
    public static T Instantiate<T>(T original, Transform? parent) where T : Object => (T)Cloner.Clone(original, parent);

    // Active scene objects (GameObjects and enabled components), oldest first.
    static IEnumerable<Object> SceneObjects(Type type)
    {
        foreach (var o in Live.OrderBy(o => -o.m_InstanceID).ToArray())
        {
            if (!type.IsInstanceOfType(o)) continue;
            var go = o as GameObject ?? (o as Component)?.gameObject;
            if (go is null) continue;
            if (!go.activeInHierarchy || (o is Behaviour b && !b.enabled)) continue;
            yield return o;
        }
    }
    public static T[] FindObjectsOfType<T>() where T : Object => SceneObjects(typeof(T)).Cast<T>().ToArray();
    public static T? FindAnyObjectByType<T>() where T : Object => SceneObjects(typeof(T)).FirstOrDefault() as T;
}

public class Component : Object
{
    internal GameObject m_GameObject = null!;
    internal bool m_Awoken;
    public GameObject gameObject => m_GameObject;
    public Transform transform => m_GameObject.transform;
    public override string name { get => m_GameObject?.name ?? ""; set { if (m_GameObject != null) m_GameObject.name = value; } }

    public T? GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public T? GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>(false);
    public T? GetComponentInChildren<T>(bool includeInactive) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T? GetComponentInParent<T>() => gameObject.GetComponentInParent<T>(false);
    public T? GetComponentInParent<T>(bool includeInactive) => gameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>() => gameObject.GetComponentsInParent<T>(false);
    public T[] GetComponentsInParent<T>(bool includeInactive) => gameObject.GetComponentsInParent<T>(includeInactive);
    public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => gameObject.GetComponentsInParent(includeInactive, results);

    internal override void DestroyNow()
    {
        if (m_Destroyed) return;
        // Destroying a Transform here destroys its whole GameObject. Unity refuses to remove a
        // Transform and logs an error instead.
        if (this is Transform) { DestroyImmediate(gameObject); return; }
        var go = m_GameObject;
        if (this is Behaviour b && b.enabled && go.activeInHierarchy && m_Awoken) Messages.Call(this, "OnDisable");
        if (this is MonoBehaviour mb) mb.StopAllCoroutines();
        if (m_Awoken) Messages.Call(this, "OnDestroy");
        go.m_Components.Remove(this);
        base.DestroyNow();
    }
}

public class Behaviour : Component
{
    bool m_Enabled = true;
    public bool enabled
    {
        get => m_Enabled;
        set
        {
            if (m_Enabled == value) return;
            m_Enabled = value;
            if (m_Destroyed || !m_Awoken || !gameObject.activeInHierarchy) return;
            Messages.Call(this, value ? "OnEnable" : "OnDisable");
        }
    }
    internal void SetEnabledSilently(bool value) => m_Enabled = value;
    public bool isActiveAndEnabled => !m_Destroyed && m_Enabled && m_GameObject.activeInHierarchy;
}

public sealed class GameObject : Object
{
    internal readonly List<Component> m_Components = new();
    internal Scene m_Scene;
    bool m_ActiveSelf = true;

    public GameObject(string name) : this(name, Array.Empty<Type>()) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        m_Scene = SceneManager.GetActiveScene();
        var rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
        Transform t = rect ? new RectTransform() : new Transform();
        t.m_GameObject = this; t.m_Awoken = true;
        m_Components.Add(t);
        SceneManager.Roots.Add(t);
        foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
    }

    public Transform transform => (Transform)m_Components[0];
    public GameObject gameObject => this;
    public Scene scene { get { var t = transform; while (t.parent != null) t = t.parent; return t.gameObject.m_Scene; } }
    public bool activeSelf => m_ActiveSelf;
    internal bool m_Dying;
    public bool activeInHierarchy => m_ActiveSelf && !m_Dying && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (m_ActiveSelf == value || m_Destroyed) return;
        var was = activeInHierarchy;
        if (!value && was) Activation.Deactivate(this);
        m_ActiveSelf = value;
        if (value && activeInHierarchy) Activation.Activate(this);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (typeof(Transform).IsAssignableFrom(type))
        {
            if (type.IsInstanceOfType(transform)) return transform;
            if (type != typeof(RectTransform)) throw new ArgumentException($"Cannot add {type.Name}");
            var rt = new RectTransform(); transform.MoveTo(rt);
            rt.m_GameObject = this; rt.m_Awoken = true;
            m_Components[0] = rt;
            return rt;
        }
        foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                if (r != null && GetComponent(r) == null) AddComponent(r);
        var c = (Component)Activator.CreateInstance(type, true)!;
        c.m_GameObject = this;
        m_Components.Add(c);
        if (activeInHierarchy) Activation.Wake(c);
        return c;
    }

    public T? GetComponent<T>() { foreach (var c in m_Components) if (c is T t && !c.m_Destroyed) return t; return default; }
    public Component? GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c; return null; }
    public T[] GetComponents<T>() => m_Components.OfType<T>().ToArray();

    // Depth first, this object first; inactive objects only when asked.
    internal IEnumerable<GameObject> Descendants(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var child in transform.m_Children.ToArray())
            foreach (var g in child.gameObject.Descendants(includeInactive)) yield return g;
    }
    internal IEnumerable<GameObject> Ancestors(bool includeInactive)
    {
        for (var t = transform; t != null; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy) yield return t.gameObject;
    }
    public T? GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
    public T? GetComponentInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.m_Components).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).SelectMany(g => g.m_Components).OfType<T>().ToArray();
    public T? GetComponentInParent<T>() => GetComponentInParent<T>(false);
    public T? GetComponentInParent<T>(bool includeInactive) => Ancestors(includeInactive).SelectMany(g => g.m_Components).OfType<T>().FirstOrDefault();
    public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
    public T[] GetComponentsInParent<T>(bool includeInactive) => Ancestors(includeInactive).SelectMany(g => g.m_Components).OfType<T>().ToArray();
    public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInParent<T>(includeInactive)); }

    internal override void DestroyNow()
    {
        if (m_Destroyed) return;
        if (activeInHierarchy) Activation.Deactivate(this);
        foreach (var g in Descendants(true)) g.m_Dying = true;
        foreach (var child in transform.m_Children.ToArray()) child.gameObject.DestroyNow();
        foreach (var c in Enumerable.Reverse(m_Components.ToArray())) if (c is not Transform) c.DestroyNow();
        transform.SetParent(null, false);
        SceneManager.Roots.Remove(transform);
        transform.m_Destroyed = true; Live.Remove(transform);
        base.DestroyNow();
    }
}

// Awake/OnEnable/OnDisable as objects become active or inactive in the hierarchy.
static class Activation
{
    internal static void Wake(Component c)
    {
        if (!c.m_Awoken)
        {
            c.m_Awoken = true;
            Messages.Call(c, "Awake");
            if (c.m_Destroyed || !c.gameObject.activeInHierarchy) return;
        }
        if (c is Behaviour b && b.enabled) Messages.Call(c, "OnEnable");
    }
    internal static void Activate(GameObject go)
    {
        foreach (var g in go.Descendants(false).ToArray())
            foreach (var c in g.m_Components.ToArray())
                if (!c.m_Destroyed && g.activeInHierarchy) Wake(c);
    }
    internal static void Deactivate(GameObject go)
    {
        foreach (var g in go.Descendants(false).ToArray())
            foreach (var c in g.m_Components.ToArray())
            {
                if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                if (c is Behaviour b && b.enabled && c.m_Awoken && !c.m_Destroyed) Messages.Call(c, "OnDisable");
            }
    }
}
