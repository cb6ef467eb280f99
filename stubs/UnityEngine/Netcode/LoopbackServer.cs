// Not a Unity API: the stand-in's loopback game server, the other end of every NetworkManager.StartClient in
// this process (DESIGN.md, "Online rooms"). It is where the game's own server side (GameServerHost) hooks in:
// it approves connections (ConnectionApprovalCallback, as a real server's NetworkManager does; with none set,
// or with NetworkConfig.ConnectionApproval off, every client is approved with a player object), hears clients
// come and go, drops them with a reason, and runs server code (RunAsServer) so that IsServer reads true and
// server-written NetworkVariables accept the writes. Reachable and FailTransport play a server that is down
// and a transport that breaks. It steps the connections once a frame from the engine's frame events.
using System;
using System.Collections.Generic;
using Unity.Netcode;

namespace UnityEngine.StandIn
{
    public static class LoopbackServer
    {
        static readonly List<NetworkManager> clients = new List<NetworkManager>();
        static ulong lastClientId;

        static LoopbackServer()
        {
            Engine.FrameStarting += OnFrameStarting;
            Engine.FrameEnded += OnFrameEnded;
        }

        /// <summary>Server-side approval of a connecting client: read request.Payload (the client's
        /// NetworkConfig.ConnectionData), then set response.Approved / CreatePlayerObject / Reason (or Pending,
        /// and clear it later). Runs as the server. Unset: everyone is approved with a player object.</summary>
        public static Action<NetworkManager.ConnectionApprovalRequest, NetworkManager.ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }

        /// <summary>Server side: a client was approved and its player object spawned (raised as the server).</summary>
        public static event Action<ulong> ClientConnected;

        /// <summary>Server side: a connected client left; the reason it was dropped with ("" when none).</summary>
        public static event Action<ulong, string> ClientDisconnected;

        /// <summary>False plays a server that is down: connects give up after the transport's connect timeout
        /// times its attempts, with an empty DisconnectReason.</summary>
        public static bool Reachable { get; set; } = true;

        /// <summary>True while code runs as the server.</summary>
        public static bool IsRunningAsServer => NetRole.IsServer;

        /// <summary>Runs <paramref name="action"/> as the server (IsServer true; server-written variables writable).</summary>
        public static void RunAsServer(Action action)
        {
            using (NetRole.AsServer()) action();
        }

        /// <summary>Drops a client (connected or still being approved) with <paramref name="reason"/>, which the
        /// client reads as DisconnectReason; it takes effect at the start of the next frame. False if there is no
        /// such client.</summary>
        public static bool DisconnectClient(ulong clientId, string reason = null)
        {
            foreach (var m in clients)
                if (m != null && m.IsListening && !m.ShutdownInProgress && m.ServerSideId == clientId)
                {
                    m.Kick(reason);
                    return true;
                }
            return false;
        }

        /// <summary>Breaks the transport of every listening client at the start of the next frame:
        /// OnTransportFailure fires and the client shuts down.</summary>
        public static void FailTransport()
        {
            foreach (var m in clients) if (m != null && m.IsListening) m.FailTransport();
        }

        /// <summary>The ids of the clients connected now.</summary>
        public static ulong[] ConnectedClientIds
        {
            get
            {
                var ids = new List<ulong>();
                foreach (var m in clients) if (m != null && m.IsConnectedClient) ids.Add(m.LocalClientId);
                return ids.ToArray();
            }
        }

        /// <summary>A fresh server, for Engine.Reset: no approval callback or listeners, reachable, no clients
        /// (their managers are destroyed by the reset).</summary>
        internal static void ResetState()
        {
            ConnectionApprovalCallback = null;
            ClientConnected = null;
            ClientDisconnected = null;
            Reachable = true;
            clients.Clear();
        }

        // ---- used by NetworkManager ----

        internal static void Add(NetworkManager manager)
        {
            if (!clients.Exists(x => ReferenceEquals(x, manager))) clients.Add(manager);
        }

        internal static void Remove(NetworkManager manager) => clients.RemoveAll(x => ReferenceEquals(x, manager));

        internal static ulong NextClientId() => ++lastClientId;

        internal static NetworkManager.ConnectionApprovalResponse Approve(NetworkManager manager, NetworkManager.ConnectionApprovalRequest request)
        {
            var response = new NetworkManager.ConnectionApprovalResponse();
            var callback = ConnectionApprovalCallback;
            if (!manager.NetworkConfig.ConnectionApproval || callback == null)
            {
                response.Approved = true;
                response.CreatePlayerObject = true;
                return response;
            }
            using (NetRole.AsServer())
            {
                try { callback(request, response); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    response.Approved = false;
                    response.Pending = false;
                }
            }
            return response;
        }

        internal static void RaiseClientConnected(ulong clientId)
        {
            using (NetRole.AsServer()) Raise(ClientConnected, h => h(clientId));
        }

        internal static void RaiseClientDisconnected(ulong clientId, string reason)
        {
            using (NetRole.AsServer()) Raise(ClientDisconnected, h => h(clientId, reason ?? ""));
        }

        static void Raise<T>(T callback, Action<T> call) where T : Delegate
        {
            if (callback == null) return;
            foreach (T handler in callback.GetInvocationList())
            {
                try { call(handler); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void OnFrameStarting()
        {
            foreach (var m in clients.ToArray())
            {
                if (m == null) { clients.RemoveAll(x => ReferenceEquals(x, m)); continue; }
                try { m.FrameStart(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void OnFrameEnded()
        {
            foreach (var m in clients.ToArray())
            {
                if (m == null) continue;
                try { m.FrameEnd(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    /// <summary>Which side the code running now plays: the loopback server or the local client.</summary>
    internal static class NetRole
    {
        [ThreadStatic] static bool server;

        internal static bool IsServer => server;

        internal static Scope AsServer() => Enter(true);

        internal static Scope AsClient() => Enter(false);

        internal static Scope Enter(bool asServer)
        {
            var scope = new Scope(server);
            server = asServer;
            return scope;
        }

        internal static void Restore(bool wasServer) => server = wasServer;

        internal readonly struct Scope : IDisposable
        {
            readonly bool previous;

            internal Scope(bool previous) => this.previous = previous;

            public void Dispose() => server = previous;
        }
    }
}
