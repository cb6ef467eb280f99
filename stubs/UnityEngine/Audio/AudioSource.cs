// Stand-in for UnityEngine.AudioSource: no sound is output, but the state is kept — the clip, volume, pitch,
// loop, 3D settings, mixer group — and playback follows a simple clock (the frame loop's unscaled time, as
// Unity's audio runs on real time): Play starts the clip from `time`, it plays for its length divided by the
// pitch (or for ever when looping), Pause holds the position and Play resumes it, Stop rewinds; PlayOneShot
// sounds over it for the one-shot clip's length and counts towards isPlaying; Stop and Pause act on one-shots
// too. A disabled or inactive source does not play. Also AudioRolloffMode and AudioType (Unity's values).
using System;
using UnityEngine.Audio;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }

    /// <summary>The encodings Unity's audio loaders know, with Unity's values.</summary>
    public enum AudioType
    {
        UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21,
        XMA = 22, VAG = 23, AUDIOQUEUE = 24,
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip clipValue;
        float volumeValue = 1f, pitchValue = 1f, spatialBlendValue, panValue, dopplerValue = 1f;
        float minDistanceValue = 1f, maxDistanceValue = 500f;

        // playback: the clip's position is `position` while stopped or paused, and
        // position + (now - since) * pitch while playing
        bool playing, paused;
        double position, since;
        double oneShotsUntil = double.NegativeInfinity, oneShotsLeft;

        static double Now => Time.unscaledTimeAsDouble;

        public AudioClip clip
        {
            get => clipValue;
            set
            {
                if (ReferenceEquals(clipValue, value)) return;
                clipValue = value;
                playing = paused = false;   // a new clip does not go on playing the old one
                position = 0;
            }
        }

        public float volume { get => volumeValue; set => volumeValue = Mathf.Clamp01(value); }

        public float pitch
        {
            get => pitchValue;
            set
            {
                if (playing && !paused) { position = Position(); since = Now; }
                pitchValue = Mathf.Clamp(value, -3f, 3f);
            }
        }

        public bool loop { get; set; }

        public bool playOnAwake { get; set; } = true;

        public float spatialBlend { get => spatialBlendValue; set => spatialBlendValue = Mathf.Clamp01(value); }

        public float panStereo { get => panValue; set => panValue = Mathf.Clamp(value, -1f, 1f); }

        public AudioRolloffMode rolloffMode { get; set; } = AudioRolloffMode.Logarithmic;

        public float dopplerLevel { get => dopplerValue; set => dopplerValue = Mathf.Clamp(value, 0f, 5f); }

        public float minDistance { get => minDistanceValue; set => minDistanceValue = Mathf.Max(0f, value); }

        public float maxDistance { get => maxDistanceValue; set => maxDistanceValue = Mathf.Max(0f, value); }

        public bool ignoreListenerPause { get; set; }

        public AudioMixerGroup outputAudioMixerGroup { get; set; }

        /// <summary>True while the clip plays (not paused, not past its end) or a one-shot still sounds.</summary>
        public bool isPlaying
        {
            get
            {
                if (!Audible()) return false;
                Settle();
                return (playing && !paused) || Now < oneShotsUntil;
            }
        }

        /// <summary>The playback position in seconds.</summary>
        public float time
        {
            get
            {
                Audible();
                Settle();
                double at = Position();
                float length = clipValue != null ? clipValue.length : 0f;
                if (loop && length > 0f) at %= length;
                return (float)Math.Max(0.0, at);
            }
            set
            {
                float length = clipValue != null ? clipValue.length : 0f;
                position = Mathf.Clamp(value, 0f, length);
                since = Now;
            }
        }

        public void Play()
        {
            if (clipValue == null) return;
            if (!isActiveAndEnabled)
            {
                Debug.LogWarning("Can not play a disabled audio source");
                return;
            }
            Settle();
            if (playing && paused) ResumeOneShots();
            else if (playing) position = 0;     // playing again restarts the clip
            playing = true;
            paused = false;
            since = Now;
        }

        public void Pause()
        {
            if (!playing && Now >= oneShotsUntil) return;
            Settle();
            if (playing && !paused) { position = Position(); paused = true; }
            if (Now < oneShotsUntil) { oneShotsLeft = oneShotsUntil - Now; oneShotsUntil = double.NegativeInfinity; }
        }

        public void Stop()
        {
            playing = paused = false;
            position = 0;
            oneShotsUntil = double.NegativeInfinity;
            oneShotsLeft = 0;
        }

        public void PlayOneShot(AudioClip clip) => PlayOneShot(clip, 1f);

        public void PlayOneShot(AudioClip clip, float volumeScale)
        {
            if (clip == null || !isActiveAndEnabled) return;
            float rate = Mathf.Abs(pitchValue);
            if (rate <= 0f) return;
            oneShotsUntil = Math.Max(oneShotsUntil, Now + clip.length / rate);
        }

        double Position() => playing && !paused ? position + (Now - since) * pitchValue : position;

        /// <summary>A clip that ran to its end stops and rewinds.</summary>
        void Settle()
        {
            if (!playing || paused || loop || clipValue == null) return;
            double at = Position();
            if (at >= clipValue.length || at < 0) { playing = false; position = 0; }
        }

        void ResumeOneShots()
        {
            if (oneShotsLeft > 0) oneShotsUntil = Now + oneShotsLeft;
            oneShotsLeft = 0;
        }

        /// <summary>A source that was disabled or whose object went inactive has stopped, as in Unity.</summary>
        bool Audible()
        {
            if (isActiveAndEnabled) return true;
            if (playing || oneShotsUntil > double.NegativeInfinity) Stop();
            return false;
        }
    }
}
