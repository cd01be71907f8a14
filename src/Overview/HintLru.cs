/*
 * Caches up to a fixed number of entries, keeping a map from key to node in a linked list whose
 * front is the most recently used entry. Reads and writes move an entry to the front, and a write
 * that exceeds capacity evicts the entry at the back.
 */
using System;
using System.Collections.Generic;

namespace ModConfigEnhance.Overview
{
    // Bounded least-recently-used cache.
    internal sealed class HintLru<TKey, TValue>
    {
        private readonly int _capacity;
        /// <summary>
        /// Map values are the list nodes themselves, so moving or removing an entry in the order
        /// list needs no search.
        /// </summary>
        private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value)>> _map;
        private readonly LinkedList<(TKey Key, TValue Value)> _order = new LinkedList<(TKey Key, TValue Value)>();

        internal HintLru(int capacity, IEqualityComparer<TKey> comparer = null)
        {
            // Capacity is at least 1, so a zero or negative request still caches one entry.
            _capacity = Math.Max(1, capacity);
            _map = new Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value)>>(comparer);
        }

        internal int Count { get { return _map.Count; } }

        internal bool TryGet(TKey key, out TValue value)
        {
            LinkedListNode<(TKey Key, TValue Value)> node;
            if (!_map.TryGetValue(key, out node))
            {
                value = default(TValue);
                return false;
            }
            // A hit moves the node to the front, making it the last to be evicted.
            _order.Remove(node);
            _order.AddFirst(node);
            value = node.Value.Value;
            return true;
        }

        internal void Set(TKey key, TValue value)
        {
            LinkedListNode<(TKey Key, TValue Value)> existing;
            // Replacing an existing key drops its old node, so each key occupies one node.
            if (_map.TryGetValue(key, out existing))
            {
                _order.Remove(existing);
                _map.Remove(key);
            }

            LinkedListNode<(TKey Key, TValue Value)> node = _order.AddFirst((key, value));
            _map.Add(key, node);
            // With capacity 2: set a, set b, get a, set c evicts b, since a was touched more
            // recently.
            if (_map.Count > _capacity)
            {
                LinkedListNode<(TKey Key, TValue Value)> oldest = _order.Last;
                _map.Remove(oldest.Value.Key);
                _order.RemoveLast();
            }
        }

        internal void Clear()
        {
            _map.Clear();
            _order.Clear();
        }
    }
}
