// Stand-in for Netcode's transport layer: Unity.Netcode.NetworkTransport (the base a NetworkManager talks
// through) and Unity Transport's UnityTransport (Unity.Netcode.Transports.UTP) with the settings the game
// makes. The NetworkManager connects to (or listens on) ConnectionData over the stand-in's wire (Wire.cs: a
// plain TCP stream, whether or not UseWebSockets is set); the other settings are kept as set.
using UnityEngine;

namespace Unity.Netcode
{
    public abstract class NetworkTransport : MonoBehaviour
    {
        /// <summary>Round-trip time to <paramref name="clientId"/> in milliseconds.</summary>
        public abstract ulong GetCurrentRtt(ulong clientId);
    }
}

namespace Unity.Netcode.Transports.UTP
{
    public class UnityTransport : NetworkTransport
    {
        /// <summary>Where the client connects (and, for a server, where it listens).</summary>
        public struct ConnectionAddressData
        {
            public string Address;
            public ushort Port;
            public string ServerListenAddress;
        }

        public ConnectionAddressData ConnectionData = new ConnectionAddressData { Address = "127.0.0.1", Port = 7777 };

        public bool UseWebSockets { get; set; }

        public bool UseEncryption { get; set; }

        public int ConnectTimeoutMS { get; set; } = 1000;

        public int MaxConnectAttempts { get; set; } = 60;

        public int DisconnectTimeoutMS { get; set; } = 30000;

        public int MaxPacketQueueSize { get; set; } = 128;

        string serverCommonName;

        /// <summary>TLS settings for a client (used with UseEncryption): the name the server's certificate must
        /// carry and, optionally, the CA certificate to trust.</summary>
        public void SetClientSecrets(string serverCommonName, string caCertificate = null)
        {
            this.serverCommonName = serverCommonName;
        }

        public void SetConnectionData(string ipv4Address, ushort port, string listenAddress = null)
        {
            ConnectionData = new ConnectionAddressData { Address = ipv4Address, Port = port, ServerListenAddress = listenAddress };
        }

        /// <summary>Not measured: on this machine's loopback the round trip is under a millisecond.</summary>
        public override ulong GetCurrentRtt(ulong clientId) => 0;

        /// <summary>Checks the settings before a client starts; false fails StartClient.</summary>
        internal bool CanStartClient(out string problem)
        {
            problem = null;
            if (string.IsNullOrEmpty(ConnectionData.Address)) problem = "Invalid network endpoint: no address set.";
            else if (ConnectionData.Port == 0) problem = $"Invalid network endpoint: {ConnectionData.Address}:0.";
            else if (UseEncryption && string.IsNullOrEmpty(serverCommonName))
                problem = "Client secrets are required for encryption (SetClientSecrets) but none were set.";
            return problem == null;
        }
    }
}

namespace Unity.Networking.Transport
{
    /// <summary>The address family of an endpoint. Here so that `using Unity.Networking.Transport;` resolves;
    /// the game uses nothing else from this namespace.</summary>
    public enum NetworkFamily { Invalid = 0, Ipv4 = 2, Ipv6 = 23 }
}
