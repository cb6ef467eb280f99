using System.Collections;
using System.Collections.Generic;
using Eltedor.UI;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UIElements;

namespace Eltedor.Tour
{
    /// <summary>
    /// The facility's public address: a soft chime leads a line of park narration, which
    /// plays with radio crackle while a caption mirrors every word for muted or absent
    /// speakers (the closed-caption allowance the
    /// guideline set permits for voice over gameplay). Lines never overlap: a new tour
    /// line replaces the current one, and admin lines queue behind each other.
    ///
    /// One owner — TourCompletionBeat performs the reveal, the tutorial's completion
    /// notice uses the same line, and MiniGameManager reads IsSpeaking so gym scoreboards
    /// never speak over an announcement.
    /// </summary>
    public sealed class PaAnnouncer : MonoBehaviour
    {
        /// <summary>The single live announcer; a second one destroys itself on Awake.</summary>
        public static PaAnnouncer Instance { get; private set; }

        /// <summary>
        /// A 4 s clip holds its caption and blocks the next line for 4.6 s, plus the chime lead
        /// when a chime comes first.
        /// </summary>
        private const float TailSeconds = 0.6f;      /// Room kept after a clip's voice before the next line.

        /// <summary>The duck an admin-channel spoken line holds gameplay music and sound
        ///    to, linear (roughly −12 dB). Held until the
        ///    admin queue empties.</summary>
        public const float AdminDuckLinear = 0.25f;
        /// <summary>
        /// The same owner key lowers and restores the level, so setting it back to 1 lifts only
        /// this announcer's duck.
        /// </summary>
        private const string DuckOwner = "pa";

        private AudioSource source;
        private VisualElement caption;
        private Label captionText;
        private Coroutine routine;

        /// <summary>One line as the loop receives it.
        ///    AdminId names the cue it answers — replacement and cancellation locate
        ///    queued and current lines by it. Tour callers leave it zero, and tour lines
        ///    never carry an admin id: the two channels meet only in the resume rule.</summary>
        private struct Line
        {
            /// <summary>
            /// Zero marks a tour line: Begin neither ducks nor sets AdminSpeaking for it, so admin
            /// cues need a nonzero id.
            /// </summary>
            public int AdminId;
            public string Text;
            public AudioClip Voice;
            public AudioClip Chime;
            public float ChimeLead;
        }

        private readonly Queue<Line> adminQueue = new Queue<Line>();
        /// <summary>
        /// Nonzero exactly while an admin line is on the air; AdminSpeaking and the queue routing
        /// both read it.
        /// </summary>
        private int adminId;

        /// <summary>The tour channel's current line, for the preempt-and-resume rule —
        ///    an admin line that arrives while one is speaking records it in tourResume,
        ///    and Next() starts it again once the admin queue empties
        ///    (the resume, not the abort). Set at Begin only for tour lines.</summary>
        private Line? tourLine;
        /// <summary>
        /// There is one slot. A later tour line arriving under an admin line overwrites the held
        /// one, so only the newest resumes.
        /// </summary>
        private Line? tourResume;

        /// <summary>True while a line may still be in the air — text shown or voice playing.</summary>
        public bool IsSpeaking => routine != null;
        /// <summary>Chimes played so far (the lead tones before each spoken line).</summary>
        public int ChimesPlayed { get; private set; }
        /// <summary>The clip behind the most recent line, for tests and the gameplay case to confirm.</summary>
        public AudioClip LastVoice { get; private set; }
        /// <summary>
        /// False during the tail and for caption-only lines, while IsSpeaking stays true.
        /// </summary>
        public bool VoicePlaying => source != null && source.isPlaying;
        /// <summary>Whether an admin-channel line is what is on the air right now — the
        ///    campaign manager defers campaign stage lines while it is (a
        ///    campaign event waits out a speaking admin clip).</summary>
        public bool AdminSpeaking => adminId != 0;
        /// <summary>The cue id of the admin line on the air, or 0.</summary>
        public int CurrentAdminId => adminId;
        /// <summary>
        /// Excludes the line on the air.
        /// </summary>
        public int AdminQueued => adminQueue.Count;
        /// <summary>The line currently on screen, or null — what the captions hold for muted players.</summary>
        public string CaptionText { get; private set; }
        /// <summary>Admin-channel lines whose speaking completed or was cancelled. The
        ///    campaign walkthrough counts these — every campaign line travels the admin
        ///    channel, so a tour line finishing in the same moment can never satisfy a
        ///    campaign beat.</summary>
        public int AdminLinesPlayed { get; private set; }

        private void Awake()
        {
            if (Instance != null && Instance != this)
            {
                // Removes only this component; the GameObject and the live instance stay.
                Destroy(this);
                return;
            }
            Instance = this;
        }

        private void OnDestroy()
        {
            /// The ducks are statics, so a listener leaving mid-announcement would
            /// otherwise leave the level lowered with nobody left to return it.
            if (AdminSpeaking) UIStateService.Instance?.SetGameplayDuck(DuckOwner, 1f);
            // A duplicate destroying itself leaves the live Instance in place.
            if (Instance == this) Instance = null;
        }

        /// <summary>Wired by SceneUI; creates its own one-shot source so narration and effects never share a voice.</summary>
        internal void Bind(VisualElement hudRoot, AudioMixerGroup voiceGroup)
        {
            caption = hudRoot?.Q<VisualElement>("pa-caption");
            captionText = hudRoot?.Q<Label>("pa-caption-text");
            source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 2D, so the narration level does not depend on where the listener stands.
            source.spatialBlend = 0f;
            source.ignoreListenerPause = true;
            /// Plays over the pause menu too — ignoreListenerPause keeps it running.
            source.outputAudioMixerGroup = voiceGroup;
        }

        /// <summary>Speak a tour line, replacing the current one. Nulls are allowed: with
        ///    no clip the caption carries the line alone.</summary>
        public void Announce(string text, AudioClip voice, AudioClip chime = null, float chimeLead = 1.15f)
        {
            var line = new Line { Text = text, Voice = voice, Chime = chime, ChimeLead = chimeLead };
            /// The resume: an admin line on the air holds the tour channel's arrival
            /// line aside rather than cutting it off — the chime belongs to the line that
            /// carried it, so the resume omits the jingle.
            if (AdminSpeaking) { tourResume = WithoutChime(line); return; }
            // Halting first stops the old coroutine, so its Next can never fire and start another
            // line over this one.
            Halt();
            Begin(line);
        }

        /// <summary>The player-facing lever: lines by cue id,
        ///    replaceable and cancellable, every line its own chime. A line arriving
        ///    while another is airborne queues behind it in arrival order;
        ///    a tour line speaking when the first admin line takes the air is held aside
        ///    for the resume — the one cross-channel rule of this announcer.</summary>
        public void AnnounceAdmin(int id, string text, AudioClip voice, AudioClip chime,
            float chimeLead = 1.15f)
        {
            var line = new Line
            {
                AdminId = id, Text = text, Voice = voice, Chime = chime, ChimeLead = chimeLead,
            };
            if (AdminSpeaking)
            {
                // Queued lines wait in arrival order behind the speaking line, and the duck stays
                // down throughout.
                adminQueue.Enqueue(line);
                return;
            }
            /// The resume: the line arriving on an empty admin queue
            /// preempts whatever the tour channel is saying. The chime is omitted on
            /// the resumed line — speak, not a second hello for a line that already
            /// had its chime.
            if (tourLine.HasValue)
                tourResume = WithoutChime(tourLine.Value);
            // Halt clears tourLine, so the held copy must be taken before it. The resumed line
            // restarts from its beginning.
            Halt();
            Begin(line);
        }

        /// <summary>Stop the cued line if it is speaking, otherwise drop the queued lines
        ///    carrying that id (the staff lab's Clear). False if the cue spoke nothing
        ///    here.</summary>
        public bool CancelAdmin(int id)
        {
            // Tour lines carry id 0, so 0 never matches the speaking line.
            if (id != 0 && adminId == id)
            {
                // Halt leaves adminId set, so Next still sees an admin line ending. It starts the
                // next queued cue, or lifts the duck and resumes the held tour line.
                Halt();
                /// A cancelled line counts as played, and the next queued line starts.
                AdminLinesPlayed++;
                Next();
                return true;
            }
            /// Only a line still queued behind the speaking one: rebuild the queue
            /// without that cue's lines.
            var kept = new List<Line>(adminQueue);
            // Drops every queued line with that id, not just the first; the kept lines keep their
            // order.
            int removed = kept.RemoveAll(l => l.AdminId == id);
            adminQueue.Clear();
            kept.ForEach(adminQueue.Enqueue);
            return removed > 0;
        }

        /// <summary>Silence and clear — scene exits. Never silences an admin line in
        ///    flight: the admin side owns its own halt.</summary>
        public void Stop()
        {
            // Cleared even under an admin line, so a held tour line never returns after Stop.
            tourResume = null;
            if (AdminSpeaking) return;
            Halt();
        }

        /// <summary>A tour line's resume copy carries its voice, chime and caption line
        ///    unchanged, chime aside: an admin response is its own hello.</summary>
        private static Line WithoutChime(Line l) { l.Chime = null; return l; }

        private void Begin(Line line)
        {
            adminId = line.AdminId;
            tourLine = line.AdminId == 0 ? line : (Line?)null;
            // Each admin line sets the duck again. Only Next, once the queue is empty, or
            // OnDestroy returns it to 1.
            if (line.AdminId != 0) UIStateService.Instance?.SetGameplayDuck(DuckOwner, AdminDuckLinear);
            // Run always yields before it clears routine, so this assignment is in place before
            // Run can clear it.
            routine = StartCoroutine(Run(line.Text, line.Voice, line.Chime, line.ChimeLead));
        }

        private void Halt()
        {
            // Halt leaves adminId, the duck and the queue alone; callers decide what follows.
            if (routine != null) { StopCoroutine(routine); routine = null; }
            if (source != null) source.Stop();
            tourLine = null;
            HideCaption();
        }

        /// <summary>A line ended; start the next queued one — admin lines first. When the
        ///    admin queue empties behind an admin line, the duck lifts and the tour
        ///    channel's held line, if any, speaks again.</summary>
        private void Next()
        {
            bool wasAdmin = adminId != 0;
            adminId = 0;
            tourLine = null;
            // A queued admin line begins before the duck could lift, so the duck holds across
            // back-to-back cues.
            if (adminQueue.Count > 0) { Begin(adminQueue.Dequeue()); return; }
            // A tour line ending touches neither the duck nor the held line.
            if (!wasAdmin) return;
            UIStateService.Instance?.SetGameplayDuck(DuckOwner, 1f);
            if (tourResume.HasValue)
            {
                var held = tourResume.Value;
                tourResume = null;
                Begin(held);
            }
        }

        private IEnumerator Run(string text, AudioClip voice, AudioClip chime, float chimeLead)
        {
            ShowCaption(text);              /// text-first, always — the clip may be absent

            LastVoice = voice;
            if (chime != null && source != null)
            {
                source.PlayOneShot(chime);  /// PlayOneShot: not interruptible by narration below
                ChimesPlayed++;
                // Real time, so the voice starts chimeLead seconds after the chime whatever the
                // chime's length, paused or not.
                yield return new WaitForSecondsRealtime(chimeLead);
            }

            float after;
            if (voice != null && source != null)
            {
                source.clip = voice;
                source.Play();
                after = voice.length + TailSeconds;
            }
            else
            {
                after = ReadingSeconds(text);   /// no clip, no words spoken: the caption sets the pace
            }

            yield return new WaitForSecondsRealtime(after);
            HideCaption();
            // Cleared before Next so that a Begin inside it can set the new routine.
            routine = null;
            // Counted before Next, which zeroes adminId.
            if (adminId != 0) AdminLinesPlayed++;
            Next();
        }

        /// <summary>How long a caption with no voice behind it stays up, from its length. Also the test's reading time.</summary>
        public static float ReadingSeconds(string text)
        {
            // Nothing to read ends the line on the next frame.
            if (string.IsNullOrWhiteSpace(text)) return 0f;
            // Splits on spaces only. 13 words give 13 / 2.6 + 1.2 = 6.2 s; 2 words give 1.97 s,
            // raised to the 3 s floor.
            int words = text.Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries).Length;
            /// About 150 words a minute, with a floor so a one-word narration still reads as a caption.
            return Mathf.Max(3f, words / 2.6f + 1.2f);
        }

        private void ShowCaption(string text)
        {
            // Set before the null check, so CaptionText reports the line even with no caption
            // element.
            CaptionText = text;
            if (caption == null) return;
            if (captionText != null) captionText.text = text;
            caption.RemoveFromClassList("cb-hidden");
            caption.RemoveFromClassList("hud-fade--out");
        }

        private void HideCaption()
        {
            CaptionText = null;
            caption?.AddToClassList("hud-fade--out");
            caption?.AddToClassList("cb-hidden");
        }
    }
}
