// Stand-in for the SyraNo game API (the game's SyraNoApiClient talks to it): device pairing
// (/api/game/device/start, /api/game/device/poll, and the /pair page a person confirms in a browser), the
// profile (/api/game/me), handles (/api/game/handle/available, /api/game/handle), sign-out
// (/api/game/revoke), owned boxers (/api/game/boxers/owned), room joins (/api/game/join: a ticket the stand-in
// room server in stubs/GameServer admits), and, in their own files, the survey
// (SyraNoSurvey.cs), the suggestion box (SyraNoFeedback.cs), the admin announcements (SyraNoPa.cs) and the theater
// channel with its films (SyraNoTheater.cs). Reply field names are the client's DTO
// fields. Ownership and bans are never set over HTTP: only a test's own call (GrantBoxer, SetBanned) sets
// them, so by default nobody owns anything.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

namespace Eltedor.Server.SyraNo
{
    public sealed class SyraNoApi : IEndpointGroup
    {
        readonly SyraNoAccounts accounts;

        internal SyraNoApi(ServerClock clock)
        {
            accounts = new SyraNoAccounts(clock);
            Survey = new SyraNoSurvey(clock);
            Feedback = new SyraNoFeedback(clock);
            Theater = new SyraNoTheater(clock);
        }

        /// <summary>The polling kiosks' survey (/api/game/survey, SyraNoSurvey.cs).</summary>
        public SyraNoSurvey Survey { get; }

        /// <summary>The suggestion box (/api/game/feedback, SyraNoFeedback.cs).</summary>
        public SyraNoFeedback Feedback { get; }

        /// <summary>The admin announcements (/api/game/pa, SyraNoPa.cs).</summary>
        public SyraNoPa Pa { get; } = new SyraNoPa();

        /// <summary>The theater channel's programme and watch reports, and the films it shows (SyraNoTheater.cs).</summary>
        public SyraNoTheater Theater { get; }

        /// <summary>Signs join tickets: the game's MultiplayerConfig devTicketSecret, which the stand-in room
        /// server (stubs/GameServer) checks them with.</summary>
        public string TicketSecret { get; set; } = "eltedor-dev-shared-secret";

        /// <summary>Where the rooms are: the stand-in room server (stubs/GameServer) on this machine.</summary>
        public string RoomServerUrl { get; set; } = "ws://localhost:7777";

        // ---- what only tests call ----

        /// <summary>Makes the player (by any access token issued to them, or by handle) own a boxer.</summary>
        public void GrantBoxer(string accessTokenOrHandle, string boxerId)
        {
            var player = Player(accessTokenOrHandle);
            lock (accounts.Gate) if (!player.Boxers.Contains(boxerId)) player.Boxers.Add(boxerId);
        }

        /// <summary>Bans or unbans the player.</summary>
        public void SetBanned(string accessTokenOrHandle, bool banned)
        {
            var player = Player(accessTokenOrHandle);
            lock (accounts.Gate) player.Banned = banned;
        }

        /// <summary>What a person confirming the code in the browser does (POST /pair): a new player account and
        /// a fresh access token, which the next poll hands to the game. Returns that token.</summary>
        public string ApproveDevice(string userCode) => accounts.ApproveDevice(userCode);

        /// <summary>A player account signed in already, without pairing (for a test that starts with a saved
        /// sign-in): returns its access token. The handle, if given, is the player's first pick.</summary>
        public string CreatePlayer(string handle = null)
        {
            var player = accounts.NewPlayer();
            if (handle != null)
            {
                string problem = accounts.HandleProblem(player, handle);
                if (problem != null) throw new ArgumentException($"handle {handle}: {problem}", nameof(handle));
                lock (accounts.Gate) { player.Handle = handle; player.HandleChangedAt = accounts.Now; }
            }
            return accounts.Issue(player).Value;
        }

        /// <summary>The player (by any token issued to them, or by handle), or null.</summary>
        public SyraNoPlayer FindPlayer(string accessTokenOrHandle)
        {
            var player = accounts.Resolve(accessTokenOrHandle);
            return player == null ? null : accounts.Snapshot(player);
        }

        public IReadOnlyList<SyraNoPlayer> Players => accounts.Snapshot();

        /// <summary>True while the token would be accepted (issued, not revoked, not expired).</summary>
        public bool IsTokenActive(string accessToken) => accounts.Active(accessToken) != null;

        SyraNoAccounts.Player Player(string accessTokenOrHandle) =>
            accounts.Resolve(accessTokenOrHandle) ?? throw new ArgumentException("no SyraNo player with that token or handle: " + accessTokenOrHandle);

        // ---- HTTP ----

        public void Map(IEndpointRouteBuilder routes)
        {
            routes.MapPost("/api/game/device/start", DeviceStart);
            routes.MapPost("/api/game/device/poll", DevicePoll);
            routes.MapGet("/api/game/me", Me);
            routes.MapGet("/api/game/handle/available", HandleAvailable);
            routes.MapPost("/api/game/handle", SetHandle);
            routes.MapPost("/api/game/revoke", Revoke);
            routes.MapGet("/api/game/boxers/owned", OwnedBoxers);
            routes.MapPost("/api/game/join", Join);
            Survey.Map(routes);
            Feedback.Map(routes);
            Pa.Map(routes);
            Theater.Map(routes);
            routes.MapGet("/pair", ctx => PairPage.Show(ctx, accounts));
            routes.MapPost("/pair", ctx => PairPage.Confirm(ctx, accounts));
        }

        /// <summary>Where to play a scene: the room server, and a ticket for it (the claims as base64url
        /// JSON, a dot, their HMAC-SHA256 under TicketSecret) good for a minute.</summary>
        async Task Join(HttpContext ctx)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            var body = await Http.ReadObject(ctx);
            string scene = Http.String(body, "scene") ?? "";
            var p = token.Owner;
            string handle;
            bool banned;
            lock (accounts.Gate) { handle = p.Handle; banned = p.Banned; }
            if (banned) { await Http.Error(ctx, 403, "banned"); return; }
            if (string.IsNullOrEmpty(handle)) { await Http.Error(ctx, 409, "handle_required"); return; }
            long now = accounts.Now.ToUnixTimeSeconds();
            string claims = System.Text.Json.JsonSerializer.Serialize(new
            {
                sub = "player-" + p.Id, aud = "room-" + scene, jti = Guid.NewGuid().ToString(), handle, pid = p.Id.ToString(),
                scene, build = Http.String(body, "build") ?? "", iat = now, exp = now + 60,
            });
            string payload = System.Buffers.Text.Base64Url.EncodeToString(System.Text.Encoding.UTF8.GetBytes(claims));
            using var hmac = new System.Security.Cryptography.HMACSHA256(System.Text.Encoding.UTF8.GetBytes(TicketSecret));
            string ticket = payload + "." + System.Buffers.Text.Base64Url.EncodeToString(hmac.ComputeHash(System.Text.Encoding.ASCII.GetBytes(payload)));
            await Http.Json(ctx, new { serverId = "room-" + scene, url = RoomServerUrl, ticket, expiresIn = 60 });
        }

        Task DeviceStart(HttpContext ctx) => Http.Json(ctx, accounts.StartDevice(Http.Origin(ctx) + "/pair"));

        async Task DevicePoll(HttpContext ctx)
        {
            var body = await Http.ReadObject(ctx);
            string deviceCode = Http.String(body, "deviceCode");
            if (string.IsNullOrEmpty(deviceCode)) { await Http.Error(ctx, 400, "invalid_request", "deviceCode is required"); return; }
            await Http.Json(ctx, accounts.Poll(deviceCode));
        }

        /// <summary>The live token of an authenticated call; answers 401 and returns null without one.</summary>
        async Task<SyraNoAccounts.Token> Authorize(HttpContext ctx)
        {
            string value = Http.Bearer(ctx);
            var token = accounts.Active(value);
            if (token != null) return token;
            await Http.Error(ctx, 401, "unauthorized", value == null ? "missing_token" : "invalid_token");
            return null;
        }

        async Task Me(HttpContext ctx)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            var p = token.Owner;
            DateTimeOffset? changeAt = accounts.HandleChangeAvailableAt(p);
            object reply;
            lock (accounts.Gate)
            {
                reply = new
                {
                    user = new { name = p.Name, email = p.Email },
                    player = new
                    {
                        handle = p.Handle ?? "",
                        handleChangeAvailableAt = changeAt.HasValue ? ServerClock.Iso(changeAt.Value) : "",
                        banned = p.Banned,
                    },
                    expiresAt = ServerClock.Iso(token.ExpiresAt),
                };
            }
            await Http.Json(ctx, reply);
        }

        async Task HandleAvailable(HttpContext ctx)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            string handle = ctx.Request.Query["handle"].ToString();
            string problem = accounts.HandleProblem(token.Owner, handle);
            await Http.Json(ctx, new { available = problem == null, reason = problem ?? "" });
        }

        async Task SetHandle(HttpContext ctx)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            var p = token.Owner;
            var body = await Http.ReadObject(ctx);
            string handle = Http.String(body, "handle");
            int status = 200;
            string code = null, reason = null;
            lock (accounts.Gate)
            {
                string problem = accounts.HandleProblem(p, handle);
                DateTimeOffset? wait = accounts.HandleChangeAvailableAt(p);
                if (p.Banned) (status, code, reason) = (403, "banned", "this account can't change its handle");
                else if (string.Equals(p.Handle, handle, StringComparison.Ordinal)) { /* unchanged */ }
                else if (problem != null && problem != "taken") (status, code, reason) = (400, "invalid_handle", problem);
                else if (wait.HasValue)
                {
                    (status, code, reason) = (429, "handle_cooldown", ServerClock.Iso(wait.Value));
                    ctx.Response.Headers.RetryAfter = ((int)Math.Ceiling((wait.Value - accounts.Now).TotalSeconds)).ToString();
                }
                else if (problem == "taken") (status, code, reason) = (409, "handle_taken", "taken");
                else
                {
                    p.Handle = handle;
                    p.HandleChangedAt = accounts.Now;
                }
            }
            if (code != null) await Http.Error(ctx, status, code, reason);
            else await Http.Json(ctx, new { handle });
        }

        async Task Revoke(HttpContext ctx)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            accounts.Revoke(token);
            await Http.Json(ctx, new { });
        }

        async Task OwnedBoxers(HttpContext ctx)
        {
            var token = await Authorize(ctx);
            if (token == null) return;
            string[] ids;
            lock (accounts.Gate) ids = token.Owner.Boxers.ToArray();
            await Http.Json(ctx, new { boxerIds = ids });
        }
    }
}
