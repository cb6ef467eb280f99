using System.Text;
using UnityEngine;
using Eltedor.Training;

/// <summary>
/// Speed bag: a bag with momentum, timed on the three contacts it strikes on the platform.
/// </summary>
/// <remarks>
/// Clean taps climb through faster gears; dropped beats cost gears and, in a graded round, lives.
/// When the lives run out the round ends.
/// </remarks>
public sealed class SpeedBagTrainingController : PunchStation
{
    [Header("Speed bag")]
    [SerializeField] private SpeedBagPhysics speedBag;
    [Tooltip("Hand strikes in one loop of the clip. Each accepted tap advances the animation by " +
             "exactly one of these. MEASURED on the live rig by sampling the clip and counting local " +
             "maxima of hand extension: 16 strikes across 6.633 s, alternating hands.")]
    [SerializeField] private int clipStrikeCount = 16;

    [Tooltip("How much energy a well-timed tap feeds the drum. Raised automatically if it is too small " +
             "to sustain the SLOWEST gear - see EffectiveTapEnergy.")]
    [SerializeField] private float tapEnergy = 0.55f;

    [Header("Momentum")]
    [Tooltip("Hand strikes per second at each gear. The bag STARTS at the first one - slow enough to " +
             "be obvious - and climbs only while the player keeps it going.")]
    [SerializeField] private float[] gearRates = {0.85f, 1.15f, 1.5f, 1.95f, 2.45f};

    [Tooltip("Clean taps in a row needed to change up a gear.")]
    [SerializeField] private int hitsToGearUp = 5;

    [Tooltip("Dropped beats the round survives. At zero the round ends there and then, rather than " +
             "running out its clock - which is what makes the gearing the thing you are playing FOR " +
             "instead of a modifier on a fixed-length round.")]
    [SerializeField] private int lives = 3;

    [Tooltip("Where in the drum's three-contact cycle the hand's strike frame lands. MEASURED, not " +
             "guessed: the clip's 16 strikes sit an average 0.034 of a step after the step boundary, " +
             "and the drum reaches the platform at cycle phase 1/6 - so 1/6 - 0.034 = 0.133 puts the " +
             "leather on the platform on the frame the glove gets there. It was 0.")]
    [SerializeField, Range(0f, 1f)] private float drumPhaseOffset = 0.133f;

    private static readonly int SpeedBagBoolHash = Animator.StringToHash("IsSpeedBagging");
    private static readonly int SpeedBagRateHash = Animator.StringToHash("SpeedBagRate");
    private static readonly int SpeedBagStateHash = Animator.StringToHash("Speed Bag");

    // Steps the speed-bag clip one strike per accepted tap, so the visible motion follows the score.
    private StationClipStepper stepper;

    public override string StationId => "speed-bag";

    protected override string DefaultLabel => "Speed Bag";
    protected override string DefaultCode  => "ST-06";

    protected override IBeatVocabulary CreateVocabulary() => new HandVocabulary(StationId);

    /// <summary>The speed bag is the station's punch target.</summary>
    public override IPunchTarget ExpectedTarget => speedBag;

    private int gear;
    private int cleanRun;
    // Gear changes queued mid-tick and applied at the top of the next tick, so the beat clock is
    // never re-anchored while the drill is part way through its own update.
    private int queuedGearShift;
    private bool queuedRoundEnd;
    // A dropped beat in a graded round costs a life; once they run out the round ends.
    private int livesLeft;
    private bool roundRunning;
    // The fastest gear reached, and how long was spent AT it after first reaching it.
    private int highestGear;
    private float secondsAtHighestGear;

    /// <summary>Drops left before the round ends. Zero means it already has.</summary>
    public int LivesLeft => livesLeft;
    /// <summary>The fastest gear reached.</summary>
    public int HighestGear => highestGear;
    /// <summary>Continuous seconds spent at <see cref="HighestGear"/>.</summary>
    public float SecondsAtHighestGear => secondsAtHighestGear;
    /// <summary>Hand strikes per second at the CURRENT gear.</summary>
    public float CurrentRate => GearRate(gear);

    /// <summary>
    /// Energy one well-timed tap feeds the drum, AFTER the floor that keeps gear 0 sustainable.
    /// </summary>
    /// <remarks>
    /// A tap has to be able to fund at least one slow oscillation, so the energy is
    /// max(base, what the slowest gear costs per tap). Gears above the lightest are unaffected
    /// unless the base is too small.
    /// </remarks>
    public float EffectiveTapEnergy
    {
        get
        {
            float decay = speedBag != null ? speedBag.EnergyDecayPerSecond : 0.42f;
            // GearRate already floors at 0.2; this floor keeps the division defined regardless.
            float slowestRate = Mathf.Max(0.05f, GearRate(0));
            // Between taps at rate r the bag loses decay / r energy, and 15% is added on top.
            // Example: 0.42 / 0.85 * 1.15 ≈ 0.568, which beats the 0.55 base.
            return Mathf.Max(tapEnergy, decay / slowestRate * 1.15f);
        }
    }
    /// <summary>The current gear, 0-based.</summary>
    public int Gear => gear;
    /// <summary>How many gears the climb has.</summary>
    public int GearCount => gearRates != null ? gearRates.Length : 1;

    protected override void Awake()
    {
        base.Awake();

        if (speedBag == null) speedBag = GetComponentInChildren<SpeedBagPhysics>();

        // One clip strike per tap.
        stepper = new StationClipStepper(SpeedBagStateHash, Mathf.Max(1, clipStrikeCount));
    }

    protected override void ConfigureDrill(ref DrillConfig config)
    {
        // Every tier starts at the slowest gear; the station changes the tempo as the gears change.
        float internalRate = GearRate(0);

        config.tempo = new TempoProfile
        {
            source        = TempoSourceKind.Station,
            rookieBps     = internalRate,
            proBps        = internalRate,
            championBps   = internalRate,
        };
        config.scoring.strayPolicy = StrayPolicy.Decay;
    }

    protected override void OnPunchStationEntered()
    {
        gear = 0;
        cleanRun = 0;
        queuedGearShift = 0;
        queuedRoundEnd = false;
        roundRunning = false;
        ResetSurvival();
        stepper.Reset();
        if (Drill != null) Drill.SetStationTempo(GearRate(0), TrainingClock.Now);
        // Start SLOW and VISIBLE, so the player sees the "tap it to build it up" half of the station.
        if (speedBag != null) { speedBag.StrikesPerSecond = GearRate(0) * 3f; speedBag.Kick(0.45f); }
        if (animator != null)
        {
            animator.SetBool(SpeedBagBoolHash, true);
            animator.SetFloat(SpeedBagRateHash, 0f);
        }
    }

    protected override void OnPunchStationExiting()
    {
        // A bag still ticking away while the player is running to the next station would show
        // up as a thud with nothing pressed.
        if (speedBag != null) { speedBag.ClearDrivenPhase(); speedBag.Stop(); }
        if (animator != null) animator.SetBool(SpeedBagBoolHash, false);
    }

    protected override void OnPunchStationTick(float deltaTime)
    {
        if (speedBag == null || Drill == null) return;

        bool graded = Drill.Mode == DrillMode.Rounds;
        // Survival totals reset only on the transition into graded mode, not on every graded tick.
        if (graded && !roundRunning) ResetSurvival();
        roundRunning = graded;

        // A round end queued by a lost life resolves at the top of the frame.
        if (queuedRoundEnd) { queuedRoundEnd = false; if (graded) Drill.StopRounds(TrainingClock.Now); }

        // Time spent at the highest gear reached.
        if (graded)
        {
            // Reaching a new peak restarts the count. Time spent below the peak is not counted.
            if (gear > highestGear)
            {
                highestGear = gear;
                secondsAtHighestGear = 0f;
            }
            if (gear == highestGear) secondsAtHighestGear += deltaTime;
        }

        // Applied before reading the beat rate, so the bag and clip use the re-anchored tempo this
        // same tick.
        ApplyQueuedGearShift();
        float beatsPerSecond = Drill.Beat.BeatsPerSecond;
        speedBag.StrikesPerSecond = beatsPerSecond * 3f;

        if (animator != null) stepper.Tick(animator, Time.deltaTime);

        // The bag's swing follows the drill's beat clock, offset so the strike frame lands on the platform.
        double cyclePhase = Drill.Beat.BeatAt(TrainingClock.Now);
        // Only the fraction of the beat count matters; the offset is then added and wrapped back
        // into 0..1.
        float t = (float)(cyclePhase - System.Math.Floor(cyclePhase));
        speedBag.SetDrivenPhase(Mathf.Repeat(t + drumPhaseOffset, 1f));

        System.Nullable<PunchType> tapped = TrainingInput.ReadPunch();
        if (tapped.HasValue && PunchDefinitions.DoesLand(tapped.Value)) SubmitTap(tapped.Value);
    }

    private void SubmitTap(PunchType type)
    {
        if (!(Drill.Vocabulary is HandVocabulary v)) return;

        int code = HandVocabulary.CodeFor(type);

        // How close the tap was to the next beat, against how much lateness the beat tolerates.
        var window = Drill.Caller.NextBeatWindow;
        // With no running caller, dt is 0 and the tap counts as dead on time.
        double dt = Drill.Caller.Running ? TrainingClock.Now - Drill.Caller.NextBeatTime : 0.0;
        // Example: Late 0.1 and dt 0.03 give timing 0.7 and power 0.835. With no late window,
        // timing is 0.5 and power 0.725.
        float timing = window.Late > 0.0001f ? Mathf.Clamp01(1f - (float)System.Math.Abs(dt) / Mathf.Max(0.02f, window.Late)) : 0.5f;
        float power = Mathf.Lerp(0.45f, 1f, timing);

        BeatGrade grade = Drill.Submit(v.Get(code), TrainingClock.Now, power).Grade;

        // Fed, early and late taps all step the clip and feed the bag; a stray does neither.
        bool fed = grade == BeatGrade.Perfect || grade == BeatGrade.Good;
        if (fed || grade == BeatGrade.Early || grade == BeatGrade.Late)
        {
            // Paced at the drill's own beat.
            stepper.Step(1f / Mathf.Max(0.05f, Drill.Beat.BeatsPerSecond));

            speedBag.Kick(EffectiveTapEnergy * power);
        }

        if (fed)
        {
            cleanRun++;
            // A zero or negative setting is treated as one tap per gear.
            if (cleanRun >= Mathf.Max(1, hitsToGearUp))
            {
                cleanRun = 0;
                ShiftGear(+1);
            }
        }
        else if (grade != BeatGrade.Early && grade != BeatGrade.Late)
        {
            // Early and Late keep the gear; anything else drops the streak and a gear.
            cleanRun = 0;
            ShiftGear(-1);
        }
    }

    // A missed beat drops a gear and, in a graded round, costs a life; the last life ends the round.
    protected override void OnBeatMissed()
    {
        cleanRun = 0;
        ShiftGear(-1);
        // A dropped beat takes the momentum with it, but the swing does not just switch off.
        if (speedBag != null) speedBag.Drain(0.12f);

        if (Drill == null || Drill.Mode != DrillMode.Rounds) return;
        // Pre-decrement: with 3 lives the third miss ends the round. Misses after that push below
        // zero and are pulled back to 0.
        if (--livesLeft > 0) return;

        livesLeft = 0;
        queuedRoundEnd = true;
    }

    /// <summary>Lives back to full, survival totals back to zero.</summary>
    /// <remarks>
    /// Called when the station is entered and when a graded round begins.
    /// </remarks>
    private void ResetSurvival()
    {
        livesLeft = Mathf.Max(1, lives);
        highestGear = 0;
        secondsAtHighestGear = 0f;
    }

    protected override string HudComboLabel
    {
        get
        {
            string punches = base.HudComboLabel;
            if (Drill == null || Drill.Mode != DrillMode.Rounds) return punches;

            var hearts = new StringBuilder();
            int capacity = Mathf.Max(1, lives);
            // Filled dots for lives left, hollow for lives lost.
            for (int i = 0; i < capacity; i++) hearts.Append(i < livesLeft ? '●' : '○');

            return $"{punches}   GEAR {gear + 1}/{GearCount}   {hearts}";
        }
    }

    /// <summary>
    /// Queues a gear change; it is applied at the top of the next tick.
    /// </summary>
    private void ShiftGear(int direction)
    {
        queuedGearShift += direction;
    }

    private void ApplyQueuedGearShift()
    {
        if (queuedGearShift == 0) return;

        // Queued shifts sum, so +1 and -1 in one tick cancel. Clamping means gear 0 with -2 stays
        // at 0 and the clock is not re-anchored.
        int target = Mathf.Clamp(gear + queuedGearShift, 0, GearCount - 1);
        queuedGearShift = 0;
        if (target == gear) return;

        gear = target;

        // One gear change, one beat-clock re-anchor at the new rate.
        if (Drill != null) Drill.SetStationTempo(GearRate(gear), TrainingClock.Now);
    }

    private float GearRate(int index)
    {
        if (gearRates == null || gearRates.Length == 0) return 1.2f;
        // Indexes past either end use the nearest gear, and no rate goes below 0.2.
        return Mathf.Max(0.2f, gearRates[Mathf.Clamp(index, 0, gearRates.Length - 1)]);
    }

    // Drains the oldest thrown punch from the queue when a punch lands on the bag.
    protected override void OnPunchAccepted(Vector3 hitPoint, Vector3 direction, float impulse)
    {
        // The consumed punch's details are discarded; only its removal from the queue matters
        // here.
        Thrown.TryConsume(Time.time, out _, out _);
    }
}
