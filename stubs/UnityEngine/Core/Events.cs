// Stand-in for UnityEngine.Events: UnityAction delegates and UnityEvent listener lists.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events;

public delegate void UnityAction();
public delegate void UnityAction<T0>(T0 arg0);
public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

[Serializable]
public abstract class UnityEventBase
{
    // Listeners added in code; Instantiate copies the list, as it would the editor's persistent calls.
    public List<Delegate> m_Calls = new();
    protected void Add(Delegate d) => m_Calls.Add(d);
    protected void Remove(Delegate d) => m_Calls.Remove(d);
    public void RemoveAllListeners() => m_Calls.Clear();
    /// <summary>
    /// Always 0 here, as only listeners added in code exist; Unity counts the listeners set in the
    /// Inspector.
    /// </summary>
    public int GetPersistentEventCount() => 0;
    protected void InvokeAll(Action<Delegate> call)
    {
        foreach (var d in m_Calls.ToArray())
        {
            try { call(d); }
            catch (Exception e) { Debug.LogException(e); }
        }
    }
}

[Serializable]
public class UnityEvent : UnityEventBase
{
    public void AddListener(UnityAction call) => Add(call);
    public void RemoveListener(UnityAction call) => Remove(call);
    public void Invoke() => InvokeAll(d => ((UnityAction)d)());
}

[Serializable]
public class UnityEvent<T0> : UnityEventBase
{
    public void AddListener(UnityAction<T0> call) => Add(call);
    public void RemoveListener(UnityAction<T0> call) => Remove(call);
    public void Invoke(T0 arg0) => InvokeAll(d => ((UnityAction<T0>)d)(arg0));
}

[Serializable]
public class UnityEvent<T0, T1> : UnityEventBase
{
    public void AddListener(UnityAction<T0, T1> call) => Add(call);
    public void RemoveListener(UnityAction<T0, T1> call) => Remove(call);
    public void Invoke(T0 arg0, T1 arg1) => InvokeAll(d => ((UnityAction<T0, T1>)d)(arg0, arg1));
}

[Serializable]
public class UnityEvent<T0, T1, T2> : UnityEventBase
{
    public void AddListener(UnityAction<T0, T1, T2> call) => Add(call);
    public void RemoveListener(UnityAction<T0, T1, T2> call) => Remove(call);
    public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(d => ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2));
}
