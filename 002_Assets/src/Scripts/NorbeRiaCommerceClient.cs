/*
 * Wraps a JSON-over-HTTPS commerce service that covers device pairing, account lookup, checkout
 * create, get, reopen and cancel, a paged locker listing, and token revocation. Each public method
 * only picks a path, a verb, a body and whether a bearer token is needed, then passes these to
 * SendAsync. SendAsync builds one UnityWebRequest, waits for it on the calling context, and maps
 * the reply through a serializable envelope to its data. The two pairing calls go without a token.
 * Every other call needs the token from the constructor or from SetAccessToken, which is the only
 * state that changes. Failed HTTP results surface as NorbeRiaCommerceException with the status
 * code.
 */
using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public sealed class NorbeRiaCommerceClient
{
    private readonly string baseUrl;
    private string accessToken;

    public NorbeRiaCommerceClient(string baseUrl, string accessToken = "")
    {
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            throw new ArgumentException("Commerce base URL is required.", nameof(baseUrl));
        }
        // Every path begins with '/', so trailing slashes are trimmed to avoid a double slash. The
        // HTTPS check then runs on the trimmed text and ignores case.
        var normalized = baseUrl.TrimEnd('/');
        if (!normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("NorbeRia commerce requires HTTPS in player builds.");
        }
        this.baseUrl = normalized;
        this.accessToken = accessToken ?? string.Empty;
    }

    /// <summary>
    /// Null is stored as empty, and SendAsync treats empty as not connected. PollData has an
    /// accessToken field, but nothing in this class stores it, so a caller must pass it here before
    /// any authenticated call.
    /// </summary>
    public void SetAccessToken(string value) { accessToken = value ?? string.Empty; }

    public Task<DeviceStartData> StartPairingAsync(CancellationToken cancellationToken)
    {
        return SendAsync<DeviceStartEnvelope, DeviceStartData>("/api/game/auth/device/start", "POST", "{}",
            envelope => envelope.data, false, cancellationToken);
    }

    public Task<PollData> PollPairingAsync(string deviceCode, CancellationToken cancellationToken)
    {
        return SendAsync<PollEnvelope, PollData>("/api/game/auth/device/poll", "POST",
            JsonUtility.ToJson(new PollRequest { deviceCode = deviceCode }),
            envelope => envelope.data, false, cancellationToken);
    }

    public Task<AccountData> GetAccountAsync(CancellationToken cancellationToken)
    {
        return SendAsync<AccountEnvelope, AccountData>("/api/game/auth/me", "GET", null,
            envelope => envelope.data, true, cancellationToken);
    }

    public Task<CheckoutData> CreateCheckoutAsync(string requestJson, CancellationToken cancellationToken)
    {
        return SendAsync<CheckoutEnvelope, CheckoutData>("/api/game/checkout", "POST", requestJson,
            envelope => envelope.data, true, cancellationToken);
    }

    public Task<CheckoutData> GetCheckoutAsync(string attemptId, CancellationToken cancellationToken)
    {
        // The attempt id is URL-escaped so it stays a single path segment.
        return SendAsync<CheckoutEnvelope, CheckoutData>("/api/game/checkouts/" + UnityWebRequest.EscapeURL(attemptId),
            "GET", null, envelope => envelope.data, true, cancellationToken);
    }

    public Task<CheckoutData> ReopenCheckoutAsync(string attemptId, CancellationToken cancellationToken)
    {
        return SendAsync<CheckoutEnvelope, CheckoutData>("/api/game/checkouts/" + UnityWebRequest.EscapeURL(attemptId) + "/reopen",
            "POST", "{}", envelope => envelope.data, true, cancellationToken);
    }

    public Task<CheckoutData> CancelCheckoutAsync(string attemptId, CancellationToken cancellationToken)
    {
        return SendAsync<CheckoutEnvelope, CheckoutData>("/api/game/checkouts/" + UnityWebRequest.EscapeURL(attemptId) + "/cancel",
            "POST", "{}", envelope => envelope.data, true, cancellationToken);
    }

    public Task<global::Eltedor.Storefront.StorefrontLockerData> GetLockerAsync(
        string cursor, string variantId, CancellationToken cancellationToken)
    {
        // The limit is fixed at 20, and a blank cursor or variantId is left out. For example,
        // cursor "abc" with no variant gives /api/game/locker?limit=20&cursor=abc.
        var path = new StringBuilder("/api/game/locker?limit=20");
        if (!string.IsNullOrWhiteSpace(cursor))
        {
            path.Append("&cursor=").Append(UnityWebRequest.EscapeURL(cursor));
        }
        if (!string.IsNullOrWhiteSpace(variantId))
        {
            path.Append("&variantId=").Append(UnityWebRequest.EscapeURL(variantId));
        }
        return SendAsync<global::Eltedor.Storefront.StorefrontLockerEnvelope,
                global::Eltedor.Storefront.StorefrontLockerData>(
            path.ToString(), "GET", null, envelope => envelope.data, true, cancellationToken);
    }

    public Task<bool> RevokeAsync(CancellationToken cancellationToken)
    {
        // Returns the envelope's success flag. A failed HTTP result throws instead of returning
        // false, and the stored token is left unchanged.
        return SendAsync<EmptyEnvelope, bool>("/api/game/auth/revoke", "POST", "{}", envelope => envelope.success,
            true, cancellationToken);
    }

    private async Task<TResult> SendAsync<TEnvelope, TResult>(
        string path, string method, string json, Func<TEnvelope, TResult> select,
        bool authenticated, CancellationToken cancellationToken)
    {
        // UnityWebRequest.Get only builds the request. The method is overwritten on the next line,
        // so the same setup serves both GET and POST.
        using var request = UnityWebRequest.Get(baseUrl + path);
        request.method = method;
        request.downloadHandler = new DownloadHandlerBuffer();
        request.timeout = 20;
        request.SetRequestHeader("Accept", "application/json");
        // A null json means no body and no Content-Type, which is what the GET calls pass. POSTs
        // with no payload send "{}" instead.
        if (json != null)
        {
            request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
            request.SetRequestHeader("Content-Type", "application/json");
        }
        if (authenticated)
        {
            // Authenticated calls fail here, before any network traffic, when no token is held.
            if (string.IsNullOrWhiteSpace(accessToken))
            {
                throw new InvalidOperationException("NorbeRia is not connected.");
            }
            request.SetRequestHeader("Authorization", "Bearer " + accessToken);
        }
        var operation = request.SendWebRequest();
        // The loop polls for completion once per Yield continuation. Cancellation is checked on
        // every turn and once more after completion, so a token cancelled during the last wait
        // still throws instead of returning data.
        while (!operation.isDone)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await Task.Yield();
        }
        cancellationToken.ThrowIfCancellationRequested();

        var responseText = request.downloadHandler.text;
        // On failure the body is read as an ErrorEnvelope. The message uses its error field first,
        // then Unity's request.error, then a fixed text.
        if (request.result != UnityWebRequest.Result.Success)
        {
            var error = string.IsNullOrWhiteSpace(responseText)
                ? null
                : JsonUtility.FromJson<ErrorEnvelope>(responseText);
            throw new NorbeRiaCommerceException(
                (long)request.responseCode,
                error?.error ?? request.error ?? "NorbeRia request failed.");
        }
        // JsonUtility fills only public fields whose names match the JSON keys, so the envelope
        // and data classes below must keep their field names. A null envelope becomes
        // InvalidOperationException before select runs.
        var envelope = JsonUtility.FromJson<TEnvelope>(responseText);
        if (envelope == null)
        {
            throw new InvalidOperationException("NorbeRia returned invalid JSON.");
        }
        return select(envelope);
    }

    /// <summary>
    /// Each envelope mirrors a response shaped as {"data": {...}}.
    /// </summary>
    [Serializable] public sealed class DeviceStartEnvelope { public DeviceStartData data; }
    [Serializable] public sealed class DeviceStartData
    {
        public string deviceCode;
        public string userCode;
        public string verificationUriComplete;
        public int expiresIn;
        public int interval;
    }
    [Serializable] public sealed class PollRequest { public string deviceCode; }
    [Serializable] public sealed class PollEnvelope { public PollData data; }
    [Serializable] public sealed class PollData
    {
        public string status;
        public string accessToken;
        public int expiresIn;
    }
    [Serializable] public sealed class AccountEnvelope { public AccountData data; }
    [Serializable] public sealed class AccountData
    {
        public string id;
        public string email;
        public string name;
        public string expiresAt;
    }
    [Serializable] public sealed class CheckoutEnvelope { public CheckoutData data; }
    [Serializable] public sealed class CheckoutData
    {
        public string id;
        public string status;
        public string checkoutUrl;
        public int subtotalCents;
        public int shippingCents;
        public int totalCents;
        public string currency;
        public string expiresAt;
        public string confirmedAt;
        public string orderId;
    }
    [Serializable] private sealed class EmptyRequest { }
    [Serializable] private sealed class ErrorEnvelope { public string error; }
    [Serializable] private sealed class EmptyEnvelope { public bool success; }
}

/// <summary>
/// StatusCode holds the failed request's responseCode, and Message holds the error text SendAsync
/// chose.
/// </summary>
public sealed class NorbeRiaCommerceException : Exception
{
    public NorbeRiaCommerceException(long statusCode, string message)
        : base(message)
    {
        StatusCode = statusCode;
    }

    public long StatusCode { get; }
}
