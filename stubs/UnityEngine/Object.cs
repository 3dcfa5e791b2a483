// Stand-in for the Unity engine (UnityEngine): the base of every engine object. A destroyed
// object compares equal to null, as in the engine, and the Find calls search the live, active
// scene objects (never a prefab).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        static int lastId;
        int id = ++lastId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public static implicit operator bool(Object o) { return !(o is null) && !o.destroyed; }

        public override bool Equals(object other) { return other is null ? destroyed : ReferenceEquals(this, other); }

        public override int GetHashCode() { return id; }

        public override string ToString() { return name; }

        // A copy with its own id; engine state is reset by the caller.
        internal Object CloneShallow()
        {
            Object copy = (Object)MemberwiseClone();
            copy.id = ++lastId;
            copy.destroyed = false;
            return copy;
        }

        // Deferred to the end of the frame, as in the engine.
        public static void Destroy(Object o)
        {
            if (o is null || o.destroyed) return;
            Loop.QueueDestroy(o);
        }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        // A live copy of the object tree, placed in the world under the parent.
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject copy = GameObject.CloneTree(original, parent);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            copy.name = original.name + "(Clone)";
            copy.AwakeTree();
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T found in Live<T>()) return found;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return new List<T>(Live<T>()).ToArray(); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object { return FindObjectsOfType<T>(); }

        static IEnumerable<T> Live<T>() where T : Object
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.destroyed || go.IsPrefab || !go.activeInHierarchy) continue;
                if (go is T asT) { yield return asT; continue; }
                foreach (Component c in go.components.ToArray())
                    if (!c.destroyed && c is T t) yield return t;
            }
        }
    }
}
