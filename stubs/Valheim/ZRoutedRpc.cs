// Stand-in for the game's ZRoutedRpc: a plain stand-in (calls routed by peer id, and to objects by ZDOID; with one process all are delivered here).
using System;
using System.Collections.Generic;

public class ZRoutedRpc
{
    public const long Everybody = 0L;

    public static ZRoutedRpc instance;

    public readonly Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    public long m_id;

    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod(f);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T>(f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U>(f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V>(f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = new RoutedMethod<T, U, V, B>(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        Route(targetPeerID, ZDOID.None, methodName, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters) =>
        Route(targetPeerID, targetZDO, methodName, parameters);

    // The arguments are serialised as they would be sent, then handled here if this peer is a target.
    private void Route(long target, ZDOID targetZDO, string methodName, object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        ZRpc.Serialize(parameters, pkg);
        if (target != Everybody && target != m_id) return;
        pkg.SetPos(0);
        HandleRoutedRPC(m_id, targetZDO, methodName.GetStableHashCode(), pkg);
    }

    public void HandleRoutedRPC(long sender, ZDOID targetZDO, int methodHash, ZPackage pkg)
    {
        if (targetZDO == ZDOID.None)
        {
            if (m_functions.TryGetValue(methodHash, out RoutedMethodBase method)) method.Invoke(sender, pkg);
            return;
        }
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        ZNetView view = zdo != null && ZNetScene.instance != null ? ZNetScene.instance.FindInstanceView(zdo) : null;
        if (view != null) view.HandleRoutedRPC(sender, methodHash, pkg);
    }
}
