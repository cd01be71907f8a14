// Stand-in for Unity's player loop: MonoBehaviour messages, coroutines, Time and deferred Destroy, one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public static class EngineLoop
{
    public static event Action? BeforeFrame, AfterFrame;
    public static int FrameCount { get; private set; }
    internal static readonly List<MonoBehaviour> Behaviours = new();
    internal static readonly List<Coroutine> Coroutines = new();
    static readonly List<Object> PendingDestroy = new();

    internal static void QueueDestroy(Object obj) => PendingDestroy.Add(obj);

    // Runs one frame of 1/60 s.
    public static void Frame()
    {
        FrameCount++;
        // Every frame adds exactly 1/60 s however long it really takes, so even
        // realtimeSinceStartup counts simulated time. Unity measures real elapsed time.
        Time.Advance(1f / 60f);
        BeforeFrame?.Invoke();
        Behaviours.RemoveAll(b => b.m_Destroyed);
        var list = Behaviours.ToArray();
        foreach (var b in list)
            if (!b.m_Started && b.m_Awoken && b.isActiveAndEnabled) { b.m_Started = true; Messages.Call(b, "Start"); }
        // No FixedUpdate or OnGUI pass runs in this frame, unlike Unity's loop.
        foreach (var b in list) if (b.m_Started && b.isActiveAndEnabled) Messages.Call(b, "Update");
        RunCoroutines(false);
        foreach (var b in list) if (b.m_Started && b.isActiveAndEnabled) Messages.Call(b, "LateUpdate");
        Canvas.ForceUpdateCanvases();
        // A rect that changed size tells the components on its object.
        foreach (var b in list) if (b.isActiveAndEnabled && b.transform is RectTransform rt && rt.Resized()) Messages.Call(b, "OnRectTransformDimensionsChange");
        RunCoroutines(true);
        var due = PendingDestroy.ToArray();
        PendingDestroy.Clear();
        foreach (var obj in due) Object.DestroyImmediate(obj);
        AfterFrame?.Invoke();
    }

    static void RunCoroutines(bool endOfFrame)
    {
        foreach (var co in Coroutines.ToArray())
            if (!co.m_Done && co.m_EndOfFrame == endOfFrame && co.Ready()) co.Step();
        Coroutines.RemoveAll(c => c.m_Done);
    }
}

public static class Time
{
    public static float time { get; private set; }
    public static float unscaledTime { get; private set; }
    public static float deltaTime { get; private set; }
    public static float unscaledDeltaTime { get; private set; }
    public static float realtimeSinceStartup { get; private set; }
    public static int frameCount => EngineLoop.FrameCount;
    public static float timeScale { get; set; } = 1f;
    internal static void Advance(float dt)
    {
        unscaledDeltaTime = dt; deltaTime = dt * timeScale;
        unscaledTime += dt; realtimeSinceStartup += dt; time += deltaTime;
    }
}

public class MonoBehaviour : Behaviour
{
    internal bool m_Started;
    public MonoBehaviour() { EngineLoop.Behaviours.Add(this); }

    public Coroutine? StartCoroutine(IEnumerator routine)
    {
        if (routine == null) throw new NullReferenceException("routine is null");
        if (!gameObject.activeInHierarchy)
        {
            Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
            return null;
        }
        var co = new Coroutine(this, routine);
        EngineLoop.Coroutines.Add(co);
        co.Step();
        return co;
    }
    public void StopCoroutine(Coroutine? routine) { if (routine != null && routine.m_Owner == this) routine.m_Done = true; }
    public void StopCoroutine(IEnumerator routine) { foreach (var c in EngineLoop.Coroutines) if (c.m_Owner == this && c.Contains(routine)) c.m_Done = true; }
    public void StopAllCoroutines() { foreach (var c in EngineLoop.Coroutines) if (c.m_Owner == this) c.m_Done = true; }
}

public class YieldInstruction { }
public sealed class WaitForSeconds : YieldInstruction
{
    internal readonly float m_Seconds;
    public WaitForSeconds(float seconds) { m_Seconds = seconds; }
}
public sealed class WaitForEndOfFrame : YieldInstruction { }
public abstract class CustomYieldInstruction : IEnumerator
{
    public abstract bool keepWaiting { get; }
    public object? Current => null;
    public bool MoveNext() => keepWaiting;
    public virtual void Reset() { }
}
public class WaitForSecondsRealtime : CustomYieldInstruction
{
    public float waitTime { get; set; }
    float m_Until = -1f;
    public WaitForSecondsRealtime(float time) { waitTime = time; }
    public override bool keepWaiting
    {
        get
        {
            if (m_Until < 0) m_Until = Time.realtimeSinceStartup + waitTime;
            if (Time.realtimeSinceStartup < m_Until - 1e-4f) return true;
            m_Until = -1f; return false;
        }
    }
    public override void Reset() => m_Until = -1f;
}

// A running coroutine: a stack of iterators (nested IEnumerators run inside it) and what it waits for.
public sealed class Coroutine : YieldInstruction
{
    internal readonly MonoBehaviour m_Owner;
    readonly Stack<IEnumerator> m_Stack = new();
    internal bool m_Done, m_EndOfFrame;
    float m_Until = -1f;
    Coroutine? m_WaitFor;
    IEnumerator? m_Custom;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Stack.Push(routine); }
    internal bool Contains(IEnumerator e) => m_Stack.Contains(e);

    internal bool Ready()
    {
        if (m_Owner.m_Destroyed) { m_Done = true; return false; }
        if (m_Until >= 0 && Time.time < m_Until - 1e-4f) return false;
        if (m_WaitFor != null && !m_WaitFor.m_Done) return false;
        if (m_Custom != null && m_Custom.MoveNext()) return false;
        return true;
    }

    internal void Step()
    {
        m_Until = -1f; m_WaitFor = null; m_Custom = null; m_EndOfFrame = false;
        while (!m_Done && m_Stack.Count > 0)
        {
            var top = m_Stack.Peek();
            bool more;
            try { more = top.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); m_Done = true; break; }
            if (m_Done) break;
            if (!more) { m_Stack.Pop(); continue; }
            switch (top.Current)
            {
                case null: return;
                case WaitForSeconds w: m_Until = Time.time + w.m_Seconds; return;
                case WaitForEndOfFrame: m_EndOfFrame = true; return;
                case Coroutine c: m_WaitFor = c; return;
                case CustomYieldInstruction y: if (y.keepWaiting) { m_Custom = y; return; } continue;
                case IEnumerator nested: m_Stack.Push(nested); continue;
                default: return;
            }
        }
        m_Done = true;
    }
}

// Finds and calls the engine's messages (any access level, on the type and its base types), cached per type.
static class Messages
{
    static readonly Dictionary<(Type, string), MethodInfo?> Cache = new();
    internal static MethodInfo? Find(Type type, string name)
    {
        if (Cache.TryGetValue((type, name), out var m)) return m;
        for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
            m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                 .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0);
        return Cache[(type, name)] = m;
    }
    internal static void Call(Component c, string name)
    {
        var m = Find(c.GetType(), name);
        if (m == null) return;
        try
        {
            var r = m.Invoke(c, null);
            if (r is IEnumerator e && c is MonoBehaviour mb && name == "Start") mb.StartCoroutine(e);
        }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
    }
}
