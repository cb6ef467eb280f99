using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// The player's game-API account on this device: a session token obtained through browserless device
    /// pairing and kept sealed by SyraNoCredentials, plus the handle and ban state read back from the server.
    ///
    /// Singleton: the first instance wins and later ones remove themselves. Without a multiplayer config the
    /// game stays offline. Online play needs a token, a handle and no ban.
    /// </summary>
    public sealed class SyraNoAccount : MonoBehaviour
    {
        public static SyraNoAccount Instance { get; private set; }

        public MultiplayerConfig Config { get; private set; }
        public SyraNoApiClient Api { get; private set; }
        string token;

        public bool IsSignedIn => !string.IsNullOrEmpty(token);
        public string Handle { get; private set; }
        public bool IsBanned { get; private set; }
        public DateTime? HandleChangeAvailableAt { get; private set; }

        /// <summary>Fires after any change a screen might render (sign-in, handle, refresh, sign-out).</summary>
        public event Action Changed;

        public bool IsReadyForOnline =>
            Config != null && Config.enabled && IsSignedIn && !string.IsNullOrEmpty(Handle) && !IsBanned;

        /// <summary>A deliberate solo choice taken at the sign-in gate; the main menu honours it for the session.</summary>
        public bool PlaySolo { get; set; }

        void Awake()
        {
            if (Instance != null && Instance != this) { Destroy(this); return; }
            Instance = this;

            Config = MultiplayerConfig.Load();
            if (Config == null)
            {
                Debug.LogWarning("[Multiplayer] No Resources/Multiplayer/MultiplayerConfig; the game stays offline. Run Tools/Eltedor/Multiplayer/Setup.");
                return;
            }

            Api = new SyraNoApiClient(Config.apiBaseUrl);
            token = SyraNoCredentials.Load(Api.Host);
            Api.SetAccessToken(token);
            if (IsSignedIn) _ = RefreshAsync(CancellationToken.None);
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        /// <summary>
        /// Re-reads the player's handle/bannedness. Returns false when the token is dead (cleared); a network
        /// failure returns false too but leaves the sign-in intact for the next attempt.
        /// </summary>
        public async Task<bool> RefreshAsync(CancellationToken ct)
        {
            if (!IsSignedIn) return false;
            try
            {
                var me = await Api.GetMeAsync(ct);
                Handle = !string.IsNullOrEmpty(me.player?.handle) ? me.player.handle : null;
                IsBanned = me.player != null && me.player.banned;
                HandleChangeAvailableAt = ParseUtc(me.player?.handleChangeAvailableAt);
                Changed?.Invoke();
                return true;
            }
            catch (SyraNoApiException e) when (e.Status == 401)
            {
                ForgetToken();
                return false;
            }
            catch (SyraNoApiException e)
            {
                Debug.LogWarning("[Multiplayer] Couldn't refresh the account (" + e.Code + "); keeping the saved sign-in.");
                return false;
            }
        }

        public Task<SyraNoApiClient.DeviceStart> BeginPairingAsync(CancellationToken ct) => Api.StartPairingAsync(ct);

        /// <summary>
        /// Follows the server's polling interval until the browser finishes (approved stores the token) or the
        /// code expires/the caller cancels. Expiry resolves to false - it is not an exception.
        /// </summary>
        public async Task<bool> WaitForApprovalAsync(SyraNoApiClient.DeviceStart start, CancellationToken ct)
        {
            float interval = Mathf.Max(2, start.interval);
            var deadline = DateTime.UtcNow.AddSeconds(start.expiresIn);
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(TimeSpan.FromSeconds(interval), ct);
                SyraNoApiClient.PollResult poll;
                try { poll = await Api.PollPairingAsync(start.deviceCode, ct); }
                catch (SyraNoApiException e) when (e.IsTransient) { interval = Mathf.Min(interval * 2f, 30f); continue; }
                if (poll.status == "approved" && !string.IsNullOrEmpty(poll.accessToken))
                {
                    token = poll.accessToken;
                    Api.SetAccessToken(token);
                    SyraNoCredentials.Save(Api.Host, token);
                    PlaySolo = false;
                    await RefreshAsync(ct);
                    return true;
                }
                if (poll.status == "expired") return false;
            }
            return false;
        }

        public async Task<SyraNoApiClient.HandleResult> SetHandleAsync(string handle, CancellationToken ct)
        {
            var result = await Api.SetHandleAsync(handle, ct);
            // Refresh from the server afterwards so the handle-change clock shown is the server's.
            Handle = result.handle;
            if (!await RefreshAsync(ct)) Changed?.Invoke();
            return result;
        }

        public async Task SignOutAsync()
        {
            if (!IsSignedIn) return;
            try { await Api.RevokeAsync(CancellationToken.None); }
            catch (SyraNoApiException e) { Debug.LogWarning("[Multiplayer] Revoke failed (" + e.Code + "); forgetting the token locally anyway."); }
            ForgetToken();
        }

        void ForgetToken()
        {
            token = null;
            Handle = null;
            IsBanned = false;
            HandleChangeAvailableAt = null;
            PlaySolo = false;
            Api?.SetAccessToken(null);
            if (Api != null) SyraNoCredentials.Clear(Api.Host);
            Changed?.Invoke();
        }

        static DateTime? ParseUtc(string iso)
        {
            if (string.IsNullOrEmpty(iso)) return null;
            if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at)) return null;
            return at > DateTime.UtcNow ? at : null;
        }
    }
}
