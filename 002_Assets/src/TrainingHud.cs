using Eltedor.Training;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// A read-only snapshot of the station's intent, for tooling and inspectors.
///
/// Kept free of Unity object references on purpose: an editor can sample it
/// once per frame, copy it into its own state, and reason about it from the
/// captured stream without ever seeing a live scene object. That is the whole
/// point of it. Putting a Transform or a MonoBehaviour in here would tie replay
/// to having the same scene loaded, which is exactly what needs to be avoided.
/// </summary>
public readonly struct TrainingHudSnapshot
{
    public readonly bool Active;
    public readonly string Label;
    public readonly string Code;
    public readonly string StationId;
    public readonly DrillMode Mode;
    public readonly RoundPhase Phase;
    public readonly int RoundIndex;
    public readonly int RoundCount;
    public readonly float PhaseRemaining;
    public readonly float SessionElapsed;
    public readonly int Score;
    public readonly int Streak;
    public readonly int BestStreak;
    public readonly int Landed;
    public readonly float Accuracy01;
    public readonly float Stamina01;
    public readonly float PeakPower;
    public readonly float AveragePower;
    public readonly float PerMinute;
    public readonly float LastContactTime;
    public readonly string ComboName;
    public readonly int BestScore;

    public TrainingHudSnapshot(
        bool active,
        string label,
        string code,
        string stationId,
        DrillMode mode,
        RoundPhase phase,
        int roundIndex,
        int roundCount,
        float phaseRemaining,
        float sessionElapsed,
        int score,
        int streak,
        int bestStreak,
        int landed,
        float accuracy01,
        float stamina01,
        float peakPower,
        float averagePower,
        float perMinute,
        float lastContactTime,
        string comboName,
        int bestScore)
    {
        Active = active;
        Label = label;
        Code = code;
        StationId = stationId;
        Mode = mode;
        Phase = phase;
        RoundIndex = roundIndex;
        RoundCount = roundCount;
        PhaseRemaining = phaseRemaining;
        SessionElapsed = sessionElapsed;
        Score = score;
        Streak = streak;
        BestStreak = bestStreak;
        Landed = landed;
        Accuracy01 = accuracy01;
        Stamina01 = stamina01;
        PeakPower = peakPower;
        AveragePower = averagePower;
        PerMinute = perMinute;
        LastContactTime = lastContactTime;
        ComboName = comboName;
        BestScore = bestScore;
    }
}
