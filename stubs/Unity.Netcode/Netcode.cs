// Stand-in for Unity Netcode (Unity.Netcode): one process is the host, so spawning only marks
// an object as networked, and a reference is the object itself.
using System;
using UnityEngine;

namespace Unity.Netcode
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager Singleton { get; private set; }

        public bool IsHost { get; set; }
        public bool IsServer { get; set; }

        void Awake() { Singleton = this; }

        void OnDestroy() { if (ReferenceEquals(Singleton, this)) Singleton = null; }
    }

    public class NetworkObject : MonoBehaviour
    {
        public bool IsSpawned { get; private set; }

        public void Spawn(bool destroyWithScene = false)
        {
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || !net.IsServer) throw new InvalidOperationException("Only the server can spawn a NetworkObject.");
            IsSpawned = true;
        }

        public void Despawn(bool destroy = true)
        {
            if (!IsSpawned) throw new InvalidOperationException("The object " + name + " is not spawned.");
            IsSpawned = false;
            if (destroy) Destroy(gameObject);
        }
    }

    public class NetworkBehaviour : MonoBehaviour
    {
        public NetworkObject NetworkObject { get { return GetComponent<NetworkObject>(); } }
        public bool IsServer { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer; } }
        public bool IsHost { get { return NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost; } }
    }

    public struct NetworkObjectReference
    {
        readonly NetworkObject target;

        /// <summary>
        /// A null or unspawned object is accepted here and simply fails TryGet, unlike Unity
        /// Netcode, whose constructor throws for both.
        /// </summary>
        public NetworkObjectReference(NetworkObject networkObject) { target = networkObject; }

        public bool TryGet(out NetworkObject networkObject)
        {
            networkObject = target != null && target.IsSpawned ? target : null;
            return networkObject != null;
        }

        public static implicit operator NetworkObjectReference(NetworkObject networkObject) { return new NetworkObjectReference(networkObject); }

        public static implicit operator NetworkObjectReference(GameObject gameObject) { return new NetworkObjectReference(gameObject.GetComponent<NetworkObject>()); }

        public static implicit operator NetworkObject(NetworkObjectReference reference) { reference.TryGet(out NetworkObject no); return no; }
    }
}
