/*
 * Builds a GameObject that survives scene loads and gives it a WebSocket transport and a
 * NetworkManager wired to it, with connection approval on, scene management off, and a protocol
 * version taken from the build. The caller receives the manager; hosting or connecting starts
 * elsewhere.
 */
using Eltedor.Multiplayer.Core;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Eltedor.Multiplayer
{
    /// <summary>Creates the persistent NetworkManager and its WebSocket transport.</summary>
    public static class NetworkRig
    {
        /// <summary>The hierarchy name given to the object that hosts the network rig.</summary>
        public const string ObjectName = "__EltedorNet";

        /// <summary>
        /// Network ticks per second, fed into the NetworkConfig below.
        /// </summary>
        public const int TickRate = 30;

        public static NetworkManager Create(MultiplayerConfig config)
        {
            var host = new GameObject(ObjectName);
            Object.DontDestroyOnLoad(host);

            var transport = host.AddComponent<UnityTransport>();
            transport.UseWebSockets = true;
            // Six attempts at 5000 ms each means a client stops trying after about 30 seconds.
            transport.ConnectTimeoutMS = 5000;
            transport.MaxConnectAttempts = 6;
            transport.DisconnectTimeoutMS = 15000;
            transport.MaxPacketQueueSize = 512;

            // The transport is added first so the config can reference it.
            var manager = host.AddComponent<NetworkManager>();
            manager.NetworkConfig = new NetworkConfig
            {
                NetworkTransport = transport,
                PlayerPrefab = config.playerPrefab,
                EnableSceneManagement = false,
                ConnectionApproval = true,
                ProtocolVersion = BuildProtocol.VersionFor(MultiplayerConfig.Build),
                TickRate = TickRate,
                ClientConnectionBufferTimeout = 10,
            };
            return manager;
        }
    }
}
