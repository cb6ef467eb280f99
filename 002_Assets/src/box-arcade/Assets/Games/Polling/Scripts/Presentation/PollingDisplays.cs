/*
 * Builds four UI Toolkit panels that draw into render textures, then swaps every scene mesh
 * renderer's matching source materials for emissive copies that show those textures. Start creates
 * the panels and materials once and subscribes to vote-store and config events. The handlers only
 * mark the results wall and leaderboard dirty or retarget the wall. Update rebuilds dirty panels
 * each frame and rotates the idle screen, results wall and leaderboard together every
 * config.rotateSeconds of unscaled time. A vote on a question pins it on the wall and marks it
 * live for two rotation periods, which also delays the next rotation.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.Polling
{
    /// <summary>
    /// Big-screen displays: the scanner's idle screen, the live results
    /// wall, the top-polls leaderboard and the entry sign.
    ///
    /// The panels render to <see cref="RenderTexture"/>s and those textures
    /// replace the emission of the matching scene-material INSTANCES - so every
    /// authored prop keeps its model, UVs and trim.
    ///
    /// <para>Emission is faked panel-lit (emission ignores world lighting),
    /// which is the honest way to show a screen. The big screens take no
    /// pointer input.</para>
    /// </summary>
    public sealed class PollingDisplays : MonoBehaviour
    {
        /// <summary>
        /// Without a config, Start returns before creating anything, and Update then does nothing.
        /// </summary>
        [SerializeField] private PollingConfig config;

        [Tooltip("Copied for its theme stylesheet (fonts, tokens).")]
        [SerializeField] private PanelSettings themeSource;
        /// <summary>
        /// When set, this sheet is added to the root of every panel, the entry sign included.
        /// </summary>
        [SerializeField] private StyleSheet displaysStyle;

        /// <summary>
        /// Each material here is matched by reference against renderers' shared materials, so only
        /// props that use this exact asset are swapped; a null entry is skipped.
        /// </summary>
        [Header("Surfaces (source materials, replaced by runtime copies)")]
        [SerializeField] private Material stationScreen;

        [SerializeField] private Material resultsScreen;
        [SerializeField] private Material rewardsBoard;
        [SerializeField] private Material entrySign;

        /// <summary>
        /// Flipping is done in Add through the base map tiling; the station screen is never
        /// flipped.
        /// </summary>
        [Header("Mirror the picture horizontally (the FBX X-flip mirrors box-projected wall panels)")]
        [SerializeField] private bool flipResults = true;

        [SerializeField] private bool flipRewards = true;
        [SerializeField] private bool flipSign = true;

        /// <summary>
        /// Each value multiplies a white emission colour, so values above 1 brighten the screen
        /// beyond its texture colours.
        /// </summary>
        [Header("Brightness (emission multiplier)")]
        [SerializeField] private float stationIntensity = 1.25f;

        [SerializeField] private float resultsIntensity = 1.1f;
        [SerializeField] private float boardIntensity = 0.9f;
        [SerializeField] private float signIntensity = 1.6f;

        /// <summary>Render textures the idle screen and the results wall draw into.</summary>
        public RenderTexture IdleTexture { get; private set; }

        /// <summary>
        /// Null until Start runs, and it stays null in batch mode or when no config is assigned.
        /// </summary>
        public RenderTexture ResultsTexture { get; private set; }

        [Tooltip("Rows on the top-polls leaderboard.")]
        [SerializeField] private int leaderRows = 5;

        // Result questions shown at once on the wall: three column cards
        // across a 1280x720 panel.
        private const int ResultColumns = 3;
        /// <summary>
        /// Holds every texture, panel settings asset and material made at runtime, so OnDestroy can
        /// free them.
        /// </summary>
        private readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
        private VisualElement idleRoot;
        private VisualElement resultsRoot;
        private VisualElement leadersRoot;
        /// <summary>
        /// idleIndex and resultsStart only ever grow, and each is reduced modulo the poll count
        /// where it is used.
        /// </summary>
        private int idleIndex;
        private int resultsStart;
        /// <summary>
        /// Measured in unscaled time, so rotation continues while the time scale is zero.
        /// </summary>
        private float nextRotate;
        private string livePollId;
        /// <summary>
        /// A poll counts as live only while unscaled time is below this value.
        /// </summary>
        private float liveUntil;
        /// <summary>
        /// The dirty flags fold any number of events in one frame into a single rebuild in Update.
        /// </summary>
        private bool resultsDirty;
        private bool leadersDirty;
        /// <summary>
        /// Last total seen per poll, used as the baseline for spotting that a poll's total went up.
        /// </summary>
        private readonly Dictionary<string, int> liveTotals = new Dictionary<string, int>();

        // ------------------------------------------------------------------
        // bootstrap

        private void Start()
        {
            // Headless batch runs skip all rendering; returning here also means no event is
            // subscribed.
            if (config == null || Application.isBatchMode) { return; }

            IdleTexture = Panel("Idle Screen", 500, 700, new Color(0.03f, 0.035f, 0.060f), out idleRoot);
            ResultsTexture = Panel("Results Wall", 1280, 720, new Color(0.02f, 0.025f, 0.04f), out resultsRoot);
            // The rewards and sign textures are kept only locally; the owned list is what keeps
            // them for cleanup.
            var rewards = Panel("Rewards Board", 1152, 640, new Color(0.035f, 0.030f, 0.030f), out leadersRoot);
            var signTex = Panel("Entry Sign", 1400, 200, new Color(0.02f, 0.02f, 0.025f), out var signRoot);
            leadersRoot.AddToClassList("pd-board");
            BuildSign(signRoot);

            // Panels are filled before any material swap, so the first frame shows content rather
            // than the clear colour.
            ShowIdle();
            ShowResults();
            ShowLeaders();

            var swap = new Dictionary<Material, Material>();
            Add(swap, stationScreen, IdleTexture, stationIntensity, false);
            Add(swap, resultsScreen, ResultsTexture, resultsIntensity, flipResults);
            Add(swap, rewardsBoard, rewards, boardIntensity, flipRewards);
            Add(swap, entrySign, signTex, signIntensity, flipSign);
            // Inactive objects are included so renderers enabled later already carry the live
            // material; renderers spawned after Start keep the source material.
            foreach (var mr in FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include))
            {
                // sharedMaterials hands back an array, so edits only take effect once it is
                // assigned back, which happens only when an entry changed.
                var mats = mr.sharedMaterials;
                var changed = false;
                for (var i = 0; i < mats.Length; i++)
                {
                    if (mats[i] != null && swap.TryGetValue(mats[i], out var replacement))
                    {
                        mats[i] = replacement;
                        changed = true;
                    }
                }
                if (changed) { mr.sharedMaterials = mats; }
            }

            PollingVoteStore.Changed += OnTallyChanged;
            PollingVoteStore.LocalVoteCast += OnLocalVote;
            config.LiveChanged += OnQuestionsChanged;
            // The first rotation comes one full period after start.
            nextRotate = Time.unscaledTime + config.rotateSeconds;
        }

        private void OnDestroy()
        {
            // The vote-store events are static, so without removal they would keep calling into
            // this destroyed component.
            PollingVoteStore.Changed -= OnTallyChanged;
            PollingVoteStore.LocalVoteCast -= OnLocalVote;
            if (config != null) { config.LiveChanged -= OnQuestionsChanged; }
            foreach (var o in owned)
            {
                // Release frees the texture's GPU memory before the object itself is destroyed.
                if (o is RenderTexture rt) { rt.Release(); }
                Destroy(o);
            }
        }

        private void Update()
        {
            // A null idleRoot means Start returned early, so there is nothing to draw.
            if (config == null || idleRoot == null) { return; }
            if (resultsDirty) { resultsDirty = false; ShowResults(); }
            if (leadersDirty) { leadersDirty = false; ShowLeaders(); }
            if (Time.unscaledTime < nextRotate) { return; }
            // Rescheduled from now rather than from the old target, so a late frame does not cause
            // quick catch-up rotations.
            nextRotate = Time.unscaledTime + config.rotateSeconds;
            idleIndex++;
            resultsStart++;
            ShowIdle();
            ShowResults();
            ShowLeaders();
        }

        // ------------------------------------------------------------------
        // live events - a vote anywhere turns the results wall to that
        // question ("just answered") for a while, so players visibly move
        // the wall as they play

        private void OnLocalVote(string pollId, int option) { TurnTo(pollId); }

        /// <summary>
        /// A new question list can leave the indices and the live poll pointing at the wrong
        /// entries, so all are reset; the idle screen redraws at once and the other two on the next
        /// Update.
        /// </summary>
        private void OnQuestionsChanged()
        {
            idleIndex = resultsStart = 0;
            liveTotals.Clear();
            livePollId = null;
            resultsDirty = leadersDirty = true;
            ShowIdle();
        }

        /// <summary>
        /// The first event for a poll only records a baseline; a later event turns the wall only if
        /// the total rose, e.g. 12 then 13 turns it, 13 then 13 does not. A missing poll or no live
        /// tally drops the baseline.
        /// </summary>
        private void OnTallyChanged(string pollId)
        {
            resultsDirty = leadersDirty = true;
            var poll = config != null ? config.Polls.Find(p => p != null && p.id == pollId) : null;
            if (poll == null || !PollingVoteStore.HasLiveTally(pollId))
            {
                liveTotals.Remove(pollId);
                return;
            }

            var total = PollingVoteStore.Total(PollingVoteStore.Tally(poll));
            var moved = liveTotals.TryGetValue(pollId, out var previous) && total > previous;
            liveTotals[pollId] = total;
            if (moved) { TurnTo(pollId); }
        }

        /// <summary>
        /// Shared by local votes and rising tallies; unknown ids are ignored.
        /// </summary>
        private void TurnTo(string pollId)
        {
            if (config == null) { return; }
            var polls = config.Polls;
            var index = polls.FindIndex(p => p != null && p.id == pollId);
            if (index < 0) { return; }
            // keep it on screen for the whole window
            if (!Visible(polls.Count).Contains(index)) { resultsStart = index; }
            livePollId = pollId;
            // Live lasts two rotation periods, and the next rotation is pushed to at least that
            // point so the wall does not rotate away; Max keeps any later rotation already
            // scheduled.
            liveUntil = Time.unscaledTime + 2f * config.rotateSeconds;
            nextRotate = Mathf.Max(nextRotate, liveUntil);
            resultsDirty = leadersDirty = true;
        }

        /// <summary>
        /// Returns up to ResultColumns indices starting at resultsStart and wrapping, e.g. count 5
        /// and resultsStart 4 give 4,0,1. With three or fewer polls it also resets resultsStart to
        /// 0, so all of them show in order.
        /// </summary>
        private List<int> Visible(int count)
        {
            var list = new List<int>();
            if (count == 0) { return list; }
            if (count <= ResultColumns) { resultsStart = 0; }
            for (var i = 0; i < Mathf.Min(ResultColumns, count); i++)
            {
                list.Add((resultsStart + i) % count);
            }
            return list;
        }

        private bool IsLive(Poll p) { return p != null && p.id == livePollId && Time.unscaledTime < liveUntil; }

        /// <summary>
        /// The copy leaves the source asset untouched. The emission keyword must be on for the
        /// emission map and colour to show.
        /// </summary>
        private void Add(Dictionary<Material, Material> swap, Material source, Texture tex, float intensity, bool flip)
        {
            if (source == null || tex == null) { return; }
            var instance = new Material(source) { name = source.name + " (live)" };
            instance.SetTexture("_EmissionMap", tex);
            instance.SetColor("_EmissionColor", Color.white * intensity);
            instance.EnableKeyword("_EMISSION");
            // A tiling of -1 with an offset of 1 maps u to 1 - u, mirroring the base map
            // horizontally.
            instance.SetTextureScale("_BaseMap", new Vector2(flip ? -1f : 1f, 1f));
            instance.SetTextureOffset("_BaseMap", new Vector2(flip ? 1f : 0f, 0f));
            owned.Add(instance);
            // If two slots name the same source material, the later call's copy replaces the
            // earlier one.
            swap[source] = instance;
        }

        // ------------------------------------------------------------------
        // panel texture rig

        private RenderTexture Panel(string name, int w, int h, Color clear, out VisualElement root)
        {
            // A 24-bit depth buffer; mipmaps are generated after each render, which reduces
            // shimmer when the screen is seen small or at an angle.
            var tex = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32)
            {
                name = name,
                useMipMap = true,
                autoGenerateMips = true,
            };
            tex.Create();

            // Each panel needs its own settings asset, because a PanelSettings holds a single
            // target texture.
            var settings = ScriptableObject.CreateInstance<PanelSettings>();
            settings.name = name;
            if (themeSource != null)
            {
                settings.themeStyleSheet = themeSource.themeStyleSheet;
                settings.textSettings = themeSource.textSettings;
            }
            settings.targetTexture = tex;
            // Layout is in texture pixels, so the sizes passed in are the panel's layout size.
            settings.scaleMode = PanelScaleMode.ConstantPixelSize;
            settings.clearColor = true;
            settings.colorClearValue = clear;
            // a texture has no pointer - never draw a hover dot on the wall
            settings.SetScreenToPanelSpaceFunction(_ => new Vector2(float.NaN, float.NaN));
            owned.Add(tex);
            owned.Add(settings);

            // The object is created inactive so the document is enabled only after its panel
            // settings are set.
            var docObject = new GameObject(name + " Panel");
            docObject.SetActive(false);
            docObject.transform.SetParent(transform, false);
            var doc = docObject.AddComponent<UIDocument>();
            doc.panelSettings = settings;
            docObject.SetActive(true);

            root = doc.rootVisualElement;
            // With picking ignored on the root, nothing on these panels reacts to pointer input.
            root.pickingMode = PickingMode.Ignore;
            root.AddToClassList("cb-root");
            root.AddToClassList("pd-root");
            if (displaysStyle != null) { root.styleSheets.Add(displaysStyle); }
            return tex;
        }

        /// <summary>
        /// cls may hold several space-separated class names, each added to the label.
        /// </summary>
        private static Label L(VisualElement parent, string text, string cls)
        {
            var label = new Label(text);
            foreach (var c in cls.Split(' ')) { label.AddToClassList(c); }
            parent.Add(label);
            return label;
        }

        private static VisualElement E(VisualElement parent, string cls)
        {
            var ve = new VisualElement();
            foreach (var c in cls.Split(' ')) { ve.AddToClassList(c); }
            parent.Add(ve);
            return ve;
        }

        // ------------------------------------------------------------------
        // scanner idle screen

        private void ShowIdle()
        {
            var polls = config.Polls;
            // With no polls the idle screen keeps whatever it last showed.
            if (polls.Count == 0) { return; }
            var poll = polls[idleIndex % polls.Count];

            idleRoot.Clear();
            var top = E(idleRoot, "pd-idle-top");
            L(top, "SYRANO", "pd-chip");
            L(top, PollingConfig.CategoryLabel(poll.category), "pd-kicker");
            L(idleRoot, poll.question, "pd-idle-question");

            // live bars that fill on entry
            var bars = E(idleRoot, "pd-idle-bars");
            var pct = PollingVoteStore.Percentages(PollingVoteStore.Tally(poll));
            // Bars are scaled against the largest percentage, so the leader fills its well:
            // 60/30/10 gives heights 100, 50 and about 16.7. max starts at 1 so all-zero results
            // give zero-height bars instead of dividing by zero.
            var max = 1;
            foreach (var p in pct) { max = Mathf.Max(max, p); }
            for (var i = 0; i < pct.Length; i++)
            {
                var col = E(bars, "pd-idle-col");
                L(col, pct[i] + "%", "pd-idle-pct");
                var well = E(col, "pd-idle-well");
                var bar = E(well, "pd-idle-bar");
                bar.style.backgroundColor = PollingKioskScreen.AnswerColours[i % PollingKioskScreen.AnswerColours.Length];
                var target = 100f * pct[i] / max;
                // The height is set 30 ms after the rebuild rather than at creation, so it lands
                // after the bar is first laid out.
                bar.schedule.Execute(() => bar.style.height = Length.Percent(target)).StartingIn(30);
                L(col, poll.options[i], "pd-idle-opt");
            }

            var foot = E(idleRoot, "pd-idle-foot");
            L(foot, "STEP UP - PRESS E TO VOTE", "pd-idle-cta");
            // A poll without a reward shows an empty label.
            L(foot, poll.reward ?? "", "pd-reward");
        }

        // ------------------------------------------------------------------
        // live question results wall

        private void ShowResults()
        {
            // Null until Start has built the panel, since tally events can arrive earlier.
            if (resultsRoot == null) { return; }
            resultsRoot.Clear();

            var head = E(resultsRoot, "pd-res-head");
            L(head, "SYRANO", "pd-chip pd-chip--big");
            L(head, "LIVE RESULTS", "pd-res-title");
            E(head, "pd-grow");
            L(head, "36 STATIONS - ANSWER - SEE WHAT EVERYONE SAID", "pd-kicker");

            var polls = config.Polls;
            var cols = E(resultsRoot, "pd-res-cols");
            // The whole wall is rebuilt on each call, one card per visible question.
            foreach (var qi in Visible(polls.Count))
            {
                var poll = polls[qi];
                var card = E(cols, "pd-res-col");
                var live = IsLive(poll);
                // Question numbers are one-based, e.g. index 0 of 4 reads "QUESTION 1 OF 4".
                var head2 = $"QUESTION {qi + 1} OF {polls.Count}";
                card.EnableInClassList("pd-res-col--live", live);
                L(card, live ? "JUST ANSWERED - " + head2 : head2, live ? "pd-kicker pd-kicker--live" : "pd-kicker");
                L(card, poll.question, "pd-res-question");

                var tally = PollingVoteStore.Tally(poll);
                var pct = PollingVoteStore.Percentages(tally);
                // The local player's chosen option; only a row whose index equals it gets the
                // highlight and the "YOU" tag.
                var mine = PollingVoteStore.MyVote(poll);
                for (var i = 0; i < pct.Length; i++)
                {
                    var row = E(card, i == mine ? "pd-res-row pd-res-row--mine" : "pd-res-row");
                    var fill = E(row, "pd-res-fill");
                    fill.style.backgroundColor = PollingKioskScreen.AnswerColours[i % PollingKioskScreen.AnswerColours.Length];
                    var target = pct[i];
                    // Same delayed set as the idle bars, here on the fill width.
                    fill.schedule.Execute(() => fill.style.width = Length.Percent(target)).StartingIn(30);
                    L(row, poll.options[i], "pd-res-opt");
                    if (i == mine) { L(row, "YOU", "pd-res-you"); }
                    L(row, pct[i] + "%", "pd-res-pct");
                }
                var total = PollingVoteStore.Total(tally);
                // The N0 format adds the current culture's group separators, e.g. 1234 becomes
                // "1,234 ANSWERS".
                L(card, total == 0
                    ? "BE THE FIRST TO ANSWER"
                    : $"{total:N0} {(total == 1 ? "ANSWER" : "ANSWERS")}", "pd-res-total");
            }

            var foot = E(resultsRoot, "pd-res-foot");
            L(foot, "SYRANO SURVEY  /  YOUR ANSWERS SHAPE THE GAME", "pd-res-ticker");
            E(foot, "pd-grow");
            L(foot, "LIVE RESULTS FROM EVERY PLAYER", "pd-reward");
        }

        // ------------------------------------------------------------------
        // top-polls leaderboard, shown on the rewards board

        private void ShowLeaders()
        {
            if (leadersRoot == null) { return; }
            var ranked = new List<(Poll poll, int[] tally, int total)>();
            foreach (var p in config.Polls)
            {
                // Polls without options are left off the leaderboard entirely.
                if (p?.options == null || p.options.Length == 0) { continue; }
                var t = PollingVoteStore.Tally(p);
                ranked.Add((p, t, PollingVoteStore.Total(t)));
            }
            // Most answers first; equal totals fall back to ordinal id order, so tied rows keep
            // the same order across rebuilds.
            ranked.Sort((a, b) => b.total != a.total ? b.total.CompareTo(a.total) : string.CompareOrdinal(a.poll.id, b.poll.id));

            leadersRoot.Clear();
            var head = E(leadersRoot, "pd-lead-head");
            L(head, "MOST ANSWERED", "pd-board-title");
            E(head, "pd-grow");
            L(head, "LIVE LEADERBOARD", "pd-kicker");

            var rows = E(leadersRoot, "pd-lead-rows");
            // Shows at most leaderRows rows, fewer when fewer polls qualify.
            for (var rank = 0; rank < Mathf.Min(leaderRows, ranked.Count); rank++)
            {
                var (poll, tally, total) = ranked[rank];
                var best = 0;
                // The first highest count wins ties, e.g. a tally of 4,7,7 makes option 1 the
                // leader.
                for (var i = 1; i < tally.Length; i++)
                {
                    if (tally[i] > tally[best]) { best = i; }
                }
                var pct = PollingVoteStore.Percentages(tally);
                var row = E(rows, IsLive(poll) ? "pd-lead-row pd-lead-row--live" : "pd-lead-row");
                // The row's left border takes the leading option's answer colour.
                row.style.borderLeftColor = PollingKioskScreen.AnswerColours[best % PollingKioskScreen.AnswerColours.Length];
                L(row, (rank + 1).ToString(), "pd-lead-rank");
                var text = E(row, "pd-lead-text");
                L(text, poll.question, "pd-lead-question");
                L(text, $"LEADING: {poll.options[best]}  {pct[best]}%", "pd-lead-leader");
                L(row, $"{total:N0} {(total == 1 ? "ANSWER" : "ANSWERS")}", "pd-lead-votes");
            }

            var foot = E(leadersRoot, "pd-board-foot");
            L(foot, "ANSWER AT ANY STATION - EVERY ANSWER MOVES THIS BOARD", "pd-kicker");
            E(foot, "pd-grow");
            L(foot, "SYRANO SURVEY", "pd-reward");
        }

        // ------------------------------------------------------------------
        // entry sign

        private static void BuildSign(VisualElement root)
        {
            // Built once in Start and never redrawn, so the sign's text stays fixed.
            root.AddToClassList("pd-sign");
            L(root, "SYRANO", "pd-chip pd-chip--sign");
            L(root, "VOTING & EVENTS", "pd-sign-text");
        }
    }
}
