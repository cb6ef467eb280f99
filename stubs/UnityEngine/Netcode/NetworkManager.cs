// Stand-in for Netcode's NetworkManager, NetworkConfig and NetworkTime, client side. StartClient connects,
// a frame later (as a real connect would take), to the loopback server that lives in this process
// (LoopbackServer.cs): it asks that server's approval with NetworkConfig.ConnectionData; once approved the
// client gets its id, NetworkConfig.PlayerPrefab is spawned for it (its OnNetworkSpawn sees IsClient and
// IsOwner), IsConnectedClient turns true and OnClientConnectedCallback(LocalClientId) fires. A refusal, a kick
// or a connect that gives up sets DisconnectReason (the server's reason, "" when none), fires
// OnClientDisconnectCallback(LocalClientId) and shuts the client down. Shutdown is Netcode's: it takes effect
// at the end of the frame (ShutdownInProgress until then), despawns what was spawned, fires
// OnClientDisconnectCallback unless a disconnect was already reported, then IsListening and IsClient turn
// false. ServerTime ticks at NetworkConfig.TickRate with the engine's unscaled time.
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
        /// <summary>Seconds the server waits for a pending approval before dropping the client.</summary>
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
            public Vector3? Position;
            public Quaternion? Rotation;
            /// <summary>True while the server has not decided; the client waits (up to ClientConnectionBufferTimeout).</summary>
            public bool Pending;
            /// <summary>Given to a refused client as its DisconnectReason.</summary>
            public string Reason;
        }

        bool listening, client, connected, shuttingDown, disconnectReported;
        ulong localClientId;
        string disconnectReason = "";
        Connect connect;
        string kickReason;
        bool transportFailed;
        readonly List<NetworkObject> spawnedObjects = new List<NetworkObject>();

        /// <summary>A connect in flight: sent on <see cref="dueFrame"/>, then waiting for the server's answer.</summary>
        sealed class Connect
        {
            public int dueFrame;
            public float startedAt;
            public byte[] payload;
            public ulong clientId;
            public ConnectionApprovalRequest request;
            public ConnectionApprovalResponse response;
            public float askedAt;
        }

        public bool IsListening => listening;

        public bool IsClient => client;

        /// <summary>True while code runs as the loopback server (see NetworkBehaviour.cs).</summary>
        public bool IsServer => listening && NetRole.IsServer;

        public bool IsHost => IsServer && IsClient;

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
            kickReason = null;
            transportFailed = false;
            localClientId = 0;
            connect = new Connect
            {
                dueFrame = Time.frameCount + 1,
                startedAt = Time.unscaledTime,
                payload = (byte[])(NetworkConfig.ConnectionData ?? new byte[0]).Clone(),
            };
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

            if (transportFailed)
            {
                transportFailed = false;
                Debug.LogError($"[Netcode] Shutting down due to network transport failure of {NetworkConfig.NetworkTransport?.GetType().Name}!");
                disconnectReported = true;          // reported as the transport failure, not again as a disconnect
                Raise(OnTransportFailure);
                Shutdown();
                return;
            }

            if (kickReason != null)
            {
                var reason = kickReason;
                kickReason = null;
                Drop(reason);
                return;
            }

            if (connect != null) AdvanceConnect();
        }

        internal void FrameEnd()
        {
            if (shuttingDown) StopNow();
        }

        void AdvanceConnect()
        {
            var c = connect;
            if (Time.frameCount < c.dueFrame) return;

            if (c.response == null)
            {
                if (!LoopbackServer.Reachable)
                {
                    float giveUp = NetworkConfig.NetworkTransport != null ? NetworkConfig.NetworkTransport.ConnectGiveUpSeconds : 1f;
                    if (Time.unscaledTime - c.startedAt >= giveUp) Drop("");
                    return;
                }
                c.clientId = LoopbackServer.NextClientId();
                c.request = new ConnectionApprovalRequest { Payload = c.payload, ClientNetworkId = c.clientId };
                c.askedAt = Time.unscaledTime;
                c.response = LoopbackServer.Approve(this, c.request);
            }

            if (c.response.Pending)
            {
                if (Time.unscaledTime - c.askedAt >= Mathf.Max(0, NetworkConfig.ClientConnectionBufferTimeout)) Drop("");
                return;
            }

            if (!c.response.Approved)
            {
                Drop(c.response.Reason ?? "");
                return;
            }

            connect = null;
            localClientId = c.clientId;
            if (c.response.CreatePlayerObject) SpawnPlayer(c.response);
            if (!listening || shuttingDown) return;
            connected = true;
            LoopbackServer.RaiseClientConnected(localClientId);
            Raise(OnClientConnectedCallback, localClientId);
        }

        void SpawnPlayer(ConnectionApprovalResponse response)
        {
            var prefab = NetworkConfig.PlayerPrefab;
            if (prefab == null) return;
            if (prefab.GetComponent<NetworkObject>() == null)
            {
                Debug.LogError($"[Netcode] The player prefab '{prefab.name}' has no NetworkObject; no player object was spawned.");
                return;
            }
            var go = Instantiate(prefab);
            if (response.Position.HasValue) go.transform.position = response.Position.Value;
            if (response.Rotation.HasValue) go.transform.rotation = response.Rotation.Value;
            go.GetComponent<NetworkObject>().Spawn(this, localClientId, isPlayerObject: true);
        }

        /// <summary>The server dropped or refused this client: report it, then shut down.</summary>
        void Drop(string reason)
        {
            connect = null;
            disconnectReason = reason ?? "";
            disconnectReported = true;
            Raise(OnClientDisconnectCallback, localClientId);
            Shutdown();
        }

        void StopNow()
        {
            connect = null;
            foreach (var o in spawnedObjects.ToArray())
                if (o != null) o.Despawn(destroy: true);
            spawnedObjects.Clear();
            bool wasConnected = connected;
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
            if (wasConnected) LoopbackServer.RaiseClientDisconnected(localClientId, disconnectReason);
        }

        /// <summary>The id the server knows this client by: assigned when the server is first asked.</summary>
        internal ulong ServerSideId => connected ? localClientId : connect?.request != null ? connect.clientId : ulong.MaxValue;

        internal void Kick(string reason) => kickReason = reason ?? "";

        internal void FailTransport() => transportFailed = true;

        internal void Track(NetworkObject o, bool spawned)
        {
            if (spawned) { if (!spawnedObjects.Contains(o)) spawnedObjects.Add(o); }
            else spawnedObjects.Remove(o);
        }

        static void Raise(Action callback)
        {
            if (callback == null) return;
            foreach (Action handler in callback.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogException(e); }
            }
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
