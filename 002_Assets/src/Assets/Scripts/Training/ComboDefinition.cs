using System;
using UnityEngine;

namespace Eltedor.Training
{
    // One practice combo: a sequence of beat tokens in the vocabulary of the station
    // that runs it, the authored interval between beats, and per-beat overrides.
    [Serializable]
    public sealed class ComboDefinition
    {
        public string id = "";
        public string displayName = "";

        [Tooltip("The lowest difficulty this combo is offered at when cycling.")]
        public DrillDifficulty difficulty;

        [Tooltip("A reflex round: the station lights targets at random instead of calling these tokens.")]
        public bool reflex;

        [Tooltip("Beat tokens in the station's vocabulary. A token the vocabulary does not know calls a random beat.")]
        public string[] tokens = new string[0];

        [Tooltip("Seconds between beats, unless a beat overrides it.")]
        public float interval = 0.55f;

        [Tooltip("Per-beat overrides, by position in the combo.")]
        public ComboBeatOverride[] beats = new ComboBeatOverride[0];

        public int Length => tokens != null ? tokens.Length : 0;

        // Seconds before the beat at this position, scaled by the difficulty's tempo factor.
        public float SecondsBefore(int position, float tempoFactor)
        {
            float authored = interval > 0.05f ? interval : 0.55f;
            float seconds = OverrideAt(position).intervalOverride > 0f ? OverrideAt(position).intervalOverride : authored;
            return seconds * tempoFactor;
        }

        // Grid beats before the beat at this position when the station sets the tempo.
        public int GridStepsBefore(int position) => Mathf.Max(1, OverrideAt(position).gridSteps);

        public float WindowScaleAt(int position) => OverrideAt(position).windowScale > 0f ? OverrideAt(position).windowScale : 1f;

        ComboBeatOverride OverrideAt(int position)
            => beats != null && position >= 0 && position < beats.Length ? beats[position] : default;
    }
}
