// Stand-in for Unity's Instantiate: copies a GameObject hierarchy, its components field by field.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

static class Cloner
{
    // The stand-in assemblies keep their state in plain fields; the plug-in's own fields follow Unity's rule (public or [SerializeField]).
    static readonly HashSet<string> StandIns = new() { "UnityEngine", "Game", "PEAKLib", "BepInEx" };

    internal static Object Clone(Object original, Transform? parent)
    {
        if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
        var sourceGo = original as GameObject ?? (original as Component)?.gameObject;
        if (sourceGo == null)
        {
            var copy = (Object)Activator.CreateInstance(original.GetType(), true)!;
            CopyFields(original, copy, new Dictionary<object, object>());
            copy.name = original.name + "(Clone)";
            return copy;
        }
        var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
        var rootCopy = CreateShells(sourceGo, map);
        rootCopy.name = sourceGo.name + "(Clone)";
        foreach (var pair in map.ToArray())
            if (pair.Key is Component c && c is not Transform) CopyFields(c, pair.Value, map);
            else if (pair.Key is RectTransform rt) CopyRect(rt, (RectTransform)pair.Value);
            else if (pair.Key is Transform t) { var d = (Transform)pair.Value; d.m_LocalPosition = t.m_LocalPosition; d.localRotation = t.localRotation; d.localScale = t.localScale; }
        var rootT = rootCopy.transform;
        if (parent != null) rootT.SetParent(parent, false);
        if (sourceGo.activeSelf) rootCopy.SetActive(true);
        return original is GameObject ? rootCopy : (Object)map[original];
    }

    static void CopyRect(RectTransform s, RectTransform d)
    {
        d.anchorMin = s.anchorMin; d.anchorMax = s.anchorMax; d.pivot = s.pivot; d.sizeDelta = s.sizeDelta;
        d.anchoredPosition = s.anchoredPosition; d.m_LocalPosition.z = s.m_LocalPosition.z;
        d.localRotation = s.localRotation; d.localScale = s.localScale;
    }

    // New, still inactive objects with uninitialised components (no Awake yet).
    static GameObject CreateShells(GameObject src, Dictionary<object, object> map)
    {
        var go = new GameObject(src.name, src.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
        go.SetActive(false);
        map[src] = go; map[src.transform] = go.transform;
        foreach (var c in src.m_Components)
        {
            if (c is Transform || c.m_Destroyed) continue;
            var copy = (Component)Activator.CreateInstance(c.GetType(), true)!;
            copy.m_GameObject = go; go.m_Components.Add(copy);
            map[c] = copy;
        }
        foreach (var child in src.transform.m_Children)
        {
            var cc = CreateShells(child.gameObject, map);
            cc.transform.SetParent(go.transform, false);
            if (child.gameObject.activeSelf) cc.SetActive(true);
        }
        return go;
    }

    static bool Serialized(FieldInfo f)
        => !f.IsNotSerialized && !f.IsLiteral && (f.IsPublic || f.IsDefined(typeof(SerializeField), true) || StandIns.Contains(f.DeclaringType!.Assembly.GetName().Name!));

    static IEnumerable<FieldInfo> Fields(Type type)
    {
        for (var t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (f.DeclaringType != typeof(MonoBehaviour) && f.DeclaringType != typeof(Behaviour)) yield return f;
    }

    static void CopyFields(object src, object dst, Dictionary<object, object> map)
    {
        if (src is Behaviour sb) ((Behaviour)dst).SetEnabledSilently(sb.enabled);
        foreach (var f in Fields(src.GetType()))
        {
            if (!Serialized(f)) continue;
            var v = f.GetValue(src);
            if (TryCopy(v, f.FieldType, map, 0, out var copy)) f.SetValue(dst, copy);
        }
    }

    static bool TryCopy(object? v, Type declared, Dictionary<object, object> map, int depth, out object? copy)
    {
        copy = v;
        switch (v)
        {
            // A null value stays null here. Unity's plain serializer would give a null field of a
            // serializable custom class a new default instance after Instantiate.
            case null: return true;
            case string: return true;
            case Object o: copy = map.TryGetValue(o, out var m) ? m : o; return true;
            case Delegate: return false;
        }
        var type = v.GetType();
        if (type.IsPrimitive || type.IsEnum || (type.IsValueType && type.Namespace == "UnityEngine")) return true;
        if (depth > 6) return false;
        if (type.IsArray)
        {
            var a = (Array)v; var et = type.GetElementType()!;
            var na = Array.CreateInstance(et, a.Length);
            for (var i = 0; i < a.Length; i++) if (TryCopy(a.GetValue(i), et, map, depth + 1, out var e)) na.SetValue(e, i);
            copy = na; return true;
        }
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
        {
            var list = (IList)Activator.CreateInstance(type)!; var et = type.GetGenericArguments()[0];
            foreach (var item in (IList)v) { TryCopy(item, et, map, depth + 1, out var e); list.Add(e); }
            copy = list; return true;
        }
        if (!type.IsValueType && !type.IsSerializable && !StandIns.Contains(type.Assembly.GetName().Name!)) return false;
        if (type.Namespace?.StartsWith("System") == true) return type.IsValueType;
        // Here an object reached twice within one clone is copied once and stays shared, and
        // cycles end. Unity's plain serialization copies each such reference inline as its own
        // value, with no sharing.
        if (!type.IsValueType && map.TryGetValue(v, out var seen)) { copy = seen; return true; }
        var dst = type.IsValueType ? v : Activator.CreateInstance(type, true);
        if (dst == null) return false;
        if (!type.IsValueType) map[v] = dst;
        foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            if (!f.IsNotSerialized && TryCopy(f.GetValue(v), f.FieldType, map, depth + 1, out var fv)) f.SetValue(dst, fv);
        copy = dst; return true;
    }

    sealed class ReferenceEqualityComparer : IEqualityComparer<object>
    {
        internal static readonly ReferenceEqualityComparer Instance = new();
        public new bool Equals(object? a, object? b) => ReferenceEquals(a, b);
        public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }
}
