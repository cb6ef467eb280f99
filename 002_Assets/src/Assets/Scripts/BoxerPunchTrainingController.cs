/*
 * Runs a heavy-bag training station. A trigger zone lets the player enter or leave training, and
 * while training it glides the player onto a stance mark beside the bag and keeps them there and
 * facing it. It decides which fist contacts count by merging two impact windows into one keyed
 * window that it pushes to the fist detectors: one is opened by punch animation states, the other
 * by timed animation events. CanAcceptPunchHit and RegisterPunchHit allow one counted hit per
 * animation state and per key, and each accepted impact is scored by a lazily built TrainingDrill.
 * The static ActiveController means only one station can be in training at a time, and Update
 * drives the clock, input, drill, alignment, window timers, delayed nudges and the reflex target
 * cue each frame.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;
using Eltedor.Multiplayer;

using Eltedor.UI;
using Eltedor.UI.Core;
using Eltedor.Training;

[RequireComponent(typeof(Collider))]
public sealed class BoxerPunchTrainingController : MonoBehaviour, IUiClaimant, ITrainingStation, IPunchImpactSink
{
    private const float FloatEpsilon = 1e-6f;
    private const float SqrDistanceEpsilon = 0.001f;
    private const float MinimumPlayerToBagDistance = 0.001f;
    private const float MinimumProbeHeight = 0.1f;
    private const float MinimumImpactWindowSeconds = 0.01f;
    /// <summary>
    /// Event window keys are this base plus a running counter, such as 10001 and 10002, so each
    /// event window gets a fresh key. These never equal the 0 or -1 that the single-argument
    /// SetPunchImpactWindow uses.
    /// </summary>
    private const int AnimationEventImpactWindowKeyBase = 10000;

    [SerializeField] private Transform player;
    [SerializeField] private BoxerMovement boxerMovement;
    [SerializeField] private Animator animator;
    [SerializeField] private HeavyBagPhysics heavyBag;
    [SerializeField] private Transform trainingAnchor;
    [SerializeField] private FistHitDetector[] fistHitDetectors;
    /// <summary>
    /// Added to the raycast ground height, together with any CharacterController skinWidth, when
    /// the mark is grounded.
    /// </summary>
    [SerializeField] private float groundSnapOffset;
    /// <summary>
    /// Length in seconds of the eased glide onto the mark after entering; once it runs out,
    /// UpdateAlignment switches to exponential tracking.
    /// </summary>
    [SerializeField] private float alignDuration = 0.22f;
    [Tooltip("Distance from the bag's centre to the boxer's mark. The measured band is 0.706 m "
        + "(guard clears the leather) to 0.933 m (the shortest punch, the lead uppercut, still "
        + "connects). Written from GymLayout.BagStanceDistance by "
        + "Tools/Eltedor/Gym/Apply Layout.")]
    [SerializeField] private float stanceDistance = 0.80f;
    [Tooltip("Walk the mark with the bag so the stance distance stays constant while it swings. "
        + "A struck bag travels up to 0.27 m, which is more margin than the whole stance band has "
        + "- standing still means half a combo cannot reach.")]
    [SerializeField] private bool trackBagSwing = true;
    /// <summary>
    /// Exponential follow rates; each frame closes 1 - exp(-k * dt) of the gap. At 11 and 60 fps
    /// (dt ≈ 0.0167) that is about 17% per frame.
    /// </summary>
    [SerializeField] private float bagTrackSharpness = 11f;
    [SerializeField] private float faceBagSharpness = 12f;
    /// <summary>
    /// The ground ray starts this far above the mark and travels this plus groundProbeDistance
    /// downward; both are floored at 0.1.
    /// </summary>
    [SerializeField] private float groundProbeHeight = 1.25f;
    [SerializeField] private float groundProbeDistance = 3f;
    /// <summary>
    /// Horizontal radius around the mark inside which entry is allowed even when the player is
    /// outside the trigger.
    /// </summary>
    [SerializeField] private float maxEnterDistanceFromTrainingSpot = 1.05f;
    [SerializeField] private float animationEventImpactWindowDuration = 0.08f;
    [SerializeField] private float animationEventReactiveNudgeDelay = 0.02f;
    [SerializeField] private float animationEventReactiveNudgeImpulse = 1.15f;
    /// <summary>
    /// Fraction of the bag collider's height, from bottom to top, at which the reactive nudge is
    /// applied.
    /// </summary>
    [SerializeField, Range(0.05f, 0.95f)] private float animationEventReactiveNudgeHeight = 0.58f;
    /// <summary>
    /// When true, the state window only counts as a fallback, and only if
    /// allowStateImpactWindowFallback is set.
    /// </summary>
    [SerializeField] private bool useAnimationEventImpactWindowsOnly = true;
    [Tooltip("When a punch clip carries no authored 'punch' event, fall back to the impact "
        + "windows on its PunchImpactWindowBehaviour. Without this a clip with no events is an "
        + "inert punch that can never land.")]
    [SerializeField] private bool allowStateImpactWindowFallback = true;
    [Tooltip("Name shown in the HUD interaction prompt for this station.")]
    [SerializeField] private string stationLabel = "Heavy Bag";
    [Header("Drill")]
    [Tooltip("Signage code on the HUD plate. Every bag used to report ST-01, hardcoded in "
        + "HudController, so four different stations were indistinguishable.")]
    [SerializeField] private string stationCode = "ST-01";
    [SerializeField] private ComboLibrary comboLibrary;
    [SerializeField] private DrillConfig drillConfig = DrillConfig.Default;
    [SerializeField] private DrillDifficulty defaultDifficulty;

    private bool playerInZone;
    private bool trainingActive;
    public bool TrainingActive => trainingActive;

    private int punchCount;
    public int PunchCount => punchCount;
    private bool stateImpactWindowActive;
    private bool receivedAnimationEventThisState;
    private float animationEventImpactWindowTimer;
    private float pendingReactiveNudgeTimer;
    private int animationEventCounter;
    /// <summary>
    /// In all the impact window keys below, -1 means no key.
    /// </summary>
    private int stateImpactWindowKey = -1;
    private int animationEventImpactWindowKey = -1;
    private int pendingReactiveNudgeImpactWindowKey = -1;
    private bool appliedImpactWindowActive;
    private int appliedImpactWindowKey = -1;
    /// <summary>
    /// Set to int.MinValue on Enter so that no real key matches it at the start of a session.
    /// </summary>
    private int lastCountedImpactWindowKey = -1;
    /// <summary>
    /// Limits counting to one hit per punch animation state; only BeginPunchAnimationState and
    /// EnterTrainingMode reset it.
    /// </summary>
    private bool punchLandedThisState;
    /// <summary>
    /// -1 until the first counted hit of a session.
    /// </summary>
    private float lastPunchTime = -1f;

    /// <summary>
    /// Built once by EnsureDrill and kept across sessions; only the relay is wired and unwired each
    /// time training is entered or left.
    /// </summary>
    private TrainingDrill drill;
    private TrainingDrillRelay relay;
    private ThrownPunchTracker thrown;
    private ReflexCaller reflex;
    private TargetVocabulary targets;

    private float trainingStartedTime;
    private float alignTimer;
    private Vector3 alignStartPosition;
    private Quaternion alignStartRotation;
    private Vector3 preTrainingPosition;
    private Quaternion preTrainingRotation;
    private Vector3 alignTargetPosition;
    private Quaternion alignTargetRotation;
    private CharacterController playerCharacterController;
    /// <summary>
    /// Static, so every station shares it; it is reused while its object stays active.
    /// </summary>
    private static BoxerMovement cachedBoxerMovement;

    /// <summary>
    /// Stored in the player's local space, which is the space BagTargetZones.NearestTo is given;
    /// the zone is -1 until a hit is recorded.
    /// </summary>
    public Vector3 LastLandedLocal { get; private set; }
    public int LastLandedZone { get; private set; } = -1;

    public bool PlayerInZone => playerInZone;

    /// <summary>
    /// Unit horizontal direction from the bag to the mark, fixed at Enter, so the mark can follow
    /// the swinging bag.
    /// </summary>
    private Vector3 markSideFromBag = Vector3.back;

    private HeavyBagTargetDisplay targetDisplay;

    /// <summary>
    /// Stored by SubmitLandedPunch before any branching, so SubmitTargetHit can read it.
    /// </summary>
    private float lastAcceptedPower01;

    /// <summary>
    /// Blank or whitespace labels and codes fall back to the defaults, so the HUD never shows an
    /// empty plate.
    /// </summary>
    public string StationLabel => string.IsNullOrWhiteSpace(stationLabel) ? "Heavy Bag" : stationLabel;
    public string StationId => "heavy-bag";
    public string StationCode => string.IsNullOrWhiteSpace(stationCode) ? "ST-01" : stationCode;
    public TrainingDrill Drill => drill;
    public Transform StationTransform => transform;

    /// <summary>
    /// Zero whenever training is inactive.
    /// </summary>
    public float TrainingElapsed => trainingActive ? Time.time - trainingStartedTime : 0f;
    public float LastPunchTime => lastPunchTime;
    public HeavyBagPhysics ActiveHeavyBag => heavyBag;
    /// <summary>
    /// Set only in EnterTrainingMode; while it points at another station, this one refuses entry.
    /// </summary>
    public static BoxerPunchTrainingController ActiveController { get; private set; }

    // A training station owns its target directly: the bag the player punches in Enter
    // is the drill's opponent.
    public IPunchTarget ExpectedTarget => heavyBag;
    public Vector3 GetPlayerToTargetDirection() => GetPlayerToBagDirection();

    public TrainingHudSnapshot Snapshot
    {
        get
        {
            // Without a drill, the snapshot uses default totals, Freestyle mode, the Work phase,
            // zero rounds and full stamina.
            var totals = drill == null ? default : drill.Session.Totals;
            int bestScore = 0;
            // The best score is looked up by station id, combo id and difficulty, and stays 0 when
            // no combo is selected or no record exists.
            if (drill != null && drill.SelectedCombo != null
                && TrainingRecords.Bests.TryGet(StationId, drill.SelectedCombo.id, drill.Difficulty, out var bestRecord))
            {
                bestScore = bestRecord.bestScore;
            }

            return new TrainingHudSnapshot(
                trainingActive, StationLabel, StationCode, StationId,
                drill != null ? drill.Mode : DrillMode.Freestyle,
                drill != null ? drill.Round.Phase : RoundPhase.Work,
                drill != null ? drill.Round.RoundIndex : 0,
                drill != null ? drill.Round.Settings.rounds : 0,
                drill != null ? drill.Round.PhaseRemaining : 0f,
                TrainingElapsed,
                totals.Score,
                totals.Streak,
                totals.BestStreak,
                punchCount,
                totals.Accuracy01,
                drill != null ? drill.Stamina.Current01 : 1f,
                totals.PeakPower,
                totals.AveragePower,
                totals.PerMinute,
                lastPunchTime,
                drill != null && drill.SelectedCombo != null ? drill.SelectedCombo.displayName : "",
                bestScore);
        }
    }

    /// <summary>
    /// Scores one accepted contact. It works out power from the impulse, records the hit zone, then
    /// sends the hit to the reflex target path, to free contact when no button press is pending, or
    /// to the call for the punch kind that was pressed.
    /// </summary>
    private void SubmitLandedPunch(Vector3 hitPoint, float impulse)
    {
        if (drill == null)
        {
            return;
        }

        // Recorded before the reflex gate below, which returns early.
        lastAcceptedPower01 = heavyBag != null
            ? heavyBag.Power01ForImpulse(impulse)
            : Mathf.Clamp01(impulse / 9f);

        if (player != null)
        {
            LastLandedLocal = player.InverseTransformPoint(hitPoint);
            LastLandedZone = BagTargetZones.NearestTo(LastLandedLocal.x, LastLandedLocal.y);
        }

        var kind = PunchType.Jab;
        var pressedAt = 0.3f;
        // The pending press is consumed before the reflex branch, so a reflex hit also clears it.
        bool thrownWindow = thrown != null && thrown.TryConsume(Time.time, out kind, out pressedAt);

        if (drill.IsReflexRound)
        {
            SubmitTargetHit(hitPoint);
            return;
        }

        if (!thrownWindow)
        {
            drill.SubmitFreeContact(lastAcceptedPower01);
            return;
        }

        var call = PunchVocabulary.For(kind, StationId);
        drill.Submit(call, TrainingClock.Now, lastAcceptedPower01);
    }

    /// <summary>
    /// Scores a reflex-round hit against the zone already found by SubmitLandedPunch; it falls back
    /// to free contact when the player, the targets or the zone are missing.
    /// </summary>
    private void SubmitTargetHit(Vector3 hitPoint)
    {
        if (player == null || targets == null)
        {
            drill.SubmitFreeContact(lastAcceptedPower01);
            return;
        }

        var local = LastLandedLocal;
        int hit = LastLandedZone;
        if (hit < 0)
        {
            drill.SubmitFreeContact(lastAcceptedPower01);
            return;
        }

        var target = targets.Get(hit);
        float precision = BagTargetZones.Precision01(hit, local.x, local.y, 0.16f);

        // Landing the right place is half the call.
        float power01 = Mathf.Clamp01(lastAcceptedPower01 * 0.5f + precision * 0.5f);

        drill.Submit(target, TrainingClock.Now, power01);
    }

    /// <summary>
    /// Submits a pressed punch kind that never lands, so it is scored on the button press alone, at
    /// a fixed power of 0.35.
    /// </summary>
    private void SubmitDefensiveMove(PunchType type)
    {
        if (drill == null)
        {
            return;
        }

        drill.Submit(PunchVocabulary.For(type, StationId), TrainingClock.Now, 0.35f);
    }

    /// <summary>
    /// Builds the drill and its helpers on first use. The reflex caller shares the target
    /// vocabulary, and BeatJudged is subscribed here once because the drill lives as long as this
    /// component.
    /// </summary>
    private void EnsureDrill()
    {
        if (drill != null)
        {
            return;
        }

        drill = new TrainingDrill(new PunchVocabulary(StationId), comboLibrary, drillConfig);
        drill.Difficulty = defaultDifficulty;

        targets = new TargetVocabulary(StationId);
        reflex = new ReflexCaller(targets, drillConfig.scoring, 0);
        drill.UseReflexCaller(reflex);
        drill.BeatJudged += OnDrillBeatJudged;

        relay = new TrainingDrillRelay(this, drill);
        thrown = new ThrownPunchTracker(0.6f);
    }

    /// <summary>
    /// Updates the reflex cue with the result. Stray beats are ignored; Perfect and Good count as
    /// correct, and every other grade as wrong.
    /// </summary>
    private void OnDrillBeatJudged(BeatJudgement judgement)
    {
        if (targetDisplay == null || drill == null || !drill.IsReflexRound)
        {
            return;
        }

        if (judgement.Grade == BeatGrade.Stray)
        {
            return;
        }

        bool correct = judgement.Grade == BeatGrade.Perfect || judgement.Grade == BeatGrade.Good;
        targetDisplay.Answered(correct);
    }

    /// <summary>
    /// Each frame, shows the lit reflex zone on the bag with its progress, or hides the cue when no
    /// reflex round is running.
    /// </summary>
    private void UpdateReflexTarget()
    {
        if (targetDisplay == null || reflex == null)
        {
            return;
        }

        if (!trainingActive || drill == null || !drill.IsReflexRound || !reflex.Running)
        {
            // Hides only when a zone is shown, which avoids calling Hide every frame.
            if (targetDisplay.Zone >= 0)
            {
                targetDisplay.Hide();
            }

            return;
        }

        int zone = reflex.LitZone;
        if (zone < 0)
        {
            return;
        }

        if (!TryResolveZoneSurface(zone, out var front, out var faceOutward))
        {
            return;
        }

        targetDisplay.Show(zone, front, faceOutward);
        targetDisplay.SetProgress(reflex.LitProgress01(TrainingClock.Now));
    }

    /// <summary>
    /// Finds a point on the bag surface for a zone, on the side facing the player. It cuts the
    /// bag's axis with a horizontal plane at the player's feet plus the zone height. For example,
    /// with the bag origin at y 2 and a straight up axis, player y 0 and zone height 1.2, the plane
    /// centre lies 0.8 below the origin. It returns false without a bag or player, or when the
    /// player stands on the axis.
    /// </summary>
    private bool TryResolveZoneSurface(int zone, out Vector3 point, out Vector3 normal)
    {
        point = Vector3.zero;
        normal = Vector3.forward;

        if (heavyBag == null || player == null)
        {
            return false;
        }

        var shape = BagTargetZones.Get(zone);
        var bag = heavyBag.transform;

        float planeY = player.position.y + shape.Height;
        var up = bag.up;
        // A nearly horizontal bag axis would mean dividing by a tiny up.y below, so world up is
        // used instead.
        if (Mathf.Abs(up.y) < 0.15f)
        {
            up = Vector3.up;
        }

        var planeCenter = bag.position + up * ((planeY - bag.position.y) / up.y);

        var towards = player.position - planeCenter;
        towards.y = 0f;
        if (towards.sqrMagnitude < 1e-6f)
        {
            return false;
        }

        towards.Normalize();

        // The fist comes in, so the target sits on the face pointing AT the player.
        float radius = BagRadius();
        float lateral = BagTargetZones.CueLateral(shape.Lateral, radius);
        // Keeps the offset on the circle of the bag's radius: radius 0.25 with lateral 0.15 gives
        // forward 0.2. The floor gives 0.01 when lateral reaches the radius.
        float forward = Mathf.Sqrt(Mathf.Max(0.0001f, radius * radius - lateral * lateral));
        var outward = player.right * lateral + towards * forward;

        point = planeCenter + outward;
        normal = outward.normalized;
        return true;
    }

    /// <summary>
    /// Capsule radius times the larger horizontal scale, at least 0.05; for example 0.5 × 0.6 gives
    /// 0.3. Without a capsule collider it returns 0.25.
    /// </summary>
    private float BagRadius()
    {
        if (heavyBag != null)
        {
            var collider = heavyBag.GetComponent<CapsuleCollider>();
            if (collider != null)
            {
                float sx = Mathf.Max(
                    Mathf.Abs(heavyBag.transform.lossyScale.x),
                    Mathf.Abs(heavyBag.transform.lossyScale.z));
                return Mathf.Max(0.05f, collider.radius * sx);
            }
        }

        return 0.25f;
    }

    private void Awake()
    {
        // The collider must be a trigger so that OnTriggerEnter and OnTriggerExit set
        // playerInZone.
        GetComponent<Collider>().isTrigger = true;
        ResolveReferences();

        if (heavyBag != null)
        {
            // The bag stays non-interactive until a session starts.
            heavyBag.SetInteractionEnabled(false, true);
        }

        SetPunchImpactWindow(false);
    }

    private void Update()
    {
        // The clock advances first so that the drill tick, the scoring and the reflex cue all read
        // this frame's time.
        TrainingClock.Advance();

        if (trainingActive && thrown != null)
        {
            var pressed = thrown.Poll(Time.time);
            // Non-landing presses are scored when pressed, because they never produce a fist
            // contact to score later.
            if (pressed.HasValue && !PunchDefinitions.DoesLand(pressed.Value))
            {
                SubmitDefensiveMove(pressed.Value);
            }
        }

        if (trainingActive && drill != null)
        {
            drill.Tick(TrainingClock.Now, TrainingClock.Delta);
        }

        if (trainingActive && drill != null)
        {
            if (TrainingInput.DrillTogglePressed())
            {
                if (drill.Mode == DrillMode.Rounds)
                {
                    drill.StopRounds(TrainingClock.Now);
                }
                else
                {
                    drill.StartRounds(TrainingClock.Now);
                }
            }

            int cycle = TrainingInput.DrillCyclePressed();
            // Switching combos is ignored while rounds are running.
            if (cycle != 0 && drill.Mode != DrillMode.Rounds)
            {
                drill.CycleCombo(cycle);
            }
        }

        // One interact press either enters, when idle and in the zone, or leaves an active
        // session.
        if (TrainingInput.InteractPressed())
        {
            if (!trainingActive && playerInZone)
            {
                EnterTrainingMode();
            }
            else if (trainingActive)
            {
                ExitTrainingMode();
            }
        }

        // These run every frame, even when training is inactive; each one returns early when it
        // has nothing to do.
        UpdateAlignment();
        UpdateAnimationEventImpactWindow();
        UpdateReactiveNudge();
        UpdateReflexTarget();
    }

    private void OnTriggerEnter(Collider other)
    {
        if (IsPlayerCollider(other))
        {
            playerInZone = true;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (IsPlayerCollider(other))
        {
            playerInZone = false;
        }
    }

    /// <summary>
    /// A collider counts as the player if it sits under the player transform or under any
    /// BoxerMovement.
    /// </summary>
    private bool IsPlayerCollider(Collider other)
    {
        if (other == null)
        {
            return false;
        }

        if (player != null && other.transform.IsChildOf(player))
        {
            return true;
        }

        return other.GetComponentInParent<BoxerMovement>() != null;
    }

    /// <summary>
    /// Starts a session. It stops if StationAccess blocks entry, the player or bag cannot be found,
    /// the player is too far away, or another station is active. It then records the pose to
    /// restore later, registers for impacts, resets the counters and starts the drill and UI claim
    /// before setting up the glide.
    /// </summary>
    public void EnterTrainingMode()
    {
        if (StationAccess.BlockEntry(this))
        {
            return;
        }

        ResolveReferences();

        if (player == null || heavyBag == null || !IsPlayerCloseEnoughToTrainingSpot())
        {
            return;
        }

        if (ActiveController != null && ActiveController != this)
        {
            return;
        }

        trainingActive = true;
        trainingStartedTime = Time.time;
        ActiveController = this;
        heavyBag.SetInteractionEnabled(true, true);
        // Must be stored before ResolveGroundedTrainingPosition below, which falls back to this
        // height when no ground is hit.
        preTrainingPosition = player.position;
        preTrainingRotation = player.rotation;
        PunchImpactRouter.Register(this);

        EnsureDrill();
        relay.Wire();
        thrown.Clear();
        punchCount = 0;
        lastPunchTime = -1f;
        punchLandedThisState = false;
        lastCountedImpactWindowKey = int.MinValue;
        drill.Enter(TrainingClock.Now);
        TrainingEvents.RaiseStationEntered(this);
        ClaimTraining(true);

        alignTimer = alignDuration;
        alignStartPosition = player.position;
        alignStartRotation = player.rotation;

        var mark = trainingAnchor != null ? trainingAnchor.position : GetDefaultTrainingPosition();
        var fromBag = Vector3.ProjectOnPlane(mark - heavyBag.transform.position, Vector3.up);
        // If the mark sits on the bag's axis, there is no direction, so the station's back
        // direction is used.
        markSideFromBag = fromBag.sqrMagnitude > 0.0001f ? fromBag.normalized : -transform.forward;
        alignTargetPosition = ResolveGroundedTrainingPosition(mark);
        alignTargetRotation = Quaternion.LookRotation(GetDirectionToBag(alignTargetPosition), Vector3.up);
    }

    /// <summary>
    /// Ends a session: it closes the window, disables the bag, restores the stored pose,
    /// unregisters, ends the drill and flushes records, and releases the claim last.
    /// </summary>
    public void ExitTrainingMode()
    {
        if (!trainingActive)
        {
            return;
        }

        trainingActive = false;
        if (ActiveController == this)
        {
            ActiveController = null;
        }

        alignTimer = 0f;
        SetPunchImpactWindow(false);

        if (heavyBag != null)
        {
            heavyBag.SetInteractionEnabled(false, true);
        }

        if (player != null)
        {
            // Goes through CharacterController.Move when the controller is enabled, so collisions
            // can stop the return short.
            MovePlayerRootTo(preTrainingPosition);
            player.rotation = preTrainingRotation;
        }

        PunchImpactRouter.Unregister(this);

        if (drill != null)
        {
            drill.Exit(TrainingClock.Now);
            TrainingEvents.RaiseStationExited(this);
            relay.Unwire();
            TrainingRecords.Flush();
        }

        ClaimTraining(false);
    }


    public void SetPunchImpactWindow(bool active)
    {
        // The single-argument form uses key 0 while open and -1 while closed.
        SetPunchImpactWindow(active, active ? 0 : -1);
    }

    public void SetPunchImpactWindow(bool active, int impactWindowKey)
    {
        stateImpactWindowActive = active;
        stateImpactWindowKey = active ? impactWindowKey : -1;
        ApplyPunchImpactWindow();
    }

    /// <summary>
    /// Called at the start of each punch state. It allows one new counted hit and clears any event
    /// window and pending nudge left over from the last state.
    /// </summary>
    public void BeginPunchAnimationState()
    {
        stateImpactWindowActive = false;
        stateImpactWindowKey = -1;
        punchLandedThisState = false;
        receivedAnimationEventThisState = false;
        animationEventImpactWindowTimer = 0f;
        animationEventImpactWindowKey = -1;
        CancelReactiveNudge();
        ApplyPunchImpactWindow();
    }

    /// <summary>
    /// Unlike Begin, this keeps punchLandedThisState, so a state that already landed stays spent.
    /// </summary>
    public void EndPunchAnimationState()
    {
        stateImpactWindowActive = false;
        stateImpactWindowKey = -1;
        receivedAnimationEventThisState = false;
        animationEventImpactWindowTimer = 0f;
        animationEventImpactWindowKey = -1;
        CancelReactiveNudge();
        ApplyPunchImpactWindow();
    }

    /// <summary>
    /// Opens a fresh event window, with a counter of 3 giving key 10003, for at least 0.01 s. It
    /// schedules a nudge with the same key. Setting receivedAnimationEventThisState shuts off the
    /// state window fallback for the rest of the state.
    /// </summary>
    public void NotifyPunchAnimationEvent()
    {
        if (!trainingActive)
        {
            return;
        }

        animationEventCounter++;
        receivedAnimationEventThisState = true;
        animationEventImpactWindowKey = AnimationEventImpactWindowKeyBase + animationEventCounter;
        animationEventImpactWindowTimer = Mathf.Max(animationEventImpactWindowDuration, MinimumImpactWindowSeconds);
        pendingReactiveNudgeImpactWindowKey = animationEventImpactWindowKey;
        pendingReactiveNudgeTimer = Mathf.Max(0f, animationEventReactiveNudgeDelay);
        ApplyPunchImpactWindow();
    }

    private void UpdateAnimationEventImpactWindow()
    {
        // Written as a negated comparison so a NaN timer also returns early.
        if (!(animationEventImpactWindowTimer > 0f))
        {
            return;
        }

        animationEventImpactWindowTimer -= Time.deltaTime;
        if (animationEventImpactWindowTimer <= 0f)
        {
            animationEventImpactWindowKey = -1;
        }

        // Called every frame while the timer runs; ApplyPunchImpactWindow returns at once when
        // nothing changed.
        ApplyPunchImpactWindow();
    }

    // A beat after an animation event opens the window, the bag gets a nudge through the same
    // claim keys as a real fist contact; a counted fist hit cancels it.
    private void UpdateReactiveNudge()
    {
        if (pendingReactiveNudgeImpactWindowKey < 0)
        {
            return;
        }

        pendingReactiveNudgeTimer -= Time.deltaTime;
        if (pendingReactiveNudgeTimer > 0f)
        {
            return;
        }

        // Captured before CancelReactiveNudge, which resets the field.
        int impactWindowKey = pendingReactiveNudgeImpactWindowKey;
        CancelReactiveNudge();

        // Dropped if a fist already counted in this state or under this key.
        if (!trainingActive || heavyBag == null || !CanAcceptPunchHit(impactWindowKey))
        {
            return;
        }

        var playerToBag = GetPlayerToBagDirection();
        if (playerToBag.sqrMagnitude < MinimumPlayerToBagDistance)
        {
            return;
        }

        var direction = playerToBag.normalized;
        var contactPoint = GetReactiveNudgePoint(direction);
        float impulse = Mathf.Max(0f, animationEventReactiveNudgeImpulse);
        // If the bag rejects the push, nothing is counted.
        if (impulse <= 0f || !heavyBag.ApplyPunch(contactPoint, direction, impulse))
        {
            return;
        }

        // Counts and scores the nudge the same way a fist contact would be.
        RegisterPunchHit(impactWindowKey);
        NotifyAcceptedPunchImpact(contactPoint, direction, impulse);
    }

    private void CancelReactiveNudge()
    {
        pendingReactiveNudgeImpactWindowKey = -1;
        pendingReactiveNudgeTimer = 0f;
    }

    /// <summary>
    /// Aims at the near face of the bag. It steps back from the bounds centre toward the player by
    /// 85% of the x-extent, at least 0.03. For example, with bounds from y 0.5 to 2.5 and height
    /// 0.58, the point sits at y 1.66.
    /// </summary>
    private Vector3 GetReactiveNudgePoint(Vector3 playerToBagDirection)
    {
        var hitCollider = heavyBag != null
            ? heavyBag.GetComponent<Collider>()
            : null;

        // Without a collider, the nudge lands at the bag origin.
        if (hitCollider == null)
        {
            return heavyBag.transform.position;
        }

        var bounds = hitCollider.bounds;
        float height = Mathf.Clamp01(animationEventReactiveNudgeHeight);
        var point = bounds.center - playerToBagDirection * Mathf.Max(0.03f, bounds.extents.x * 0.85f);
        point.y = Mathf.Lerp(bounds.min.y, bounds.max.y, height);
        return point;
    }

    /// <summary>
    /// Merges the two windows and pushes the result to every detector. With
    /// useAnimationEventImpactWindowsOnly and the fallback both set, the state window counts only
    /// while no event window is open and no event has fired in this state. With only-events off, it
    /// counts whenever it is open. The event key takes priority.
    /// </summary>
    private void ApplyPunchImpactWindow()
    {
        bool eventWindowActive = animationEventImpactWindowTimer > 0f;
        bool stateWindowActive = stateImpactWindowActive
            && (!useAnimationEventImpactWindowsOnly
                || (allowStateImpactWindowFallback && !eventWindowActive && !receivedAnimationEventThisState));
        bool shouldApply = trainingActive && (eventWindowActive || stateWindowActive);
        int impactWindowKey = eventWindowActive ? animationEventImpactWindowKey : stateImpactWindowKey;

        // The push only happens on a change, so detectors are not reset every frame.
        if (appliedImpactWindowActive == shouldApply && appliedImpactWindowKey == impactWindowKey)
        {
            return;
        }

        appliedImpactWindowActive = shouldApply;
        appliedImpactWindowKey = shouldApply ? impactWindowKey : -1;

        if (fistHitDetectors == null)
        {
            return;
        }

        for (int i = 0; i < fistHitDetectors.Length; i++)
        {
            if (fistHitDetectors[i] != null)
            {
                fistHitDetectors[i].SetImpactWindow(shouldApply, appliedImpactWindowKey);
            }
        }
    }

    public UiClaimPriority Priority => UiClaimPriority.TrainingMode;
    public bool BlocksGameplay => false;
    /// <summary>
    /// Esc or back leaves training and reports it handled; it returns false when there is no
    /// session.
    /// </summary>
    public bool HandleCancel()
    {
        if (!trainingActive)
        {
            return false;
        }

        ExitTrainingMode();
        return true;
    }

    /// <summary>
    /// Without a UIStateService, movement is turned on or off directly; otherwise the claim is
    /// pushed or removed and movement suppression follows it.
    /// </summary>
    private void ClaimTraining(bool active)
    {
        var stateService = UIStateService.Instance;
        if (stateService == null)
        {
            if (boxerMovement != null)
            {
                boxerMovement.SetMovementEnabled(!active);
            }

            return;
        }

        if (active)
        {
            stateService.PushClaim(this);
        }
        else
        {
            stateService.RemoveClaim(this);
        }

        stateService.SetMovementSuppressed(this, active);
    }

    /// <summary>
    /// An active session is torn down by ExitTrainingMode; otherwise the claim, the static slot,
    /// the router entry and the window are still released.
    /// </summary>
    private void OnDisable()
    {
        if (trainingActive)
        {
            ExitTrainingMode();
            return;
        }

        ClaimTraining(false);
        if (ActiveController == this)
        {
            ActiveController = null;
        }

        PunchImpactRouter.Unregister(this);
        SetPunchImpactWindow(false);
    }

    /// <summary>
    /// Scales punch power by the drill's stamina, or by 1 when there is no drill.
    /// </summary>
    public float PunchPowerScale => drill == null ? 1f : drill.Stamina.PowerScale;

    // IPunchImpactSink.
    public bool CanAcceptPunchHit(int impactWindowKey)
    {
        // Both fists share this flag, so after one counts, any later contact in the same state is
        // refused.
        if (punchLandedThisState)
        {
            return false;
        }

        // Negative keys skip the per-key check but not the per-state one.
        return impactWindowKey < 0 || impactWindowKey != lastCountedImpactWindowKey;
    }

    /// <summary>
    /// Counts one hit and marks the state and the key as spent.
    /// </summary>
    public bool RegisterPunchHit(int impactWindowKey)
    {
        if (!CanAcceptPunchHit(impactWindowKey))
        {
            return false;
        }

        punchCount++;
        punchLandedThisState = true;
        lastCountedImpactWindowKey = impactWindowKey;
        lastPunchTime = Time.time;

        // A real hit under the nudge's key cancels that nudge, so the punch is not counted twice.
        if (pendingReactiveNudgeImpactWindowKey == impactWindowKey)
        {
            CancelReactiveNudge();
        }

        return true;
    }

    /// <summary>
    /// Scores the punch first, then shakes the camera if the main camera has a PlayerCameraFollow.
    /// </summary>
    public void NotifyAcceptedPunchImpact(Vector3 hitPoint, Vector3 direction, float impulse)
    {
        SubmitLandedPunch(hitPoint, impulse);

        var camera = Camera.main;
        if (camera == null || !camera.TryGetComponent(out PlayerCameraFollow cameraFollow))
        {
            return;
        }

        cameraFollow.NotifyHeavyBagPunchImpact(hitPoint, direction, impulse);
    }

    public Vector3 GetPlayerToBagDirection()
    {
        if (player == null || heavyBag == null)
        {
            // Falls back to world forward when the player or bag is missing.
            return Vector3.forward;
        }

        return GetDirectionToBag(player.position);
    }

    /// <summary>
    /// First an eased glide toward the moving mark, then exponential tracking of position and
    /// facing.
    /// </summary>
    private void UpdateAlignment()
    {
        if (!trainingActive || player == null)
        {
            return;
        }

        var trackedTarget = TrackedMarkPosition();

        if (alignTimer <= 0f)
        {
            // The height is copied straight from the target so that only the horizontal follow is
            // smoothed.
            Vector3 tracked = Vector3.Lerp(
                player.position,
                trackedTarget,
                1f - Mathf.Exp(-bagTrackSharpness * Time.deltaTime));
            tracked.y = trackedTarget.y;
            MovePlayerRootTo(tracked);

            var trackedTargetRotation = Quaternion.LookRotation(
                GetDirectionToBag(player.position),
                Vector3.up);
            player.rotation = Quaternion.Slerp(
                player.rotation, trackedTargetRotation,
                1f - Mathf.Exp(-faceBagSharpness * Time.deltaTime));
            return;
        }

        // For example, duration 0.22 and timer 0.11 give 0.5, and SmoothStep keeps it at 0.5. The
        // timer is decreased afterwards, so the first frame uses progress 0.
        float progress = 1f - (alignTimer / Mathf.Max(alignDuration, 0.001f));
        progress = Mathf.SmoothStep(0f, 1f, progress);
        MovePlayerRootTo(Vector3.Lerp(alignStartPosition, trackedTarget, progress));

        player.rotation = Quaternion.Slerp(alignStartRotation, alignTargetRotation, progress);
        alignTimer -= Time.deltaTime;
    }

    private void MovePlayerRootTo(Vector3 targetPosition)
    {
        if (player == null)
        {
            return;
        }

        var delta = targetPosition - player.position;
        // Skips moves under about 1 mm.
        if (delta.sqrMagnitude < FloatEpsilon)
        {
            return;
        }

        var characterController = GetPlayerCharacterController();
        if (characterController != null && characterController.enabled)
        {
            characterController.Move(delta);
            return;
        }

        player.position += delta;
    }

    /// <summary>
    /// Recomputes the mark around the bag's current position and grounds it every frame, which is
    /// one raycast per frame. With tracking off, the fixed target from Enter is used.
    /// </summary>
    private Vector3 TrackedMarkPosition()
    {
        if (!trackBagSwing || heavyBag == null)
        {
            return alignTargetPosition;
        }

        var tracked = heavyBag.transform.position + markSideFromBag * stanceDistance;
        return ResolveGroundedTrainingPosition(tracked);
    }

    private Vector3 GetDefaultTrainingPosition()
    {
        // Needs heavyBag; every caller checks it first. The mark lies on the line from the bag
        // toward the player: with a stance of 0.8, a player 3 m away gets a mark 0.8 m from the
        // bag in the same direction.
        var bagPosition = heavyBag.transform.position;
        var away = player != null
            ? Vector3.ProjectOnPlane(player.position - bagPosition, Vector3.up)
            : Vector3.back;

        // Within about 3 cm horizontally, the direction is unreliable, so the back direction is
        // used.
        if (away.sqrMagnitude < SqrDistanceEpsilon)
        {
            away = Vector3.back;
        }

        return bagPosition + away.normalized * stanceDistance;
    }

    private Vector3 ResolveGroundedTrainingPosition(Vector3 position)
    {
        position.y = preTrainingPosition.y;

        if (TryGetGroundHeight(position, out float groundHeight))
        {
            position.y = groundHeight + GetRootGroundOffset();
        }

        return position;
    }

    private bool IsPlayerCloseEnoughToTrainingSpot()
    {
        if (player == null || heavyBag == null)
        {
            return false;
        }

        // Being inside the trigger is enough; otherwise the player must be within the radius,
        // which is floored at 0.05.
        if (playerInZone)
        {
            return true;
        }

        var spot = trainingAnchor != null ? trainingAnchor.position : GetDefaultTrainingPosition();
        var flatDelta = Vector3.ProjectOnPlane(player.position - spot, Vector3.up);
        float maxDistance = Mathf.Max(0.05f, maxEnterDistanceFromTrainingSpot);
        return flatDelta.sqrMagnitude <= maxDistance * maxDistance;
    }

    private float GetRootGroundOffset()
    {
        float offset = groundSnapOffset;

        if (player != null && player.TryGetComponent(out CharacterController characterController))
        {
            offset += Mathf.Max(0f, characterController.skinWidth);
        }

        return offset;
    }

    private bool TryGetGroundHeight(Vector3 position, out float groundHeight)
    {
        float probeHeight = Mathf.Max(MinimumProbeHeight, groundProbeHeight);
        float probeDistance = Mathf.Max(MinimumProbeHeight, groundProbeDistance);
        // With the point at y 0, height 1.25 and distance 3, the ray starts at 1.25 and reaches
        // down to -3. Trigger colliders are ignored.
        var origin = new Vector3(position.x, position.y + probeHeight, position.z);
        if (Physics.Raycast(
            origin,
            Vector3.down,
            out RaycastHit hit,
            probeHeight + probeDistance,
            RemotePlayerLayer.World,
            QueryTriggerInteraction.Ignore))
        {
            groundHeight = hit.point.y;
            return true;
        }

        groundHeight = position.y;
        return false;
    }

    private Vector3 GetDirectionToBag(Vector3 fromPosition)
    {
        // Needs heavyBag; it returns forward when the two positions are within about 3 cm
        // horizontally.
        var direction = Vector3.ProjectOnPlane(heavyBag.transform.position - fromPosition, Vector3.up);
        if (direction.sqrMagnitude <= SqrDistanceEpsilon)
        {
            return Vector3.forward;
        }

        return direction.normalized;
    }

    /// <summary>
    /// Repairs the references: a missing or inactive player or bag is replaced by a scene search,
    /// the cached components are refilled, and the detectors and cue are resolved last because they
    /// depend on the player and bag.
    /// </summary>
    private void ResolveReferences()
    {
        if (player == null || !player.gameObject.activeInHierarchy)
        {
            var activeBoxerMovement = FindActiveBoxerMovement();
            if (activeBoxerMovement != null)
            {
                boxerMovement = activeBoxerMovement;
                player = activeBoxerMovement.transform;
            }
        }

        if (boxerMovement == null && player != null)
        {
            boxerMovement = player.GetComponent<BoxerMovement>();
        }

        if (player != null && playerCharacterController == null)
        {
            playerCharacterController = player.GetComponent<CharacterController>();
        }

        if (animator == null && player != null)
        {
            animator = player.GetComponent<Animator>();
        }

        if (heavyBag == null || !heavyBag.gameObject.activeInHierarchy)
        {
            heavyBag = FindNearestHeavyBag();
        }

        ResolveFistHitDetectors();
        ResolveTargetDisplay();
    }

    private void ResolveTargetDisplay()
    {
        if (heavyBag == null)
        {
            targetDisplay = null;
            return;
        }

        // Kept when it already belongs to the current bag; otherwise it is refetched after the bag
        // changes.
        if (targetDisplay != null && targetDisplay.gameObject == heavyBag.gameObject)
        {
            return;
        }

        targetDisplay = heavyBag.GetComponent<HeavyBagTargetDisplay>();

        // Only added at play time, so nothing is written into the scene.
        if (targetDisplay == null && Application.isPlaying)
        {
            targetDisplay = heavyBag.gameObject.AddComponent<HeavyBagTargetDisplay>();
        }
    }

    private void ResolveFistHitDetectors()
    {
        if (player == null)
        {
            return;
        }

        // Any non-null serialized detector keeps the array as it is. Otherwise detectors under the
        // player are collected, including inactive ones, and an empty result leaves the array
        // unchanged.
        if (fistHitDetectors != null)
        {
            for (int i = 0; i < fistHitDetectors.Length; i++)
            {
                if (fistHitDetectors[i] != null)
                {
                    return;
                }
            }
        }

        var detectors = player.GetComponentsInChildren<FistHitDetector>(true);
        if (detectors.Length > 0)
        {
            fistHitDetectors = detectors;
        }
    }

    /// <summary>
    /// Returns the cached movement while its object is active; otherwise it takes the first active
    /// one found and caches it.
    /// </summary>
    private static BoxerMovement FindActiveBoxerMovement()
    {
        if (cachedBoxerMovement != null && cachedBoxerMovement.gameObject.activeInHierarchy)
        {
            return cachedBoxerMovement;
        }

        var movements = FindObjectsByType<BoxerMovement>(FindObjectsInactive.Exclude);
        foreach (var movement in movements)
        {
            if (movement == null || !movement.gameObject.activeInHierarchy)
            {
                continue;
            }

            cachedBoxerMovement = movement;
            return movement;
        }

        return null;
    }

    private HeavyBagPhysics FindNearestHeavyBag()
    {
        HeavyBagPhysics nearestBag = null;
        float nearestDistance = float.PositiveInfinity;
        var referencePosition = trainingAnchor != null
            ? trainingAnchor.position
            : transform.position;

        var bags = FindObjectsByType<HeavyBagPhysics>(FindObjectsInactive.Exclude);
        foreach (var bag in bags)
        {
            if (bag == null || !bag.gameObject.activeInHierarchy)
            {
                continue;
            }

            float distance = Vector3.Distance(bag.transform.position, referencePosition);
            // A strict comparison keeps the first bag found on ties.
            if (distance >= nearestDistance)
            {
                continue;
            }

            nearestDistance = distance;
            nearestBag = bag;
        }

        return nearestBag;
    }

    private CharacterController GetPlayerCharacterController()
    {
        if (player == null)
        {
            return null;
        }

        // Fetched again when the player changes, so a cached controller from a previous player is
        // never moved.
        if (playerCharacterController == null || playerCharacterController.transform != player)
        {
            playerCharacterController = player.GetComponent<CharacterController>();
        }

        return playerCharacterController;
    }
}
