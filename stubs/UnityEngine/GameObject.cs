// Stand-in for the Unity engine (UnityEngine): GameObject, Component, Behaviour and
// MonoBehaviour. AddComponent calls Awake at once on an active object; the Loop calls Start,
// Update and OnDestroy, and runs the coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        bool active = true;
        bool prefab;

        public Transform transform { get; }

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            All.Add(this);
        }

        public bool activeInHierarchy
        {
            get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        // Stand-in extra: a prefab (an asset, such as a catalogue item's spawn prefab) is never a
        // scene object, so no Find returns it and the Loop never runs it.
        public bool isPrefab { get { return prefab; } set { prefab = value; } }

        internal bool IsPrefab { get { return transform.root.gameObject.prefab; } }

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            active = value;
            // Only Awake runs here, and only for components not yet awoken. This stub calls no
            // OnEnable when an object becomes active and no OnDisable when it goes inactive,
            // unlike Unity, which calls both.
            if (!wasActive && activeInHierarchy) AwakeTree();
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            // Unity also calls OnEnable at once on an enabled behaviour added to an active object.
            // This stub calls only Awake.
            if (activeInHierarchy && !IsPrefab) Loop.Awake(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
                if (!c.destroyed && c is T t) return t;
            return default(T);
        }

        public T GetComponentInChildren<T>()
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            for (int i = 0; i < transform.childCount; i++)
            {
                GameObject child = transform.GetChild(i).gameObject;
                if (!child.activeInHierarchy) continue;
                T found = child.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default(T);
        }

        // Awake for every component of an object tree that just became active (or was cloned).
        internal void AwakeTree()
        {
            if (!activeInHierarchy || IsPrefab) return;
            foreach (Component c in components.ToArray()) Loop.Awake(c);
            for (int i = 0; i < transform.childCount; i++) transform.GetChild(i).gameObject.AwakeTree();
        }

        // Copies an object tree. Each component's fields are copied; references to objects inside
        // the tree point at their copies, and lists, arrays and serializable classes are copied,
        // as the engine's serializer does.
        internal static GameObject CloneTree(GameObject source, Transform parent)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CopyObjects(source, parent, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Value is Component c && !(c is Transform)) RemapFields(c, map);
            return copy;
        }

        static GameObject CopyObjects(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(source.name);
            copy.active = source.active;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            // Only position and rotation are carried over, not scale, unlike Unity, whose
            // Instantiate copies the whole Transform.
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.eulerAngles = source.transform.eulerAngles;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component cc = (Component)c.CloneShallow();
                cc.gameObject = copy;
                if (cc is MonoBehaviour mb) mb.ResetEngineState();
                copy.components.Add(cc);
                map[c] = cc;
            }
            for (int i = 0; i < source.transform.childCount; i++)
                CopyObjects(source.transform.GetChild(i).gameObject, copy.transform, map);
            return copy;
        }

        static void RemapFields(Component c, Dictionary<Object, Object> map)
        {
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsLiteral) continue;
                    object v = f.GetValue(c);
                    if (v != null) f.SetValue(c, CopyValue(v, map));
                }
            }
        }

        static object CopyValue(object v, Dictionary<Object, Object> map)
        {
            if (v is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type t = v.GetType();
            if (v is Array array)
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++)
                {
                    object e = copy.GetValue(i);
                    if (e != null) copy.SetValue(CopyValue(e, map), i);
                }
                return copy;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList list = (IList)Activator.CreateInstance(t);
                foreach (object e in (IList)v) list.Add(e == null ? null : CopyValue(e, map));
                return list;
            }
            // This clone is shallow, so the fields inside a serializable class are neither copied
            // nor remapped to the tree's copies. Unity's serializer copies such classes in depth.
            if (t.IsClass && t != typeof(string) && t.IsDefined(typeof(SerializableAttribute), false))
                return typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
            return v;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentInChildren<T>(); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// This is a bare flag in the stub: setting it calls no OnEnable or OnDisable, unlike
        /// Unity, which calls them.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        internal void ResetEngineState() { awoken = false; started = false; }

        public Coroutine StartCoroutine(IEnumerator routine) { return Loop.StartCoroutine(this, routine); }
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object waitingFor;
        internal float resumeAt;
        internal bool done;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
}
