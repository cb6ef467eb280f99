using System;
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;

namespace Eltedor.Polling
{
    /// <summary>
    /// The voting and events TV stand. Walk up and press E; the screen then belongs to this stand
    /// until you back out. Closing it with Escape or the cancel action hands control straight back
    /// to the player.
    /// </summary>
    [RequireComponent(typeof(BoxCollider))]
    public sealed class PollingKioskStation : MonoBehaviour, IUiClaimant
    {
        [Tooltip("This station's screen - lit brighter while someone is voting at it.")]
        [SerializeField] private Renderer screenRenderer;

        [Tooltip("Shown on the kiosk header, e.g. POD 03 - STATION B.")]
        [SerializeField] private string  stationLabel = "POD 00 - STATION A";
        [SerializeField] private string  promptText = "Vote at this kiosk";

        [SerializeField] private PollingKioskScreen kiosk;

        private BoxCollider      volume;
        private Transform        player;
        private Collider[]       playerColliders;
        private bool             playerInRange;
        private bool             open;
        private bool             litForOther;

        private MaterialPropertyBlock block;

        /// <summary>Raised when a player opens or closes the kiosk at a station.</summary>
        public static event Action<PollingKioskStation> Opened, ClosedByPlayer;

        /// <summary>Tells whether another player is already using a stand.</summary>
        public static Func<PollingKioskStation, bool> HeldByOther;

        public string         StationLabel => stationLabel;
        public bool           PlayerInRange => playerInRange;
        public bool           IsOpen        => open;

        public UiClaimPriority Priority     => UiClaimPriority.Overlay;
        public bool            BlocksGameplay => open;

        private void Awake()
        {
            volume = GetComponent<BoxCollider>();
            volume.isTrigger = true;
        }

        private void Update()
        {
            // A transition is running - no prompt meanwhile.
            if (TransitionController.IsBusy)
            {
                InteractionPromptController.Hide(this);
                return;
            }

            RefreshRange();

            if (open) return;

            // A stand somebody else is voting at lights up, so the next player can see which
            // ones are free. Re-checked a couple of times a second, not every frame.
            if (Time.unscaledTime >= nextHeldCheck)
            {
                nextHeldCheck = Time.unscaledTime + 0.5f;
                bool held = HeldByOther != null && HeldByOther(this);
                if (held != litForOther)
                {
                    litForOther = held;
                    SetLit(held);
                }
            }

            if (!playerInRange)
            {
                InteractionPromptController.Hide(this);
                return;
            }

            InteractionPromptController.Show(this, "E", promptText);

            if (TrainingInput.InteractPressed()) Open();
        }

        float nextHeldCheck;

        /// <summary>Opens the kiosk unless another player holds this stand. A busy stand says so and opens nothing.</summary>
        public bool Open()
        {
            ResolveKiosk();
            if (open || kiosk == null) return false;

            // Another player is already voting at this stand.
            if (HeldByOther != null && HeldByOther(this))
            {
                ToastController.Post("Someone's voting here - try another station.", 2.5f);
                return false;
            }

            open = true;
            InteractionPromptController.Hide(this);
            UIStateService.Instance?.PushClaim(this);
            SetLit(true);

            kiosk.Closed += OnKioskClosed;
            kiosk.Open(this);

            Opened?.Invoke(this);
            return true;
        }

        /// <summary>Closes the kiosk and releases control. No-op when already closed. Safe from UnityEvents.</summary>
        public void Close()
        {
            if (!open) return;

            if (kiosk != null && kiosk.IsOpen) kiosk.Close();
            else OnKioskClosed();
        }

        /// <summary>Escape/gamepad B backs out of the screen, never the game.</summary>
        public bool HandleCancel()
        {
            if (!open) return false;

            // Let the kiosk back out of an inner layer first.
            if (kiosk != null && kiosk.TryBack()) return true;

            Close();
            return true;
        }

        private void OnKioskClosed()
        {
            if (kiosk != null) kiosk.Closed -= OnKioskClosed;

            open = false;
            litForOther = false;
            SetLit(false);
            UIStateService.Instance?.RemoveClaim(this);
            ClosedByPlayer?.Invoke(this);
        }

        private void SetLit(bool lit)
        {
            if (screenRenderer == null) return;

            block ??= new MaterialPropertyBlock();
            screenRenderer.GetPropertyBlock(block);
            if (lit) block.SetColor("_EmissionColor", new Color(1.6f, 1.6f, 1.6f));
            else     block.Clear();
            screenRenderer.SetPropertyBlock(block);
        }

        private void ResolveKiosk()
        {
            if (kiosk == null) kiosk = FindAnyObjectByType<PollingKioskScreen>();
        }

        /// <summary>
        /// Polls a bounds test against the player's colliders instead of using physics trigger events.
        /// The colliders are cached until the found player goes away.
        /// </summary>
        private void RefreshRange()
        {
            if (player == null)
            {
                var boxer = FindAnyObjectByType<BoxerMovement>();
                if (boxer != null)
                {
                    player = boxer.transform;
                    playerColliders = player.GetComponentsInChildren<Collider>();
                }
            }

            playerInRange = false;
            if (playerColliders == null) return;

            var bounds = volume.bounds;
            foreach (var collider in playerColliders)
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                if (!bounds.Intersects(collider.bounds)) continue;

                playerInRange = true;
                return;
            }
        }

        private void OnDisable()
        {
            InteractionPromptController.Hide(this);
            if (open) OnKioskClosed();
        }
    }
}
