// Stand-in for the Unity engine (its run-time: frame loop, messages, Instantiate, Destroy): a plain replacement written for the Birdheim example and tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>The host drives the engine: RunFrame(dt) runs one frame.</summary>
    public static class EngineLoop
    {
        private static float s_fixedAccumulator;

        /// <summary>One frame: FixedUpdate in fixedDeltaTime steps, Update, LateUpdate, then the frame's destroys.</summary>
        public static void RunFrame(float dt)
        {
            if (dt < 0f) dt = 0f;
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            float scaled = dt * Time.timeScale;
            Time.deltaTime = Mathf.Min(scaled, Time.maximumDeltaTime);
            Time.time += Time.deltaTime;
            Input.BeginFrame();
            Engine.FlushStarts();
            s_fixedAccumulator += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            while (s_fixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0f)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixedTimeStep = true;
                Time.deltaTime = Time.fixedDeltaTime;
                Engine.RunMessage(Engine.Msg.FixedUpdate);
                Physics.Step(Time.fixedDeltaTime);
                Time.inFixedTimeStep = false;
                Time.deltaTime = frameDelta;
                Engine.FlushStarts();
            }
            Engine.FlushStarts();
            Engine.RunMessage(Engine.Msg.Update);
            Engine.FlushStarts();
            HumanPoseHandler.Animate();
            Hook(MagicaCloth2.MagicaManager.beforeLateUpdateDelegate);
            Engine.RunMessage(Engine.Msg.LateUpdate);
            Engine.EndOfFrame();
        }

        private static void Hook(MagicaCloth2.MagicaManager.UpdateMethod hook)
        {
            if (hook == null) return;
            foreach (MagicaCloth2.MagicaManager.UpdateMethod m in hook.GetInvocationList())
            {
                try { m(); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }

    internal static class Engine
    {
        internal enum Msg { Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, Count }

        private static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        private static readonly List<WeakReference<Object>> s_assets = new List<WeakReference<Object>>();
        private static int s_assetPurgeAt = 1024;
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float at)> s_destroyQueue = new List<(Object, float)>();

        // ---------- registry ----------
        internal static void Register(Object o)
        {
            if (o is Component || o is GameObject) return;
            lock (s_assets)
            {
                s_assets.Add(new WeakReference<Object>(o));
                if (s_assets.Count >= s_assetPurgeAt)
                {
                    s_assets.RemoveAll(w => !w.TryGetTarget(out Object t) || t.m_destroyed);
                    s_assetPurgeAt = Math.Max(1024, s_assets.Count * 2);
                }
            }
        }
        internal static void AddGameObject(GameObject go) { go.m_live = true; s_gameObjects.Add(go); }
        internal static GameObject[] GameObjects() => s_gameObjects.ToArray();

        internal static List<T> FindAll<T>(bool includeInactive)
        {
            var result = new List<T>();
            foreach (GameObject go in s_gameObjects.ToArray())
            {
                if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) result.Add(g);
                foreach (Component c in go.m_components)
                    if (c is T t && !c.m_destroyed) result.Add(t);
            }
            if (!typeof(Component).IsAssignableFrom(typeof(T)) && typeof(T) != typeof(GameObject))
                foreach (Object a in Assets()) if (a is T t) result.Add(t);
            return result;
        }
        internal static List<Object> Assets()
        {
            var l = new List<Object>();
            lock (s_assets)
                foreach (var w in s_assets) if (w.TryGetTarget(out Object o) && !o.m_destroyed) l.Add(o);
            return l;
        }

        // ---------- messages ----------
        private sealed class TypeInfo
        {
            public readonly Delegate[] Calls = new Delegate[(int)Msg.Count];
        }
        private static readonly Dictionary<Type, TypeInfo> s_types = new Dictionary<Type, TypeInfo>();

        private static MethodInfo FindMethod(Type type, string name, Type[] args)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
                if (m != null && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        }
        private static TypeInfo Info(Type type)
        {
            if (s_types.TryGetValue(type, out TypeInfo info)) return info;
            info = new TypeInfo();
            for (int i = 0; i < (int)Msg.Count; i++)
            {
                MethodInfo m = FindMethod(type, ((Msg)i).ToString(), Type.EmptyTypes);
                // A message with a return value, such as an IEnumerator Start, is invoked and its
                // result dropped, so an iterator body never runs; Unity would run such a Start as
                // a coroutine.
                if (m == null) continue;
                // a delegate bound to the method (never inlined, so Harmony patches on it are seen)
                info.Calls[i] = m.ReturnType == typeof(void)
                    ? (Action<object>)s_open.MakeGenericMethod(m.DeclaringType).Invoke(null, new object[] { m })
                    : (Action<object>)(o => m.Invoke(o, null));
            }
            s_types[type] = info;
            return info;
        }
        private static readonly MethodInfo s_open = typeof(Engine).GetMethod(nameof(Open), BindingFlags.NonPublic | BindingFlags.Static);
        private static Action<object> Open<T>(MethodInfo m)
        {
            var d = (Action<T>)Delegate.CreateDelegate(typeof(Action<T>), m);
            return o => d((T)o);
        }

        private static void Call(MonoBehaviour mb, Msg msg)
        {
            Delegate d = Info(mb.GetType()).Calls[(int)msg];
            if (d == null) return;
            try { ((Action<object>)d)(mb); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, mb); }
            catch (Exception ex) { Debug.LogException(ex, mb); }
        }

        /// <summary>Calls a parameterless message by name (public or private).</summary>
        internal static void CallMessage(object target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name, Type.EmptyTypes);
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, target as Object); }
        }

        internal static void RunMessage(Msg msg)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
            {
                if (mb.m_destroyed || !mb.m_started || !mb.m_enabled || !mb.m_onEnabled) continue;
                if (!mb.m_gameObject.activeInHierarchy) continue;
                Call(mb, msg);
            }
        }

        internal static void FlushStarts()
        {
            while (s_pendingStart.Count > 0)
            {
                MonoBehaviour[] now = s_pendingStart.ToArray();
                s_pendingStart.Clear();
                var later = new List<MonoBehaviour>();
                foreach (MonoBehaviour mb in now)
                {
                    if (mb.m_destroyed || mb.m_started) { mb.m_startPending = false; continue; }
                    if (!mb.isActiveAndEnabled) { later.Add(mb); continue; }
                    mb.m_started = true;
                    mb.m_startPending = false;
                    Call(mb, Msg.Start);
                }
                if (s_pendingStart.Count == 0) { s_pendingStart.AddRange(later); break; }
                s_pendingStart.AddRange(later);
            }
        }

        /// <summary>Brings every behaviour under go in line with its active/enabled state: Awake, OnEnable, OnDisable as Unity calls them.</summary>
        internal static void Sync(GameObject go, Behaviour only = null)
        {
            if (go == null || go.m_destroyed || !go.m_live) return;
            bool active = go.activeInHierarchy;
            foreach (Component c in go.m_components.ToArray())
            {
                if (only != null && c != only) continue;
                if (c.m_destroyed || !(c is MonoBehaviour mb)) continue;
                if (active && !mb.m_awoken)
                {
                    mb.m_awoken = true;
                    Call(mb, Msg.Awake);
                    if (mb.m_destroyed || go.m_destroyed) continue;
                    active = go.activeInHierarchy;
                }
                bool want = active && mb.m_enabled && mb.m_awoken;
                if (want && !mb.m_onEnabled)
                {
                    mb.m_onEnabled = true;
                    Call(mb, Msg.OnEnable);
                    if (!mb.m_started && !mb.m_startPending) { mb.m_startPending = true; s_pendingStart.Add(mb); }
                }
                else if (!want && mb.m_onEnabled)
                {
                    mb.m_onEnabled = false;
                    Call(mb, Msg.OnDisable);
                }
                if (go.m_destroyed) return;
                active = go.activeInHierarchy;
            }
            if (only != null) return;
            foreach (Transform child in go.m_transform.m_children.ToArray()) Sync(child.m_gameObject);
        }

        // ---------- components ----------
        internal static Component AddComponent(GameObject go, Type type, bool lifecycle)
        {
            if (go == null || go.m_destroyed) return null;
            if (type == typeof(Transform)) return go.m_transform;
            if (type == typeof(RectTransform))
            {
                if (go.m_transform is RectTransform r) return r;
                SwapToRect(go);
                return go.m_transform;
            }
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (t != null && go.GetComponent(t) == null) AddComponent(go, t, lifecycle);
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) return null;
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(go, c);
            if (lifecycle && c is Behaviour b) Sync(go, b);
            return c;
        }
        internal static void Attach(GameObject go, Component c)
        {
            c.m_gameObject = go;
            go.m_components.Add(c);
            if (c is MonoBehaviour mb) s_behaviours.Add(mb);
            if (c is Collider col) Physics.s_colliders.Add(col);
        }
        private static void SwapToRect(GameObject go)
        {
            Transform old = go.m_transform;
            var rt = new RectTransform { m_gameObject = go, m_localPosition = old.m_localPosition, m_localRotation = old.m_localRotation, m_localScale = old.m_localScale };
            rt.m_parent = old.m_parent;
            if (old.m_parent != null) old.m_parent.m_children[old.m_parent.m_children.IndexOf(old)] = rt;
            foreach (Transform c in old.m_children) { c.m_parent = rt; rt.m_children.Add(c); }
            go.m_components[go.m_components.IndexOf(old)] = rt;
            go.m_transform = rt;
            old.m_destroyed = true;
        }

        // ---------- destroy ----------
        internal static void Destroy(Object obj, float t)
        {
            if (Object.IsNull(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted."); return; }
            s_destroyQueue.Add((obj, Time.time + Mathf.Max(0f, t)));
        }
        internal static void EndOfFrame()
        {
            if (s_destroyQueue.Count == 0) return;
            var due = new List<Object>();
            for (int i = 0; i < s_destroyQueue.Count; i++)
                if (s_destroyQueue[i].at <= Time.time + 1e-5f) { due.Add(s_destroyQueue[i].obj); s_destroyQueue.RemoveAt(i); i--; }
            foreach (Object o in due) DestroyNow(o);
        }
        internal static void DestroyNow(Object obj)
        {
            if (Object.IsNull(obj)) return;
            // A ScriptableObject or other asset is only flagged destroyed here, with no OnDisable
            // or OnDestroy call; Unity sends both to a ScriptableObject it destroys.
            if (obj is GameObject go) DestroyGameObject(go);
            else if (obj is Transform tr) DestroyGameObject(tr.m_gameObject);
            else if (obj is Component c) DestroyComponent(c);
            else obj.m_destroyed = true;
        }
        /// <summary>
        /// There is no RequireComponent check here: a component that another component on the
        /// object requires is removed anyway, where Unity refuses and logs an error.
        /// </summary>
        private static void DestroyComponent(Component c)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.m_onEnabled) { mb.m_onEnabled = false; Call(mb, Msg.OnDisable); }
                if (mb.m_awoken) { mb.m_awoken = false; Call(mb, Msg.OnDestroy); }
                s_behaviours.Remove(mb);
            }
            if (c is Collider col) Physics.s_colliders.Remove(col);
            c.m_destroyed = true;
            c.m_gameObject?.m_components.Remove(c);
        }
        private static void DestroyGameObject(GameObject go)
        {
            if (go == null || go.m_destroyed) return;
            var all = new List<GameObject>();
            CollectHierarchy(go, all);
            foreach (GameObject g in all) g.m_live = false;
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_onEnabled && !mb.m_destroyed) { mb.m_onEnabled = false; Call(mb, Msg.OnDisable); }
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_awoken && !mb.m_destroyed) { mb.m_awoken = false; Call(mb, Msg.OnDestroy); }
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb) s_behaviours.Remove(mb);
                    if (c is Collider col) Physics.s_colliders.Remove(col);
                    c.m_destroyed = true;
                }
                g.m_destroyed = true;
                s_gameObjects.Remove(g);
            }
            Transform t = go.m_transform;
            if (t.m_parent != null) { t.m_parent.m_children.Remove(t); t.m_parent = null; }
        }
        private static void CollectHierarchy(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            foreach (Transform c in go.m_transform.m_children) CollectHierarchy(c.m_gameObject, into);
        }

        // ---------- instantiate ----------
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (Object.IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcRoot = original as GameObject ?? (original as Component)?.m_gameObject;
            if (srcRoot == null)
            {
                var map0 = new Dictionary<Object, Object>();
                Object copy = (Object)Activator.CreateInstance(original.GetType(), true);
                map0[original] = copy;
                Serial.CopyFields(original, copy, map0, true);
                copy.m_name = original.m_name + "(Clone)";
                if (copy is ScriptableObject) { CallMessage(copy, "Awake"); CallMessage(copy, "OnEnable"); }
                return copy;
            }

            var map = new Dictionary<Object, Object>();
            var pairs = new List<(GameObject src, GameObject dst)>();
            GameObject root = CloneTree(srcRoot, null, map, pairs);
            root.m_name = srcRoot.m_name + "(Clone)";
            foreach (var (src, dst) in pairs)
                for (int i = 0; i < src.m_components.Count; i++)
                {
                    Component sc = src.m_components[i];
                    if (sc.m_destroyed) continue;
                    Serial.CopyFields(sc, map[sc], map, true);
                }

            Transform rt = root.m_transform, st = srcRoot.m_transform;
            if (parent != null)
            {
                rt.m_parent = parent;
                parent.m_children.Add(rt);
                if (worldPositionStays && position == null)
                {
                    rt.position = st.position;
                    rt.rotation = st.rotation;
                }
            }
            else if (position == null)
            {
                rt.position = st.position;
                rt.rotation = st.rotation;
            }
            if (position != null) rt.position = position.Value;
            if (rotation != null) rt.rotation = rotation.Value;

            foreach (var (_, dst) in pairs) AddGameObject(dst);
            Sync(root);
            return original is GameObject ? root : map[original];
        }
        private static GameObject CloneTree(GameObject src, Transform parent, Dictionary<Object, Object> map, List<(GameObject, GameObject)> pairs)
        {
            var dst = new GameObject(src.m_name, src.m_transform is RectTransform)
            {
                m_activeSelf = src.m_activeSelf,
                m_layer = src.m_layer,
                m_tag = src.m_tag,
                hideFlags = src.hideFlags,
            };
            map[src] = dst;
            map[src.m_transform] = dst.m_transform;
            pairs.Add((src, dst));
            if (parent != null) { dst.m_transform.m_parent = parent; parent.m_children.Add(dst.m_transform); }
            foreach (Component c in src.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                Attach(dst, copy);
                map[c] = copy;
            }
            foreach (Transform child in src.m_transform.m_children.ToArray())
                CloneTree(child.m_gameObject, dst.m_transform, map, pairs);
            return dst;
        }

    }

    /// <summary>Unity's serialization rules, as Instantiate uses them: which fields are copied and how.</summary>
    internal static class Serial
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Assembly s_engine = typeof(Object).Assembly;

        private static FieldInfo[] Fields(Type type)
        {
            if (s_fields.TryGetValue(type, out FieldInfo[] f)) return f;
            var l = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (fi.IsNotSerialized || fi.IsLiteral) continue;
                    if (t.Assembly == s_engine) { l.Add(fi); continue; }
                    if (fi.IsInitOnly) continue;
                    if (!fi.IsPublic && fi.GetCustomAttribute<SerializeField>() == null) continue;
                    if (!Serializable(fi.FieldType, 0)) continue;
                    l.Add(fi);
                }
            f = l.ToArray();
            s_fields[type] = f;
            return f;
        }
        private static bool Serializable(Type t, int depth)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && depth == 0 && Serializable(t.GetElementType(), 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return depth == 0 && Serializable(t.GetGenericArguments()[0], 1);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract || t.IsPointer) return false;
            if (t.Assembly == s_engine) return true;
            // A closed generic custom type is never treated as serializable here, though Unity
            // serializes fields of such a [Serializable] type.
            if (t.IsGenericType) return false;
            return t.IsSerializable;
        }

        internal static void CopyFields(object src, object dst, Dictionary<Object, Object> map, bool top, int depth = 0)
        {
            foreach (FieldInfo fi in Fields(src.GetType()))
            {
                if (top && fi.DeclaringType == typeof(Object)) continue;
                fi.SetValue(dst, Copy(fi.GetValue(src), map, depth));
            }
        }
        private static object Copy(object v, Dictionary<Object, Object> map, int depth)
        {
            // A null plain-class field stays null on the clone; Unity gives a serializable plain
            // class field a new default instance instead.
            if (v == null) return null;
            if (v is Object o) return map.TryGetValue(o, out Object m) ? m : o;
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return v;
            if (v is Delegate) return null;
            if (depth > 8) return null;
            if (v is Array a)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) n.SetValue(Copy(a.GetValue(i), map, depth + 1), i);
                return n;
            }
            if (v is IDictionary d && t.IsGenericType)
            {
                var n = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in d) n[Copy(e.Key, map, depth + 1)] = Copy(e.Value, map, depth + 1);
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)v;
                var n = (IList)Activator.CreateInstance(t, src.Count);
                foreach (object e in src) n.Add(Copy(e, map, depth + 1));
                return n;
            }
            if (t.IsValueType)
            {
                if (!HasReferences(t)) return v;
                object box = Activator.CreateInstance(t);
                CopyFields(v, box, map, false, depth + 1);
                return box;
            }
            if (!Serializable(t, 1)) return v;
            object copy;
            try { copy = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { copy = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t); }
            CopyFields(v, copy, map, false, depth + 1);
            return copy;
        }
        private static readonly Dictionary<Type, bool> s_refs = new Dictionary<Type, bool>();
        private static bool HasReferences(Type t)
        {
            if (s_refs.TryGetValue(t, out bool r)) return r;
            s_refs[t] = false;
            foreach (FieldInfo fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                Type ft = fi.FieldType;
                if (!ft.IsValueType || (!ft.IsPrimitive && !ft.IsEnum && HasReferences(ft))) { r = true; break; }
            }
            s_refs[t] = r;
            return r;
        }
    }
}
