/*
 * Plays the assigned clip as a non-spatial loop that fades in from silence. Awake starts the
 * AudioSource at zero volume, and Update eases it toward the target using unscaled time, so a zero
 * time scale does not stall the fade.
 */
using UnityEngine;
using UnityEngine.Audio;

[RequireComponent(typeof(AudioSource))]
public sealed class AmbienceAudio : MonoBehaviour
{
    [SerializeField]
    private AudioClip loop;
    [SerializeField]
    private AudioMixerGroup output;
    [SerializeField, Range(0f, 1f)]
    private float volume = 0.22f;
    [SerializeField]
    private float fadeSeconds = 1.6f;

    private AudioSource source;

    private void Awake()
    {
        source = GetComponent<AudioSource>();
        source.clip = loop;
        source.loop = true;
        source.playOnAwake = false;
        source.spatialBlend = 0f;
        source.volume = 0f;

        if (output != null)
        {
            source.outputAudioMixerGroup = output;
        }

        if (loop != null)
        {
            source.Play();
        }
    }

    private void Update()
    {
        if (source == null)
        {
            return;
        }

        float target = loop != null ? volume : 0f;
        // The rate is one full volume unit per fadeSeconds. At 1.6 s, reaching 0.22 takes about
        // 0.35 s, and a value of zero or less snaps at once.
        source.volume = fadeSeconds <= 0f ? target : Mathf.MoveTowards(source.volume, target, Time.unscaledDeltaTime / fadeSeconds);
    }
}
