using System.Collections.Generic;
using System.Text.RegularExpressions;
using Eltedor.Characters;
using Eltedor.Multiplayer.Core;
using Eltedor.Polling;
using Eltedor.Theater;
using Eltedor.UI;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace Eltedor.Multiplayer
{
    /// <summary>
    /// The per-boxer presence object: replicates which boxer and where.
    ///
    /// The owner writes the body's transform and its animation state (the current
    /// state, a few animator parameters and, for phase-locked clips, where the clip
    /// has got to). Remote clients draw it through a RemoteBoxerView.
    ///
    /// The handle, the boxer id, the station and the theatre seat are written by the
    /// server only. Which station and which seat are the client's to ask for, and the
    /// server's to check. Punches are relayed to the other clients.
    /// </summary>
    public sealed partial class NetworkPlayerLink : NetworkBehaviour
    {
        static readonly List<NetworkPlayerLink> all = new List<NetworkPlayerLink>();
        public static int Count => all.Count;
        public static IReadOnlyList<NetworkPlayerLink> All => all;

        /// <summary>When this body came into existence locally.</summary>
        public float SpawnedAt { get; private set; }

        public readonly NetworkVariable<FixedString32Bytes> Handle = new(writePerm: NetworkVariableWritePermission.Server);
        public readonly NetworkVariable<FixedString32Bytes> BoxerId = new(writePerm: NetworkVariableWritePermission.Server);

        /// <summary>
        /// The station this boxer is at, by its StationAccess key. Written by the
        /// server only.
        /// </summary>
        public readonly NetworkVariable<FixedString128Bytes> Station = new(writePerm: NetworkVariableWritePermission.Server);

        public readonly NetworkVariable<short> TheaterSeat = new(-1, writePerm: NetworkVariableWritePermission.Server);

        static readonly Regex BoxerIdFormat = new Regex("^[A-Za-z0-9_]{1,32}$");

        // Distances at which a claim is believed, measured on the server from where
        // the body was last replicated.
        const float StationReachMetres = 4f;
        const float SeatReachMetres = 3f;
        public override void OnNetworkSpawn()
        {
            // Removed in both despawn and destroy. Removing an absent entry does nothing, so
            // running both is harmless.
            all.Add(this);
            // Unscaled time, so time scale and pausing do not shift it.
            SpawnedAt = Time.unscaledTime;

            // The server hands every body it spawns to the host.
            if (IsServer) GameServerHost.Instance?.OnPlayerSpawned(this);

            if (IsOwner)
            {
                BindLocalPlayer();
                TrainingEvents.StationEntered += OnLocalStationEntered;
                TrainingEvents.StationExited += OnLocalStationExited;
                FistHitDetector.PunchLanded += OnLocalPunchLanded;
                HookRooms();
            }
            else if (IsClient && !BotDriver.IsBot)
            {
                // Only clients build a view for bodies they do not own. A dedicated server and
                // bots draw nothing.
                gameObject.AddComponent<RemoteBoxerView>().Init(this);
            }
        }

        public override void OnNetworkDespawn()
        {
            all.Remove(this);
            UnhookLocal();
        }

        /// <summary>
        /// Unsubscribes from the local player's events. Called from both despawn and
        /// destroy, so it is safe to run twice.
        /// </summary>
        void UnhookLocal()
        {
            TrainingEvents.StationEntered -= OnLocalStationEntered;
            TrainingEvents.StationExited -= OnLocalStationExited;
            FistHitDetector.PunchLanded -= OnLocalPunchLanded;
            // The room handlers are removed only if HookRooms ran, and only once, because the flag
            // is cleared first.
            if (roomsHooked)
            {
                roomsHooked = false;
                TheaterSeating.Seated -= OnLocalSeated;
                TheaterSeating.Stood -= OnLocalStood;
                PollingKioskStation.Opened -= OnLocalKioskOpened;
                PollingKioskStation.ClosedByPlayer -= OnLocalKioskClosed;
            }
        }

        public override void OnDestroy()
        {
            all.Remove(this);
            UnhookLocal();
            base.OnDestroy();
        }

        Transform localPlayer;
        Animator localAnimator;
        float nextParamsAt;

        void BindLocalPlayer()
        {
            var movement = FindAnyObjectByType<BoxerMovement>();
            if (movement == null) return;
            localPlayer = movement.transform;
            localAnimator = movement.GetComponent<Animator>();
        }

        void LateUpdate()
        {
            if (!IsSpawned || !IsOwner) return;
            // The body can spawn before the local boxer exists, so binding is retried every frame
            // until one is found.
            if (localPlayer == null) { BindLocalPlayer(); if (localPlayer == null) return; }

            // Only yaw is copied, so the replicated body stays upright.
            transform.SetPositionAndRotation(localPlayer.position,
                Quaternion.Euler(0f, localPlayer.eulerAngles.y, 0f));

            var mine = PlayerCharacterService.Instance != null ? PlayerCharacterService.Instance.SelectedId : null;
            // Sent only when the selection changes and is non-empty, so the server does not
            // receive an RPC every frame.
            if (!string.IsNullOrEmpty(mine) && mine != sentBoxerId)
            {
                sentBoxerId = mine;
                SetBoxerRpc(new FixedString32Bytes(mine));
            }

            if (localAnimator == null || !localAnimator.isActiveAndEnabled) return;

            bool transitioning = localAnimator.IsInTransition(0);
            // During a blend the destination state is sampled, so remote views start the new state
            // as soon as the transition begins.
            var info = transitioning ? localAnimator.GetNextAnimatorStateInfo(0)
                                     : localAnimator.GetCurrentAnimatorStateInfo(0);

            int hash = info.fullPathHash;

            // A phase-locked clip stands still while its driver holds it, so its
            // position is sent explicitly instead of being left to the clock.
            bool phaseLocked = !transitioning && Mathf.Abs(info.speed * info.speedMultiplier) < 0.001f
                && (localAnimator.GetBool(JumpRopingParam) || localAnimator.GetBool(SpeedBaggingParam));

            // Zero whenever the clip is not phase-locked, so remote views can tell a frozen clip
            // with a real phase from one that runs on its own clock.
            var phase = phaseLocked ? ClipPhase.Encode(info.normalizedTime) : (ushort)0;
            if (phase != ClipPhaseWire.Value) ClipPhaseWire.Value = phase;

            // The same state with its time gone backwards was entered again, so it
            // is restarted remotely too.
            bool rewound = !phaseLocked && hash == sampledHash && info.normalizedTime + 0.02f < sampledTime;
            sampledHash = hash;
            sampledTime = info.normalizedTime;

            // StartTick records the server tick at which the state began, so remote views can line
            // up the clip's start.
            bool restart = hash != Anim.Value.Hash || rewound;
            if (restart)
            {
                Anim.Value = new AnimState
                {
                    Hash = hash,
                    StartTick = NetworkManager.ServerTime.Tick,
                };
            }

            // Parameters go out at most ten times a second, and only when they differ from the
            // last value sent.
            if (Time.unscaledTime >= nextParamsAt)
            {
                nextParamsAt = Time.unscaledTime + 0.1f;
                var p = new AnimParams
                {
                    Speed = localAnimator.GetFloat(SpeedParam),
                    SpeedBagRate = localAnimator.GetFloat(SpeedBagRateParam),
                    JumpRopeRate = localAnimator.GetFloat(JumpRopeRateParam),
                    Flags = (byte)((localAnimator.GetBool(JumpRopingParam) ? AnimParams.JumpRoping : 0) |
                                   (localAnimator.GetBool(SpeedBaggingParam) ? AnimParams.SpeedBagging : 0) |
                                   (localAnimator.GetBool(PushingUpParam) ? AnimParams.PushingUp : 0)),
                };
                if (!p.Equals(Params.Value)) Params.Value = p;
            }
        }

        // ------------------------------------------------------------------
        // Room presence
        // ------------------------------------------------------------------

        static string KeyOf(ITrainingStation station)
            => station?.StationTransform != null ? StationAccess.KeyOf(station.StationTransform) : null;

        void OnLocalStationEntered(ITrainingStation station)
        {
            var key = KeyOf(station);
            // Keys of 120 characters or more are not claimed, which keeps them within the 128-byte
            // fixed string.
            if (!string.IsNullOrEmpty(key) && key.Length < 120) ClaimStationRpc(new FixedString128Bytes(key));
        }

        void OnLocalStationExited(ITrainingStation station) => ReleaseStationRpc();

        /// <summary>Clears this boxer's station claim.</summary>
        [Rpc(SendTo.Server)]
        void ReleaseStationRpc() => Station.Value = default;

        /// <summary>
        /// Put the local player out of a station they were refused.
        /// </summary>
        [Rpc(SendTo.Owner)]
        void StationDeniedRpc(FixedString128Bytes key)
        {
            var station = StationAccess.Resolve(key.ToString());
            if (station != null && station.TryGetComponent<PollingKioskStation>(out var kiosk))
            {
                kiosk.Close();
                ToastController.Post("Someone's voting here - try another station.", 2.5f);
                return;
            }
            // DontRequireReceiver lets stations without ExitTrainingMode be skipped without an
            // error.
            if (station != null) station.gameObject.SendMessage("ExitTrainingMode", SendMessageOptions.DontRequireReceiver);
            ToastController.Post("Someone's training here — try another station.", 2.5f);
        }

        // ------------------------------------------------------------------
        // The theatre seat and the polling kiosk.
        //
        // The scripts ask their own local policy - the seat asks SeatTakenByOther,
        // the kiosk asks HeldByOther - and this layer supplies those answers from what
        // the replicated bodies say, which keeps the scripts out of the networking layer.
        // ------------------------------------------------------------------

        bool roomsHooked;

        void HookRooms()
        {
            roomsHooked = true;
            TheaterSeating.SeatTakenByOther = SeatTakenByOther;
            PollingKioskStation.HeldByOther = kiosk => StationAccess.IsHeldByOther(kiosk);
            TheaterSeating.Seated += OnLocalSeated;
            TheaterSeating.Stood += OnLocalStood;
            PollingKioskStation.Opened += OnLocalKioskOpened;
            PollingKioskStation.ClosedByPlayer += OnLocalKioskClosed;

            // Claim whatever the local player already held before this body spawned.
            var seating = FindAnyObjectByType<TheaterSeating>();
            // State held before this body spawned is claimed here, because the events that would
            // claim it have already fired.
            if (seating != null && seating.IsSeated) OnLocalSeated(seating.SeatIndex);
            foreach (var kiosk in FindObjectsByType<PollingKioskStation>(FindObjectsInactive.Exclude))
                if (kiosk.IsOpen) OnLocalKioskOpened(kiosk);
        }

        /// <summary>
        /// Only other spawned bodies count, so the local player's own claim never blocks their own
        /// seat.
        /// </summary>
        static bool SeatTakenByOther(int index)
        {
            foreach (var link in all)
                if (link != null && link.IsSpawned && !link.IsOwner && link.TheaterSeat.Value == index)
                    return true;
            return false;
        }

        void OnLocalSeated(int index)
        {
            // The seat is replicated as a short, and -1 means no seat, so indexes outside 0 to
            // short.MaxValue are never claimed.
            if (index >= 0 && index <= short.MaxValue) ClaimSeatRpc((short)index);
        }

        void OnLocalStood() => ReleaseSeatRpc();

        void OnLocalKioskOpened(PollingKioskStation kiosk)
        {
            var key = StationAccess.KeyOf(kiosk.transform);
            if (key.Length < 120) ClaimStationRpc(new FixedString128Bytes(key));
        }

        void OnLocalKioskClosed(PollingKioskStation kiosk) => ReleaseStationRpc();

        /// <summary>
        /// Admit a boxer to a seat if they are close enough to it and no other body
        /// holds it; otherwise tell the owner the seat was denied.
        /// </summary>
        [Rpc(SendTo.Server)]
        void ClaimSeatRpc(short index)
        {
            var seating = FindAnyObjectByType<TheaterSeating>();
            bool allow = false;
            if (seating != null && seating.TryGetSeat(index, out var seat))
            {
                // Measured on the ground plane, from where this body was last replicated.
                var flat = seat.sitPoint - transform.position;
                // Height is dropped so a raised seat does not count against reach. A seat 0.5 m up
                // and 2 m across is 2 m away, which is within 3.
                flat.y = 0f;
                allow = flat.magnitude <= SeatReachMetres;
                // Every other body holding this index blocks the claim. This body is skipped, so
                // claiming the seat it already holds is allowed again.
                foreach (var other in all)
                    if (other != this && other.TheaterSeat.Value == index) allow = false;
            }

            if (!allow)
            {
                SeatDeniedRpc(index);
                return;
            }

            TheaterSeat.Value = index;
        }

        /// <summary>Give up this body's seat.</summary>
        [Rpc(SendTo.Server)]
        void ReleaseSeatRpc() => TheaterSeat.Value = -1;

        /// <summary>Put the local player out of a seat they were refused.</summary>
        [Rpc(SendTo.Owner)]
        void SeatDeniedRpc(short index)
        {
            var seating = FindAnyObjectByType<TheaterSeating>();
            // Stands up only if the player is still in the refused seat. A player who has since
            // moved elsewhere is left alone.
            if (seating != null && seating.SeatIndex == index) seating.StandUp();
            ToastController.Post("That seat's taken.", 2.5f);
        }

        // ------------------------------------------------------------------
        // Combat
        // ------------------------------------------------------------------

        /// <summary>
        /// The local player struck something, so relay the blow to the other clients.
        /// </summary>
        void OnLocalPunchLanded(UnityEngine.Component target, Vector3 point, Vector3 direction, float impulse)
        {
            if (target == null || !IsSpawned) return;
            var key = StationAccess.KeyOf(target.transform);
            if (key.Length < 120) PunchLandedRpc(new FixedString128Bytes(key), point, direction, impulse);
        }

        /// <summary>
        /// A punch, relayed to the room. Skipped on the boxer who threw it - their own
        /// client has already applied it locally, and relaying it back would apply it
        /// twice.
        /// </summary>
        [Rpc(SendTo.NotOwner)]
        void PunchLandedRpc(FixedString128Bytes key, Vector3 point, Vector3 direction, float impulse)
        {
            // A dedicated server draws nothing, so it has nothing to strike.
            if (IsServer && !IsClient) return;
            // Values that are NaN or infinite from the wire are dropped before they reach physics.
            if (!float.IsFinite(impulse) || !IsFinite(point) || !IsFinite(direction)) return;

            var target = StationAccess.Resolve(key.ToString());
            if (target == null) return;

            // A heavy bag swings through its own physics; other targets take the
            // punch directly. The impulse is clamped either way.
            if (target.TryGetComponent<HeavyBagPhysics>(out var bag))
            {
                // Impulse is held to 0 to 50, so 80 becomes 50 and a negative value becomes 0.
                RemoteBagSwing.Apply(bag, point, direction, Mathf.Clamp(impulse, 0f, 50f));
                return;
            }

            if (target.TryGetComponent<IPunchTarget>(out var punchable))
                punchable.ApplyPunch(point, direction, Mathf.Clamp(impulse, 0f, 50f));
        }

        static bool IsFinite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);

        public readonly NetworkVariable<AnimState> Anim = new(
            writePerm: NetworkVariableWritePermission.Owner);
        public readonly NetworkVariable<AnimParams> Params = new(
            writePerm: NetworkVariableWritePermission.Owner);

        /// <summary>
        /// Where a phase-locked clip has got to, sixteen bits across it; zero otherwise.
        /// </summary>
        public readonly NetworkVariable<ushort> ClipPhaseWire = new(
            writePerm: NetworkVariableWritePermission.Owner);

        static readonly int SpeedParam = Animator.StringToHash("Speed");
        static readonly int SpeedBagRateParam = Animator.StringToHash("SpeedBagRate");
        static readonly int JumpRopeRateParam = Animator.StringToHash("JumpRopeRate");
        static readonly int JumpRopingParam = Animator.StringToHash("IsJumpRoping");
        static readonly int SpeedBaggingParam = Animator.StringToHash("IsSpeedBagging");
        static readonly int PushingUpParam = Animator.StringToHash("IsPushingUp");

        int sampledHash;
        float sampledTime;
        string sentBoxerId;

        /// <summary>Sets the boxer id, if it is a plain identifier.</summary>
        [Rpc(SendTo.Server)]
        void SetBoxerRpc(FixedString32Bytes boxerId)
        {
            var text = boxerId.ToString();
            // Any id that is not 1 to 32 letters, digits or underscores leaves BoxerId unchanged.
            if (BoxerIdFormat.IsMatch(text)) BoxerId.Value = boxerId;
        }
    }
}
