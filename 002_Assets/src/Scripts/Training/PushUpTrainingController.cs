using UnityEngine;
using Eltedor.Training;

public sealed class PushUpTrainingController : TrainingStation
{
    [Header("Push-ups")]
    [Tooltip("Reps per second XBot_PushUp plays at its authored speed. The clip is 1.53 s long, " +
             "so one rep takes that long at rate 1. Used to scale the animator to the called tempo.")]
    [SerializeField] private float clipRepsPerSecond = 0.65f;

    [Tooltip("Reps per second per tier - 42, 57 and 72 a minute.")]
    [SerializeField] private float rookieTempo = 0.70f;
    [SerializeField] private float proTempo = 0.95f;
    [SerializeField] private float championTempo = 1.20f;

    [Tooltip("Below this much stamina the set fails and the boxer gets up. Not zero: a set " +
             "that ends the instant the bar empties gives the player no warning they are close.")]
    [SerializeField, Range(0f, 0.5f)] private float failStamina01 = 0.06f;

    [Tooltip("How far a fully drained boxer's tempo is dragged below the tier's. Form breaking " +
             "down under fatigue is the whole point; a constant tempo would just be a metronome.")]
    [SerializeField, Range(0.2f, 1f)] private float exhaustedTempoScale = 0.55f;

    public const string PushUpBool = "IsPushingUp";
    public const string PushUpRateParam = "PushUpRate";
    public const string PlyoTrigger = "PushUpPlyo";

    private static readonly int PushUpBoolHash = Animator.StringToHash(PushUpBool);
    private static readonly int PushUpRateHash = Animator.StringToHash(PushUpRateParam);
    private static readonly int PlyoTriggerHash = Animator.StringToHash(PlyoTrigger);

    private int reps;

    public override string StationId => "push-ups";

    protected override string DefaultLabel => "Push-Ups";
    protected override string DefaultCode  => "ST-07";

    protected override IBeatVocabulary CreateVocabulary() => new RepVocabulary(StationId);

    /// <summary>Reps done in the current attempt. Zeroed every time the station is entered.</summary>
    public int Reps => reps;

    protected override void OnStationEntered()
    {
        reps = 0;

        if (animator == null) return;
        // Clear a plyo trigger left over from a previous attempt.
        animator.ResetTrigger(PlyoTriggerHash);
        // A non-zero rate up front is what plays the front leaning support before the first rep.
        // At zero the animator holds the clip's FIRST frame - perfectly straight arms.
        animator.SetFloat(PushUpRateHash, 1f);
        animator.SetBool(PushUpBoolHash, true);
    }

    protected override void OnStationExiting()
    {
        if (animator == null) return;
        animator.SetBool(PushUpBoolHash, false);
        animator.ResetTrigger(PlyoTriggerHash);
    }

    // Scores on the press, not while the key is held, so holding it down cannot count reps.
    protected override void OnStationTick(float deltaTime)
    {
        if (Drill == null) return;

        // Fatigue slows the tempo gradually as stamina drains.
        float stamina = Drill.Stamina.Current01;
        float called = TempoFor(Drill.Difficulty) * Mathf.Lerp(exhaustedTempoScale, 1f, stamina);

        // The clip is authored at its own pace, so scaling the animator is what makes the rate
        // mean something on screen rather than being a number in the HUD and nothing else.
        if (animator != null)
        {
            animator.SetFloat(PushUpRateHash, Mathf.Clamp(called / Mathf.Max(0.01f, clipRepsPerSecond), 0.3f, 2.2f));
        }

        if (TrainingInput.RhythmPressed())
        {
            SubmitRep(TrainingInput.HardVariantHeld());
        }

        // Running dry ends the set.
        if (stamina <= failStamina01)
        {
            ExitTrainingMode();
        }
    }

    private void SubmitRep(bool plyo)
    {
        if (!(Drill.Vocabulary is RepVocabulary v)) return;

        float power = Mathf.Lerp(0.35f, 1f, Drill.Stamina.Current01);
        if (plyo) power *= 1.35f;

        BeatJudgement r = Drill.Submit(v.Get(plyo ? 1 : 0), TrainingClock.Now, power);

        // A stray does not count as a rep.
        if (r.Grade == BeatGrade.Stray) return;

        // Counted on any graded rep, not on Good alone: a player a beat behind still does reps.
        reps++;

        if (plyo && animator != null) animator.SetTrigger(PlyoTriggerHash);
    }

    private float TempoFor(DrillDifficulty d) => d switch
    {
        DrillDifficulty.Pro      => proTempo,
        DrillDifficulty.Champion => championTempo,
        _                        => rookieTempo,
    };
}
