// Stand-in for Netcode's NetworkObject: the component that makes a GameObject networked. The server spawns
// it (a copy of NetworkConfig.PlayerPrefab owned by the client it was made for) and sends it to the clients
// that may see it (CheckObjectVisibility, asked on the server; unset: everyone); each side spawns the
// NetworkBehaviours on it and below it with the variables' values the server had. Despawning (the owner
// leaving, the manager's shutdown, or destroying the object) runs their OnNetworkDespawn.
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Unity.Netcode
{
    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour
    {
        public delegate bool VisibilityDelegate(ulong clientId);

        /// <summary>On the server: whether a client may see this object (null: every client may).</summary>
        public VisibilityDelegate CheckObjectVisibility;

        NetworkManager manager;
        bool spawned;
        ulong ownerClientId;
        internal ulong Id;
        internal List<NetworkBehaviour> Behaviours;
        /// <summary>On the server: the clients this object was sent to.</summary>
        internal HashSet<ulong> Observers;

        public ulong OwnerClientId => ownerClientId;

        /// <summary>The manager that spawned this object; null while it is not spawned.</summary>
        public NetworkManager NetworkManager => spawned ? manager : null;

        /// <summary>Owned here: a client's own objects; on the server, the server's.</summary>
        public bool IsOwner => spawned && ownerClientId == manager.LocalClientId;

        internal NetworkManager SpawnedBy => manager;

        internal bool Visible(ulong clientId) => CheckObjectVisibility == null || CheckObjectVisibility(clientId);

        void Awake()
        {
            // Instantiate copies an engine component's fields: a copy starts unspawned whatever it was copied from.
            manager = null;
            spawned = false;
            ownerClientId = NetworkManager.ServerClientId;
            Behaviours = null;
            CheckObjectVisibility = null;
            Observers = new HashSet<ulong>();
        }

        void OnDestroy()
        {
            if (spawned) Despawn(destroy: false);
        }

        /// <summary>Spawns the object and its behaviours, owned by <paramref name="owner"/>; a client reads the
        /// variables' values from <paramref name="values"/> first.</summary>
        internal void Spawn(NetworkManager by, ulong id, ulong owner, BinaryReader values = null)
        {
            manager = by;
            Id = id;
            ownerClientId = owner;
            spawned = true;
            Behaviours = new List<NetworkBehaviour>();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.NetworkObject == this) Behaviours.Add(b);
            foreach (var b in Behaviours) b.MarkSpawned();
            if (values != null)
                foreach (var b in Behaviours)
                foreach (var variable in b.Variables)
                    variable.ReadValue(values, notify: false);
            by.Spawned(this);

            foreach (var b in Behaviours.ToArray())
            {
                if (!spawned) break;
                try { b.OnNetworkSpawn(); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
        }

        /// <summary>Despawns the object's behaviours; <paramref name="destroy"/> also destroys it.</summary>
        internal void Despawn(bool destroy)
        {
            if (!spawned) return;
            foreach (var b in Behaviours)
            {
                if (b == null || !b.IsSpawned) continue;
                b.MarkDespawned();
                try { b.OnNetworkDespawn(); }
                catch (System.Exception e) { Debug.LogException(e); }
            }
            spawned = false;
            manager.Despawned(this);
            if (destroy && gameObject != null) Destroy(gameObject);
        }
    }
}
