// Stand-in for the game's ZNetView: a plain stand-in (binds a GameObject to its ZDO; registers and invokes the object's RPCs).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // Set by ZNetScene while it raises an object for an existing ZDO.
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;

    public bool m_persistent = true;
    public bool m_distant;
    /// <summary>
    /// Nothing in this stub reads this flag, so no initial scale is stored in the ZDO. The game
    /// syncs the object's scale when this is set.
    /// </summary>
    public bool m_syncInitialScale;

    public ZDO m_zdo;
    public readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();

    public void Awake()
    {
        if (m_useInitZDO)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            m_useInitZDO = false;
            if (m_zdo != null)
            {
                transform.position = m_zdo.GetPosition();
                transform.rotation = m_zdo.GetRotation();
            }
        }
        else if (ZDOMan.instance != null)
        {
            string prefab = Utils.GetPrefabName(gameObject);
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
            m_zdo.Persistent = m_persistent;
            m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    public void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public void ResetZDO() => m_zdo = null;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership()
    {
        if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // To the object's owner.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid()) return;
        ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    public void HandleRoutedRPC(long sender, int methodHash, ZPackage pkg)
    {
        if (m_functions.TryGetValue(methodHash, out RoutedMethodBase method)) method.Invoke(sender, pkg);
    }
}
