// Stand-in for Netcode's NetworkManager, NetworkConfig and NetworkTime, client side. StartClient connects,
// a frame later (as a real connect would take), to the loopback server that lives in this process
// (LoopbackServer.cs): it asks that server's approval with NetworkConfig.ConnectionData; once approved the
// client gets its id, NetworkConfig.PlayerPrefab is spawned for it (its OnNetworkSpawn sees IsClient and
// IsOwner), IsConnectedClient turns true and OnClientConnectedCallback(LocalClientId) fires. A refusal sets
// DisconnectReason (the server's reason, "" when none), fires OnClientDisconnectCallback(LocalClientId) and
// shuts the client down. Shutdown is Netcode's: it takes effect at the end of the frame (ShutdownInProgress
// until then), despawns what was spawned, fires OnClientDisconnectCallback unless a disconnect was already
// reported, then IsListening and IsClient turn false. ServerTime ticks at NetworkConfig.TickRate with the
// engine's unscaled time.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.StandIn;

namespace Unity.Netcode
{
    [Serializable]
    public class NetworkConfig
    {
        public NetworkTransport NetworkTransport;
        public GameObject PlayerPrefab;
        public bool EnableSceneManagement = true;
        public bool ConnectionApproval;
        public ushort ProtocolVersion;
        public uint TickRate = 50;
        /// <summary>Seconds the server waits for a pending approval before dropping the client. Kept as set:
        /// the loopback server answers at once.</summary>
        public int ClientConnectionBufferTimeout = 10;
        /// <summary>Sent with the connect request; the server's approval reads it as the request's Payload.</summary>
        public byte[] ConnectionData = new byte[0];
    }

    /// <summary>A point on the network clock.</summary>
    public struct NetworkTime
    {
        readonly uint tickRate;
        readonly double time;

        internal NetworkTime(uint tickRate, double timeSeconds)
        {
            this.tickRate = tickRate;
            time = timeSeconds;
        }

        /// <summary>Whole ticks since the clock started.</summary>
        public int Tick => tickRate == 0 ? 0 : (int)Math.Floor(time * tickRate + 1e-6);
    }

    [DisallowMultipleComponent]
    public class NetworkManager : MonoBehaviour
    {
        public const ulong ServerClientId = 0;

        public NetworkConfig NetworkConfig = new NetworkConfig();

        public event Action<ulong> OnClientConnectedCallback;
        public event Action<ulong> OnClientDisconnectCallback;
        /// <summary>Never raised here: the loopback transport does not fail.</summary>
        public event Action OnTransportFailure;

        /// <summary>What the server asks a connecting client, and answers (server-side approval).</summary>
        public class ConnectionApprovalRequest
        {
            public byte[] Payload;
            public ulong ClientNetworkId;
        }

        public class ConnectionApprovalResponse
        {
            public bool Approved;
            public bool CreatePlayerObject;
            /// <summary>Given to a refused client as its DisconnectReason.</summary>
            public string Reason;
        }

        bool listening, client, connected, shuttingDown, disconnectReported;
        ulong localClientId;
        string disconnectReason = "";
        /// <summary>A connect in flight: the frame it reaches the server (0: none) and what it sends.</summary>
        int connectDueFrame;
        byte[] connectPayload;
        readonly List<NetworkObject> spawnedObjects = new List<NetworkObject>();

        public bool IsListening => listening;

        public bool IsClient => client;

        /// <summary>True while code runs as the loopback server (see NetworkBehaviour.cs).</summary>
        public bool IsServer => listening && NetRole.IsServer;

        public bool IsConnectedClient => connected;

        public bool ShutdownInProgress => shuttingDown;

        public ulong LocalClientId => localClientId;

        /// <summary>Why the server dropped or refused this client ("" when it gave no reason).</summary>
        public string DisconnectReason => disconnectReason;

        public NetworkTime ServerTime => new NetworkTime(NetworkConfig != null ? NetworkConfig.TickRate : 0, Time.unscaledTimeAsDouble);

        public bool StartClient()
        {
            if (listening)
            {
                Debug.LogWarning("[Netcode] Cannot start Client while an instance is already running.");
                return false;
            }
            if (NetworkConfig == null || NetworkConfig.NetworkTransport == null)
            {
                Debug.LogError("[Netcode] No transport has been selected!");
                return false;
            }
            if (!NetworkConfig.NetworkTransport.CanStartClient(out var problem))
            {
                Debug.LogError($"[Netcode] {problem} Client is shutting down due to network transport start failure of {NetworkConfig.NetworkTransport.GetType().Name}!");
                return false;
            }

            listening = true;
            client = true;
            connected = false;
            shuttingDown = false;
            disconnectReported = false;
            disconnectReason = "";
            localClientId = 0;
            connectDueFrame = Time.frameCount + 1;
            connectPayload = (byte[])(NetworkConfig.ConnectionData ?? new byte[0]).Clone();
            LoopbackServer.Add(this);
            return true;
        }

        /// <summary>Stops the client at the end of this frame; ShutdownInProgress until then.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!listening || shuttingDown) return;
            shuttingDown = true;
        }

        void OnDestroy()
        {
            // Destroying the manager drops the connection at once, without callbacks.
            if (!listening) return;
            disconnectReported = true;
            StopNow();
        }

        // ---- driven by the loopback server once a frame ----

        internal void FrameStart()
        {
            if (!listening || shuttingDown) return;
            if (connectDueFrame != 0 && Time.frameCount >= connectDueFrame) Connect();
        }

        internal void FrameEnd()
        {
            if (shuttingDown) StopNow();
        }

        /// <summary>The connect reaches the server: approved, the client gets its id and its player; refused, it is dropped.</summary>
        void Connect()
        {
            ulong clientId = LoopbackServer.NextClientId();
            var response = LoopbackServer.Approve(this, new ConnectionApprovalRequest { Payload = connectPayload, ClientNetworkId = clientId });
            if (!response.Approved)
            {
                Drop(response.Reason ?? "");
                return;
            }

            connectDueFrame = 0;
            connectPayload = null;
            localClientId = clientId;
            if (response.CreatePlayerObject) SpawnPlayer();
            if (!listening || shuttingDown) return;
            connected = true;
            Raise(OnClientConnectedCallback, localClientId);
        }

        void SpawnPlayer()
        {
            var prefab = NetworkConfig.PlayerPrefab;
            if (prefab == null) return;
            if (prefab.GetComponent<NetworkObject>() == null)
            {
                Debug.LogError($"[Netcode] The player prefab '{prefab.name}' has no NetworkObject; no player object was spawned.");
                return;
            }
            Instantiate(prefab).GetComponent<NetworkObject>().Spawn(this, localClientId);
        }

        /// <summary>The server dropped or refused this client: report it, then shut down.</summary>
        void Drop(string reason)
        {
            connectDueFrame = 0;
            connectPayload = null;
            disconnectReason = reason ?? "";
            disconnectReported = true;
            Raise(OnClientDisconnectCallback, localClientId);
            Shutdown();
        }

        void StopNow()
        {
            connectDueFrame = 0;
            connectPayload = null;
            foreach (var o in spawnedObjects.ToArray())
                if (o != null) o.Despawn(destroy: true);
            spawnedObjects.Clear();
            if (!disconnectReported)
            {
                disconnectReported = true;
                Raise(OnClientDisconnectCallback, localClientId);
            }
            listening = false;
            client = false;
            connected = false;
            shuttingDown = false;
            LoopbackServer.Remove(this);
        }

        internal void Track(NetworkObject o, bool spawned)
        {
            if (spawned) { if (!spawnedObjects.Contains(o)) spawnedObjects.Add(o); }
            else spawnedObjects.Remove(o);
        }

        static void Raise(Action<ulong> callback, ulong clientId)
        {
            if (callback == null) return;
            foreach (Action<ulong> handler in callback.GetInvocationList())
            {
                try { handler(clientId); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }
}
