// Stand-in for the Unity engine (UnityEngine.Events): a plain replacement written for the Birdheim example and tests.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract class UnityEventBase
    {
        public abstract int GetPersistentEventCount();
    }

    /// <summary>Runtime listeners, called in the order they were added.</summary>
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] private List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => (m_calls ??= new List<UnityAction>()).Add(call);
        public void RemoveListener(UnityAction call) => m_calls?.Remove(call);
        public void RemoveAllListeners() => m_calls?.Clear();
        /// <summary>
        /// Always 0 in this stub, which keeps only runtime listeners; in Unity this counts the
        /// listeners set up in the Inspector, and Invoke calls those too.
        /// </summary>
        public override int GetPersistentEventCount() => 0;
        public void Invoke() { if (m_calls == null) return; foreach (UnityAction a in m_calls.ToArray()) a(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] private List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => (m_calls ??= new List<UnityAction<T0>>()).Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_calls?.Remove(call);
        public void RemoveAllListeners() => m_calls?.Clear();
        public override int GetPersistentEventCount() => 0;
        public void Invoke(T0 arg0) { if (m_calls == null) return; foreach (var a in m_calls.ToArray()) a(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        [NonSerialized] private List<UnityAction<T0, T1>> m_calls = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) => (m_calls ??= new List<UnityAction<T0, T1>>()).Add(call);
        public void RemoveListener(UnityAction<T0, T1> call) => m_calls?.Remove(call);
        public void RemoveAllListeners() => m_calls?.Clear();
        public override int GetPersistentEventCount() => 0;
        public void Invoke(T0 arg0, T1 arg1) { if (m_calls == null) return; foreach (var a in m_calls.ToArray()) a(arg0, arg1); }
    }
}
