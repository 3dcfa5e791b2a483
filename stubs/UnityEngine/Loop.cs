// Stand-in for the Unity engine's player loop: the host drives the frames. A frame calls Start
// on behaviours that have not started, Update on every active, enabled behaviour, resumes the
// coroutines that are due, then carries out the destroys queued during the frame. Simulated
// time advances by FrameSeconds each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class Loop
    {
        public const float FrameSeconds = 0.1f;

        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        // Simulated seconds since the start.
        static float now;

        public static void Step()
        {
            now += FrameSeconds;
            foreach (MonoBehaviour b in Running())
                if (!b.started) { b.started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in Running())
                if (b.started && b) Call(b, "Update");
            foreach (Coroutine c in coroutines.ToArray()) Resume(c);
            coroutines.RemoveAll(c => c.done);
            foreach (Object o in pendingDestroy.ToArray()) DestroyNow(o);
            pendingDestroy.Clear();
        }

        public static void Run(int frames)
        {
            for (int i = 0; i < frames; i++) Step();
        }

        public static void RunSeconds(float seconds)
        {
            Run((int)Math.Ceiling(seconds / FrameSeconds - 1e-4));
        }

        // Destroys every object at once except the trees that keep says to leave.
        public static void DestroyAll(Func<GameObject, bool> keep)
        {
            foreach (GameObject go in GameObject.All.ToArray())
                if (!go.destroyed && go.transform.parent == null && !keep(go)) DestroyNow(go);
            pendingDestroy.RemoveAll(o => o.destroyed);
        }

        static List<MonoBehaviour> Running()
        {
            List<MonoBehaviour> list = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.destroyed || go.IsPrefab || !go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                    if (c is MonoBehaviour b && !b.destroyed && b.enabled && b.awoken) list.Add(b);
            }
            return list;
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour b && !b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
        }

        internal static void QueueDestroy(Object o)
        {
            if (!pendingDestroy.Contains(o)) pendingDestroy.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.destroyed) return;
            if (o is GameObject go)
            {
                for (int i = go.transform.childCount - 1; i >= 0; i--) DestroyNow(go.transform.GetChild(i).gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c);
                go.destroyed = true;
                go.transform.SetParent(null);
                GameObject.All.Remove(go);
            }
            else if (o is Component comp)
            {
                if (comp is Transform) { DestroyNow(comp.gameObject); return; }
                DestroyComponent(comp);
                comp.gameObject.components.Remove(comp);
            }
            else o.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour b)
            {
                StopCoroutines(b);
                if (b.awoken) Call(b, "OnDestroy");
            }
            c.destroyed = true;
        }

        /// <summary>
        /// This stub starts a routine even when the owner's object is inactive, and the next Resume
        /// then stops it. Unity instead refuses to start it and logs an error.
        /// </summary>
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            // As in the engine, the routine runs at once up to its first yield.
            Advance(c);
            if (!c.done) coroutines.Add(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.ToArray())
                if (ReferenceEquals(c.owner, owner)) Stop(c);
        }

        static void Stop(Coroutine c)
        {
            if (c.done) return;
            c.done = true;
            // Dispose runs the routine's finally blocks.
            try { (c.routine as IDisposable)?.Dispose(); }
            catch (Exception e) { Report("coroutine", e); }
        }

        static void Resume(Coroutine c)
        {
            if (c.done) return;
            if (!c.owner || !c.owner.gameObject.activeInHierarchy) { Stop(c); return; }
            if (c.waitingFor is WaitForSeconds && now + 1e-4f < c.resumeAt) return;
            if (c.waitingFor is Coroutine inner && !inner.done) return;
            Advance(c);
        }

        static void Advance(Coroutine c)
        {
            try
            {
                if (!c.routine.MoveNext()) { c.done = true; return; }
            }
            catch (Exception e)
            {
                c.done = true;
                Report("coroutine", e);
                return;
            }
            c.waitingFor = c.routine.Current;
            // Any other yielded value, including an IEnumerator, resumes on the next frame here.
            // Unity runs a yielded IEnumerator as a nested routine.
            if (c.waitingFor is WaitForSeconds w) c.resumeAt = now + w.seconds;
        }

        // Calls a lifecycle method by name, whatever its visibility; an exception is reported and
        // the frame goes on, as in the engine.
        static void Call(MonoBehaviour b, string method)
        {
            Type type = b.GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo m))
            {
                for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                methods[(type, method)] = m;
            }
            if (m == null) return;
            // A Start or other lifecycle method written as an IEnumerator only builds its iterator
            // here, so none of its body runs. Unity runs such a Start as a coroutine.
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Report(type.Name + "." + method, e.InnerException ?? e); }
        }

        static void Report(string where, Exception e)
        {
            Console.Error.WriteLine("Exception in " + where + ": " + e);
        }
    }
}
