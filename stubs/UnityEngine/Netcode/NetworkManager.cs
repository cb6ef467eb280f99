// Stand-in for Netcode's NetworkManager, NetworkConfig and NetworkTime, over the stand-in transport's wire
// (Wire.cs). StartServer listens on the transport's listen address and port; StartClient connects to its
// address and sends NetworkConfig.ConnectionData, which the server's ConnectionApprovalCallback reads as the
// request's Payload (with none set, or ConnectionApproval off, everyone is approved with a player object).
// Refused, the client gets the response's Reason as its DisconnectReason ("" when none),
// OnClientDisconnectCallback(LocalClientId) fires and it shuts down. Approved, the server spawns a copy of
// NetworkConfig.PlayerPrefab owned by the client (the only prefab spawned here) and sends the client its id
// and every object it may see (NetworkObject.CheckObjectVisibility); the client spawns them,
// IsConnectedClient turns true and OnClientConnectedCallback(LocalClientId) fires. A client that goes away
// has its objects despawned everywhere; a server that goes away, or cannot be reached, drops its clients
// (reason ""). Messages are taken at the start of a frame and sent at its end. Shutdown takes effect at the
// end of the frame (ShutdownInProgress until then): what was spawned is despawned, OnClientDisconnectCallback
// fires unless a disconnect was already reported, then IsListening turns false. ServerTime ticks at
// NetworkConfig.TickRate on the server's clock, which a client takes on when approved.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;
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
        /// the approval here answers at once.</summary>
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
        /// <summary>Never raised here: a connection that fails is reported as a disconnect.</summary>
        public event Action OnTransportFailure;

        /// <summary>Server-side approval of a connecting client: read request.Payload, then set
        /// response.Approved / CreatePlayerObject / Reason.</summary>
        public Action<ConnectionApprovalRequest, ConnectionApprovalResponse> ConnectionApprovalCallback;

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

        static readonly List<NetworkManager> running = new List<NetworkManager>();

        static NetworkManager()
        {
            Engine.FrameStarting += () => { foreach (var m in running.ToArray()) m.Receive(); };
            Engine.FrameEnded += () => { foreach (var m in running.ToArray()) m.SendAndStop(); };
        }

        bool listening, server, connected, shuttingDown, disconnectReported;
        ulong localClientId, lastClientId, lastObjectId;
        double clockOffset;
        string disconnectReason = "";
        TcpListener listener;
        TcpClient connecting;
        Task connectTask;
        Wire toServer;
        readonly List<Wire> pending = new List<Wire>();
        readonly Dictionary<ulong, Wire> clients = new Dictionary<ulong, Wire>();
        readonly Dictionary<ulong, NetworkObject> spawned = new Dictionary<ulong, NetworkObject>();

        public bool IsListening => listening;

        public bool IsClient => listening && !server;

        public bool IsServer => listening && server;

        public bool IsConnectedClient => connected;

        public bool ShutdownInProgress => shuttingDown;

        public ulong LocalClientId => localClientId;

        /// <summary>Why the server dropped or refused this client ("" when it gave no reason).</summary>
        public string DisconnectReason => disconnectReason;

        public NetworkTime ServerTime => new NetworkTime(NetworkConfig != null ? NetworkConfig.TickRate : 0, Time.unscaledTimeAsDouble + clockOffset);

        public bool StartServer()
        {
            if (!CanStart()) return false;
            var data = ((UnityTransport)NetworkConfig.NetworkTransport).ConnectionData;
            try
            {
                listener = new TcpListener(IPAddress.Parse(data.ServerListenAddress ?? data.Address), data.Port);
                listener.Start();
            }
            catch (Exception e) when (e is SocketException || e is FormatException)
            {
                Debug.LogError($"[Netcode] Server failed to bind {data.ServerListenAddress ?? data.Address}:{data.Port}: {e.Message}");
                return false;
            }
            Begin(asServer: true);
            return true;
        }

        public bool StartClient()
        {
            if (!CanStart()) return false;
            var transport = (UnityTransport)NetworkConfig.NetworkTransport;
            if (!transport.CanStartClient(out var problem))
            {
                Debug.LogError($"[Netcode] {problem} Client is shutting down due to network transport start failure of {transport.GetType().Name}!");
                return false;
            }
            var data = transport.ConnectionData;
            connecting = new TcpClient();
            connectTask = connecting.ConnectAsync(data.Address, data.Port);
            Begin(asServer: false);
            return true;
        }

        bool CanStart()
        {
            if (listening)
            {
                Debug.LogWarning("[Netcode] Cannot start while an instance is already running.");
                return false;
            }
            if (NetworkConfig != null && NetworkConfig.NetworkTransport != null) return true;
            Debug.LogError("[Netcode] No transport has been selected!");
            return false;
        }

        void Begin(bool asServer)
        {
            listening = true;
            server = asServer;
            connected = shuttingDown = disconnectReported = false;
            disconnectReason = "";
            localClientId = 0;
            clockOffset = 0;
            running.Add(this);
        }

        /// <summary>Stops at the end of this frame; ShutdownInProgress until then.</summary>
        public void Shutdown(bool discardMessageQueue = false)
        {
            if (!listening || shuttingDown) return;
            shuttingDown = true;
        }

        void OnDestroy()
        {
            // Destroying the manager drops the connections at once, without callbacks.
            if (!listening) return;
            disconnectReported = true;
            StopNow();
        }

        // ---- once a frame ----

        void Receive()
        {
            if (!listening || shuttingDown) return;
            if (server)
            {
                while (listener.Pending()) pending.Add(new Wire(listener.AcceptTcpClient()));
            }
            else if (toServer == null)
            {
                if (!connectTask.IsCompleted) return;
                if (!connectTask.IsCompletedSuccessfully) { connecting.Dispose(); Drop(""); return; }
                toServer = new Wire(connecting);
                toServer.Send(Wire.Frame(Msg.Hello, w => { w.Write(NetworkConfig.ConnectionData.Length); w.Write(NetworkConfig.ConnectionData); }));
            }
            foreach (var wire in server ? pending.Concat(clients.Values).ToArray() : new[] { toServer })
                while (listening && !shuttingDown && wire.Incoming.TryDequeue(out var frame))
                {
                    if (frame == null) { Closed(wire); break; }
                    try { Handle(wire, frame); }
                    catch (Exception e) { Debug.LogException(e); }
                }
        }

        void SendAndStop()
        {
            if (toServer != null) toServer.Flush();
            foreach (var wire in clients.Values) wire.Flush();
            if (shuttingDown) StopNow();
        }

        void Handle(Wire wire, byte[] frame)
        {
            var r = new BinaryReader(new MemoryStream(frame));
            switch ((Msg)r.ReadByte())
            {
                case Msg.Hello:
                    Approve(wire, r.ReadBytes(r.ReadInt32()));
                    break;
                case Msg.Approved:
                    localClientId = r.ReadUInt64();
                    clockOffset = r.ReadDouble() - Time.unscaledTimeAsDouble;
                    ReadSpawns(r);
                    connected = true;
                    Engine.Raise(OnClientConnectedCallback, h => h(localClientId));
                    break;
                case Msg.Refused:
                    Drop(r.ReadString());
                    break;
                case Msg.Spawn:
                    ReadSpawns(r);
                    break;
                case Msg.Despawn:
                    if (spawned.TryGetValue(r.ReadUInt64(), out var gone)) gone.Despawn(destroy: true);
                    break;
                case Msg.Variable:
                {
                    if (!Find(r, out var o, out var b)) break;
                    var variable = b.Variables[r.ReadByte()];
                    // A server takes from a client only the owner's writes to its own variables.
                    if (server && (variable.WritePerm != NetworkVariableWritePermission.Owner || wire.ClientId != o.OwnerClientId)) break;
                    variable.ReadValue(r, notify: true);
                    if (server) Forward(o, frame, id => id != wire.ClientId);
                    break;
                }
                case Msg.Rpc:
                {
                    if (!Find(r, out var o, out var b)) break;
                    var method = b.GetType().Module.ResolveMethod(r.ReadInt32());
                    var args = method.GetParameters().Select(p => Wire.ReadBoxed(r, p.ParameterType)).ToArray();
                    if (!server)
                    {
                        RpcRouting.Deliver(b, method, args, ServerClientId);
                        break;
                    }
                    // A server holding several rooms runs a room's code with that room's scene active.
                    var active = SceneManager.GetActiveScene();
                    SceneManager.SetActiveScene(o.gameObject.scene);
                    try { RpcRouting.Deliver(b, method, args, wire.ClientId); }
                    finally { SceneManager.SetActiveScene(active); }
                    break;
                }
            }
        }

        bool Find(BinaryReader r, out NetworkObject o, out NetworkBehaviour b)
        {
            b = null;
            if (!spawned.TryGetValue(r.ReadUInt64(), out o)) return false;
            b = o.Behaviours[r.ReadByte()];
            return true;
        }

        // ---- server ----

        void Approve(Wire wire, byte[] payload)
        {
            pending.Remove(wire);
            ulong id = ++lastClientId;
            var response = new ConnectionApprovalResponse();
            var callback = ConnectionApprovalCallback;
            if (!NetworkConfig.ConnectionApproval || callback == null) response.Approved = response.CreatePlayerObject = true;
            else
            {
                try { callback(new ConnectionApprovalRequest { Payload = payload, ClientNetworkId = id }, response); }
                catch (Exception e) { Debug.LogException(e); response.Approved = false; }
            }
            if (!response.Approved)
            {
                wire.Send(Wire.Frame(Msg.Refused, w => w.Write(response.Reason ?? "")));
                wire.Close();
                return;
            }

            var prefab = NetworkConfig.PlayerPrefab;
            if (response.CreatePlayerObject && prefab != null) Spawn(Instantiate(prefab).GetComponent<NetworkObject>(), id);
            wire.ClientId = id;
            clients[id] = wire;
            var visible = spawned.Values.Where(o => o.Visible(id)).ToArray();
            foreach (var o in visible) o.Observers.Add(id);
            wire.Send(Wire.Frame(Msg.Approved, w =>
            {
                w.Write(id);
                w.Write(Time.unscaledTimeAsDouble);
                WriteSpawns(w, visible);
            }));
            Engine.Raise(OnClientConnectedCallback, h => h(id));
        }

        /// <summary>Spawns <paramref name="o"/> here, owned by <paramref name="owner"/>, and on every client that may see it.</summary>
        void Spawn(NetworkObject o, ulong owner)
        {
            o.Spawn(this, ++lastObjectId, owner);
            var frame = Wire.Frame(Msg.Spawn, w => WriteSpawns(w, new[] { o }));
            foreach (var pair in clients)
                if (o.Visible(pair.Key))
                {
                    o.Observers.Add(pair.Key);
                    pair.Value.Send(frame);
                }
        }

        /// <summary>An object's id, owner and its behaviours' variables, in order.</summary>
        static void WriteSpawns(BinaryWriter w, NetworkObject[] objects)
        {
            w.Write(objects.Length);
            foreach (var o in objects)
            {
                w.Write(o.Id);
                w.Write(o.OwnerClientId);
                foreach (var b in o.Behaviours)
                foreach (var variable in b.Variables)
                    variable.WriteValue(w);
            }
        }

        void ReadSpawns(BinaryReader r)
        {
            for (int n = r.ReadInt32(); n > 0; n--)
            {
                ulong id = r.ReadUInt64(), owner = r.ReadUInt64();
                Instantiate(NetworkConfig.PlayerPrefab).GetComponent<NetworkObject>().Spawn(this, id, owner, r);
            }
        }

        /// <summary>Sends <paramref name="frame"/> about <paramref name="o"/> to those of its observers <paramref name="to"/> picks.</summary>
        void Forward(NetworkObject o, byte[] frame, Func<ulong, bool> to)
        {
            foreach (var id in o.Observers)
                if (to(id) && clients.TryGetValue(id, out var wire)) wire.Send(frame);
        }

        void Closed(Wire wire)
        {
            if (!server) { Drop(""); return; }
            pending.Remove(wire);
            if (!clients.Remove(wire.ClientId)) return;
            foreach (var o in spawned.Values.ToArray())
                if (o.OwnerClientId == wire.ClientId) o.Despawn(destroy: true);
            Engine.Raise(OnClientDisconnectCallback, h => h(wire.ClientId));
        }

        // ---- both ----

        internal void Spawned(NetworkObject o) => spawned[o.Id] = o;

        internal void Despawned(NetworkObject o)
        {
            spawned.Remove(o.Id);
            if (server) Forward(o, Wire.Frame(Msg.Despawn, w => w.Write(o.Id)), _ => true);
        }

        /// <summary>A variable's new value, to the server or from it to the object's observers (but the writer).</summary>
        internal void VariableChanged(NetworkBehaviour b, NetworkVariableBase variable)
        {
            var frame = Wire.Frame(Msg.Variable, w =>
            {
                w.Write(b.NetworkObject.Id);
                w.Write((byte)b.NetworkObject.Behaviours.IndexOf(b));
                w.Write((byte)b.Variables.IndexOf(variable));
                variable.WriteValue(w);
            });
            if (server) Forward(b.NetworkObject, frame, _ => true);
            else toServer?.Send(frame);
        }

        /// <summary>Sends an [Rpc] call where its target says (a client through the server); returns whether its
        /// body runs here. <paramref name="from"/>: the client it came from, or null when called here.</summary>
        internal bool RouteRpc(NetworkBehaviour b, MethodBase method, SendTo target, object[] args, ulong? from)
        {
            if (!server && from != null) return true;
            var o = b.NetworkObject;
            var frame = Wire.Frame(Msg.Rpc, w =>
            {
                w.Write(o.Id);
                w.Write((byte)o.Behaviours.IndexOf(b));
                w.Write(method.MetadataToken);
                var parameters = method.GetParameters();
                for (int i = 0; i < parameters.Length; i++) Wire.WriteBoxed(w, parameters[i].ParameterType, args[i]);
            });
            bool mine = o.OwnerClientId == localClientId;
            if (!server)
            {
                if (!(target == SendTo.Owner && mine)) toServer?.Send(frame);
                return target == SendTo.Owner ? mine : target == SendTo.NotOwner && !mine;
            }
            switch (target)
            {
                case SendTo.Server:
                    return true;
                case SendTo.Owner:
                    if (!mine) Forward(o, frame, id => id == o.OwnerClientId);
                    return mine;
                default:
                    Forward(o, frame, id => id != o.OwnerClientId && id != from);
                    return !mine;
            }
        }

        /// <summary>The server dropped or refused this client, or could not be reached: report it, then shut down.</summary>
        void Drop(string reason)
        {
            disconnectReason = reason ?? "";
            disconnectReported = true;
            Engine.Raise(OnClientDisconnectCallback, h => h(localClientId));
            Shutdown();
        }

        void StopNow()
        {
            foreach (var o in spawned.Values.ToArray())
                if (o != null) o.Despawn(destroy: true);
            spawned.Clear();
            if (!disconnectReported && !server)
            {
                disconnectReported = true;
                Engine.Raise(OnClientDisconnectCallback, h => h(localClientId));
            }
            toServer?.Close();
            if (toServer == null) connecting?.Dispose();
            foreach (var wire in pending.Concat(clients.Values)) wire.Close();
            listener?.Stop();
            toServer = null;
            connecting = null;
            listener = null;
            pending.Clear();
            clients.Clear();
            listening = connected = shuttingDown = false;
            running.Remove(this);
        }
    }
}
