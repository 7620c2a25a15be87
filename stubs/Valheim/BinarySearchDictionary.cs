// Stand-in for the game's BinarySearchDictionary: a plain stand-in (a dictionary kept as a sorted list, looked up by binary search).
using System;
using System.Collections;
using System.Collections.Generic;

public class BinarySearchDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>> where TKey : IComparable<TKey>
{
    private readonly List<TKey> m_keys = new List<TKey>();
    private readonly List<TValue> m_values = new List<TValue>();

    public int Count => m_keys.Count;

    private int Find(TKey key)
    {
        int lo = 0, hi = m_keys.Count - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) >> 1;
            int c = m_keys[mid].CompareTo(key);
            if (c == 0) return mid;
            if (c < 0) lo = mid + 1;
            else hi = mid - 1;
        }
        return ~lo;
    }

    public TValue this[TKey key]
    {
        get => TryGetValue(key, out TValue value) ? value : throw new KeyNotFoundException(key.ToString());
        set
        {
            int at = Find(key);
            if (at >= 0)
            {
                m_values[at] = value;
                return;
            }
            m_keys.Insert(~at, key);
            m_values.Insert(~at, value);
        }
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
        int at = Find(key);
        value = at >= 0 ? m_values[at] : default;
        return at >= 0;
    }

    public bool ContainsKey(TKey key) => Find(key) >= 0;

    public bool Remove(TKey key)
    {
        int at = Find(key);
        if (at < 0) return false;
        m_keys.RemoveAt(at);
        m_values.RemoveAt(at);
        return true;
    }

    public void Clear()
    {
        m_keys.Clear();
        m_values.Clear();
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
        for (int i = 0; i < m_keys.Count; i++) yield return new KeyValuePair<TKey, TValue>(m_keys[i], m_values[i]);
    }

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
