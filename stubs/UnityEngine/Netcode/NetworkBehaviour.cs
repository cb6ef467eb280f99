// Stand-in for Netcode's NetworkBehaviour: the script base class of a networked object. Spawn and despawn
// come from its NetworkObject (OnNetworkSpawn / OnNetworkDespawn); IsServer, IsClient, IsOwner and the rest
// read the NetworkManager that spawned it: the server's copy of an object and each client's copy are
// objects of their own processes. Creating the first instance of a type routes its [Rpc] methods (Rpc.cs).
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    public abstract class NetworkBehaviour : MonoBehaviour
    {
        NetworkObject networkObjectCache;
        bool spawnedFlag;

        protected NetworkBehaviour()
        {
            RpcRouting.Prepare(GetType());
        }

        public NetworkObject NetworkObject
        {
            get
            {
                if (networkObjectCache == null && gameObject != null)
                    networkObjectCache = GetComponentInParent<NetworkObject>(true);
                return networkObjectCache;
            }
        }

        /// <summary>The manager that spawned this object; null while it is not spawned.</summary>
        public NetworkManager NetworkManager => NetworkObject != null ? NetworkObject.SpawnedBy : null;

        public bool IsSpawned => spawnedFlag;

        public bool IsServer => NetworkManager != null && NetworkManager.IsServer;

        public bool IsClient => NetworkManager != null && NetworkManager.IsClient;

        public bool IsOwner => NetworkObject != null && NetworkObject.IsOwner;

        public ulong OwnerClientId => NetworkObject != null ? NetworkObject.OwnerClientId : NetworkManager.ServerClientId;

        public virtual void OnNetworkSpawn() { }

        public virtual void OnNetworkDespawn() { }

        /// <summary>Unity message. Overrides must call base.OnDestroy().</summary>
        public virtual void OnDestroy()
        {
            spawnedFlag = false;
        }

        // ---- called by NetworkObject ----

        /// <summary>Its NetworkVariables, in the order both sides number them.</summary>
        internal List<NetworkVariableBase> Variables;

        internal void MarkSpawned()
        {
            spawnedFlag = true;
            Variables = new List<NetworkVariableBase>();
            foreach (var field in VariableFields(GetType()))
                if (field.GetValue(this) is NetworkVariableBase variable)
                {
                    variable.Initialize(this, field.Name);
                    Variables.Add(variable);
                }
        }

        internal void MarkDespawned() => spawnedFlag = false;

        static readonly Dictionary<Type, FieldInfo[]> variableFields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] VariableFields(Type type)
        {
            lock (variableFields)
            {
                if (variableFields.TryGetValue(type, out var cached)) return cached;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(NetworkBehaviour); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(NetworkVariableBase).IsAssignableFrom(f.FieldType)) list.Add(f);
                return variableFields[type] = list.ToArray();
            }
        }
    }
}
