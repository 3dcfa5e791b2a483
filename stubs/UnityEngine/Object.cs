// Stand-in for the Unity engine (UnityEngine): the base of every engine object. A destroyed
// object compares equal to null, as in the engine, and the Find calls search the live, active
// scene objects (never a prefab).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int lastId;
        int id = ++lastId;
        string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value ?? ""; } }
        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() { return id; }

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

        public static void DestroyImmediate(Object o) { Loop.DestroyNow(o); }

        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            if (go != null) go.transform.root.gameObject.keepOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            return Instantiate(original, null, false, default(Vector3), Quaternion.identity);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            return Instantiate(original, null, true, position, rotation);
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            return Instantiate(original, parent, true, position, rotation);
        }

        static T Instantiate<T>(T original, Transform parent, bool place, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)original.CloneShallow();
            GameObject copy = GameObject.CloneTree(source, parent);
            if (place)
            {
                copy.transform.position = position;
                copy.transform.rotation = rotation;
            }
            copy.name = source.name + "(Clone)";
            copy.AwakeTree();
            if (original is GameObject) return (T)(Object)copy;
            int index = source.components.IndexOf((Component)(Object)original);
            return (T)(Object)copy.components[index];
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (T found in Live<T>()) return found;
            return null;
        }

        public static T[] FindObjectsOfType<T>() where T : Object { return new List<T>(Live<T>()).ToArray(); }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            List<T> list = new List<T>(Live<T>());
            if (mode == FindObjectsSortMode.InstanceID) list.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return list.ToArray();
        }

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
