using Eltedor.Training;

/// <summary>
/// The seam between the drill and the world.
///
/// The drill emits only what it owns. This forwards those facts onto
/// <see cref="TrainingEvents"/>, which is the door everything else reads through,
/// so other consumers never wire to the drill directly.
///
/// It reads, it never steers. No subscriber gets write access to anything here.
/// </summary>
public sealed class TrainingDrillRelay
{
    private readonly ITrainingStation station;
    private readonly TrainingDrill drill;
    private bool wired;

    public TrainingDrillRelay(ITrainingStation station, TrainingDrill drill)
    {
        this.station = station;
        this.drill = drill;

        // The drill reports with the station that owns it.
        if (drill != null)
            drill.Owner = station;
    }

    public void Wire()
    {
        if (wired || drill == null)
            return;
        wired = true;

        drill.ModeChanged += OnMode;
        drill.ComboSelected += OnCombo;

        drill.Round.PhaseChanged += TrainingEvents.RaiseRoundPhase;
        drill.Round.Bell += TrainingEvents.RaiseBell;
        drill.Round.CountdownTick += TrainingEvents.RaiseCountdown;

        drill.BeatCalled += TrainingEvents.RaiseBeatCalled;
        drill.BeatWindowOpened += TrainingEvents.RaiseBeatWindowOpened;
        drill.BeatJudged += TrainingEvents.RaiseBeatJudged;
        drill.ComboCompleted += TrainingEvents.RaiseComboCompleted;

        drill.Stamina.Changed += TrainingEvents.RaiseStamina;
        drill.Stamina.ExhaustionChanged += TrainingEvents.RaiseExhaustion;
        drill.Session.TotalsChanged += TrainingEvents.RaiseTotals;

        drill.RunCompleted += OnRunCompleted;
    }

    public void Unwire()
    {
        if (!wired || drill == null)
            return;
        wired = false;

        drill.ModeChanged -= OnMode;
        drill.ComboSelected -= OnCombo;

        drill.Round.PhaseChanged -= TrainingEvents.RaiseRoundPhase;
        drill.Round.Bell -= TrainingEvents.RaiseBell;
        drill.Round.CountdownTick -= TrainingEvents.RaiseCountdown;

        drill.BeatCalled -= TrainingEvents.RaiseBeatCalled;
        drill.BeatWindowOpened -= TrainingEvents.RaiseBeatWindowOpened;
        drill.BeatJudged -= TrainingEvents.RaiseBeatJudged;
        drill.ComboCompleted -= TrainingEvents.RaiseComboCompleted;

        drill.Stamina.Changed -= TrainingEvents.RaiseStamina;
        drill.Stamina.ExhaustionChanged -= TrainingEvents.RaiseExhaustion;
        drill.Session.TotalsChanged -= TrainingEvents.RaiseTotals;

        drill.RunCompleted -= OnRunCompleted;
    }

    private void OnRunCompleted(TrainingRunResult r)
    {
        if (r.Bests != PersonalBestFlags.None)
            TrainingEvents.RaisePersonalBest(r.Bests, r.Record);
        TrainingEvents.RaiseRunCompleted(r);
    }

    private void OnMode(DrillMode m) => TrainingEvents.RaiseModeChanged(station, m);
    private void OnCombo(ComboDefinition c, DrillDifficulty d) => TrainingEvents.RaiseComboSelected(station, c, d);
}
