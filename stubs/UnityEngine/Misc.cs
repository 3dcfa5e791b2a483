// Stand-in for the Unity engine (UnityEngine): colliders as plain boxes, Random, a Physics that
// hits nothing (no physics is rebuilt), Application and ScriptableObject.
using System;

namespace UnityEngine
{
    public class Collider : Component
    {
        // Stand-in fields: the box around the transform's position.
        public Vector3 center;
        public Vector3 size;

        public Bounds bounds { get { return new Bounds(transform.position + center, size); } }
    }

    public class BoxCollider : Collider { }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();

        public static float Range(float min, float max) { return min + (float)rng.NextDouble() * (max - min); }

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = rng.NextDouble() * 2 * Math.PI, radius = Math.Sqrt(rng.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Vector3 point;
    }

    public static class Physics
    {
        // There are no colliders to hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            return false;
        }
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Environment.CurrentDirectory;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() { return new T(); }
    }
}
