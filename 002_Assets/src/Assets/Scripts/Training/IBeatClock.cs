/*
 * Converts between time in seconds and a fractional beat number.
 */
namespace Eltedor.Training
{
    public interface IBeatClock
    {
        float BeatsPerSecond { get; }

        double BeatAt(double now);
        double TimeOfBeat(double beat);
    }
}
