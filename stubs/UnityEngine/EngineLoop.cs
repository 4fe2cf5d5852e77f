// Stand-in for Unity's player loop. The host (or a test) calls EngineLoop.Frame(dt) once a frame:
// it advances Time, runs Start before a component's first Update, then Update, invokes,
// coroutines, LateUpdate and OnGUI, and destroys what was queued for the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static readonly HashSet<Component> s_started = new HashSet<Component>();
        private static readonly HashSet<Component> s_awoken = new HashSet<Component>();
        private static readonly List<(Object obj, float at)> s_destroyQueue = new List<(Object, float)>();
        private static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();
        private static readonly List<(Coroutine co, object wait, float until)> s_coroutines = new List<(Coroutine, object, float)>();

        private sealed class InvokeEntry
        {
            public MonoBehaviour Target;
            public string Method;
            public float At;
            public float Repeat;
        }

        /// <summary>Exceptions thrown by messages are logged, as Unity does, and kept here.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (s_methods)
            {
                if (s_methods.TryGetValue((type, name), out MethodInfo m)) return m;
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
                {
                    m = t.GetMethods(Any).FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod
                        && (x.GetParameters().Length == 0 || name != "Awake"));
                    if (m != null) break;
                }
                s_methods[(type, name)] = m;
                return m;
            }
        }

        /// <summary>Calls a message (Awake, Start, Update, an invoked method ...) if the type has it.</summary>
        public static object CallMessage(object target, string name, object arg = null)
        {
            MethodInfo m = FindMessage(target.GetType(), name);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Errors.Add(e.InnerException);
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        internal static void Awaken(Component c)
        {
            if (!s_awoken.Add(c)) return;
            if (!(c is MonoBehaviour)) return;
            CallMessage(c, "Awake");
            if (Object.IsAlive(c) && ((Behaviour)c).m_enabled) CallMessage(c, "OnEnable");
        }

        internal static void Activated(GameObject go)
        {
            foreach (Component c in go.GetComponentsInChildren<Component>(false))
            {
                if (s_awoken.Contains(c)) { if (c is Behaviour b && b.m_enabled) CallMessage(c, "OnEnable"); }
                else Awaken(c);
            }
        }

        internal static void Deactivated(GameObject go)
        {
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c is Behaviour b && b.m_enabled && s_awoken.Contains(c)) CallMessage(c, "OnDisable");
            }
        }

        internal static void QueueDestroy(Object obj, float at) => s_destroyQueue.Add((obj, at));

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) DestroyComponent(c);
                go.transform.m_parent?.m_children.Remove(go.transform);
                go.m_destroyed = true;
                GameObject.s_all.Remove(go);
            }
            else if (obj is Transform t)
            {
                DestroyNow(t.gameObject);
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.m_components.Remove(c);
            }
            else
            {
                obj.m_destroyed = true;
            }
        }

        private static void DestroyComponent(Component c)
        {
            if (c.m_destroyed) return;
            if (c is Behaviour b && s_awoken.Contains(c))
            {
                if (b.m_enabled && c.gameObject.activeInHierarchy) CallMessage(c, "OnDisable");
                CallMessage(c, "OnDestroy");
            }
            c.m_destroyed = true;
            s_awoken.Remove(c);
            s_started.Remove(c);
            s_invokes.RemoveAll(i => ReferenceEquals(i.Target, c));
            s_coroutines.RemoveAll(x => ReferenceEquals(x.co.m_owner, c));
        }

        // ---- invokes ----

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
            => s_invokes.Add(new InvokeEntry { Target = target, Method = method, At = Time.time + delay, Repeat = repeat });

        internal static void CancelInvoke(MonoBehaviour target, string method)
            => s_invokes.RemoveAll(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));

        internal static bool IsInvoking(MonoBehaviour target, string method)
            => s_invokes.Any(i => ReferenceEquals(i.Target, target) && (method == null || i.Method == method));

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { m_owner = owner, m_routine = routine };
            co.m_stack.Push(routine);
            Step(co);
            return co;
        }

        internal static void StopCoroutine(Coroutine co)
        {
            if (co == null) return;
            co.m_done = true;
            s_coroutines.RemoveAll(x => ReferenceEquals(x.co, co));
        }

        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var x in s_coroutines.Where(x => ReferenceEquals(x.co.m_routine, routine)).ToList()) StopCoroutine(x.co);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var x in s_coroutines.Where(x => ReferenceEquals(x.co.m_owner, owner)).ToList()) StopCoroutine(x.co);
        }

        // Runs a coroutine until its next wait, then parks it.
        private static void Step(Coroutine co)
        {
            while (!co.m_done && co.m_stack.Count > 0)
            {
                IEnumerator top = co.m_stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Errors.Add(e); Debug.LogException(e); co.m_done = true; return; }
                if (!more) { co.m_stack.Pop(); continue; }
                object cur = top.Current;
                if (cur is IEnumerator nested) { co.m_stack.Push(nested); continue; }
                float until = cur is WaitForSeconds w ? Time.time + w.m_seconds
                    : cur is WaitForSecondsRealtime wr ? Time.realtimeSinceStartup + wr.m_seconds : 0f;
                s_coroutines.Add((co, cur, until));
                return;
            }
            co.m_done = true;
        }

        private static bool Ready(object wait, float until)
        {
            switch (wait)
            {
                case WaitForSeconds _: return Time.time >= until;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartup >= until;
                case WaitUntil u: return u.m_predicate();
                case WaitWhile w: return !w.m_predicate();
                case Coroutine c: return c.m_done;
                default: return true;
            }
        }

        // ---- the frame ----

        private static IEnumerable<MonoBehaviour> Live()
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (!Object.IsAlive(go) || !go.activeInHierarchy) continue;
                foreach (Component c in go.m_components.ToArray())
                {
                    if (c is MonoBehaviour mb && Object.IsAlive(mb) && mb.m_enabled && s_awoken.Contains(mb)) yield return mb;
                }
            }
        }

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt = 0.02f)
        {
            Time.Advance(dt);
            foreach (MonoBehaviour mb in Live())
            {
                if (s_started.Add(mb)) CallMessage(mb, "Start");
            }
            // Runs FixedUpdate exactly once a frame, whatever dt is, unlike Unity, which runs it
            // once for each fixedDeltaTime step that fits in the elapsed time, so zero or several
            // times in one frame.
            foreach (MonoBehaviour mb in Live()) CallMessage(mb, "FixedUpdate");
            foreach (MonoBehaviour mb in Live()) CallMessage(mb, "Update");

            foreach (InvokeEntry inv in s_invokes.ToArray())
            {
                if (inv.At > Time.time || !s_invokes.Contains(inv)) continue;
                if (inv.Repeat >= 0f) inv.At += Mathf.Max(inv.Repeat, 0.0001f); else s_invokes.Remove(inv);
                if (Object.IsAlive(inv.Target) && inv.Target.isActiveAndEnabled) CallMessage(inv.Target, inv.Method);
            }

            // The snapshot is taken after Start, FixedUpdate and Update, so a coroutine started in
            // those phases that yields null resumes in this same frame, unlike Unity, where it
            // waits for the next frame.
            foreach (var x in s_coroutines.ToArray())
            {
                if (!(x.wait is WaitForEndOfFrame) && s_coroutines.Contains(x) && Ready(x.wait, x.until))
                {
                    s_coroutines.Remove(x);
                    Step(x.co);
                }
            }

            foreach (MonoBehaviour mb in Live()) CallMessage(mb, "LateUpdate");
            // Calls OnGUI once a frame, unlike Unity, which calls it several times a frame, once
            // per GUI event such as layout and repaint.
            foreach (MonoBehaviour mb in Live()) CallMessage(mb, "OnGUI");

            foreach (var x in s_coroutines.Where(x => x.wait is WaitForEndOfFrame).ToArray())
            {
                s_coroutines.Remove(x);
                Step(x.co);
            }

            foreach (var d in s_destroyQueue.ToArray())
            {
                if (d.at > Time.time) continue;
                s_destroyQueue.Remove(d);
                DestroyNow(d.obj);
            }
            Input.EndFrame();
        }

        public static void Frames(int count, float dt = 0.02f)
        {
            for (int i = 0; i < count; i++) Frame(dt);
        }

        /// <summary>Runs frames until seconds of game time have passed.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1E-4f) Frame(dt);
        }

        /// <summary>Destroys every object except those kept (a test's fresh world).</summary>
        public static void Clear(Func<GameObject, bool> keep)
        {
            foreach (GameObject go in GameObject.s_all.ToArray())
            {
                if (Object.IsAlive(go) && go.transform.parent == null && !keep(go)) DestroyNow(go);
            }
            s_destroyQueue.Clear();
        }
    }
}
