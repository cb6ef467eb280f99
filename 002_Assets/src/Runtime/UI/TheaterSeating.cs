/*
 * Lets the player sit in one of a list of seats. Each frame, Update picks the nearest free seat
 * whose standPoint is within reach, shows a Sit or Stand Up prompt, and acts on the interact key.
 * Sit turns off movement, punches and the CharacterController, places the player on the sitPoint
 * at a fixed yaw, and plays the sit clip through a PlayableGraph. LateUpdate holds that pose every
 * frame while seated. StandUp undoes each of these steps and moves the player to the seat's
 * standPoint, and the static events announce both changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Playables;

namespace Eltedor.Theater
{
    public sealed class TheaterSeating : MonoBehaviour, Eltedor.UI.Core.IUiClaimant
    {
        [Serializable]
        public struct Seat
        {
            [Tooltip("Where the character's root goes when seated (world).")]
            public Vector3 sitPoint;

            [Tooltip("Where you stand in the lane in front of the seat (world).")]
            public Vector3 standPoint;
        }

        /// <summary>
        /// A seat's index in this list is the number passed to Seated, SitIdx checks and
        /// SeatTakenByOther.
        /// </summary>
        [SerializeField] private List<Seat> seats = new List<Seat>();

        [SerializeField] private AnimationClip sitClip;

        [Tooltip("Seats face the screen: world yaw of a seated character.")]
        [SerializeField] private float facingYaw = 180f;

        /// <summary>
        /// Horizontal radius around a standPoint within which the seat can be picked; NearestSeat
        /// compares it squared.
        /// </summary>
        [SerializeField] private float reach = 0.55f;
        /// <summary>
        /// Largest vertical gap allowed between the player and a standPoint.
        /// </summary>
        [SerializeField] private float reachHeight = 0.6f;

        [Tooltip("Ignore movement keys for this long after sitting, so the key that walked you there does not stand you straight back up.")]
        [SerializeField] private float settleSeconds = 0.4f;

        /// <summary>
        /// Says which seats other players fill; those are skipped. Left unset, every seat is free.
        /// </summary>
        public static Func<int, bool> SeatTakenByOther;

        /// <summary>
        /// -1 means not seated; otherwise an index into seats.
        /// </summary>
        private int seated = -1;
        private BoxerMovement player;
        private CharacterController controller;
        private Animator animator;
        private PlayableGraph graph;
        /// <summary>
        /// Unscaled time, so the settle delay still runs when the time scale is zero.
        /// </summary>
        private float seatedAt;

        public static event Action<int> Seated;
        public static event Action Stood;

        public int SeatCount => seats.Count;
        public bool IsSeated => seated >= 0;
        public int SeatIndex => seated;
        public AnimationClip SitClip => sitClip;
        public float FacingYaw => facingYaw;

        /// <summary>
        /// Where a seat is.
        /// </summary>
        public bool TryGetSeat(int index, out Seat seat)
        {
            bool ok = index >= 0 && index < seats.Count;
            seat = ok ? seats[index] : default;
            return ok;
        }

        /// <summary>
        /// Sets the seat layout and the sitting clip.
        /// </summary>
        public void SetSeats(List<Seat> value, AnimationClip clip)
        {
            // Stores the caller's list itself, so later changes to that list change the seats
            // here.
            seats = value;
            sitClip = clip;
        }

        public Eltedor.UI.Core.UiClaimPriority Priority => Eltedor.UI.Core.UiClaimPriority.Overlay;
        public bool BlocksGameplay => false;

        private void OnDisable()
        {
            // The prompt is hidden and a seated player is stood up, so disabling this component
            // never leaves the player frozen in a seat.
            Eltedor.UI.InteractionPromptController.Hide(this);
            if (IsSeated)
            {
                StandUp();
            }
        }

        private void Update()
        {
            // With no player found or a transition running, input is ignored and the prompt stays
            // hidden.
            if (!ResolvePlayer() || Eltedor.UI.TransitionController.IsBusy)
            {
                Eltedor.UI.InteractionPromptController.Hide(this);
                return;
            }

            var interact = TrainingInput.InteractPressed();

            if (IsSeated)
            {
                Eltedor.UI.InteractionPromptController.Show(this, "E", "Stand Up");
                // With settleSeconds 0.4, a move key held 0.3 s after sitting is ignored, while at
                // 0.5 s it stands the player up.
                bool moved = UnityEngine.Time.unscaledTime - seatedAt > settleSeconds && TrainingInput.MoveHeld();
                if (interact || moved)
                {
                    StandUp();
                }
                return;
            }

            int nearest = NearestSeat(player.transform.position);
            // The Sit prompt only appears while the player's movement is enabled.
            if (nearest < 0 || !player.MovementEnabled)
            {
                Eltedor.UI.InteractionPromptController.Hide(this);
                return;
            }

            Eltedor.UI.InteractionPromptController.Show(this, "E", "Sit");
            if (interact)
            {
                Sit(nearest);
            }
        }

        private void LateUpdate()
        {
            if (IsSeated)
            {
                // LateUpdate runs after Update and animation, so other code or the clip cannot
                // move the player off the seat.
                player.transform.SetPositionAndRotation(seats[seated].sitPoint, Quaternion.Euler(0f, facingYaw, 0f));
            }
        }

        /// <summary>
        /// Returns true only when the cancel was used, to stand the player up.
        /// </summary>
        public bool HandleCancel()
        {
            if (!IsSeated)
            {
                return false;
            }
            StandUp();
            return true;
        }

        public bool Sit(int index)
        {
            // Sitting twice and out-of-range indices are refused; occupancy is not checked here.
            if (IsSeated || index < 0 || index >= seats.Count || !ResolvePlayer())
            {
                return false;
            }
            seated = index;
            seatedAt = UnityEngine.Time.unscaledTime;
            Eltedor.UI.InteractionPromptController.Hide(this);
            Eltedor.UI.UIStateService.Instance?.SetMovementSuppressed(this, true);
            Eltedor.UI.UIStateService.Instance?.PushClaim(this);

            player.SetMovementEnabled(false);
            player.SetPunchAnimationSuppressed(true);
            if (controller != null)
            {
                // An enabled CharacterController would fight the transform teleport below.
                controller.enabled = false;
            }

            player.transform.SetPositionAndRotation(seats[index].sitPoint, Quaternion.Euler(0f, facingYaw, 0f));
            if (sitClip != null && animator != null)
            {
                // The graph is kept in a field so StandUp can destroy it.
                AnimationPlayableUtilities.PlayClip(animator, sitClip, out graph);
            }

            Seated?.Invoke(index);
            return true;
        }

        public void StandUp()
        {
            if (!IsSeated)
            {
                return;
            }

            // The seat is read before seated is cleared, because its standPoint is still needed.
            var seat = seats[seated];
            seated = -1;

            if (graph.IsValid())
            {
                graph.Destroy();
            }

            // The player may have been destroyed; in that case only the UI state is restored.
            if (player != null)
            {
                player.transform.SetPositionAndRotation(seat.standPoint, Quaternion.Euler(0f, facingYaw, 0f));
                if (controller != null)
                {
                    controller.enabled = true;
                }
                player.SetPunchAnimationSuppressed(false);
                player.SetMovementEnabled(true);
            }

            Eltedor.UI.UIStateService.Instance?.RemoveClaim(this);
            Eltedor.UI.UIStateService.Instance?.SetMovementSuppressed(this, false);
            Eltedor.UI.InteractionPromptController.Hide(this);
            Stood?.Invoke();
        }

        private bool ResolvePlayer()
        {
            if (player != null)
            {
                return true;
            }
            player = FindAnyObjectByType<BoxerMovement>();
            if (player == null)
            {
                return false;
            }
            controller = player.GetComponent<CharacterController>();
            animator = player.GetComponent<Animator>();
            return true;
        }

        public int NearestSeat(Vector3 position)
        {
            int best = -1;
            // Seats must beat reach squared to count. With reach 0.55 the limit is 0.3025: a
            // standPoint 0.5 away scores 0.25 and qualifies, while one 0.6 away scores 0.36 and is
            // skipped.
            float bestDistance = reach * reach;
            for (int i = 0; i < seats.Count; i++)
            {
                var delta = seats[i].standPoint - position;
                if (Mathf.Abs(delta.y) > reachHeight)
                {
                    continue;
                }
                // Squared horizontal distance; height was checked on its own above.
                float distance = delta.x * delta.x + delta.z * delta.z;
                if (distance >= bestDistance)
                {
                    continue;
                }
                // The occupancy callback is only asked about seats that beat the current best.
                if (SeatTakenByOther != null && SeatTakenByOther(i))
                {
                    continue;
                }
                bestDistance = distance;
                best = i;
            }
            return best;
        }
    }
}
