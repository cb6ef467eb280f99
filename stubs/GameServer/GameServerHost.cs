// Stand-in for the game's room server side (the dedicated server build, not part of this repository), compiled
// into the game because NetworkPlayerLink calls it. Plain: it sits on the stand-in's loopback server, admits a
// client whose join ticket (NetworkConfig.ConnectionData) carries the shared dev secret's signature and has
// not expired, and writes the ticket's handle onto the player it spawns. No rooms, capacity or duplicate logins.
using System;
using System.Collections.Generic;
using System.Text;
using Eltedor.Multiplayer.Core;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.StandIn;

namespace Eltedor.Multiplayer
{
    public sealed class GameServerHost
    {
        readonly Dictionary<ulong, TicketClaims> admitted = new Dictionary<ulong, TicketClaims>();
        readonly byte[] secret;

        GameServerHost(byte[] secret) => this.secret = secret;

        public static GameServerHost Instance { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Install()
        {
            var config = MultiplayerConfig.Load();
            Instance = config == null ? null : new GameServerHost(Encoding.UTF8.GetBytes(config.DevTicketSecret));
            LoopbackServer.ConnectionApprovalCallback = Instance == null ? null : (Action<NetworkManager.ConnectionApprovalRequest, NetworkManager.ConnectionApprovalResponse>)Instance.Approve;
        }

        void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            var claims = JoinTicket.Verify(Encoding.UTF8.GetString(request.Payload ?? Array.Empty<byte>()), secret,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            response.Approved = claims != null;
            response.CreatePlayerObject = claims != null;
            response.Reason = claims == null ? "unauthorized" : null;
            if (claims != null) admitted[request.ClientNetworkId] = claims;
        }

        /// <summary>The server's side of a spawned player: its name tag is the ticket's handle.</summary>
        public void OnPlayerSpawned(NetworkPlayerLink link)
        {
            if (admitted.TryGetValue(link.OwnerClientId, out var claims))
                link.Handle.Value = new FixedString32Bytes(claims.handle ?? "");
        }
    }
}
