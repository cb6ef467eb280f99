using System;

namespace Eltedor.Training
{
    // One called beat in a station's vocabulary: what to throw, its label and what
    // it costs. Two calls are the same call when their codes match.
    public readonly struct BeatCall : IEquatable<BeatCall>
    {
        public static readonly BeatCall None = new BeatCall(-1, "", 0f);

        public readonly int Code;
        public readonly string Token;
        public readonly float StaminaCost;

        public BeatCall(int code, string token, float staminaCost)
        {
            Code = code;
            Token = token ?? "";
            StaminaCost = staminaCost;
        }

        public bool Equals(BeatCall other) => Code == other.Code;
        public override bool Equals(object obj) => obj is BeatCall other && Equals(other);
        public override int GetHashCode() => Code;
        public static bool operator ==(BeatCall a, BeatCall b) => a.Code == b.Code;
        public static bool operator !=(BeatCall a, BeatCall b) => a.Code != b.Code;
    }

    // The timing window of one beat, in seconds either side of its target time.
    // Inside Perfect is perfect, inside Good is good, the rest of the window is
    // early or late.
    public readonly struct BeatWindow
    {
        public readonly float Early;
        public readonly float Late;
        public readonly float Perfect;
        public readonly float Good;

        public BeatWindow(float early, float late, float perfect, float good)
        {
            Early = early;
            Late = late;
            Perfect = perfect;
            Good = good;
        }

        public float Span => Early + Late;

        public BeatWindow Scaled(float factor) => new BeatWindow(Early * factor, Late * factor, Perfect * factor, Good * factor);

        public BeatGrade Grade(double delta)
        {
            double d = Math.Abs(delta);
            if (d <= Perfect) return BeatGrade.Perfect;
            if (d <= Good) return BeatGrade.Good;
            return delta < 0 ? BeatGrade.Early : BeatGrade.Late;
        }
    }
}
