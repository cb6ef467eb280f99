using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Eltedor.Multiplayer.Core;
using Eltedor.UI;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Networking.Transport;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Eltedor.Multiplayer
{
    /// <summary>Boot-scene owner of the online room: matchmaking, the Netcode <see cref="NetworkManager"/>
    /// and the outage behaviour. While this is <see cref="State.Offline"/> (no account, solo play, a backend
    /// outage, the kill-switch) the scene plays as single player.</summary>
    public sealed class MultiplayerSession : MonoBehaviour
    {
        public enum State { Offline, Connecting, Online }

        public static MultiplayerSession Instance { get; private set; }
        public State Current { get; private set; }
        public NetworkManager Network { get; private set; }

        MultiplayerConfig config;
        Label badge;
        string sceneKey;
        string lastServerId;
        int generation;
        int attempt;
        float retryAt            = -1f;
        float connectDeadline    = -1f;
        const float ConnectTimeoutSeconds = 15f;
        bool leaving;
        bool stopped;
        readonly System.Collections.Generic.List<string> excluded = new();
        readonly System.Random rng = new();
        CancellationTokenSource cts;

        SyraNoAccount watchedAccount;
        string joinedAs;

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;
            config = MultiplayerConfig.Load();
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            cts?.Cancel();
            if (watchedAccount != null) watchedAccount.Changed -= OnAccountChanged;
        }

        void Start()
        {
            watchedAccount = SyraNoAccount.Instance;
            if (watchedAccount != null) watchedAccount.Changed += OnAccountChanged;
            // The active scene may already be a SyraNo one by the time we exist.
            if (sceneKey == null) OnSceneLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        void OnEnable()
        {
            SceneManager.sceneLoaded += OnSceneLoaded;
            TransitionController.TravelStarting += OnTravelStarting;
        }

        void OnDisable()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
            TransitionController.TravelStarting -= OnTravelStarting;
        }

        /// <summary>Boot's HUD adds the little "how many online here" tag.</summary>
        internal void Bind(VisualElement hudRoot)
        {
            badge = new Label { name = "online-badge", pickingMode = PickingMode.Ignore };
            badge.AddToClassList("cb-code");
            badge.style.position = Position.Absolute;
            badge.style.right    = 28;
            badge.style.top      = 22;
            badge.style.fontSize = 14;
            badge.style.display  = DisplayStyle.None;
            hudRoot?.Add(badge);
        }

        // --- gating --------------------------------------------------------------------

        bool Wanted()
        {
            var account = SyraNoAccount.Instance;
            if (config == null || !config.enabled || config.playerPrefab == null || account == null) return false;
            // The -cbDevServer rehearsal rig (MultiplayerLocalRig) connects directly: it carries no signed-in player.
            return config.DevDirectConnectActive || (account.IsReadyForOnline && !account.PlaySolo);
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (mode != LoadSceneMode.Single) return;               // additive scenes never own the session
            sceneKey = SceneKeys.ForUnityScene(scene.name);
            excluded.Clear();
            attempt = 0;
            stopped = false;

            if (sceneKey != null && Wanted()) { generation++; JoinLogged(generation); return; }

            if (sceneKey != null)
            {
                // Say *why* offline — one silent fail here looked exactly like a working login.
                var account = SyraNoAccount.Instance;
                Debug.Log($"[Multiplayer] Staying offline in {sceneKey}: config={config != null} enabled={config?.enabled} " +
                          $"prefab={config?.playerPrefab != null} account={account != null} direct={config?.DevDirectConnectActive} " +
                          $"ready={account?.IsReadyForOnline} solo={account?.PlaySolo}.");
            }
            SetState(State.Offline);
        }

        void OnAccountChanged()
        {
            if (sceneKey == null || config == null || config.DevDirectConnectActive) return;   // rehearsal owns the join

            // Only the account's *identity* re-joins; a profile repaint on Changed must not drop the
            // pad off the online world it just joined.
            var account  = SyraNoAccount.Instance;
            var identity = account != null && account.IsReadyForOnline ? account.Handle : null;

            if (!Wanted())
            {
                // Asked to leave (signed out, went solo, kill-switch) while not offline: drop off this
                // scene's server.
                if (Current != State.Offline || retryAt >= 0f)
                {
                    Debug.Log($"[Multiplayer] Leaving {sceneKey}: no longer signed in for online play.");
                    generation++;
                    retryAt = -1f;
                    Leave();
                }
                joinedAs = null;
                return;
            }

            // Already joined (or about to be) as this identity: leave it alone.
            if (identity == joinedAs && (stopped || Current != State.Offline || retryAt >= 0f)) return;

            Debug.Log($"[Multiplayer] Account changed ({joinedAs ?? "none"} → {identity}); joining {sceneKey}.");
            generation++;
            retryAt = -1f;
            stopped = false;
            attempt = 0;
            Leave();                                // clear the old identity before swapping seats
            JoinLogged(generation);
        }

        void OnTravelStarting(string destination)
        {
            // Gone before the next scene spawns anything.
            sceneKey = null;
            generation++;
            retryAt = -1f;
            Leave();
        }

        void Update()
        {
            if (connectDeadline >= 0f && Time.unscaledTime >= connectDeadline)
            {
                connectDeadline = -1f;
                if (Current == State.Connecting && Network != null)
                {
                    leaving = true;                 // this is the join failing, not a drop back to menus
                    Network.Shutdown();
                    ScheduleRetry("connect timed out");
                }
            }

            if (retryAt >= 0f && Time.unscaledTime >= retryAt)
            {
                retryAt = -1f;
                if (sceneKey != null && Wanted() && !stopped) { generation++; JoinLogged(generation); }
            }

            RefreshBadge();
        }

        // --- joining -------------------------------------------------------------------

        /// <summary>Drops the pad off the current scene's server (if any) and goes offline.</summary>
        void Leave()
        {
            cts?.Cancel();
            connectDeadline = -1f;
            if (Network != null && (Network.IsListening || Network.IsClient))
            {
                leaving = true;
                Network.Shutdown();
            }
            SetState(State.Offline);
        }

        void EnsureNetwork()
        {
            if (Network != null) return;
            Network = NetworkRig.Create(config);
            Network.OnClientConnectedCallback += OnConnected;
            Network.OnClientDisconnectCallback += OnDisconnected;
            Network.OnTransportFailure += OnTransportFailure;
        }

        void JoinLogged(int gen) => Join(gen).ContinueWith(t => Debug.LogException(t.Exception),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.FromCurrentSynchronizationContext());

        /// <summary>Asks SyraNo where to send us, then connects with the ticket SyraNo hands back. A join
        /// owns a cancellation, which is what lets travel kill one mid-flight.</summary>
        async Task Join(int gen)
        {
            joinedAs = SyraNoAccount.Instance != null && SyraNoAccount.Instance.IsReadyForOnline
                ? SyraNoAccount.Instance.Handle : null;
            EnsureNetwork();
            SetState(State.Connecting);

            // Netcode tears its sockets down a frame later, so a leave issued on this scene's last frame
            // can still be winding down when the next scene joins; starting now would do nothing. Must not
            // assume generation is unchanged — OnSceneLoaded bumps it to drop a lingering connection.
            while (Network.ShutdownInProgress || Network.IsListening) { await Task.Yield(); if (gen != generation) return; }

            cts?.Cancel();
            cts = new CancellationTokenSource();
            var ct = cts.Token;

            string host, ticket;
            ushort port;
            bool secure;
            try
            {
                if (config.DevDirectConnectActive)
                {
                    // Offline rehearsal: no account, no ticket. The server admits any ticket in direct
                    // mode, so anything parseable is enough.
                    if (!config.ResolveDevServer(sceneKey, out var dev))
                    {
                        Stop($"Bad -cbDevServer '{MultiplayerConfig.CommandLineDevServer}'.");
                        return;
                    }
                    host = dev.Host; port = dev.Port; secure = dev.Secure;
                    ticket = MintDevTicket();
                }
                else
                {
                    var target = await SyraNoAccount.Instance.Api.JoinAsync(sceneKey, MultiplayerConfig.Build, excluded.ToArray(), ct);
                    ParseServerUrl(target.url, out host, out port, out secure);
                    ticket = target.ticket;
                    lastServerId = target.serverId;
                }
            }
            catch (OperationCanceledException) { return; }          // cancelled is not a refusal
            catch (SyraNoApiException e)
            {
                if (gen == generation) OnJoinRefused(e);
                return;
            }

            if (gen != generation) return;

            var transport = (UnityTransport)Network.NetworkConfig.NetworkTransport;
            transport.UseWebSockets  = true;
            transport.UseEncryption  = secure;      // wss:// when TLS is in front, plain ws:// otherwise
            if (secure) transport.SetClientSecrets(host, null);
            transport.SetConnectionData(host, port, null);
            WebSocketHostHeader.Set(host);          // so TLS SNI works through the proxy
            Network.NetworkConfig.ConnectionData = System.Text.Encoding.UTF8.GetBytes(ticket);
            leaving = false;

            if (Network.StartClient())
            {
                connectDeadline = Time.unscaledTime + ConnectTimeoutSeconds;
            }
            else
            {
                ScheduleRetry("couldn't start the connection");
            }
        }

        /// <summary>What SyraNo's /multiplayer/join would mint: same claims, secret shared on the dev box.</summary>
        string MintDevTicket()
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var claims = new TicketClaims
            {
                sub    = MultiplayerConfig.Arg("-cbDevSub") ?? "dev-" + Guid.NewGuid().ToString("N").Substring(0, 12),
                aud    = config.DevServerIdFor(sceneKey),
                jti    = Guid.NewGuid().ToString(),
                iat    = now,
                exp    = now + 60,
                handle = MultiplayerConfig.Arg("-cbDevHandle") ?? config.devHandle + UnityEngine.Random.Range(10, 99),
                pid    = "dev",
                scene  = sceneKey,
                build  = MultiplayerConfig.Arg("-cbDevBuild") ?? MultiplayerConfig.Build,
            };
            return JoinTicket.Mint(claims, System.Text.Encoding.UTF8.GetBytes(config.DevTicketSecret));
        }

        static void ParseServerUrl(string url, out string host, out ushort port, out bool secure)
        {
            var uri = new Uri(url);
            secure  = uri.Scheme == "wss" || uri.Scheme == "https";
            host    = uri.Host;
            port    = (ushort)(uri.IsDefaultPort || uri.Port <= 0 ? (secure ? 443 : 80) : uri.Port);
        }

        void OnJoinRefused(SyraNoApiException e)
        {
            switch (e.Code)
            {
                case "update_required": Stop("A new version of SyraNo is out. Update to play online."); break;
                case "handle_required":
                case "unauthorized":
                    SyraNoAccount.Instance.RefreshAsync(CancellationToken.None);
                    Stop("Sign in again to play online.");
                    break;
                case "banned":          Stop("This account can't play online."); break;
                case "multiplayer_disabled":
                    Stop(null);
                    break;
                case "full":            ScheduleRetry("this room is full"); break;
                default:                ScheduleRetry(e.Code); break;       // queue timeout / not ready — try again
            }
        }

        void OnConnected(ulong clientId)
        {
            if (!Network.IsClient || clientId != Network.LocalClientId) return;
            connectDeadline = -1f;
            attempt = 0;
            SetState(State.Online);
        }

        void OnDisconnected(ulong clientId)
        {
            if (!Network.IsClient || (clientId != Network.LocalClientId && clientId != NetworkManager.ServerClientId)) return;
            var reason = Network.DisconnectReason;

            if (leaving) { leaving = false; return; }       // this scene asked to go, or travel tore it down

            switch (reason)
            {
                case "duplicate_login": Stop("You're playing on another PC with this account."); return;
                case "banned":          Stop("This account can't play online."); return;
                case "update_required": Stop("A new version of SyraNo is out. Update to play online."); return;
                case "full":
                    // Steer away from this server before hopping.
                    if (!string.IsNullOrEmpty(lastServerId)) excluded.Add(lastServerId);
                    ScheduleRetry("room full", immediate: true);
                    return;
                default:
                    var msg = Current == State.Online
                        ? "Connection lost — reconnecting"
                        : "Couldn't join the room — retrying";
                    ToastController.Post(msg);
                    ScheduleRetry(string.IsNullOrEmpty(reason) ? "disconnected" : reason);
                    return;
            }
        }

        void OnTransportFailure()
        {
            connectDeadline = -1f;
            if (leaving) { leaving = false; return; }       // Shutdown's own Dispose fires this at us
            ScheduleRetry("transport failure");
        }

        void ScheduleRetry(string why, bool immediate = false)
        {
            connectDeadline = -1f;
            SetState(State.Offline);
            float delay = immediate ? 0.5f : Backoff.Delay(attempt++, rng);
            Debug.Log($"[Multiplayer] Offline in {sceneKey} ({why}); retrying in {delay:F1}s.");
            retryAt = Time.unscaledTime + delay;
        }

        void Stop(string message)
        {
            Debug.Log($"[Multiplayer] Stopped in {sceneKey}: {message ?? "(silent)"}");
            stopped = true;
            retryAt = -1f;
            SetState(State.Offline);
            // "Multiplayer disabled" is the one message that may say nothing; everything else shows.
            if (!string.IsNullOrEmpty(message)) ToastController.Post(message, 5f, "cb-toast--danger");
        }

        void SetState(State next)
        {
            Current = next;
            RefreshBadge();
        }

        void RefreshBadge()
        {
            if (badge == null) return;
            bool show = sceneKey != null && config != null && config.enabled;
            badge.style.display = show ? DisplayStyle.Flex : DisplayStyle.None;
            if (!show) return;
            badge.text = Current switch
            {
                State.Connecting => "○ CONNECTING",
                State.Online     => $"● ONLINE · {NetworkPlayerLink.Count}",
                _                => Wanted() ? "○ OFFLINE" : "SOLO",
            };
        }
    }
}
