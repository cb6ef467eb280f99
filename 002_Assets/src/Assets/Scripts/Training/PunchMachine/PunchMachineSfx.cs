using UnityEngine;

namespace Eltedor.Training.PunchMachine
{
    /// <summary>
    /// The machine's small synthesized sound bank, generated entirely at runtime.
    /// Built lazily once, cleared on domain reload.
    /// </summary>
    public static class PunchMachineSfx
    {
        static AudioClip[] clips;
        const int Rate = 44100;

        // note = {Hz,            seconds}; {0,0.05} is a 50 ms rest.
        static readonly float[][][] scores =
        {
            new[] { new[] { 988f, 0.07f }, new[] { 1319f, 0.22f } },                                                      // P#1 perfect/good
            new[] { new[] { 660f, 0.09f }, new[] { 0f, 0.05f }, new[] { 660f, 0.09f } },                                  // P#2 weak
            new[] { new[] { 1320f, 0.16f } },                                                                             // PRIME
            new[] { new[] { 220f, 0.05f }, new[] { 330f, 0.05f }, new[] { 440f, 0.12f } },                                // attempt miss
            new[] { new[] { 784f, 0.07f }, new[] { 988f, 0.07f }, new[] { 1175f, 0.07f }, new[] { 1568f, 0.28f } },       // round-in run
            new[] { new[] { 1760f, 0.018f } },                                                                            // countdown 1
            new[] { new[] { 523f, 0.14f }, new[] { 392f, 0.14f }, new[] { 262f, 0.32f } },                                // timeout
            new[] { new[] { 523f, 0.09f }, new[] { 659f, 0.09f }, new[] { 784f, 0.09f }, new[] { 1047f, 0.09f }, // banked
                new[] { 0f, 0.04f }, new[] { 784f, 0.09f }, new[] { 1047f, 0.36f } },
        };

        /// <summary>One of the eight clips above, built on first ask.</summary>
        public static AudioClip Get(int index)
        {
            if (clips == null) Build();
            return index >= 0 && index < clips.Length ? clips[index] : null;
        }

        static void Build()
        {
            clips = new AudioClip[scores.Length];
            for (int i = 0; i < scores.Length; i++)
                clips[i] = Render("PunchMachine_Blip_" + i, scores[i], triangle: i == 3);
        }

        static AudioClip Render(string name, float[][] notes, bool triangle)
        {
            float total = 0f;
            foreach (var n in notes) total += n[1];
            int samples = Mathf.CeilToInt(total * Rate) + 64;
            var data = new float[samples];
            int at = 0;
            foreach (var n in notes)
            {
                int len = Mathf.CeilToInt(n[1] * Rate);
                float hz = n[0];
                for (int i = 0; i < len && at + i < samples; i++)
                {
                    if (hz <= 0f) continue;
                    float t = (float)i / Rate;
                    float ph = Mathf.Repeat(t * hz, 1f);
                    float w = triangle ? 1f - 4f * Mathf.Abs(ph - 0.5f) : ph < 0.5f ? 1f : -1f;   // triangle or square
                    float attack = Mathf.Clamp01(i / (Rate * 0.004f));                             // 4 ms ramp-in: no click on the tone edge
                    float fade = Mathf.Exp(-3.2f * t / Mathf.Max(0.02f, n[1]));                   // ~ -28 dB by the end of each note
                    data[at + i] = w * attack * fade * 0.32f;
                }
                at += len;
            }
            var clip = AudioClip.Create(name, samples, 1, Rate, false);
            clip.SetData(data, 0);
            return clip;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => clips = null;   // stale cross-domain state is null'd, never Destroy'd
    }
}
