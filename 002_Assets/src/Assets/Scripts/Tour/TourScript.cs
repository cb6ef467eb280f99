/*
 * Holds the tour's per-step text and audio as an asset: the director looks a step up by id through
 * Find and reads its objective for the tracker, keyHint for the footer, and caption and voice for
 * the announcer, along with the shared chime, chime lead and busy caption.
 */
using System;
using UnityEngine;

namespace Eltedor.Tour
{
    /// <summary>
    /// What the PA says along the trail, step by step: the tracker's
    /// objective, the key hint shown near the target, and the caption with
    /// its voice clip.
    /// </summary>
    [CreateAssetMenu(menuName = "Eltedor/Tour Script", fileName = "TourScript")]
    public sealed class TourScript : ScriptableObject
    {
        public const string ResourcePath = "Tour/TourScript";

        [Serializable]
        public sealed class Line
        {
            [Tooltip("TourProgress step id: controls, punch, store, vote, seat, done.")]
            public string stepId;
            [Tooltip("The scene the step happens in; the trail routes through the lobby to get there.")]
            public string sceneName;
            [Tooltip("The tracker's one-line objective.")]
            public string objective;
            [Tooltip("The key hint shown in the tracker once the target is near, e.g. [E] USE MACHINE.")]
            public string keyHint;
            [Tooltip("What the PA says. The caption shows this verbatim; the voice clip is generated from it.")]
            [TextArea(2, 5)]
            public string caption;
            public AudioClip voice;
        }

        /// <summary>
        /// Starts as an empty array, so Find on a freshly created asset loops zero times and
        /// returns null.
        /// </summary>
        public Line[] lines = Array.Empty<Line>();
        [Tooltip("The rising three-note chime, played only before the first announcement of a run.")]
        public AudioClip chime;
        [Tooltip("The voice starts this long after the chime, over its tail.")]
        public float chimeLead = 1.15f;
        [Tooltip("Shown (no voice) when every machine or kiosk for the step is taken.")]
        public string busyCaption =
            "Everything's in use right now. Hang on a moment, or skip this step from the Esc menu.";

        public Line Find(string stepId)
        {
            // Linear scan in array order that skips null slots; when two lines share a stepId the
            // first wins, and an unknown id yields null, after which the director shows the raw
            // step id as the objective and announces nothing.
            foreach (var line in lines)
                if (line != null && line.stepId == stepId) return line;
            return null;
        }
    }
}
