/*
 * Runs a walk-up training station that reuses the scene's boxer. Its trigger collider marks when
 * the boxer stands in the zone. The interact input then claims the single static Active slot,
 * glides the player onto a ground-snapped anchor and hands the per-frame tick to a lazily built
 * TrainingDrill. Exit reverses each step in turn: it unsubscribes the drill, restores the saved
 * pose, re-enables punch animation and releases the UI claim and movement suppression. The HUD
 * reads drill state, totals and the stored best through the Snapshot property, and subclasses plug
 * in the vocabulary, labels and optional hooks.
 */
using System;
using Eltedor.Multiplayer;
using Eltedor.Training;
using Eltedor.UI;
using Eltedor.UI.Core;
using UnityEngine;

/// <summary>
/// Base for every training station that reuses the boxer. Owns reference
/// wiring, the walk-up trigger, the player claim, moving the player to the
/// station (through the CharacterController when present) and restoring them
/// on exit, and ticking the live drill. Subclasses supply the station id,
/// labels and an <see cref="IBeatVocabulary"/>.
/// </summary>
[RequireComponent(typeof(Collider))]
public abstract class TrainingStation : MonoBehaviour, IUiClaimant, ITrainingStation
{
    /// <summary>
    /// Filled by ResolveReferences when left unassigned, so any of these may be found at runtime
    /// instead.
    /// </summary>
    [SerializeField] protected Transform    player;
    [SerializeField] protected BoxerMovement boxerMovement;
    [SerializeField] protected Animator      animator;
    /// <summary>
    /// Where the player is pulled to when starting this station; its
    /// rotation is the default facing. Unassigned falls back to the
    /// station itself.
    /// </summary>
    [SerializeField] protected Transform       trainingAnchor;
    /// <summary>
    /// Seconds taken to glide into position; zero or less snaps on the first active frame.
    /// </summary>
    [SerializeField] private   float           alignDuration          = 0.22f;
    /// <summary>
    /// Rate of the exponential turn toward the facing; higher turns faster.
    /// </summary>
    [SerializeField] private   float           faceTargetSharpness    = 12f;
    /// <summary>
    /// Metres above the ground the player's feet should rest at the anchor.
    /// </summary>
    [SerializeField] private   float           groundSnapOffset       = 0.02f;
    /// <summary>
    /// Ray starts this far above the target and reaches this much further below it.
    /// </summary>
    [SerializeField] private   float           groundProbeHeight      = 1.25f;
    [SerializeField] private   float           groundProbeDistance    = 3f;
    [SerializeField] private   string          stationLabel           = "Training Station";
    [SerializeField] private   string          stationCode            = "ST-00";
    [Header("Drill")]
    [SerializeField] private ComboLibrary      comboLibrary;
    [SerializeField] private DrillConfig       drillConfig        = DrillConfig.Default;
    [SerializeField] private DrillDifficulty   defaultDifficulty  = DrillDifficulty.Pro;

    /// <summary>Save-safe id; bests are recorded under it.</summary>
    public abstract string StationId { get; }

    /// <summary>Label used when <c>stationLabel</c> is empty; each station names itself.</summary>
    protected abstract string DefaultLabel { get; }

    /// <summary>Code used when <c>stationCode</c> is empty.</summary>
    protected abstract string DefaultCode  { get; }

    /// <summary>Station-owned vocabulary; StationId must match this instance.</summary>
    protected abstract IBeatVocabulary CreateVocabulary();

    /// <summary>Single shared active-drill slot.</summary>
    public static TrainingStation Active { get; private set; }

    public bool TrainingActive  { get; private set; }
    public bool PlayerInZone    { get; private set; }
    public TrainingDrill Drill  { get; private set; }

    /// <summary>
    /// Pose captured on entry and put back on exit.
    /// </summary>
    private Vector3   preTrainingPosition;
    private Quaternion preTrainingRotation;
    /// <summary>
    /// Endpoints and elapsed time of the entry glide, read by UpdateAlignment.
    /// </summary>
    private Vector3   alignFrom;
    private Vector3   alignTo;
    private float     alignTimer;
    /// <summary>
    /// Time.time at entry, the basis of TrainingElapsed.
    /// </summary>
    private float     startedTime;
    /// <summary>
    /// Built alongside the drill in EnsureDrill; wired on entry and unwired on exit.
    /// </summary>
    private TrainingDrillRelay relay;

    public Transform StationTransform => transform;

    public string StationLabel =>
        !string.IsNullOrWhiteSpace(stationLabel) ? stationLabel : DefaultLabel;

    public string StationCode =>
        !string.IsNullOrWhiteSpace(stationCode) ? stationCode : DefaultCode;

    /// <summary>
    /// Measured with Time.time rather than TrainingClock, and zero whenever no session is running.
    /// </summary>
    public float TrainingElapsed => TrainingActive ? Time.time - startedTime : 0f;

    /// <summary>Optional hook after entry finishes.</summary>
    protected virtual void OnStationEntered() { }

    /// <summary>Optional hook before exit restore.</summary>
    protected virtual void OnStationExiting() { }

    /// <summary>Per-frame hook while active.</summary>
    protected virtual void OnStationTick(float deltaTime) { }

    /// <summary>Where the player stands to train; defaulted to the anchor.</summary>
    protected virtual Vector3 ResolveTrainingPosition()
    {
        return trainingAnchor != null ? trainingAnchor.position : transform.position;
    }

    /// <summary>Facing during training; the anchor's rotation by default,
    /// else the station's.</summary>
    protected virtual Quaternion ResolveFacing(Vector3 from)
    {
        return trainingAnchor != null ? trainingAnchor.rotation : transform.rotation;
    }

    public UiClaimPriority Priority => UiClaimPriority.TrainingMode;

    /// <summary>Stations never hijack the whole screen; cancel exits drills.</summary>
    public virtual bool BlocksGameplay => false;

    /// <summary>Whether the standard training HUD is shown for this station.</summary>
    public virtual bool ShowsTrainingHud => true;

    /// <summary>Whether drill input (rounds toggle, combo cycling) is read
    /// while the station is active.</summary>
    protected virtual bool UsesDrillControls => true;

    /// <summary>
    /// Returns false when idle so the cancel is not reported as handled; otherwise ends the
    /// session.
    /// </summary>
    public bool HandleCancel()
    {
        if (!TrainingActive)
        {
            return false;
        }

        ExitTrainingMode();
        return true;
    }

    protected virtual void Awake()
    {
        // Forced to a trigger so OnTriggerEnter/Exit fire instead of the collider blocking the
        // boxer.
        GetComponent<Collider>().isTrigger = true;
        ResolveReferences();
    }

    /// <summary>
    /// Ends a running session so a disabled station does not leave the Active slot, claims or
    /// suppression behind.
    /// </summary>
    protected virtual void OnDisable()
    {
        if (TrainingActive)
        {
            ExitTrainingMode();
        }
    }

    private void Update()
    {
        // Advanced on every frame, before the idle check, so TrainingClock keeps moving even while
        // this station is not in use.
        TrainingClock.Advance();

        if (TrainingInput.InteractPressed())
        {
            // One interact key toggles: it enters only from inside the zone, but it exits from
            // anywhere, since alignment may move the player out of the trigger.
            if (!TrainingActive && PlayerInZone)
            {
                EnterTrainingMode();
            }
            else if (TrainingActive)
            {
                ExitTrainingMode();
            }
        }

        if (!TrainingActive)
        {
            return;
        }

        UpdateAlignment();

        if (Drill != null)
        {
            double now = TrainingClock.Now;
            // The drill is ticked before this frame's drill input is read.
            Drill.Tick(now, TrainingClock.Delta);

            if (UsesDrillControls && TrainingInput.DrillTogglePressed())
            {
                if (Drill.Mode == DrillMode.Rounds)
                {
                    Drill.StopRounds(TrainingClock.Now);
                }
                else
                {
                    Drill.StartRounds(TrainingClock.Now);
                }
            }

            int cycle = UsesDrillControls ? TrainingInput.DrillCyclePressed() : 0;
            // Combo cycling is ignored during rounds; only the toggle is read then.
            if (cycle != 0 && Drill.Mode != DrillMode.Rounds)
            {
                Drill.CycleCombo(cycle);
            }
        }

        OnStationTick(Time.deltaTime);
    }

    /// <summary>
    /// Returns false without side effects when another station holds Active, StationAccess refuses
    /// entry, or no player can be found.
    /// </summary>
    public bool EnterTrainingMode()
    {
        if (Active != null && Active != this)
        {
            return false;
        }

        if (StationAccess.BlockEntry(this))
        {
            return false;
        }

        // References may have been missing at Awake, so they are looked up again on first use.
        if (player == null)
        {
            ResolveReferences();
        }

        if (player == null)
        {
            return false;
        }

        // Saved before any movement so exit returns to where the player walked up from.
        preTrainingPosition = player.position;
        preTrainingRotation = player.rotation;

        // The anchor is snapped to the ground first; the glide starts from the current position
        // with the timer reset.
        Vector3 grounded = ResolveGrounded(ResolveTrainingPosition());
        alignFrom = player.position;
        alignTo = grounded;
        alignTimer = 0f;

        // Set before the drill starts so TrainingActive and Active already read true during the
        // entry events.
        TrainingActive = true;
        Active = this;
        startedTime = Time.time;

        EnsureDrill();
        relay.Wire();
        // Subscribed on each entry and removed in ExitTrainingMode, so re-entering adds exactly
        // one handler.
        Drill.BeatJudged += OnBeatJudgedInternal;
        Drill.Enter(TrainingClock.Now);

        OnStationEntered();
        TrainingEvents.RaiseStationEntered(this);

        UIStateService.Instance?.PushClaim(this);
        UIStateService.Instance?.SetMovementSuppressed(this, true);

        if (boxerMovement != null)
        {
            boxerMovement.SetPunchAnimationSuppressed(true);
        }

        return true;
    }

    /// <summary>
    /// Safe to call repeatedly: clearing TrainingActive first makes nested calls from OnDisable or
    /// HandleCancel return early.
    /// </summary>
    public void ExitTrainingMode()
    {
        if (!TrainingActive)
        {
            return;
        }

        TrainingActive = false;

        if (Active == this)
        {
            Active = null;
        }

        alignTimer = 0f;
        OnStationExiting();

        if (Drill != null)
        {
            Drill.BeatJudged -= OnBeatJudgedInternal;
            Drill.Exit(TrainingClock.Now);
            TrainingEvents.RaiseStationExited(this);
            relay.Unwire();
            // Recorded bests are flushed once per session, after the drill has exited.
            TrainingRecords.Flush();
        }

        if (player != null)
        {
            // Routed through the CharacterController when one is enabled, so the restore can stop
            // short on collisions; rotation is set outright.
            MovePlayerRootTo(preTrainingPosition);
            player.rotation = preTrainingRotation;
        }

        if (boxerMovement != null)
        {
            boxerMovement.SetPunchAnimationSuppressed(false);
        }

        UIStateService.Instance?.SetMovementSuppressed(this, false);
        UIStateService.Instance?.RemoveClaim(this);
    }

    /// <summary>
    /// Falls back to neutral values when no drill exists yet; best stays 0 unless a record exists
    /// for this station, combo and difficulty.
    /// </summary>
    public TrainingHudSnapshot Snapshot
    {
        get
        {
            TrainingTotals totals = Drill != null ? Drill.Session.Totals : default(TrainingTotals);
            int best = 0;
            if (Drill != null && Drill.SelectedCombo != null &&
                TrainingRecords.Bests.TryGet(StationId, Drill.SelectedCombo.id, Drill.Difficulty, out TrainingBestRecord b))
            {
                best = b.bestScore;
            }

            return new TrainingHudSnapshot(
                TrainingActive,
                StationLabel,
                StationCode,
                StationId,
                Drill != null ? Drill.Mode : default(DrillMode),
                Drill != null ? Drill.Round.Phase : default(RoundPhase),
                Drill != null ? Drill.Round.RoundIndex : 0,
                Drill != null ? Drill.Round.Settings.rounds : 0,
                Drill != null ? Drill.Round.PhaseRemaining : 0f,
                TrainingElapsed,
                totals.Score,
                totals.Streak,
                totals.BestStreak,
                totals.Landed,
                totals.Accuracy01,
                Drill != null ? Drill.Stamina.Current01 : 1f,
                totals.PeakPower,
                totals.AveragePower,
                totals.PerMinute,
                -1f,
                HudComboLabel,
                best);
        }
    }

    /// <summary>
    /// Creates the drill once and keeps it for later sessions, so combo selection and difficulty
    /// survive between entries.
    /// </summary>
    private void EnsureDrill()
    {
        if (Drill != null)
        {
            return;
        }

        // A copy of the serialized config goes to ConfigureDrill, so subclass changes never alter
        // the inspector value.
        DrillConfig config = drillConfig;
        ConfigureDrill(ref config);
        Drill = new TrainingDrill(CreateVocabulary(), comboLibrary, config);
        Drill.Difficulty = defaultDifficulty;
        relay = new TrainingDrillRelay(this, Drill);
    }

    protected virtual void ConfigureDrill(ref DrillConfig config) { }

    protected virtual string HudComboLabel =>
        Drill != null && Drill.SelectedCombo != null ? Drill.SelectedCombo.displayName : string.Empty;

    /// <summary>
    /// Subclasses only hear about misses, through OnBeatMissed.
    /// </summary>
    private void OnBeatJudgedInternal(BeatJudgement j)
    {
        if (j.Grade == BeatGrade.Miss)
        {
            OnBeatMissed();
        }
    }

    protected virtual void OnBeatMissed() { }

    protected virtual void ResolveReferences()
    {
        if (boxerMovement == null)
        {
            // Takes whichever BoxerMovement the scene search returns first; player and animator
            // are derived from it.
            boxerMovement = UnityEngine.Object.FindAnyObjectByType<BoxerMovement>();
        }

        if (player == null && boxerMovement != null)
        {
            player = boxerMovement.transform;
        }

        if (animator == null && player != null)
        {
            animator = player.GetComponentInChildren<Animator>();
        }
    }

    private void UpdateAlignment()
    {
        if (player == null)
        {
            return;
        }

        // Example: with alignDuration 0.22, after 0.11 s t is SmoothStep(0.5) = 0.5, halfway. The
        // timer overshoots on the last frame, and SmoothStep clamps it to 1, landing exactly on
        // alignTo.
        if (alignTimer < alignDuration)
        {
            alignTimer += Time.deltaTime;
            float t = alignDuration <= 0f
                ? 1f
                : Mathf.SmoothStep(0f, 1f, alignTimer / alignDuration);
            MovePlayerRootTo(Vector3.Lerp(alignFrom, alignTo, t));
        }

        Quaternion targetRotation = ResolveFacing(player.position);
        // 1 - exp(-sharpness·dt) keeps the turn rate frame-rate independent: at sharpness 12 and
        // 60 fps each frame covers about 18% of the remaining angle.
        player.rotation = Quaternion.Slerp(
            player.rotation,
            targetRotation,
            1f - Mathf.Exp(-faceTargetSharpness * Time.deltaTime));
    }

    /// <summary>
    /// Translate the player root through its <see cref="CharacterController"/>
    /// when one is enabled; otherwise move the transform directly.
    /// </summary>
    protected void MovePlayerRootTo(Vector3 targetPosition)
    {
        if (player == null)
        {
            return;
        }

        Vector3 delta = targetPosition - player.position;
        // Moves under about a millimetre are skipped, so a CharacterController is not asked to
        // move for nothing.
        if (delta.sqrMagnitude < 0.000001f)
        {
            return;
        }

        CharacterController controller = player.GetComponent<CharacterController>();
        if (controller != null && controller.enabled)
        {
            controller.Move(delta);
            return;
        }

        player.position += delta;
    }

    /// <summary>
    /// Probe down to the ground and lift the position so the controller
    /// capsule rests on it.
    /// </summary>
    private Vector3 ResolveGrounded(Vector3 position)
    {
        // Starting above the target lets the ray find ground up to groundProbeHeight above it as
        // well as below it.
        Vector3 origin = position + Vector3.up * groundProbeHeight;
        if (Physics.Raycast(
                origin,
                Vector3.down,
                out RaycastHit hit,
                groundProbeHeight + groundProbeDistance,
                RemotePlayerLayer.World,
                QueryTriggerInteraction.Ignore))
        {
            // Example: snap offset 0.02 plus a skin width of 0.08 puts the position 0.1 m above
            // the hit. When nothing is hit, the position is returned unchanged.
            float offset = groundSnapOffset;
            CharacterController controller = player != null
                ? player.GetComponent<CharacterController>()
                : null;
            if (controller != null)
            {
                offset += Mathf.Max(0f, controller.skinWidth);
            }

            position.y = hit.point.y + offset;
        }

        return position;
    }

    private void OnTriggerEnter(Collider other)
    {
        // A collider on the known player hierarchy counts first; otherwise any collider under a
        // BoxerMovement counts.
        if (player != null && other.transform.IsChildOf(player))
        {
            PlayerInZone = true;
            return;
        }

        if (other.GetComponentInParent<BoxerMovement>() != null)
        {
            PlayerInZone = true;
        }
    }

    private void OnTriggerExit(Collider other)
    {
        if (player != null && other.transform.IsChildOf(player))
        {
            PlayerInZone = false;
            return;
        }

        if (other.GetComponentInParent<BoxerMovement>() != null)
        {
            PlayerInZone = false;
        }
    }
}
