/*
 * Runs a jump rope training station that the player enters by pressing interact inside its trigger
 * or near its anchor. While the station is active, each frame advances the shared training clock
 * and ticks the drill. It then drives the animation and the rope phase from the clip stepper and
 * feeds rhythm presses into the drill as jumps. Entering records the player's pose, claims UI and
 * movement, and blends the player onto the grounded anchor. Exiting undoes each of these steps,
 * restores the recorded pose and flushes training records; a missed beat briefly tangles the rope
 * and suspends the drill's caller.
 */
using System;
using Eltedor.Multiplayer;
using Eltedor.Training;
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;

/// <summary>
///Jump rope station. Uses the same code-owned intensity ladder as the other
///stations.
/// </summary>
[RequireComponent(typeof(Collider))]
public sealed class JumpRopeTrainingController : MonoBehaviour, IUiClaimant, ITrainingStation
{
    /// <summary>
    /// Public so other code can refer to the Animator float by name; its hash is built from this
    /// constant below.
    /// </summary>
    public const string JumpRopeRateParam = "JumpRopeRate";

    static readonly int IsJumpRopingHash = Animator.StringToHash("IsJumpRoping");
    static readonly int JumpRopeStateHash = Animator.StringToHash("Jump Rope");
    static readonly int JumpRopeRateHash = Animator.StringToHash(JumpRopeRateParam);

    // ----- inspector -------------------------------------------------------

    [SerializeField] private Transform player;
    /// <summary>
    /// Filled in by ResolveReferences when left empty, either from the found BoxerMovement or from
    /// the player transform.
    /// </summary>
    [SerializeField] private BoxerMovement boxerMovement;
    [SerializeField] private Animator animator;
    [SerializeField] private Transform trainingAnchor;
    [SerializeField] private JumpRopeVisual ropeVisual;
    /// <summary>
    /// Seconds of the smoothed blend from the entry pose to the anchor; OnValidate keeps it at 0.01
    /// or more.
    /// </summary>
    [SerializeField] private float alignDuration = 0.22f;
    /// <summary>
    /// Rate of the exponential facing ease after the blend; higher turns faster, and 12 closes
    /// about 18% of the gap per 60 fps frame.
    /// </summary>
    [SerializeField] private float faceAnchorSharpness = 12f;
    /// <summary>
    /// Extra height above the probed ground, added to the CharacterController skin width in
    /// GetRootGroundOffset.
    /// </summary>
    [SerializeField] private float groundSnapOffset;
    [SerializeField] private float groundProbeHeight = 1.25f;
    [SerializeField] private float groundProbeDistance = 3f;
    /// <summary>
    /// Horizontal radius around the anchor that still allows entry when the player is outside the
    /// trigger.
    /// </summary>
    [SerializeField] private float maxEnterDistanceFromTrainingSpot = 0.8f;
    [SerializeField] private float animationRecoveryCrossfade = 0.08f;
    [Tooltip("Name shown in the HUD interaction prompt for this station.")]
    [SerializeField] string stationLabel = "Jump Rope";
    [Header("Drill")]
    [SerializeField] string stationCode = "ST-05";
    /// <summary>
    /// EnsureDrill overwrites this config's tempo and stray policy on first use, so those inspector
    /// values do not reach the drill.
    /// </summary>
    [SerializeField] DrillConfig drillConfig = DrillConfig.Default;
    [Tooltip("Rope revolutions per second per tier - 120, 160 and 180 skips a minute.")]
    [SerializeField] float rookieTempo = 2f;
    [SerializeField] float proTempo = 2.67f;
    [SerializeField] float championTempo = 3f;
    [SerializeField] ComboLibrary comboLibrary;
    [SerializeField] DrillDifficulty defaultDifficulty;
    [Tooltip("How long the rope stays caught in the feet after a missed beat. Capped below one beat at run time, because a trip longer than the gap between beats guarantees the next miss - see Trip().")]
    [SerializeField] float tripSeconds = 0.85f;
    [Tooltip("Where in the rope's revolution the beat lands. 0.75 puts the rope under the feet exactly on the beat, because JumpRopeVisual's bottom pass is at 1.5*PI. This is the one number that decides whether the station feels honest.")]
    [SerializeField, Range(0f, 1f)] float ropePhaseOffset = 0.75f;

    // ----- runtime ---------------------------------------------------------

    TrainingDrill drill;
    /// <summary>
    /// Built together with the drill; wired on each entry and unwired on exit.
    /// </summary>
    TrainingDrillRelay relay;
    /// <summary>
    /// Owns the clip cursor, so the Animator's rate parameter is held at 0 and the stepper moves
    /// the state instead.
    /// </summary>
    StationClipStepper stepper;
    /// <summary>
    /// Counts jumps the drill did not grade as stray; reset to 0 on every entry.
    /// </summary>
    int repCount;

    /// <summary>
    /// Set and cleared only by trigger events for colliders that pass IsPlayerCollider.
    /// </summary>
    bool playerInZone;
    bool trainingActive;
    float trainingStartedTime;
    float alignTimer;
    Vector3 alignStartPosition;
    Quaternion alignStartRotation;
    /// <summary>
    /// Captured on entry; exit returns the player here, and the ground probe falls back to this
    /// height.
    /// </summary>
    Vector3 preTrainingPosition;
    Quaternion preTrainingRotation;
    Vector3 alignTargetPosition;
    Quaternion alignTargetRotation;
    CharacterController playerCharacterController;

    public bool TrainingActive => trainingActive;
    public bool PlayerInZone => playerInZone;
    /// <summary>
    /// Falls back to the default label when the inspector string is blank or whitespace.
    /// </summary>
    public string StationLabel => !string.IsNullOrWhiteSpace(stationLabel) ? stationLabel : "Jump Rope";
    public float TrainingElapsed => trainingActive ? Time.time - trainingStartedTime : 0f;
    public string StationId => "jump-rope";
    public string StationCode => !string.IsNullOrWhiteSpace(stationCode) ? stationCode : "ST-05";
    public TrainingDrill Drill => drill;
    public Transform StationTransform => transform;

    public TrainingHudSnapshot Snapshot
    {
        get
        {
            // With no drill yet, the totals stay at their default values and every drill-derived
            // field below uses a neutral fallback.
            var t = drill == null ? default : drill.Session.Totals;
            int best = 0;
            // The best score is looked up per station id, selected combo id and difficulty, so
            // changing any of the three shows a different record.
            if (drill != null && drill.SelectedCombo != null
                && TrainingRecords.Bests.TryGet(StationId, drill.SelectedCombo.id, drill.Difficulty, out var record))
                best = record.bestScore;
            return new TrainingHudSnapshot(
                trainingActive, StationLabel, StationCode, StationId,
                drill != null ? drill.Mode : DrillMode.Freestyle,
                drill != null ? drill.Round.Phase : RoundPhase.Idle,
                drill != null ? drill.Round.RoundIndex : 0,
                drill != null ? drill.Round.Settings.rounds : 0,
                drill != null ? drill.Round.PhaseRemaining : 0f,
                TrainingElapsed, t.Score, t.Streak, t.BestStreak, repCount,
                t.Accuracy01, drill != null ? drill.Stamina.Current01 : 1f, t.PeakPower,
                t.AveragePower, t.PerMinute, -1f,
                drill != null && drill.SelectedCombo != null ? drill.SelectedCombo.displayName : "",
                best);
        }
    }

    // ----- drill wiring ----------------------------------------------------

    void EnsureDrill()
    {
        // Built lazily once and reused across later entries, so the drill, stepper and relay keep
        // their objects between sessions.
        if (drill != null) return;
        // The station's own tempos replace whatever tempo source the config held.
        var fixedTempo = new TempoProfile
        {
            source = TempoSourceKind.Station,
            rookieBps = rookieTempo, proBps = proTempo, championBps = championTempo,
        };
        drillConfig.tempo = fixedTempo;
        drillConfig.scoring.strayPolicy = StrayPolicy.Decay;
        // The station re-enters the clip on every repetition; 6 jumps to a loop when
        // no rope visual reports its own count.
        stepper = new StationClipStepper(JumpRopeStateHash, Mathf.Max(1, ropeVisual != null ? ropeVisual.JumpsPerClipLoop : 6));
        drill = new TrainingDrill(new JumpVocabulary(StationId), comboLibrary, drillConfig);
        drill.Difficulty = defaultDifficulty;
        relay = new TrainingDrillRelay(this, drill);
    }

    float TempoFor(DrillDifficulty d) => d == DrillDifficulty.Champion ? championTempo : (d == DrillDifficulty.Pro ? proTempo : rookieTempo);

    void ApplyTempo()
    {
        // The stepper is only guaranteed to exist once the drill does, so the null drill check
        // also guards the stepper.
        if (drill == null) return;
        if (CanUseAnimator())
        {
            // Parameter first, explicit cursor second.
            animator.SetFloat(JumpRopeRateHash, 0f);
            stepper.Tick(animator, Time.deltaTime);
        }
        if (ropeVisual != null)
        {
            // Shifts the step phase by the offset and wraps it into 0..1; for example a step phase
            // of 0.5 with offset 0.75 gives Repeat(1.25, 1) = 0.25.
            float phase = Mathf.Repeat(stepper.StepPhase01 + ropePhaseOffset, 1f);
            ropeVisual.SetDrivenPhase(phase);
        }
    }

    void SubmitJump(bool doubleUnder)
    {
        if (drill == null) return;
        // Vocabulary entry 1 is the double under and 0 the plain jump; a stray grade ends here
        // without counting a rep or stepping the clip.
        if (drill.Submit(((JumpVocabulary)drill.Vocabulary).Get(doubleUnder ? 1 : 0), TrainingClock.Now, 0.6f).Grade == BeatGrade.Stray) return;
        repCount++;
        // Re-enter the clip on the beat, so the rope visibly drops again instead
        // of holding a pose.
        if (stepper != null && drill != null)
        {
            // The 0.05 floor keeps the division finite, capping the period at 20 seconds when the
            // beat rate is zero or tiny.
            float period = 1f / Mathf.Max(0.05f, drill.Beat.BeatsPerSecond);
            // A double under is the shorter skip.
            stepper.Step(doubleUnder ? period * 0.55f : period);
        }
    }
    /// <summary>
    /// Subscribed on entry and unsubscribed on exit, so trips only happen while the station is
    /// active.
    /// </summary>
    void OnBeatJudged(BeatJudgement judgement) { if (judgement.Grade == BeatGrade.Miss) Trip(); }

    void Trip()
    {
        if (drill == null) return;
        // Uses the same floored period as SubmitJump.
        float period = 1f / Mathf.Max(0.05f, drill.Beat.BeatsPerSecond);
        // A miss TANGLES the rope, it does not lose it. The trip has to END before
        // the next beat, or the very next jump lands inside the trip.
        float hold = Mathf.Min(tripSeconds, period * 0.9f);
        if (ropeVisual != null) ropeVisual.Trip(hold);
        // Cancelling the stepper stops the in-progress clip step, so the trip pose is not overrun
        // by the scheduled skip.
        if (stepper != null) stepper.Cancel();
        drill.SuspendCaller(hold);
    }

    // ----- station plumbing ------------------------------------------------

    public static JumpRopeTrainingController ActiveController { get; private set; }

    /// <summary>
    /// Forces the collider into a trigger so that OnTriggerEnter and OnTriggerExit fire instead of
    /// physical collisions.
    /// </summary>
    void Awake()
    {
        GetComponent<Collider>().isTrigger = true;
        ResolveReferences();
        SetRopeVisible(false);
    }

    void Update()
    {
        // Advanced before the drill tick so the tick and any submitted jump share this frame's
        // time.
        TrainingClock.Advance();
        if (trainingActive && drill != null)
        {
            drill.Tick(TrainingClock.Now, TrainingClock.Delta);
            ApplyTempo();
            if (TrainingInput.RhythmPressed()) SubmitJump(TrainingInput.HardVariantHeld());
            // The toggle stops rounds when they are running and otherwise starts them.
            if (TrainingInput.DrillTogglePressed()) { if (drill.Mode == DrillMode.Rounds) drill.StopRounds(TrainingClock.Now); else drill.StartRounds(TrainingClock.Now); }
            int cycle = TrainingInput.DrillCyclePressed();
            // Combo cycling is ignored while rounds run, so the selected combo stays fixed for a
            // round set.
            if (cycle != 0 && drill.Mode != DrillMode.Rounds) drill.CycleCombo(cycle);
        }
        if (TrainingInput.InteractPressed())
        {
            // Entry is checked after the training block, so the drill is not ticked until the next
            // frame.
            if (!trainingActive && playerInZone) EnterTrainingMode();
            else if (trainingActive) ExitTrainingMode();
        }
        // Runs after the interact check, so a fresh entry starts its blend in the same frame.
        UpdateAlignment();
    }

    // Keep the jump-rope state playing in LateUpdate, after the Animator has evaluated,
    // and cross-fade back into it if the layer left it.
    void LateUpdate()
    {
        if (!trainingActive || !CanUseAnimator()) return;
        animator.SetBool(IsJumpRopingHash, true);
        // The transition check avoids restarting a cross-fade every frame while one is already
        // blending.
        if (animator.GetCurrentAnimatorStateInfo(0).shortNameHash != JumpRopeStateHash
            && !animator.IsInTransition(0))
            animator.CrossFadeInFixedTime(JumpRopeStateHash, animationRecoveryCrossfade, 0);
    }

    void OnTriggerEnter(Collider other)
    {
        if (IsPlayerCollider(other)) playerInZone = true;
    }

    void OnTriggerExit(Collider other)
    {
        if (IsPlayerCollider(other)) playerInZone = false;
    }

    /// <summary>
    /// Any collider under a BoxerMovement counts, not only colliders under the assigned player.
    /// </summary>
    bool IsPlayerCollider(Collider other)
    {
        if (other == null) return false;
        if (player != null && other.transform.IsChildOf(player)) return true;
        return other.GetComponentInParent<BoxerMovement>() != null;
    }

    /// <summary>Start the station's training mode and freeze regular boxer controls.</summary>
    public void EnterTrainingMode()
    {
        // Each guard returns before any state changes, so a refused entry leaves the station
        // untouched.
        if (StationAccess.BlockEntry(this)) return;
        ResolveReferences();

        if (player == null || !IsPlayerCloseEnoughToTrainingSpot()) return;
        // Only one jump rope station may be active at a time, and none while the punch trainer
        // holds its seat.
        if (ActiveController != null && ActiveController != this) return;
        if (BoxerPunchTrainingController.ActiveController != null) return;

        trainingActive = true;
        trainingStartedTime = Time.time;
        ActiveController = this;

        // Recorded before alignment moves the player, so exit can restore the true starting pose.
        preTrainingPosition = player.position;
        preTrainingRotation = player.rotation;
        EnsureDrill();
        relay.Wire();
        // Paired with the unsubscription in ExitTrainingMode.
        drill.BeatJudged += OnBeatJudged;
        repCount = 0;
        drill.Enter(TrainingClock.Now);
        if (ropeVisual != null) { ropeVisual.ResetPhase(0f); ropeVisual.SyncTo(null, 0); }
        TrainingEvents.RaiseStationEntered(this);
        ClaimTraining(true);

        if (CanUseAnimator())
        {
            animator.SetBool(IsJumpRopingHash, true);
            animator.SetFloat(JumpRopeRateHash, 0f);
            animator.CrossFadeInFixedTime(JumpRopeStateHash, animationRecoveryCrossfade, 0);
        }
        // Reset after the cross-fade, so the cursor starts from the clip's start.
        stepper.Reset();
        SetRopeVisible(true);

        // A positive timer makes UpdateAlignment run the timed blend before switching to
        // continuous easing.
        alignTimer = alignDuration;
        alignStartPosition = player.position;
        alignStartRotation = player.rotation;
        // The anchor only supplies XZ; the height comes from the ground probe.
        Vector3 anchorPosition = trainingAnchor != null ? trainingAnchor.position : player.position;
        alignTargetPosition = ResolveGroundedTrainingPosition(anchorPosition);
        alignTargetRotation = GetAnchorRotation();
    }

    /// <summary>Leave training mode, restore movement, and return the player to their pre-enter pose.</summary>
    public void ExitTrainingMode()
    {
        // Cleared first, so Update, LateUpdate and UpdateAlignment stop driving the player from
        // this point on.
        trainingActive = false;
        // Release the seat immediately so another station's Enter is not blocked.
        if (ActiveController == this) ActiveController = null;
        alignTimer = 0f;
        SetRopeVisible(false);
        if (CanUseAnimator())
            animator.SetBool(IsJumpRopingHash, false);

        if (player != null)
        {
            // Moving through an enabled CharacterController keeps its collision state consistent;
            // a blocked move can stop short of the recorded position.
            Vector3 restoreDelta = preTrainingPosition - player.position;
            CharacterController restorePlayerController = player.GetComponent<CharacterController>();
            if (restorePlayerController != null && restorePlayerController.enabled) restorePlayerController.Move(restoreDelta);
            else player.position = preTrainingPosition;
            player.rotation = preTrainingRotation;
        }
        if (ropeVisual != null) { ropeVisual.ClearDrivenPhase(); ropeVisual.SyncTo(null, 0); }

        // A station exited before it ever built a drill skips the drill teardown but still
        // releases its claims.
        if (drill != null)
        {
            drill.BeatJudged -= OnBeatJudged;
            drill.Exit(TrainingClock.Now);
            TrainingEvents.RaiseStationExited(this);
            relay.Unwire();
            TrainingRecords.Flush();
        }
        ClaimTraining(false);
    }

    void UpdateAlignment()
    {
        if (!trainingActive || player == null) return;
        if (alignTimer <= 0f)
        {
            // After the blend, keep nudging the root toward the target and ease the
            // facing toward the anchor.
            MovePlayerRootTo(alignTargetPosition);
            // The blend factor 1 - exp(-k*dt) makes the easing rate independent of frame rate.
            player.rotation = Quaternion.Slerp(player.rotation, GetAnchorRotation(), 1f - Mathf.Exp(-faceAnchorSharpness * Time.deltaTime));
            return;
        }
        // Maps the remaining time to progress; with duration 0.22 and 0.11 s left, t = 0.5, which
        // SmoothStep leaves at 0.5.
        float t = 1f - alignTimer / Mathf.Max(alignDuration, 0.001f);
        t = Mathf.SmoothStep(0f, 1f, t);
        MovePlayerRootTo(Vector3.Lerp(alignStartPosition, alignTargetPosition, t));
        player.rotation = Quaternion.Slerp(alignStartRotation, alignTargetRotation, t);
        alignTimer -= Time.deltaTime;
    }

    void MovePlayerRootTo(Vector3 targetPosition)
    {
        if (player == null) return;
        Vector3 move = targetPosition - player.position;
        // Skips moves under 1 mm, since the squared threshold is 1e-6.
        if (move.sqrMagnitude < 0.000001f) return;
        CharacterController controller = GetPlayerCharacterController();
        if (controller != null && controller.enabled)
        {
            controller.Move(move);
            return;
        }
        player.position += move;
    }

    Vector3 ResolveGroundedTrainingPosition(Vector3 position)
    {
        // The anchor owns XZ only.
        position.y = preTrainingPosition.y;
        // On a probe miss, the height stays at the pre-entry height.
        if (TryGetGroundHeight(position, out float groundHeight))
            position.y = groundHeight + GetRootGroundOffset();
        return position;
    }

    bool IsPlayerCloseEnoughToTrainingSpot()
    {
        if (player == null) return false;
        // Inside the trigger, distance is not checked at all.
        if (playerInZone) return true;
        // With no anchor the reference point is the player itself, so the distance test always
        // passes.
        Vector3 anchor = trainingAnchor != null ? trainingAnchor.position : player.position;
        Vector3 delta = Vector3.ProjectOnPlane(player.position - anchor, Vector3.up);
        float limit = Mathf.Max(0.05f, maxEnterDistanceFromTrainingSpot);
        // Compared squared; the default 0.8 m limit allows a squared distance of up to 0.64.
        return delta.sqrMagnitude <= limit * limit;
    }

    Quaternion GetAnchorRotation()
    {
        if (trainingAnchor != null) return trainingAnchor.rotation;
        // Without an anchor the player's flattened forward is used; a forward pointing nearly
        // straight up falls back to world forward.
        Vector3 fwd = player != null ? Vector3.ProjectOnPlane(player.forward, Vector3.up) : Vector3.forward;
        return Quaternion.LookRotation(fwd.sqrMagnitude > 0.001f ? fwd.normalized : Vector3.forward, Vector3.up);
    }

    float GetRootGroundOffset()
    {
        float offset = groundSnapOffset;
        if (player != null && player.TryGetComponent(out CharacterController controller))
        {
            // Adding the skin width lifts the root so the capsule's skin rests on the ground
            // rather than inside it.
            offset += Mathf.Max(0f, controller.skinWidth);
        }
        return offset;
    }

    bool TryGetGroundHeight(Vector3 position, out float groundHeight)
    {
        float probeHeight = Mathf.Max(0.1f, groundProbeHeight);
        float probeDistance = Mathf.Max(0.1f, groundProbeDistance);
        // The ray starts above the point and reaches below it; with the defaults it spans from
        // 1.25 m above to 3 m below.
        Vector3 origin = new Vector3(position.x, position.y + probeHeight, position.z);

        // Only the world layer is hit, and triggers are ignored so the station's own trigger
        // cannot be taken as the floor.
        if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, probeHeight + probeDistance, RemotePlayerLayer.World, QueryTriggerInteraction.Ignore))
        {
            groundHeight = hit.point.y;
            return true;
        }

        // No ground hit means we do not know the floor height; preserve current Y.
        groundHeight = position.y;
        return false;
    }

    void SetRopeVisible(bool show)
    {
        if (ropeVisual != null) ropeVisual.SetVisible(show);
    }

    void ResolveReferences()
    {
        if (player == null)
        {
            // Takes the first BoxerMovement found in the scene when no player is assigned.
            var pm = FindAnyObjectByType<BoxerMovement>();
            if (pm != null) { boxerMovement = pm; player = pm.transform; }
        }

        if (boxerMovement == null && player != null) boxerMovement = player.GetComponent<BoxerMovement>();
        if (player != null && playerCharacterController == null) playerCharacterController = player.GetComponent<CharacterController>();
        if (animator == null && player != null) animator = player.GetComponent<Animator>();
    }

    CharacterController GetPlayerCharacterController()
    {
        if (player == null) return null;
        // Refetched when the cached controller belongs to a different transform, so changing the
        // player invalidates the cache.
        if (playerCharacterController == null || playerCharacterController.transform != player)
            playerCharacterController = player.GetComponent<CharacterController>();
        return playerCharacterController;
    }

    public UiClaimPriority Priority => UiClaimPriority.StationInteract;
    public bool BlocksGameplay => false;

    /// <summary>
    /// Returns true only when an active session was ended, telling the UI stack that the cancel was
    /// consumed.
    /// </summary>
    public bool HandleCancel()
    {
        if (!trainingActive) return false;
        ExitTrainingMode();
        return true;
    }

    void ClaimTraining(bool active)
    {
        // Punch animation suppression is set whether or not a UI service exists.
        if (boxerMovement != null) boxerMovement.SetPunchAnimationSuppressed(active);
        var ui = UIStateService.Instance;
        // Without the UI service, movement is toggled directly on BoxerMovement instead of through
        // a claim.
        if (ui == null) { if (boxerMovement != null) boxerMovement.SetMovementEnabled(!active); return; }
        if (active) ui.PushClaim(this); else ui.RemoveClaim(this);
        ui.SetMovementSuppressed(this, active);
    }

    void OnDisable()
    {
        // Releases the claim and the shared seat so a disabled station cannot keep movement
        // suppressed or block other stations.
        ClaimTraining(false);
        if (ActiveController == this) ActiveController = null;
        SetRopeVisible(false);
        if (CanUseAnimator()) animator.SetBool(IsJumpRopingHash, false);
    }

    bool CanUseAnimator()
    {
        // All three are needed before any Animator call; a missing controller would make state and
        // parameter calls meaningless.
        return animator != null && animator.isActiveAndEnabled && animator.runtimeAnimatorController != null;
    }

    void OnValidate()
    {
        // These floors match the Mathf.Max clamps used at run time, so inspector values and
        // run-time behaviour agree.
        alignDuration = Mathf.Max(0.01f, alignDuration);
        faceAnchorSharpness = Mathf.Max(0.01f, faceAnchorSharpness);
        groundProbeHeight = Mathf.Max(0.1f, groundProbeHeight);
        groundProbeDistance = Mathf.Max(0.1f, groundProbeDistance);
        maxEnterDistanceFromTrainingSpot = Mathf.Max(0.05f, maxEnterDistanceFromTrainingSpot);
        animationRecoveryCrossfade = Mathf.Max(0f, animationRecoveryCrossfade);
    }
}
