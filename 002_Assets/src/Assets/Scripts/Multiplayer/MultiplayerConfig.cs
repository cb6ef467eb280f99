using System;
using UnityEngine;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// Online settings, the asset Resources/Multiplayer/MultiplayerConfig: whether online
    /// play is on, the SyraNo game API, the networked player prefab and the defaults for
    /// rehearsing against a local game server. The command-line switches (-cbDevServer
    /// and friends) are read here too.
    /// </summary>
    [CreateAssetMenu(menuName = "Eltedor/Multiplayer Config", fileName = "MultiplayerConfig")]
    public sealed class MultiplayerConfig : ScriptableObject
    {
        public const string ResourcePath = "Multiplayer/MultiplayerConfig";

        /// <summary>A game server to connect to directly, from -cbDevServer.</summary>
        public struct DevServer
        {
            public string Host;
            public ushort Port;
            public bool Secure;
        }

        [Tooltip("Kill-switch: off keeps every client offline.")]
        public bool enabled = true;
        [Tooltip("The SyraNo game API. Must be https://.")]
        public string apiBaseUrl = "";
        [Tooltip("Spawned for each connected player: NetworkObject + NetworkPlayerLink.")]
        public GameObject playerPrefab;
        [Tooltip("Drives the other players' boxers.")]
        public RuntimeAnimatorController boxerController;
        [Tooltip("Name prefix for players connecting directly to a dev server.")]
        public string devHandle = "dev";
        [Tooltip("Signs the tickets a dev client mints for itself; the dev server checks them with the same secret.")]
        [SerializeField] private string devTicketSecret = "";

        public static MultiplayerConfig Load() => Resources.Load<MultiplayerConfig>(ResourcePath);

        /// <summary>The client build, as sent to the API and folded into the network protocol version.</summary>
        public static string Build => Arg("-cbBuild") ?? Application.version;

        /// <summary>The -cbDevServer address (ws://host:port), or null.</summary>
        public static string CommandLineDevServer => Arg("-cbDevServer");

        public bool DevDirectConnectActive => !string.IsNullOrEmpty(CommandLineDevServer);

        public string DevTicketSecret => Arg("-cbDevSecret") ?? devTicketSecret;

        /// <summary>One dev server takes every scene.</summary>
        public bool ResolveDevServer(string sceneKey, out DevServer dev)
        {
            dev = default;
            if (!Uri.TryCreate(CommandLineDevServer, UriKind.Absolute, out var uri) || uri.Port <= 0 || uri.Port > ushort.MaxValue) return false;
            dev.Host = uri.Host;
            dev.Port = (ushort)uri.Port;
            dev.Secure = uri.Scheme == "wss" || uri.Scheme == "https";
            return uri.Scheme == "ws" || uri.Scheme == "wss" || uri.Scheme == "http" || uri.Scheme == "https";
        }

        public string DevServerIdFor(string sceneKey) => "dev-" + (sceneKey ?? "none");

        /// <summary>The value after a command-line switch, or null.</summary>
        public static string Arg(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
                if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase)) return args[i + 1];
            return null;
        }

        public static bool Flag(string name) => Array.Exists(Environment.GetCommandLineArgs(), a => string.Equals(a, name, StringComparison.OrdinalIgnoreCase));
    }
}
