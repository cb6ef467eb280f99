using System;
using System.Threading;
using System.Threading.Tasks;
using Eltedor.Multiplayer;
using UnityEngine;

namespace Eltedor.Characters
{
    /// Which boxers the signed-in player owns, read through the SyraNo API
    /// and handed to PlayerCharacterService.
    ///
    /// Refresh points (each pulls, none pushes):
    ///  - At scene start.
    ///  - When the signed-in state changes (SyraNoAccount.Changed).
    ///  - When the window takes focus again, at most once every
    ///    FocusRereadSeconds while signed in.
    /// No polling.
    public sealed class BoxerOwnership : MonoBehaviour
    {
        private const float FocusRereadSeconds = 20f;

        public static BoxerOwnership Instance { get; private set; }

        public enum State
        {
            SignedOut,
            Loading,
            Ready,
            /// The owned set could not be read. The set already handed on
            /// is kept.
            Unavailable,
        }

        public State Status { get; private set; } = State.SignedOut;

        public event Action StatusChanged;

        private SyraNoAccount account;
        private CancellationTokenSource inFlight;
        /// <summary>
        /// Starts far in the past so the first focus check always passes. At unscaledTime 5, 5 -
        /// (-999) = 1004, well over 20.
        /// </summary>
        private float lastReadAt = -999f;
        private bool wasSignedIn;

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Removes only this duplicate component, not its GameObject. The first instance
                // stays as Instance.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void Start()
        {
            account = SyraNoAccount.Instance;
            if (account != null)
            {
                account.Changed += OnAccountChanged;
                // Recorded before the first refresh so OnAccountChanged compares against the state
                // at scene start.
                wasSignedIn = account.IsSignedIn;
            }
            _ = RefreshAsync(false);
        }

        private void OnDestroy()
        {
            if (account != null)
            {
                account.Changed -= OnAccountChanged;
            }
            inFlight?.Cancel();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            if (hasFocus && account != null && account.IsSignedIn &&
                Time.unscaledTime - lastReadAt > FocusRereadSeconds)
            {
                _ = RefreshAsync(true);
            }
        }

        private void OnAccountChanged()
        {
            // Sign-in and sign-out only; other account changes that leave
            // the signed-in state as it was do not refresh.
            var signedIn = account != null && account.IsSignedIn;
            // The event can fire without the signed-in state changing; only a flip reaches
            // RefreshAsync.
            if (signedIn == wasSignedIn)
            {
                return;
            }
            wasSignedIn = signedIn;
            _ = RefreshAsync(true);
        }

        /// Pulls the owned boxers and hands the set to PlayerCharacterService.
        /// <paramref name="fresh"/> is passed through to the API client.
        public async Task RefreshAsync(bool fresh)
        {
            var characters = PlayerCharacterService.Instance;
            if (account == null || account.Api == null || !account.IsSignedIn)
            {
                // Signed out: nothing is proven.
                inFlight?.Cancel();
                characters?.SetOwnedBoxers(Array.Empty<string>());
                SetStatus(State.SignedOut);
                return;
            }

            inFlight?.Cancel();
            var cts = new CancellationTokenSource();
            inFlight = cts;
            // Stamped when the read starts, not when it ends, so the focus gate counts from the
            // request.
            lastReadAt = Time.unscaledTime;
            SetStatus(State.Loading);

            try
            {
                var mine = await account.Api.GetOwnedBoxersAsync(fresh, cts.Token);
                // A superseded read that finished anyway must not overwrite the newer refresh's
                // result or Status.
                if (cts.IsCancellationRequested)
                {
                    return;
                }
                characters?.SetOwnedBoxers(mine.boxerIds ?? Array.Empty<string>());
                SetStatus(State.Ready);
            }
            catch (OperationCanceledException)
            {
                // A newer refresh owns Status now.
            }
            catch (SyraNoApiException exception) when (exception.Status == 401)
            {
                // Unauthorised: same standing as never having signed in.
                characters?.SetOwnedBoxers(Array.Empty<string>());
                SetStatus(State.SignedOut);
            }
            catch (SyraNoApiException exception)
            {
                // Keep the set already handed on rather than locking a
                // boxer someone may own.
                Debug.LogWarning($"[Characters] Couldn't read owned boxers ({exception.Code}); keeping the cached set.");
                SetStatus(State.Unavailable);
            }
            finally
            {
                // Clear only our own source; a newer refresh may already have replaced it.
                if (inFlight == cts)
                {
                    inFlight = null;
                }
                cts.Dispose();
            }
        }

        private void SetStatus(State next)
        {
            // StatusChanged fires only on a real change, so repeated Loading calls don't
            // re-notify.
            if (Status == next)
            {
                return;
            }
            Status = next;
            StatusChanged?.Invoke();
        }
    }
}
