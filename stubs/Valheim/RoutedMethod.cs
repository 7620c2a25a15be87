// Stand-in for the game's RoutedMethod family: a plain stand-in (a handler of a routed call: sender id plus arguments read from a ZPackage).
using System;

public abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, ZPackage pkg);
}

public class RoutedMethod : RoutedMethodBase
{
    private readonly Action<long> m_action;
    public RoutedMethod(Action<long> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg) => m_action(sender);
}

public class RoutedMethod<T> : RoutedMethodBase
{
    private readonly Action<long, T> m_action;
    public RoutedMethod(Action<long, T> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg) => m_action(sender, (T)ZRpc.Read(typeof(T), pkg));
}

public class RoutedMethod<T, U> : RoutedMethodBase
{
    private readonly Action<long, T, U> m_action;
    public RoutedMethod(Action<long, T, U> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg)
    {
        T t = (T)ZRpc.Read(typeof(T), pkg);
        U u = (U)ZRpc.Read(typeof(U), pkg);
        m_action(sender, t, u);
    }
}

public class RoutedMethod<T, U, V> : RoutedMethodBase
{
    private readonly Action<long, T, U, V> m_action;
    public RoutedMethod(Action<long, T, U, V> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg)
    {
        T t = (T)ZRpc.Read(typeof(T), pkg);
        U u = (U)ZRpc.Read(typeof(U), pkg);
        V v = (V)ZRpc.Read(typeof(V), pkg);
        m_action(sender, t, u, v);
    }
}

public class RoutedMethod<T, U, V, B> : RoutedMethodBase
{
    private readonly Action<long, T, U, V, B> m_action;
    public RoutedMethod(Action<long, T, U, V, B> action) => m_action = action;
    public override void Invoke(long sender, ZPackage pkg)
    {
        T t = (T)ZRpc.Read(typeof(T), pkg);
        U u = (U)ZRpc.Read(typeof(U), pkg);
        V v = (V)ZRpc.Read(typeof(V), pkg);
        B b = (B)ZRpc.Read(typeof(B), pkg);
        m_action(sender, t, u, v, b);
    }
}
