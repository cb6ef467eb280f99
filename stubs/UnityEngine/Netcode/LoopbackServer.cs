// Not a Unity API: the stand-in's loopback game server, the other end of every NetworkManager.StartClient in
// this process (DESIGN.md, "Online rooms"). It is where the game's own server side (GameServerHost) hooks in:
// it approves connections (ConnectionApprovalCallback, as a real server's NetworkManager does; with none set,
// or with NetworkConfig.ConnectionApproval off, every client is approved with a player object), running the
// callback as the server (NetRole). It steps the connections once a frame from the engine's frame events.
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
        /// NetworkConfig.ConnectionData), then set response.Approved / CreatePlayerObject / Reason. Runs as the
        /// server. Unset: everyone is approved with a player object.</summary>
        public static Action<NetworkManager.ConnectionApprovalRequest, NetworkManager.ConnectionApprovalResponse> ConnectionApprovalCallback { get; set; }

        /// <summary>A fresh server, for Engine.Reset: no approval callback, no clients (their managers are
        /// destroyed by the reset).</summary>
        internal static void ResetState()
        {
            ConnectionApprovalCallback = null;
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
                }
            }
            return response;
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
