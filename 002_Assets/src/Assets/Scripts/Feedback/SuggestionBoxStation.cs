/*
 * Each frame the station tests whether the player's solid colliders overlap its box and, when they
 * do, shows the E prompt and waits for the interact key. Opening pushes a UI claim and subscribes
 * to the screen's Closed event before showing the screen. The event handler, a direct Close with
 * no open screen, or disabling the station all end in OnScreenClosed, which unsubscribes, clears
 * the open flag and removes the claim.
 */
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;

namespace Eltedor.Feedback
{
    /// The suggestion box station. While the player is in range it shows an
    /// E prompt; E opens the suggestion screen and holds a UI claim until the
    /// screen closes.
    ///
    /// Range is an overlap test between the station's BoxCollider bounds and
    /// the player's non-trigger colliders, checked every frame, rather than a
    /// trigger callback.
    [RequireComponent(typeof(BoxCollider))]
    public sealed class SuggestionBoxStation : MonoBehaviour, IUiClaimant
    {
        [SerializeField] private string promptText = "Leave a suggestion";
        [SerializeField] private SuggestionBoxScreen screen;

        private BoxCollider volume;
        /// <summary>
        /// Filled once, on the first frame a BoxerMovement is found, and not looked up again after
        /// that.
        /// </summary>
        private Collider[] playerColliders;
        private bool playerInRange;
        private bool open;

        public bool PlayerInRange => playerInRange;
        public bool IsOpen => open;

        public UiClaimPriority Priority => UiClaimPriority.Kiosk;
        public bool BlocksGameplay => open;

        private void Awake()
        {
            volume = GetComponent<BoxCollider>();
            volume.isTrigger = true;
        }

        private void Update()
        {
            // During a transition there is no range check and no input handling, so the E key
            // cannot open the screen mid-transition.
            if (TransitionController.IsBusy)
            {
                InteractionPromptController.Hide(this);
                return;
            }

            RefreshRange();

            // While the screen is open the prompt stays hidden; the claim is
            // released when the screen closes.
            if (open)
            {
                return;
            }

            if (!playerInRange)
            {
                InteractionPromptController.Hide(this);
                return;
            }

            InteractionPromptController.Show(this, "E", promptText);
            if (TrainingInput.InteractPressed())
            {
                Open();
            }
        }

        public bool Open()
        {
            if (screen == null)
            {
                // If no screen was assigned in the inspector, it is looked up here and then kept
                // for later opens.
                screen = FindAnyObjectByType<SuggestionBoxScreen>();
            }
            // Refusing a second open keeps the Closed handler from being added twice.
            if (open || screen == null)
            {
                return false;
            }
            open = true;

            InteractionPromptController.Hide(this);
            UIStateService.Instance?.PushClaim(this);
            // Subscribing before screen.Open means a Closed event raised from inside Open is still
            // handled.
            screen.Closed += OnScreenClosed;
            screen.Open();
            return true;
        }

        public void Close()
        {
            if (!open)
            {
                return;
            }
            // When the screen is still open, its own close path finishes the cleanup through the
            // Closed event. Otherwise the state is reset here directly.
            if (screen != null && screen.IsOpen)
            {
                screen.Close();
                return;
            }
            OnScreenClosed();
        }

        /// <summary>
        /// Returns false when closed, so the cancel input is not used up by this station.
        /// </summary>
        public bool HandleCancel()
        {
            if (!open)
            {
                return false;
            }
            Close();
            return true;
        }

        private void OnScreenClosed()
        {
            if (screen != null)
            {
                screen.Closed -= OnScreenClosed;
            }
            open = false;
            UIStateService.Instance?.RemoveClaim(this);
        }

        private void RefreshRange()
        {
            if (playerColliders == null)
            {
                var player = FindAnyObjectByType<BoxerMovement>();
                if (player != null)
                {
                    playerColliders = player.GetComponentsInChildren<Collider>();
                }
            }

            // Reset every frame, so a destroyed or missing player reads as out of range.
            playerInRange = false;
            if (playerColliders == null)
            {
                return;
            }

            var bounds = volume.bounds;
            foreach (var playerCollider in playerColliders)
            {
                // This is an axis-aligned bounds test, so it can report overlap near the box's
                // corners where the shapes themselves do not touch.
                if (playerCollider != null && playerCollider.enabled &&
                    !playerCollider.isTrigger && bounds.Intersects(playerCollider.bounds))
                {
                    playerInRange = true;
                    break;
                }
            }
        }

        private void OnDisable()
        {
            InteractionPromptController.Hide(this);
            // Releasing the claim here stops a disabled station from leaving gameplay blocked.
            if (open)
            {
                OnScreenClosed();
            }
        }
    }
}
