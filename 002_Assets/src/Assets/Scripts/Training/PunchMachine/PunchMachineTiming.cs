/*
 * Timing grades for a punch-machine hit; Poor is the zero value.
 */
namespace Eltedor.Training.PunchMachine
{
    public enum PunchMachineTiming
    {
        Poor,
        Good,
        Perfect,
    }
}
