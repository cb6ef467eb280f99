using System.Collections;
using UnityEngine;
using Eltedor.Training;
using Eltedor.UI;

/// <summary>
/// The round bell, the 10-second warning, the countdown, and a hit stop with a
/// small camera shake on clean hits.
///
/// Presentation only. It listens to the same <see cref="TrainingEvents"/> every
/// other consumer does; with no clips assigned it stays silent.
/// </summary>
public sealed class TrainingJuice : MonoBehaviour
{
    [Header("Bells")]
    [SerializeField] private AudioClip bellRoundStart;
    [SerializeField] private AudioClip bellWarning;
    [SerializeField] private AudioClip bellRoundEnd;
    [SerializeField] private AudioClip bellSessionEnd;
    [SerializeField] private AudioClip countdownTick;
    [SerializeField, Range(0f, 1f)] private float bellVolume = 0.85f;

    [Header("Mix")]
    [SerializeField] private UnityEngine.Audio.AudioMixerGroup output;

    [Header("Hit stop")]
    [Tooltip("Frames of time dilation on a clean hit. Small: this is a punctuation mark, not a slow-motion replay.")]
    [SerializeField] private float hitStopSeconds = 0.045f;
    [SerializeField, Range(0.05f, 1f)] private float hitStopScale = 0.18f;
    [Tooltip("A PERFECT landed at full power gets a longer beat than a GOOD does.")]
    [SerializeField] private float perfectStopMultiplier = 1.9f;

    private AudioSource source;
    private Coroutine hitStop;
    private float hitStopUntilRealtime;
    private float baseTimeScale = 1f;

    private void Awake()
    {
        source = gameObject.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        source.spatialBlend = 0f;           // a bell is not positional
        source.ignoreListenerPause = true;  // a bell sounds even frozen
        if (output != null)
            source.outputAudioMixerGroup = output;
    }

    /// <summary>Supplies the mixer group and the clips from code.</summary>
    internal void Configure(UnityEngine.Audio.AudioMixerGroup group, AudioClip start,
        AudioClip warning, AudioClip end, AudioClip session, AudioClip tick)
    {
        output = group;
        bellRoundStart = start;
        bellWarning = warning;
        bellRoundEnd = end;
        bellSessionEnd = session;
        countdownTick = tick;
        if (source != null && group != null)
            source.outputAudioMixerGroup = group;
    }

    private void OnEnable()
    {
        TrainingEvents.Bell += OnBell;
        TrainingEvents.Countdown += OnCountdown;
        TrainingEvents.BeatJudged += OnBeatJudged;
    }

    private void OnDisable()
    {
        TrainingEvents.Bell -= OnBell;
        TrainingEvents.Countdown -= OnCountdown;
        TrainingEvents.BeatJudged -= OnBeatJudged;
        EndHitStop();
    }

    private void OnBell(BellKind kind, int round)
    {
        AudioClip clip = kind switch
        {
            BellKind.RoundEnd => bellRoundEnd,
            BellKind.TenSecondWarning => bellWarning,
            BellKind.RoundStart => bellRoundStart,
            _ => bellSessionEnd,
        };
        Play(clip, bellVolume);
    }

    private void OnCountdown(int n) => Play(countdownTick, bellVolume * 0.6f);

    // Juice on a clean hit, scaled by how clean it was.
    private void OnBeatJudged(BeatJudgement j)
    {
        if (j.IsFreestyle)
            return;
        if (j.Grade != BeatGrade.Perfect && j.Grade != BeatGrade.Good)
            return;

        float stop = hitStopSeconds
                   * (j.Grade == BeatGrade.Perfect ? perfectStopMultiplier : 1f)
                   * Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(j.Power01));
        BeginHitStop(stop);

        // Subtle shake: the punch landed on a bag, and a bag has mass.
        var cam = Camera.main;
        if (cam != null)
        {
            var follow = cam.GetComponent<PlayerCameraFollow>();
            if (follow != null)
            {
                follow.NotifyHeavyBagPunchImpact(
                    cam.transform.position + cam.transform.forward * 2f,
                    cam.transform.forward,
                    Mathf.Lerp(3f, 9f, Mathf.Clamp01(j.Power01)));
            }
        }
    }

    // The round does not wait for juice.
    //
    // The dilation is refreshed forward: while hits are still landing its expiry
    // moves out to the latest one, and only one coroutine runs. When it expires it
    // hands timeScale back to what it found - it never zeroes it. While gameplay is
    // blocked by the UI, no hit stop starts.
    private void BeginHitStop(float seconds)
    {
        var gate = UIStateService.Instance;
        if (gate != null && gate.Claims.BlocksGameplay)
            return;

        hitStopUntilRealtime = Mathf.Max(
            hitStopUntilRealtime,
            Time.realtimeSinceStartup + seconds);

        if (hitStop != null)
            return;

        baseTimeScale = Time.timeScale > 0.01f ? Time.timeScale : 1f;
        Time.timeScale = hitStopScale;
        hitStop = StartCoroutine(HitStop());
    }

    private IEnumerator HitStop()
    {
        // Runs until the latest expiry, so continued strikes keep the dilation.
        while (Time.realtimeSinceStartup < hitStopUntilRealtime)
        {
            // If the UI blocks gameplay meanwhile, the hit stop gives up and leaves
            // timeScale to the UI.
            var gate = UIStateService.Instance;
            if (gate != null && gate.Claims.BlocksGameplay)
            {
                hitStop = null;
                hitStopUntilRealtime = 0f;
                yield break;
            }
            yield return null;
        }

        hitStop = null;
        hitStopUntilRealtime = 0f;
        Time.timeScale = baseTimeScale;
    }

    private void EndHitStop()
    {
        if (hitStop != null)
        {
            StopCoroutine(hitStop);
            hitStop = null;
            Time.timeScale = baseTimeScale;
        }
        hitStopUntilRealtime = 0f;
    }

    private void Play(AudioClip clip, float volume)
    {
        if (clip == null || source == null)
            return;
        source.PlayOneShot(clip, Mathf.Clamp01(volume));
    }
}
