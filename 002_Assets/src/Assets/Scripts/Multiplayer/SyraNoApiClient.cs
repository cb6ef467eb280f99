/*
 * Wraps the game API's HTTP endpoints in typed async calls over UnityWebRequest. Most calls go
 * through SendAsync, which builds the request, attaches the bearer token set by SetAccessToken
 * when the call needs or allows it, yields each frame until the request finishes or is cancelled,
 * and parses the JSON reply into one of the nested serializable classes. The announcement, TV
 * timeline, watch-report and audio calls build their own requests, then share Send for waiting and
 * ThrowUnlessOk for status checks. HTTP and connection failures surface as SyraNoApiException,
 * with status 0 for connection errors, so callers can branch on Status, Code and IsTransient.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

namespace Eltedor.Multiplayer
{
    /// <summary>Thrown by SyraNoApiClient for any non-2xx response or a transport failure.</summary>
    public sealed class SyraNoApiException : Exception
    {
        /// <summary>
        /// The code becomes the exception message, so a log that prints Message shows the short
        /// code, not the reason.
        /// </summary>
        public SyraNoApiException(long status, string code, string reason) : base(code)
        {
            Status = status;
            Code = code;
            Reason = reason;
        }

        /// <summary>The HTTP status, or 0 when the request never produced one (offline, DNS, TLS, timeout).</summary>
        public long Status { get; }

        /// <summary>The server's error code ("invalid_code", "handle_taken", ...), or "network"/"invalid_json" client-side.</summary>
        public string Code { get; }

        /// <summary>The server's extra reason token on an error response, when there is one.</summary>
        public string Reason { get; }

        /// <summary>True for conditions a retry might fix: no connection, throttling, or a server-side failure.</summary>
        public bool IsTransient => Status == 0 || Status == 429 || Status >= 500;
    }

    /// <summary>
    /// HTTPS client for the game API. The base URL must be https://; the host is read off the URL, so nothing
    /// here hardcodes an environment. Not a MonoBehaviour so tests instantiate it directly.
    /// </summary>
    public sealed class SyraNoApiClient
    {
        /// <summary>
        /// Reply to StartPairingAsync. JsonUtility maps public fields by exact name, so these
        /// fields must match the JSON keys; expiresIn and interval are read as seconds by
        /// SyraNoAccount.WaitForApprovalAsync.
        /// </summary>
        [Serializable] public sealed class DeviceStart
        {
            public string deviceCode;
            public string userCode;
            public string verificationUri;
            public string verificationUriComplete;
            public int expiresIn;
            public int interval;
        }

        [Serializable] public sealed class PollResult
        {
            /// <summary>"pending", "approved" (accessToken follows), or "expired".</summary>
            public string status;
            public string accessToken;
            public int expiresIn;
        }

        [Serializable] public sealed class MeUser { public string name; public string email; }

        /// <summary>
        /// handleChangeAvailableAt stays a string because JsonUtility cannot deserialize DateTime;
        /// SyraNoAccount parses it itself.
        /// </summary>
        [Serializable] public sealed class MePlayer
        {
            public string handle;
            public string handleChangeAvailableAt;
            public bool banned;
        }

        [Serializable] public sealed class Me
        {
            public MeUser user;
            public MePlayer player;
            public string expiresAt;
        }

        [Serializable] public sealed class HandleAvailability { public bool available; public string reason; }

        [Serializable] public sealed class HandleResult
        {
            public string handle;
            public string error;
            public string reason;
        }

        /// <summary>
        /// Request body shapes stay private; only their JSON form leaves the class.
        /// </summary>
        [Serializable] class PollRequest { public string deviceCode; }
        [Serializable] class HandleRequest { public string handle; }

        [Serializable] public sealed class JoinResult
        {
            public string serverId;
            public string url;
            public string ticket;
            public int expiresIn;
        }

        [Serializable] class JoinRequest { public string scene; public string build; public string[] exclude; }

        /// <summary>
        /// Shape of an error reply, read by SendAsync and ThrowUnlessOk; RevokeAsync also uses it
        /// as its reply type.
        /// </summary>
        [Serializable] public sealed class ErrorBody
        {
            public string error;
            public string reason;
        }

        /// <summary>
        /// Stored without trailing slashes, so every path appended to it starts with '/'.
        /// </summary>
        readonly string baseUrl;
        /// <summary>
        /// Read at send time, so a token changed by SetAccessToken applies to the next request
        /// without rebuilding the client.
        /// </summary>
        string accessToken;

        public SyraNoApiClient(string baseUrl, string accessToken = null)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) throw new ArgumentException("syrano base URL is required.", nameof(baseUrl));
            // TrimEnd strips every trailing slash, so a base ending in '//' still joins cleanly
            // with '/api/game/me'.
            var normalized = baseUrl.TrimEnd('/');
            if (!normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("syrano requires HTTPS in player builds.");
            this.baseUrl = normalized;
            this.accessToken = accessToken;
        }

        /// <summary>Host as configured - the credential-store key dimension.</summary>
        public string Host => new Uri(baseUrl).Host;

        /// <summary>
        /// A null or empty token makes authenticated calls fail locally with a 401 before any
        /// network traffic.
        /// </summary>
        public void SetAccessToken(string token) { accessToken = token; }

        /// <summary>
        /// Pairing start never sends a token, even when a stale one is still set.
        /// </summary>
        public Task<DeviceStart> StartPairingAsync(CancellationToken ct)
        {
            return SendAsync<DeviceStart>("/api/game/device/start", UnityWebRequest.kHttpVerbPOST, "{}",
                authenticated: false, ct: ct, attachTokenIfAny: false);
        }

        public Task<PollResult> PollPairingAsync(string deviceCode, CancellationToken ct)
        {
            // The device code travels in the JSON body, not the URL.
            var json = JsonUtility.ToJson(new PollRequest { deviceCode = deviceCode });
            return SendAsync<PollResult>("/api/game/device/poll", UnityWebRequest.kHttpVerbPOST, json,
                authenticated: false, ct: ct, attachTokenIfAny: false);
        }

        public Task<Me> GetMeAsync(CancellationToken ct)
        {
            // With no token this throws a 401 SyraNoApiException locally, the same status
            // SyraNoAccount.RefreshAsync treats as a dead session.
            return SendAsync<Me>("/api/game/me", UnityWebRequest.kHttpVerbGET, null, authenticated: true, ct: ct, attachTokenIfAny: false);
        }

        public Task<HandleAvailability> CheckHandleAsync(string handle, CancellationToken ct)
        {
            // EscapeURL encodes the handle so characters such as '&' or '=' cannot break the query
            // string.
            return SendAsync<HandleAvailability>($"/api/game/handle/available?handle={UnityWebRequest.EscapeURL(handle)}",
                UnityWebRequest.kHttpVerbGET, null, authenticated: true, ct: ct, attachTokenIfAny: false);
        }

        public Task<HandleResult> SetHandleAsync(string handle, CancellationToken ct)
        {
            var json = JsonUtility.ToJson(new HandleRequest { handle = handle });
            return SendAsync<HandleResult>("/api/game/handle", UnityWebRequest.kHttpVerbPOST, json,
                authenticated: true, ct: ct, attachTokenIfAny: false);
        }

        public Task<JoinResult> JoinAsync(string scene, string build, string[] exclude, CancellationToken ct)
        {
            // A null exclude list is sent as an empty array, so the request always carries the
            // field.
            var json = JsonUtility.ToJson(new JoinRequest { scene = scene, build = build, exclude = exclude ?? Array.Empty<string>() });
            return SendAsync<JoinResult>("/api/game/join", UnityWebRequest.kHttpVerbPOST, json,
                authenticated: true, ct: ct, attachTokenIfAny: false);
        }

        [Serializable] public sealed class OwnedBoxers { public string[] boxerIds; }

        /// <summary>
        /// The player's owned boxer ids. fresh=true asks the server to bypass its cache.
        /// </summary>
        public Task<OwnedBoxers> GetOwnedBoxersAsync(bool fresh, CancellationToken ct)
        {
            // fresh=true adds '?fresh=1' to the path.
            var path = fresh ? "/api/game/boxers/owned?fresh=1" : "/api/game/boxers/owned";
            return SendAsync<OwnedBoxers>(path, UnityWebRequest.kHttpVerbGET, null, authenticated: true, ct: ct, attachTokenIfAny: false);
        }

        [Serializable] public sealed class FeedbackResult { public bool ok; public string id; }
        [Serializable] class FeedbackRequest { public string category; public string body; public string scene; public string build; }

        /// <summary>
        /// A free-text note from the player; the token is optional (anonymous notes are allowed) but
        /// attached when there is one.
        /// </summary>
        public Task<FeedbackResult> SubmitFeedbackAsync(string category, string body, string scene, string build, CancellationToken ct)
        {
            var json = JsonUtility.ToJson(new FeedbackRequest { category = category, body = body, scene = scene, build = build });
            // Sent without requiring a token, but the token rides along when the player is signed
            // in.
            return SendAsync<FeedbackResult>("/api/game/feedback", UnityWebRequest.kHttpVerbPOST, json,
                authenticated: false, ct: ct, attachTokenIfAny: true);
        }

        public Task<ErrorBody> RevokeAsync(CancellationToken ct)
        {
            // Requires a token; SyraNoAccount.SignOutAsync ignores the parsed reply and only cares
            // whether it throws.
            return SendAsync<ErrorBody>("/api/game/revoke", UnityWebRequest.kHttpVerbPOST, "{}", authenticated: true, ct: ct, attachTokenIfAny: false);
        }

        /// <summary>
        /// Announcement feed. ETag is whatever the server last returned; pass it back so an idle client costs
        /// a 304, not a body. Unauthenticated. Returns (null, etag) on 304.
        /// </summary>
        public async Task<(global::Eltedor.Multiplayer.Core.PaFeedResponse feed, string etag)> GetPaAsync(string query, string etag, CancellationToken ct)
        {
            // query is appended as-is after '/api/game/pa', so the caller supplies any leading '?'
            // and escaping.
            using var request = UnityWebRequest.Get($"{baseUrl}/api/game/pa{query}");
            // Times out after 15 seconds instead of SendAsync's 20; a timeout surfaces from Send
            // as a connection error with status 0.
            request.timeout = 15;
            request.SetRequestHeader("Accept", "application/json");
            // Sending the last ETag lets the server answer 304 when the feed is unchanged.
            if (!string.IsNullOrEmpty(etag)) request.SetRequestHeader("If-None-Match", etag);
            await Send(request, ct);
            // Checked before ThrowUnlessOk, which would otherwise treat 304 as an error; the old
            // ETag is returned so the caller keeps sending it.
            if (request.responseCode == 304) return (null, etag);
            ThrowUnlessOk(request, request.downloadHandler.text);
            // A null parse result becomes invalid_json, carrying the 2xx status.
            var feed = JsonUtility.FromJson<global::Eltedor.Multiplayer.Core.PaFeedResponse>(request.downloadHandler.text)
                       ?? throw new SyraNoApiException(request.responseCode, "invalid_json", null);
            // The ETag from this reply; if the server omits the header it is null and the next
            // call sends no If-None-Match.
            return (feed, request.GetResponseHeader("ETag"));
        }

        /// <summary>
        /// The TV channel timeline. ETag/304 like the announcement feed. Unauthenticated.
        /// </summary>
        public async Task<(global::Eltedor.Multiplayer.Core.TheaterTimelineResponse feed, string etag)> GetTheaterAsync(
            string etag,
            CancellationToken ct)
        {
            // Same conditional-GET flow as GetPaAsync, with no query string.
            using var request = UnityWebRequest.Get($"{baseUrl}/api/game/theater");
            request.timeout = 15;
            request.SetRequestHeader("Accept", "application/json");
            if (!string.IsNullOrEmpty(etag)) request.SetRequestHeader("If-None-Match", etag);
            await Send(request, ct);
            // On 304 the feed is null and the caller's ETag is handed back unchanged.
            if (request.responseCode == 304) return (null, etag);
            ThrowUnlessOk(request, request.downloadHandler.text);
            var feed = JsonUtility.FromJson<global::Eltedor.Multiplayer.Core.TheaterTimelineResponse>(request.downloadHandler.text)
                       ?? throw new SyraNoApiException(request.responseCode, "invalid_json", null);
            return (feed, request.GetResponseHeader("ETag"));
        }

        [Serializable] public sealed class SurveyOption { public string key; public string label; public int votes; }
        [Serializable] public sealed class SurveyQuestion
        {
            public string id;
            public string question;
            public SurveyOption[] options;
            public int total;
            /// <summary>
            /// Holds this viewer's chosen option key, as returned by the server.
            /// </summary>
            public string mine;
        }
        [Serializable] public sealed class SurveyFeed { public string now; public SurveyQuestion[] questions; }
        [Serializable] public sealed class SurveyVoteResult { public bool ok; public SurveyQuestion question; }
        [Serializable] class SurveyVoteRequest
        {
            public string viewer; public string questionId; public string optionKey; public string scene; public string build;
        }

        /// <summary>Survey questions with tallies and this viewer's vote.</summary>
        public Task<SurveyFeed> GetSurveyAsync(string viewer, CancellationToken ct)
        {
            // attachTokenIfAny is left at its default of false, so no token is sent; the viewer
            // travels escaped in the query.
            return SendAsync<SurveyFeed>(
                $"/api/game/survey?viewer={UnityWebRequest.EscapeURL(viewer)}",
                UnityWebRequest.kHttpVerbGET, null, authenticated: false, ct: ct);
        }

        /// <summary>Records (or changes) a viewer's vote and returns the question's fresh tallies.</summary>
        public Task<SurveyVoteResult> VoteSurveyAsync(string viewer, string questionId, string optionKey,
            string scene, string build, CancellationToken ct)
        {
            var json = JsonUtility.ToJson(new SurveyVoteRequest
            {
                viewer = viewer, questionId = questionId, optionKey = optionKey, scene = scene, build = build
            });
            // Carries the token when one is set; the viewer id is in the body either way.
            return SendAsync<SurveyVoteResult>("/api/game/survey/vote", UnityWebRequest.kHttpVerbPOST, json,
                authenticated: false, ct: ct, attachTokenIfAny: true);
        }

        [Serializable] class TheaterWatchRequest { public string viewer; public string videoId; public int seconds; }

        /// <summary>
        /// Reports seconds of on-air TV time watched by the given viewer.
        /// </summary>
        public async Task PostTheaterWatchAsync(string viewer, string videoId, int seconds, CancellationToken ct)
        {
            var json = JsonUtility.ToJson(new TheaterWatchRequest { viewer = viewer, videoId = videoId, seconds = seconds });
            // Built by hand because the reply has no body to parse; only the status is checked.
            using var request = new UnityWebRequest($"{baseUrl}/api/game/theater/watch", UnityWebRequest.kHttpVerbPOST);
            // A download buffer is attached so ThrowUnlessOk can read a JSON error body on
            // failure.
            request.downloadHandler = new DownloadHandlerBuffer();
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            request.SetRequestHeader("Content-Type", "application/json");
            request.timeout = 15;
            await Send(request, ct);
            ThrowUnlessOk(request, request.downloadHandler.text);
        }

        /// <summary>
        /// Announcement audio, decoded to an AudioClip (WAV). Cancellation safe.
        /// </summary>
        public async Task<AudioClip> GetPaAudioAsync(int id, CancellationToken ct)
        {
            using var request = UnityWebRequestMultimedia.GetAudioClip($"{baseUrl}/api/game/pa/{id}/audio", AudioType.WAV);
            // Allows 30 seconds, against 15 or 20 for the JSON calls.
            request.timeout = 30;
            await Send(request, ct);
            // Null text is passed because the audio download handler holds no JSON error body, so
            // failures carry the 'http_<status>' code.
            ThrowUnlessOk(request, null);
            var clip = DownloadHandlerAudioClip.GetContent(request);
            // A missing or zero-length clip counts as failure too, with the bad_audio code.
            if (clip == null || clip.length <= 0f) throw new SyraNoApiException(request.responseCode, "bad_audio", null);
            // Tags the clip with its announcement id; id 7 gives 'pa_admin_7'.
            clip.name = $"pa_admin_{id}";
            return clip;
        }

        /// <summary>
        /// Core path for the JSON calls. attachTokenIfAny matters only when authenticated is false;
        /// an authenticated call always sends the token or fails before sending.
        /// </summary>
        async Task<T> SendAsync<T>(string path, string method, string json, bool authenticated, CancellationToken ct, bool attachTokenIfAny = false)
        {
            using var request = new UnityWebRequest(baseUrl + path, method);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.timeout = 20;
            request.SetRequestHeader("Accept", "application/json");
            if (json != null)
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                request.SetRequestHeader("Content-Type", "application/json");
            }
            if (authenticated)
            {
                // Fails locally with 401 instead of sending an unauthenticated request, so callers
                // handle a missing token like an expired one.
                if (string.IsNullOrEmpty(accessToken)) throw new SyraNoApiException(401, "unauthorized", null);
                request.SetRequestHeader("Authorization", "Bearer " + accessToken);
            }
            // Anonymous calls still carry the token when the caller asks for it and one is present.
            else if (attachTokenIfAny && !string.IsNullOrEmpty(accessToken))
            {
                request.SetRequestHeader("Authorization", "Bearer " + accessToken);
            }

            // Polls isDone once per frame via Task.Yield; a cancel throws
            // OperationCanceledException, and the using declaration disposes the request as it
            // leaves.
            var op = request.SendWebRequest();
            while (!op.isDone)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Yield();
            }
            // Checked again after completion, so a cancel arriving on the last frame still wins
            // over the result.
            ct.ThrowIfCancellationRequested();

            // Read once up front because both the error branch and the success parse use it.
            var text = request.downloadHandler.text;
            // Only ConnectionError maps to status 0; HTTP error replies fall through to the status
            // check below.
            if (request.result == UnityWebRequest.Result.ConnectionError)
                throw new SyraNoApiException(0, "network", request.error);

            if (request.responseCode < 200 || request.responseCode >= 300)
            {
                ErrorBody error = null;
                // JsonUtility throws ArgumentException on malformed JSON such as an HTML error
                // page; the code then falls back to 'http_<status>', so a 502 with a non-JSON body
                // gives 'http_502'.
                try { error = string.IsNullOrWhiteSpace(text) ? null : JsonUtility.FromJson<ErrorBody>(text); }
                catch (ArgumentException) { /* not our JSON shape */ }
                throw new SyraNoApiException(request.responseCode, error?.error ?? ("http_" + request.responseCode), error?.reason);
            }

            // A null parse result becomes invalid_json; JsonUtility's own ArgumentException on a
            // malformed 2xx body propagates unchanged.
            var value = JsonUtility.FromJson<T>(text);
            if (value == null) throw new SyraNoApiException(request.responseCode, "invalid_json", null);
            return value;
        }

        /// <summary>Sends the request and waits for it, honouring cancellation; throws on a connection error.</summary>
        static async Task Send(UnityWebRequest request, CancellationToken ct)
        {
            // Same wait loop as SendAsync, but status checks are left to the caller, so a 304 can
            // be handled before ThrowUnlessOk.
            var op = request.SendWebRequest();
            while (!op.isDone)
            {
                ct.ThrowIfCancellationRequested();
                await Task.Yield();
            }
            ct.ThrowIfCancellationRequested();
            if (request.result == UnityWebRequest.Result.ConnectionError)
                throw new SyraNoApiException(0, "network", request.error);
        }

        /// <summary>
        /// Same mapping as SendAsync's error branch: the server's error and reason when the body
        /// parses, otherwise 'http_&lt;status&gt;' with no reason.
        /// </summary>
        static void ThrowUnlessOk(UnityWebRequest request, string text)
        {
            if (request.responseCode >= 200 && request.responseCode < 300) return;
            ErrorBody error = null;
            try { error = string.IsNullOrWhiteSpace(text) ? null : JsonUtility.FromJson<ErrorBody>(text); }
            catch (ArgumentException) { /* not our JSON shape */ }
            throw new SyraNoApiException(request.responseCode, error?.error ?? ("http_" + request.responseCode), error?.reason);
        }
    }
}
