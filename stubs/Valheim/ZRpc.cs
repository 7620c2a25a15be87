// Stand-in for the game's ZRpc: a plain stand-in (named calls to one peer, arguments serialised in a ZPackage, sent through its socket).
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Calls named methods on one other end: Invoke writes the name's stable hash and the serialised
/// arguments into a ZPackage, then sends it through the ZSocket or, with no socket, hands its bytes
/// to m_remote. Receive reads the hash back, and a registered handler reads its arguments with Read
/// in the order Serialize wrote them; an unknown hash is dropped. Update drains whole packages from
/// the socket. Serialize and Read throw ArgumentException on any other type.
/// </summary>
public class ZRpc
{
    public abstract class RpcMethodBase
    {
        public abstract void Invoke(ZRpc rpc, ZPackage pkg);
    }

    public class RpcMethod : RpcMethodBase
    {
        private readonly Action<ZRpc> m_action;
        public RpcMethod(Action<ZRpc> action) => m_action = action;
        public override void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc);
    }

    public class RpcMethod<T> : RpcMethodBase
    {
        private readonly Action<ZRpc, T> m_action;
        public RpcMethod(Action<ZRpc, T> action) => m_action = action;
        public override void Invoke(ZRpc rpc, ZPackage pkg) => m_action(rpc, (T)Read(typeof(T), pkg));
    }

    public class RpcMethod<T, U> : RpcMethodBase
    {
        private readonly Action<ZRpc, T, U> m_action;
        public RpcMethod(Action<ZRpc, T, U> action) => m_action = action;
        public override void Invoke(ZRpc rpc, ZPackage pkg)
        {
            T t = (T)Read(typeof(T), pkg);
            U u = (U)Read(typeof(U), pkg);
            m_action(rpc, t, u);
        }
    }

    public readonly Dictionary<int, RpcMethodBase> m_functions = new Dictionary<int, RpcMethodBase>();

    // The other end, when two ends are joined in this process; null: nothing is sent anywhere.
    public ZRpc m_remote;
    // The connection to another game, when there is one: calls go out through it.
    public ZSocket m_socket;

    public ZRpc() { }
    public ZRpc(ZSocket socket) => m_socket = socket;

    public bool IsConnected() => m_socket == null || m_socket.IsConnected();

    // Each frame: the calls that came are handled.
    public void Update()
    {
        ZPackage pkg;
        while (m_socket != null && (pkg = m_socket.Recv()) != null) Receive(pkg.GetArray());
        m_socket?.Flush();
    }

    public void Register(string name, Action<ZRpc> f) => m_functions[name.GetStableHashCode()] = new RpcMethod(f);
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<T>(f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = new RpcMethod<T, U>(f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    public void Invoke(string method, params object[] parameters)
    {
        ZPackage pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        Serialize(parameters, pkg);
        if (m_socket != null) m_socket.Send(pkg);
        else m_remote?.Receive(pkg.GetArray());
    }

    public void Receive(byte[] data)
    {
        ZPackage pkg = new ZPackage(data);
        int hash = pkg.ReadInt();
        if (m_functions.TryGetValue(hash, out RpcMethodBase method)) method.Invoke(this, pkg);
    }

    // --- the serialisation of call arguments, shared with ZRoutedRpc
    public static void Serialize(object[] parameters, ZPackage pkg)
    {
        foreach (object p in parameters)
        {
            switch (p)
            {
                case int v: pkg.Write(v); break;
                case uint v: pkg.Write(v); break;
                case long v: pkg.Write(v); break;
                case ulong v: pkg.Write(v); break;
                case float v: pkg.Write(v); break;
                case double v: pkg.Write(v); break;
                case bool v: pkg.Write(v); break;
                case byte v: pkg.Write(v); break;
                case string v: pkg.Write(v); break;
                case byte[] v: pkg.Write(v); break;
                case ZPackage v: pkg.Write(v); break;
                case Vector3 v: pkg.Write(v); break;
                case Quaternion v: pkg.Write(v); break;
                case Vector2i v: pkg.Write(v); break;
                case ZDOID v: pkg.Write(v); break;
                case UserInfo v: v.Serialize(pkg); break;
                case List<string> v:
                    pkg.Write(v.Count);
                    foreach (string s in v) pkg.Write(s);
                    break;
                default: throw new ArgumentException("ZRpc: can't serialise a " + (p == null ? "null" : p.GetType().Name));
            }
        }
    }

    public static object Read(Type type, ZPackage pkg)
    {
        if (type == typeof(int)) return pkg.ReadInt();
        if (type == typeof(uint)) return pkg.ReadUInt();
        if (type == typeof(long)) return pkg.ReadLong();
        if (type == typeof(ulong)) return pkg.ReadULong();
        if (type == typeof(float)) return pkg.ReadSingle();
        if (type == typeof(double)) return pkg.ReadDouble();
        if (type == typeof(bool)) return pkg.ReadBool();
        if (type == typeof(byte)) return pkg.ReadByte();
        if (type == typeof(string)) return pkg.ReadString();
        if (type == typeof(byte[])) return pkg.ReadByteArray();
        if (type == typeof(ZPackage)) return pkg.ReadPackage();
        if (type == typeof(Vector3)) return pkg.ReadVector3();
        if (type == typeof(Quaternion)) return pkg.ReadQuaternion();
        if (type == typeof(Vector2i)) return pkg.ReadVector2i();
        if (type == typeof(ZDOID)) return pkg.ReadZDOID();
        if (type == typeof(UserInfo)) return UserInfo.Deserialize(pkg);
        if (type == typeof(List<string>))
        {
            int n = pkg.ReadInt();
            List<string> list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(pkg.ReadString());
            return list;
        }
        throw new ArgumentException("ZRpc: can't read a " + type.Name);
    }
}
