using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Impact audio for the heavy bag.
///
/// Attached to the bag, and therefore spatial: a hit is heard where it lands,
/// and the shadow fighter's own work speaks from elsewhere down the rig. That
/// is the point of putting this on the bag rather than the fighter.
///
/// One clip is never enough. Canned combat sound fails on the second
/// repetition, because the ear learns the clip and stops hearing the session;
/// varied selection plus pitch and volume variation is what keeps a long
/// round sounding like a person rather than a loop of recordings.
/// </summary>
[RequireComponent(typeof(AudioSource))]
public sealed class HeavyBagAudio : MonoBehaviour
{
    [Header("Routing")]
    [SerializeField] private AudioMixerGroup output;

    [Header("Impact")]
    [SerializeField] private AudioClip[] mediumHits = new AudioClip[0];
    [SerializeField] private AudioClip[] heavyHits = new AudioClip[0];
    [Tooltip("Normalised power at which hits start using the heavy set.")]
    [Range(0f, 1f)]
    [SerializeField] private float heavyThreshold = 0.45f;

    [Header("Variation")]
    [Tooltip("Pitch is randomised by +/- this fraction, so repeated punches never phase together.")]
    [Range(0f, 0.5f)]
    [SerializeField] private float pitchJitter = 0.06f;
    [SerializeField] private float minVolume = 0.35f;
    [SerializeField] private float maxVolume = 1f;

    [Tooltip("Ignores retriggers closer together than this, so a combo does not stack into mush.")]
    [SerializeField] private float minInterval = 0.045f;

    [Header("Chain")]
    [Tooltip("Rattle layered on top of a hard hit. The bag's thump is the impact; the chain is what the impact does to everything the bag is hanging from, and layering the two is a bigger perceived upgrade than any single new clip.")]
    [SerializeField] private AudioClip[] chainRattle = new AudioClip[0];
    [SerializeField, Range(0f, 1f)] private float chainThreshold = 0.35f;
    [SerializeField, Range(0f, 1f)] private float chainVolume = 0.55f;
    [SerializeField] private float chainDelay = 0.055f;

    [SerializeField] private float minDistance = 2.5f;
    [SerializeField] private float maxDistance = 26f;

    private AudioSource source;
    private float lastPlayTime = -1f;
    private AudioClip lastClip;

    private void Awake()
    {
        source = GetComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = minDistance;
        source.maxDistance = maxDistance;
        source.dopplerLevel = 0f;
        if (output != null)
        {
            source.outputAudioMixerGroup = output;
        }
    }

    /// <param name="power01">The same normalised power value the deformer and
    /// the hit feedback receive, so the bag's dent, burst and sound all agree.</param>
    public void PlayImpact(float power01)
    {
        // Gated on power: a jab should not get a chain, a cross and anything
        // heavier should.
        if (chainRattle != null && chainRattle.Length > 0
            && power01 >= chainThreshold && isActiveAndEnabled)
        {
            StartCoroutine(PlayChain(power01));
        }

        if (source == null || Time.time - lastPlayTime < minInterval)
        {
            return;
        }

        power01 = Mathf.Clamp01(power01);
        AudioClip[] set = power01 >= heavyThreshold ? heavyHits : mediumHits;
        if (set == null || set.Length == 0)
        {
            set = power01 >= heavyThreshold ? mediumHits : heavyHits;
        }

        AudioClip clip = Pick(set);
        if (clip == null)
        {
            return;
        }

        lastPlayTime = Time.time;
        lastClip = clip;

        // Harder hits sit a touch lower: more mass, more cloth, more low energy.
        source.pitch = 1f - power01 * 0.1f + Random.Range(-pitchJitter, pitchJitter);
        source.PlayOneShot(clip, Mathf.Lerp(minVolume, maxVolume, power01));
    }

    // A moment behind the thump, so the two read as one event with a body to
    // it rather than as a single hollow sample.
    private System.Collections.IEnumerator PlayChain(float power01)
    {
        yield return new WaitForSeconds(chainDelay);
        AudioClip clip = Pick(chainRattle);
        if (clip == null)
        {
            yield break;
        }

        AudioSource s = GetComponent<AudioSource>();
        if (s == null)
        {
            yield break;
        }
        s.PlayOneShot(clip, Mathf.Clamp01(chainVolume * power01));
    }

    /// <summary>
    /// Random with retries, not plain uniform random: UnityEngine.Random.Range
    /// can hand back the previous clip, and two identical samples in a row is
    /// exactly the failure this avoids.
    /// </summary>
    private AudioClip Pick(AudioClip[] set)
    {
        if (set == null || set.Length == 0)
        {
            return null;
        }
        if (set.Length == 1)
        {
            return set[0];
        }

        const int Attempts = 4;
        for (int i = 0; i < Attempts; i++)
        {
            AudioClip candidate = set[Random.Range(0, set.Length)];
            if (candidate != lastClip)
            {
                return candidate;
            }
        }
        return set[Random.Range(0, set.Length)];
    }
}
