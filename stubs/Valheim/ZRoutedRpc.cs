// Stand-in for the game's ZRoutedRpc: a plain stand-in (calls routed by peer id, and to objects by ZDOID; sent on to the connected games, handled here when this game is a target).
using System;
using System.Collections.Generic;

/// <summary>
/// Routes named calls between games by peer id: Register stores a handler under the name's stable
/// hash, and InvokeRoutedRPC serialises the arguments, sends them to ready peers as one "RoutedRPC"
/// package over their ZRpc, and runs the handler here when the target is Everybody or this id. A
/// server forwards incoming packages meant for others, and a ZDOID other than None hands the call
/// to that object's ZNetView.
/// </summary>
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

    // The connected games (a client has the server only; the server passes calls on between clients).
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public void AddPeer(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("RoutedRPC", RPC_RoutedRPC);
    }

    public void RemovePeer(ZNetPeer peer) => m_peers.Remove(peer);

    // The arguments are serialised and sent to the peers on the way to the target, then handled here if this peer is a target.
    private void Route(long target, ZDOID targetZDO, string methodName, object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        ZRpc.Serialize(parameters, pkg);
        int hash = methodName.GetStableHashCode();
        if (target != m_id) Send(m_id, target, targetZDO, hash, pkg, null);
        if (target != Everybody && target != m_id) return;
        pkg.SetPos(0);
        HandleRoutedRPC(m_id, targetZDO, hash, pkg);
    }

    private void Send(long sender, long target, ZDOID targetZDO, int hash, ZPackage args, ZNetPeer from)
    {
        bool server = ZNet.instance == null || ZNet.instance.IsServer();
        foreach (ZNetPeer peer in m_peers)
        {
            if (peer == from || !peer.IsReady() || (server && target != Everybody && target != peer.m_uid)) continue;
            ZPackage msg = new ZPackage();
            msg.Write(sender);
            msg.Write(target);
            msg.Write(targetZDO);
            msg.Write(hash);
            msg.Write(args);
            peer.m_rpc.Invoke("RoutedRPC", msg);
        }
    }

    public void RPC_RoutedRPC(ZRpc rpc, ZPackage msg)
    {
        long sender = msg.ReadLong();
        long target = msg.ReadLong();
        ZDOID targetZDO = msg.ReadZDOID();
        int hash = msg.ReadInt();
        ZPackage args = msg.ReadPackage();
        if (ZNet.instance != null && ZNet.instance.IsServer() && target != m_id)
            Send(sender, target, targetZDO, hash, args, ZNet.instance.GetPeer(rpc));
        if (target != Everybody && target != m_id) return;
        args.SetPos(0);
        HandleRoutedRPC(sender, targetZDO, hash, args);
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
