/*
 * Shared training enums covering beat grades, bells, difficulty, drill mode, round phases, medals,
 * stray-input policy and tempo source.
 */
using System;

namespace Eltedor.Training
{
    public enum BeatGrade
    {
        Perfect,
        Good,
        Early,
        Late,
        Wrong,
        Miss,
        Stray,
    }

    public enum BellKind
    {
        RoundStart,
        TenSecondWarning,
        RoundEnd,
        SessionEnd,
    }

    public enum DrillDifficulty
    {
        Rookie,
        Pro,
        Champion,
    }

    public enum DrillMode
    {
        Freestyle,
        Rounds,
    }

    /// <summary>
    /// Bit flags let several records combine; for example, Score | Accuracy is 5, and None (0)
    /// means no new record.
    /// </summary>
    [Flags]
    public enum PersonalBestFlags
    {
        None = 0,
        Score = 1,
        Streak = 2,
        Accuracy = 4,
        Landed = 8,
        PeakPower = 16,
        PerMinute = 32,
    }

    public enum RoundPhase
    {
        Idle,
        Countdown,
        Work,
        Rest,
        Finished,
    }

    /// <summary>
    /// The ordinals run from D = 0 to S = 4, so a numeric comparison ranks S above D.
    /// </summary>
    public enum RunMedal
    {
        D,
        C,
        B,
        A,
        S,
    }

    public enum StrayPolicy
    {
        Ignore,
        Decay,
        Break,
    }

    public enum TempoSourceKind
    {
        Combo,
        Station,
    }
}
