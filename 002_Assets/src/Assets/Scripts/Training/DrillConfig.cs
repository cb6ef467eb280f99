/*
 * Groups a station's round, tempo, stamina and scoring settings. The defaults take the tempo from
 * the combo at 1.5, 2.0 and 2.5 beats per second by difficulty.
 */
using System;

namespace Eltedor.Training
{
    // Everything a station tunes about its drill, serialized on the station.
    [Serializable]
    public struct DrillConfig
    {
        public RoundSettings rounds;
        public TempoProfile tempo;
        public StaminaSettings stamina;
        public ScoringRules scoring;

        public static DrillConfig Default => new DrillConfig
        {
            rounds = RoundSettings.Default,
            tempo = new TempoProfile { source = TempoSourceKind.Combo, rookieBps = 1.5f, proBps = 2.0f, championBps = 2.5f },
            stamina = StaminaSettings.Default,
            scoring = ScoringRules.Default,
        };

        /// <summary>
        /// Clamps each part in place, so it must be called on the stored field and not on a copy of
        /// the struct.
        /// </summary>
        public void Clamp()
        {
            rounds.Clamp();
            tempo.Clamp();
            stamina.Clamp();
            scoring.Clamp();
        }
    }
}
