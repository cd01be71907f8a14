// Stand-in for the Input System's UnityEngine.InputSystem.Utilities: the read-only array views.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities;

public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
{
    private readonly IReadOnlyList<TValue> m_Array;
    public ReadOnlyArray(IReadOnlyList<TValue> array) { m_Array = array; }
    public int Count => m_Array?.Count ?? 0;
    public TValue this[int index] => m_Array[index];
    public IEnumerator<TValue> GetEnumerator() => (m_Array ?? System.Array.Empty<TValue>()).GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
