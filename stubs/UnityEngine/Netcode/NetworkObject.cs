// Stand-in for Netcode's NetworkObject: the component that makes a GameObject networked. The loopback
// server spawns it (for a player: a copy of NetworkConfig.PlayerPrefab owned by the client it was made for),
// which spawns the NetworkBehaviours on it and below it; despawning (the manager's shutdown, or destroying the
// object) runs their OnNetworkDespawn. Spawn and despawn run as the server (see NetworkBehaviour.cs).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    [DisallowMultipleComponent]
    public sealed class NetworkObject : MonoBehaviour
    {
        NetworkManager manager;
        bool spawned;
        ulong ownerClientId;
        List<NetworkBehaviour> spawnedBehaviours;

        public ulong OwnerClientId => ownerClientId;

        /// <summary>The manager that spawned this object; null while it is not spawned.</summary>
        public NetworkManager NetworkManager => spawned ? manager : null;

        /// <summary>Owned by the code running now: the local client's objects always; the server's objects
        /// while running as the server.</summary>
        public bool IsOwner
        {
            get
            {
                var m = NetworkManager;
                if (m == null) return false;
                return ownerClientId == m.LocalClientId || (m.IsServer && ownerClientId == NetworkManager.ServerClientId);
            }
        }

        internal NetworkManager SpawnedBy => manager;

        void Awake()
        {
            // Instantiate copies an engine component's fields: a copy starts unspawned whatever it was copied from.
            manager = null;
            spawned = false;
            ownerClientId = NetworkManager.ServerClientId;
            spawnedBehaviours = null;
        }

        void OnDestroy()
        {
            if (spawned) Despawn(destroy: false);
        }

        /// <summary>Spawns the object and its behaviours, as the server, owned by <paramref name="owner"/>.</summary>
        internal void Spawn(NetworkManager by, ulong owner)
        {
            if (spawned) return;
            manager = by;
            ownerClientId = owner;
            spawned = true;
            by.Track(this, true);

            spawnedBehaviours = new List<NetworkBehaviour>();
            foreach (var b in GetComponentsInChildren<NetworkBehaviour>(true))
                if (b.NetworkObject == this) spawnedBehaviours.Add(b);

            using (NetRole.AsServer())
            {
                foreach (var b in spawnedBehaviours) b.MarkSpawned();
                foreach (var b in spawnedBehaviours.ToArray())
                {
                    if (!spawned) break;
                    if (b == null || !b.IsSpawned) continue;
                    try { b.OnNetworkSpawn(); }
                    catch (System.Exception e) { Debug.LogException(e); }
                }
            }
        }

        /// <summary>Despawns the object's behaviours, as the server; <paramref name="destroy"/> also destroys it.</summary>
        internal void Despawn(bool destroy)
        {
            if (!spawned) return;
            var by = manager;
            using (NetRole.AsServer())
            {
                foreach (var b in spawnedBehaviours)
                {
                    if (b == null || !b.IsSpawned) continue;
                    b.MarkDespawned();
                    try { b.OnNetworkDespawn(); }
                    catch (System.Exception e) { Debug.LogException(e); }
                }
            }
            spawned = false;
            spawnedBehaviours = null;
            by?.Track(this, false);
            if (destroy && gameObject != null) Destroy(gameObject);
        }
    }
}
