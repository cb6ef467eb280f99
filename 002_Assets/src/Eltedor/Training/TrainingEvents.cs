/*
 * Static event hub for the training drill. The relay forwards drill events into the internal Raise
 * methods, and each Raise method fires the matching public event for whoever subscribed here.
 * Because the Raise methods are internal, code outside this assembly can only subscribe, never
 * raise. ResetStatics empties every event when play starts, so static subscriber lists do not
 * carry over between play sessions.
 */
using System;
using Eltedor.Training;

/// <summary>
/// The training vertical's one public door for everything after it.
///
/// Every event here is raised by the station's relay; consumers subscribe here
/// instead of wiring to the drill.
/// </summary>
public static class TrainingEvents
{
    /// <summary>Fires when a station is entered.</summary>
    public static event Action<ITrainingStation> StationEntered;
    /// <summary>Fires when a station is exited.</summary>
    public static event Action<ITrainingStation> StationExited;

    /// <summary>
    /// The relay passes the station it was constructed with, so a consumer listening to several
    /// stations can tell which one changed mode.
    /// </summary>
    public static event Action<ITrainingStation, DrillMode> ModeChanged;
    public static event Action<ITrainingStation, ComboDefinition, DrillDifficulty> ComboSelected;

    /// <summary>
    /// RaiseRoundPhase passes the drill round's three arguments through unchanged and in the same
    /// order.
    /// </summary>
    public static event Action<RoundPhase, RoundPhase, int> RoundPhaseChanged;
    public static event Action<BellKind, int> Bell;
    public static event Action<int> Countdown;

    public static event Action<ScheduledBeat> BeatCalled;
    public static event Action<ScheduledBeat> BeatWindowOpened;
    public static event Action<BeatJudgement> BeatJudged;
    public static event Action<ComboRunSummary> ComboCompleted;

    public static event Action<float> StaminaChanged;
    public static event Action<bool> ExhaustionChanged;

    public static event Action<TrainingTotals> TotalsChanged;
    /// <summary>
    /// The relay raises this just before RunCompleted, and only when the run's Bests flags are not
    /// None.
    /// </summary>
    public static event Action<PersonalBestFlags, TrainingBestRecord> PersonalBest;
    public static event Action<TrainingRunResult> RunCompleted;

    /// <summary>
    /// The null-conditional Invoke reads the delegate once, so raising an event with no subscribers
    /// does nothing.
    /// </summary>
    internal static void RaiseStationEntered(ITrainingStation s) => StationEntered?.Invoke(s);
    internal static void RaiseStationExited(ITrainingStation s) => StationExited?.Invoke(s);
    internal static void RaiseModeChanged(ITrainingStation s, DrillMode m) => ModeChanged?.Invoke(s, m);
    internal static void RaiseComboSelected(ITrainingStation s, ComboDefinition c, DrillDifficulty d) => ComboSelected?.Invoke(s, c, d);
    internal static void RaiseRoundPhase(RoundPhase f, RoundPhase t, int r) => RoundPhaseChanged?.Invoke(f, t, r);
    internal static void RaiseBell(BellKind k, int r) => Bell?.Invoke(k, r);
    internal static void RaiseCountdown(int n) => Countdown?.Invoke(n);
    internal static void RaiseBeatCalled(ScheduledBeat b) => BeatCalled?.Invoke(b);
    internal static void RaiseBeatWindowOpened(ScheduledBeat b) => BeatWindowOpened?.Invoke(b);
    internal static void RaiseBeatJudged(BeatJudgement j) => BeatJudged?.Invoke(j);
    internal static void RaiseComboCompleted(ComboRunSummary s) => ComboCompleted?.Invoke(s);
    internal static void RaiseStamina(float v) => StaminaChanged?.Invoke(v);
    internal static void RaiseExhaustion(bool v) => ExhaustionChanged?.Invoke(v);
    internal static void RaiseTotals(TrainingTotals t) => TotalsChanged?.Invoke(t);
    internal static void RaisePersonalBest(PersonalBestFlags f, TrainingBestRecord r) => PersonalBest?.Invoke(f, r);
    internal static void RaiseRunCompleted(TrainingRunResult r) => RunCompleted?.Invoke(r);

    /// <summary>
    /// SubsystemRegistration runs at play start before any scene loads. Clearing the events here
    /// drops handlers still held in static fields from an earlier play session in the same domain.
    /// </summary>
    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        StationEntered = null;
        StationExited = null;
        ModeChanged = null;
        ComboSelected = null;
        RoundPhaseChanged = null;
        Bell = null;
        Countdown = null;
        BeatCalled = null;
        BeatWindowOpened = null;
        BeatJudged = null;
        ComboCompleted = null;
        StaminaChanged = null;
        ExhaustionChanged = null;
        TotalsChanged = null;
        PersonalBest = null;
        RunCompleted = null;
    }
}
