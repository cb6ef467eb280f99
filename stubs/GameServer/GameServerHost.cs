// Stand-in for the game's room server side (the dedicated server build, not part of this repository), compiled
// into the game because NetworkPlayerLink calls it; the room server program (Program.cs) starts it. Plain: it
// loads every level that has a room (SceneKeys) beside the others, one scene per room, and serves them all on
// one port of this machine ("one dev server takes every scene"). It admits a client whose join ticket
// (NetworkConfig.ConnectionData) carries the shared dev secret's signature and has not expired, puts the
// player it spawns into the scene of the ticket's room, where only that room's players see it, and writes the
// ticket's handle onto it. No capacity or duplicate logins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Eltedor.Multiplayer.Core;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Eltedor.Multiplayer
{
    public sealed class GameServerHost
    {
        readonly Dictionary<ulong, TicketClaims> admitted = new Dictionary<ulong, TicketClaims>();
        readonly byte[] secret;

        GameServerHost(byte[] secret) => this.secret = secret;

        public static GameServerHost Instance { get; private set; }

        /// <summary>Loads the rooms and listens on <paramref name="port"/>; false if it cannot.</summary>
        public static bool Start(ushort port)
        {
            var config = MultiplayerConfig.Load();
            Instance = new GameServerHost(Encoding.UTF8.GetBytes(config.DevTicketSecret));
            for (int i = 0; i < SceneManager.sceneCountInBuildSettings; i++)
            {
                string scene = Path.GetFileNameWithoutExtension(SceneUtility.GetScenePathByBuildIndex(i));
                if (SceneKeys.ForUnityScene(scene) != null) SceneManager.LoadScene(scene, LoadSceneMode.Additive);
            }

            var network = NetworkRig.Create(config);
            network.ConnectionApprovalCallback = Instance.Approve;
            network.OnClientDisconnectCallback += Instance.Left;
            ((UnityTransport)network.NetworkConfig.NetworkTransport).SetConnectionData("127.0.0.1", port, "127.0.0.1");
            return network.StartServer();
        }

        void Approve(NetworkManager.ConnectionApprovalRequest request, NetworkManager.ConnectionApprovalResponse response)
        {
            var claims = JoinTicket.Verify(Encoding.UTF8.GetString(request.Payload ?? Array.Empty<byte>()), secret,
                DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            response.Approved = claims != null;
            response.CreatePlayerObject = claims != null;
            response.Reason = claims == null ? "unauthorized" : null;
            if (claims != null) admitted[request.ClientNetworkId] = claims;
            Debug.Log(claims == null ? "[Room] Refused a ticket that does not verify." : $"[Room] {claims.handle} joined {claims.scene}.");
        }

        void Left(ulong clientId)
        {
            if (admitted.Remove(clientId, out var claims)) Debug.Log($"[Room] {claims.handle} left {claims.scene}.");
        }

        /// <summary>The server's side of a spawned player: in its room's scene, seen by that room only, its name
        /// tag the ticket's handle.</summary>
        public void OnPlayerSpawned(NetworkPlayerLink link)
        {
            if (!admitted.TryGetValue(link.OwnerClientId, out var claims)) return;
            link.Handle.Value = new FixedString32Bytes(claims.handle ?? "");
            SceneManager.MoveGameObjectToScene(link.gameObject, SceneManager.GetSceneByName(SceneKeys.UnitySceneFor(claims.scene)));
            link.NetworkObject.CheckObjectVisibility = id => admitted.TryGetValue(id, out var other) && other.scene == claims.scene;
        }
    }
}
