using System;
using UnityEngine;

namespace Eltedor.UI
{
    /// <summary>
    /// Season promo data: an ordered set of slides with art and copy, each
    /// held on screen for a fixed time.
    /// </summary>
    [CreateAssetMenu(fileName = "SeasonPromo", menuName = "Eltedor/Season Promo")]
    public sealed class SeasonPromo : ScriptableObject
    {
        [Serializable]
        public sealed class Slide
        {
            public Texture2D art;
            public string headline = "SEASON ONE";
            [TextArea(2, 4)]
            public string body = "";

            [Tooltip("Optional. Leave blank for a slide that is presentation only.")]
            public string ctaLabel = "";
            public string ctaSceneName = "";
        }

        public string seasonCode = "S-01";
        public Slide[] slides = Array.Empty<Slide>();

        [Tooltip("Seconds each slide is held before the next one comes up.")]
        public float slideDuration = 6f;
    }
}
