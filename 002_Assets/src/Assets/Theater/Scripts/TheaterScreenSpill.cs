using UnityEngine;
using UnityEngine.Rendering;

namespace Eltedor.Theater
{
    /// The screen filling the room with its own light. The picture's average colour tints a small
    /// set of lights, so what's on screen is what's on the walls, the faces and the seats —
    /// a bright scene brightens the cinema, a dark one dims it, and there is no per-object
    /// lighting rig to tune from this side.
    ///
    /// The average is read off the GPU and is a mean: a dark frame with one small bright feature
    /// still lifts the room slightly.
    public sealed class TheaterScreenSpill : MonoBehaviour
    {
        [SerializeField] private TheaterScreen screen;

        [SerializeField] private Light[] lights = new Light[0];

        [Tooltip("Spill level while the screen is idle, as a fraction of full white.")]
        [SerializeField, Range(0f, 1f)] private float idleLevel = 0.08f;

        [SerializeField] private float sampleInterval = 0.12f;
        [SerializeField] private float attackSeconds = 0.1f;
        [SerializeField] private float releaseSeconds = 0.45f;

        [Tooltip("Lifts dim frames so mid-grey scenes still read on the seats. 1 = linear.")]
        [SerializeField, Range(0.3f, 1f)] private float response = 0.7f;

        private Color targetColour = Color.white;
        private Color colour = Color.white;
        private const int ReadMip = 4; // 16x9: small enough to be cheap, stable enough to trust

        private float[] fullWhite;
        private RenderTexture small;
        private float nextSample;
        private bool pending;
        private float targetLevel;
        private float level;

        private void Awake()
        {
            fullWhite = new float[lights.Length];
            for (int i = 0; i < lights.Length; i++)
                fullWhite[i] = (lights[i] != null) ? lights[i].intensity : 0f;
            level = targetLevel = idleLevel;
            Apply();
        }

        private void OnDestroy()
        {
            if (small != null)
            {
                small.Release();
                Destroy(small);
            }
        }

        private void Update()
        {
            var picture = (screen != null) ? screen.Picture : null;
            if (picture == null)
            {
                targetColour = Color.white;
                targetLevel = idleLevel;
            }
            else if (!pending && Time.unscaledTime >= nextSample
                     && SystemInfo.supportsAsyncGPUReadback)
            {
                nextSample = Time.unscaledTime + sampleInterval;
                Sample(picture);
            }

            float dt = Time.unscaledDeltaTime;
            float tau = (targetLevel > level) ? attackSeconds : releaseSeconds;
            float alpha = 1f - Mathf.Exp(-dt / Mathf.Max(0.01f, tau));
            level = Mathf.Lerp(level, targetLevel, alpha);
            colour = Color.Lerp(colour, targetColour, 1f - Mathf.Exp(-dt / 0.2f));

            Apply();
        }

        private void Sample(RenderTexture picture)
        {
            if (small == null)
            {
                small = new RenderTexture(256, 144, 0, RenderTextureFormat.ARGB32,
                    RenderTextureReadWrite.Linear)
                {
                    name = "TheaterSpillSample",
                    useMipMap = true,
                    autoGenerateMips = true
                };
                small.Create();
            }
            Graphics.Blit(picture, small);
            pending = true;
            AsyncGPUReadback.Request(small, ReadMip, TextureFormat.RGBA32, OnReadback);
        }

        private void OnReadback(AsyncGPUReadbackRequest request)
        {
            pending = false;
            if (request.hasError || this == null) return;
            var pixels = request.GetData<Color32>();
            if (pixels.Length == 0) return;

            float r = 0, g = 0, b = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                r += pixels[i].r;
                g += pixels[i].g;
                b += pixels[i].b;
            }
            float scale = pixels.Length * 255f;
            var mean = new Color(r / scale, g / scale, b / scale);

            float luma = 0.2126f * mean.r + 0.7152f * mean.g + 0.0722f * mean.b;
            float peak = Mathf.Max(mean.r, Mathf.Max(mean.g, mean.b));
            targetColour = (peak > 0.001f) ? new Color(mean.r / peak, mean.g / peak, mean.b / peak)
                                           : Color.white;
            targetLevel = Mathf.Max(idleLevel, Mathf.Pow(Mathf.Clamp01(luma), response));
        }

        private void Apply()
        {
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null) continue;
                lights[i].color = colour;
                lights[i].intensity = fullWhite[i] * level;
            }
        }
    }
}
