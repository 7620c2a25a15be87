// Stand-in for the game's ZDOExtraData: a plain stand-in (the values of every ZDO, by ZDOID and key hash, one store per value type).
using System.Collections.Generic;
using UnityEngine;

public static class ZDOExtraData
{
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, int>> s_ints = new Dictionary<ZDOID, BinarySearchDictionary<int, int>>();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, long>> s_longs = new Dictionary<ZDOID, BinarySearchDictionary<int, long>>();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, float>> s_floats = new Dictionary<ZDOID, BinarySearchDictionary<int, float>>();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, string>> s_strings = new Dictionary<ZDOID, BinarySearchDictionary<int, string>>();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, BinarySearchDictionary<int, byte[]>>();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, BinarySearchDictionary<int, Vector3>>();
    public static readonly Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, BinarySearchDictionary<int, Quaternion>>();

    /// <summary>
    /// Set here returns nothing and overwrites even an equal value; the game's ZDOExtraData.Set
    /// reports whether the value changed, and ZDO uses that to decide on a new revision.
    /// </summary>
    public static void Set<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, int hash, T value)
    {
        if (!store.TryGetValue(id, out var values)) store[id] = values = new BinarySearchDictionary<int, T>();
        values[hash] = value;
    }

    public static bool TryGet<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, int hash, out T value)
    {
        value = default;
        return store.TryGetValue(id, out var values) && values.TryGetValue(hash, out value);
    }

    public static bool Remove<T>(Dictionary<ZDOID, BinarySearchDictionary<int, T>> store, ZDOID id, int hash)
    {
        if (!store.TryGetValue(id, out var values) || !values.Remove(hash)) return false;
        if (values.Count == 0) store.Remove(id);
        return true;
    }

    public static void Release(ZDOID id)
    {
        s_ints.Remove(id);
        s_longs.Remove(id);
        s_floats.Remove(id);
        s_strings.Remove(id);
        s_byteArrays.Remove(id);
        s_vec3.Remove(id);
        s_quats.Remove(id);
    }
}
