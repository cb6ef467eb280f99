/*
 * Drives a UI Toolkit voting panel. Bind looks up named elements once, wires the tab, navigation,
 * close and share buttons, and hides the root. Open shows the panel, RefreshTabs hides empty
 * category tabs and may switch categories, and ShowCategory starts at the first poll and calls
 * Render. Render rebuilds the answer buttons from the current poll and PollingVoteStore. Vote
 * casts through the store, re-renders and posts a toast that Update hides when its timer runs out.
 * While open, config changes or a tally change on the shown poll cause a re-render, and Close
 * hides the root and raises Closed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.Polling
{
    /// <summary>
    /// Voting and events kiosk UI, built with UI Toolkit.
    /// </summary>
    [RequireComponent(typeof(UIDocument))]
    public sealed class PollingKioskScreen : MonoBehaviour
    {
        /// <summary>
        /// With no config assigned, every category counts as empty, so all tabs are hidden and the
        /// empty-poll message is shown.
        /// </summary>
        [SerializeField] private PollingConfig            config;

        [Tooltip("Base of the share link. The poll id is appended.")]
        [SerializeField] private string                   shareUrl = "https://vote-hub.example/polls/";

        /// <summary>
        /// Options take colours by index modulo the array length, so a fifth option reuses the
        /// first colour.
        /// </summary>
        public static readonly Color[] AnswerColours =
        {
            new Color(0.133f, 0.827f, 0.933f),
            new Color(0.925f, 0.282f, 0.600f),
            new Color(0.980f, 0.800f, 0.082f),
            new Color(0.659f, 0.333f, 0.969f),
        };

        /// <summary>
        /// Filled by BindTab only for tab buttons found in the UXML, so RefreshTabs and
        /// ShowCategory skip any category whose button is absent.
        /// </summary>
        private readonly Dictionary<PollCategory, Button> tabs = new();
        private readonly Dictionary<PollCategory, Label>  tabCounts = new();

        private VisualElement root;
        private VisualElement toast;
        private Label         station, categoryLabel, sponsor, index;
        private Label         question, hint, reward, total;
        private VisualElement options;

        private PollCategory  category;
        private int           pollIndex;
        /// <summary>
        /// Unscaled time at which the toast hides; 0 means no hide is pending.
        /// </summary>
        private float         toastUntil;
        /// <summary>
        /// Stops Bind from wiring handlers twice; OnDisable clears it so the next OnEnable binds
        /// again.
        /// </summary>
        private bool          bound;

        public event Action Closed;

        public bool         IsOpen { get; private set; }
        public PollingConfig Config => config;
        public PollCategory Category => category;
        public Poll         Current => CurrentPoll();

        private void OnEnable()
        {
            Bind();
            // A static event, so it is removed in OnDisable to avoid calls on a disabled screen.
            PollingVoteStore.Changed += OnTallyChanged;

            if (config != null) config.LiveChanged += OnQuestionsChanged;
        }

        private void OnDisable()
        {
            PollingVoteStore.Changed -= OnTallyChanged;
            if (config != null) config.LiveChanged -= OnQuestionsChanged;
            bound = false;
        }

        private void OnQuestionsChanged()
        {
            if (!IsOpen) return;

            RefreshTabs();
            Render();
        }

        private void OnTallyChanged(string pollId)
        {
            if (!IsOpen) return;
            // Tally changes for polls other than the displayed one are ignored.
            if (CurrentPoll()?.id == pollId) Render();
        }

        private void Update()
        {
            // Unscaled time lets the toast expire even while the game's time scale is zero.
            if (toast == null || toastUntil <= 0f || Time.unscaledTime <= toastUntil) return;

            toastUntil = 0f;
            toast.AddToClassList("kiosk-hidden");
        }

        private void Bind()
        {
            var doc = GetComponent<UIDocument>();
            var r = doc != null ? doc.rootVisualElement : null;
            // The root can be null before the document is ready; Open calls Bind again, which
            // retries.
            if (r == null || bound) return;

            root = r.Q("kiosk-root");
            station = r.Q<Label>("kiosk-station");
            categoryLabel = r.Q<Label>("poll-category");
            sponsor = r.Q<Label>("poll-sponsor");
            index = r.Q<Label>("poll-index");
            question = r.Q<Label>("poll-question");
            hint = r.Q<Label>("poll-hint");
            reward = r.Q<Label>("poll-reward");
            total = r.Q<Label>("poll-total");
            options = r.Q("poll-options");
            toast = r.Q("kiosk-toast");
            // Bound stays false here, so every later Bind retries the lookup and Open returns
            // early while root is null.
            if (root == null)
            {
                Debug.LogError("[Polling] Kiosk UXML is missing kiosk-root.", this);
                return;
            }

            BindTab(r, PollCategory.Community, "tab-community");
            BindTab(r, PollCategory.Events, "tab-events");
            BindTab(r, PollCategory.Research, "tab-research");

            r.Q<Button>("kiosk-close").clicked += Close;
            r.Q<Button>("poll-prev").clicked += () => Step(-1);
            r.Q<Button>("poll-next").clicked += () => Step(1);
            r.Q<Button>("poll-share").clicked += Share;

            r.Q<Label>("kiosk-title").text = config != null ? Strip(config.roomTitle) : "VOTING & EVENTS";

            root.AddToClassList("kiosk-hidden");
            bound = true;
        }

        private static string Strip(string title)
        {
            const string prefix = "SYRANO ";
            // Removes the fixed prefix only when the title starts with it; other titles and null
            // pass through unchanged.
            return title != null && title.StartsWith(prefix) ? title.Substring(prefix.Length) : title;
        }

        private void BindTab(VisualElement r, PollCategory c, string name)
        {
            var b = r.Q<Button>(name);
            if (b == null) return;

            tabs[c] = b;
            // The count label may be missing; RefreshTabs checks it for null before writing.
            tabCounts[c] = r.Q<Label>(name + "-count");
            // Each call captures its own category, so every tab opens its own list.
            b.clicked += () => ShowCategory(c);
        }

        public void Open(PollingKioskStation from)
        {
            Open(from != null ? from.StationLabel : "");
        }

        public void Open(string stationLabel)
        {
            // Binding here lets Open work even if OnEnable ran before the document had a root.
            Bind();
            if (root == null) return;

            IsOpen = true;
            if (station != null) station.text = stationLabel;

            root.RemoveFromClassList("kiosk-hidden");
            RefreshTabs();
            // ShowCategory resets the index, so reopening always starts at the first poll of the
            // kept category.
            ShowCategory(category);
        }

        private void RefreshTabs()
        {
            PollCategory? first = null;
            foreach (var kv in tabs)
            {
                int n = config != null ? config.InCategory(kv.Key).Count : 0;
                if (tabCounts.TryGetValue(kv.Key, out var count) && count != null) count.text = n.ToString();

                kv.Value.style.display = n > 0 ? DisplayStyle.Flex : DisplayStyle.None;
                // Records the first non-empty tab met in the loop as a fallback category.
                if (n > 0) first ??= kv.Key;
            }

            // Switches only when the current category is empty and some other one has polls; if
            // all are empty, the category stays and Render shows the empty message.
            if (first.HasValue && config.InCategory(category).Count == 0)
            {
                category = first.Value;
                pollIndex = 0;
            }
        }

        public void Close()
        {
            // Makes repeated calls harmless, so Closed is raised once per open.
            if (!IsOpen) return;

            IsOpen = false;
            root?.AddToClassList("kiosk-hidden");
            Closed?.Invoke();
        }

        /// <summary>A kiosk has no inner layer to back out of - always let the station close it.</summary>
        public bool TryBack()
        {
            return false;
        }

        public void ShowCategory(PollCategory c)
        {
            category = c;
            pollIndex = 0;
            foreach (var kv in tabs) kv.Value.EnableInClassList("kiosk-tab--on", kv.Key == c);

            Render();
        }

        public void Step(int delta)
        {
            var list = config != null ? config.InCategory(category) : null;
            int n = list != null ? list.Count : 0;
            if (n == 0) return;

            // Wraps in both directions, since C# % keeps the dividend's sign. With 3 polls at
            // index 0 and delta -1: ((-1 % 3) + 3) % 3 = 2.
            pollIndex = ((pollIndex + delta) % n + n) % n;
            Render();
        }

        public void Vote(int option)
        {
            var poll = CurrentPoll();
            if (poll == null) return;

            // Read before Cast, since afterwards the store reports a vote; a negative value means
            // no earlier vote.
            bool first = PollingVoteStore.MyVote(poll) < 0;
            PollingVoteStore.Cast(poll, option);
            Render();

            string receipt = string.IsNullOrEmpty(poll.reward)
                ? "THANKS - YOUR ANSWER IS IN"
                : "VOTE COUNTED - " + poll.reward.ToUpperInvariant() + " WHEN REWARDS LAUNCH";
            ShowToast(first ? receipt : "ANSWER CHANGED");
        }

        private Poll CurrentPoll()
        {
            if (config == null) return null;

            var list = config.InCategory(category);
            // The clamp guards against an index left stale after the list shrank.
            return list.Count > 0 ? list[Mathf.Clamp(pollIndex, 0, list.Count - 1)] : null;
        }

        private void Render()
        {
            if (root == null) return;

            var list = config != null ? config.InCategory(category) : new List<Poll>();
            // Stores the clamped index so Step and the index label use a valid value; an empty
            // list gives 0.
            pollIndex = Mathf.Clamp(pollIndex, 0, Mathf.Max(0, list.Count - 1));
            var poll = CurrentPoll();

            categoryLabel.text = PollingConfig.CategoryLabel(category);
            // Shown one-based, e.g. pollIndex 1 of 4 polls reads "2 / 4".
            index.text = list.Count == 0 ? "0 / 0" : $"{pollIndex + 1} / {list.Count}";

            // Old answer buttons are dropped each render and rebuilt from the current poll.
            options.Clear();

            if (poll == null)
            {
                question.text = "No polls running here right now.";
                hint.text = "";
                sponsor.text = reward.text = total.text = "";
                return;
            }

            question.text = poll.question;
            sponsor.text = string.IsNullOrEmpty(poll.sponsor) ? "" : "BY " + poll.sponsor.ToUpperInvariant();
            reward.text = poll.reward ?? "";

            int mine = PollingVoteStore.MyVote(poll);
            var counts = PollingVoteStore.Tally(poll);
            var pct = PollingVoteStore.Percentages(counts);
            bool voted = mine >= 0;

            hint.text = voted ? "YOU VOTED - TAP ANOTHER ANSWER TO CHANGE IT" : "TAP AN ANSWER TO VOTE";
            // Totals stay hidden until this user has voted; N0 adds group separators, e.g. 1,234.
            total.text = voted ? $"{PollingVoteStore.Total(counts):N0} VOTES" : "RESULTS SHOW AFTER YOU VOTE";

            for (int i = 0; i < poll.options.Length; i++)
            {
                // A per-iteration copy, because a for loop shares one variable and every lambda
                // would otherwise see its final value.
                int option = i;
                var colour = AnswerColours[i % AnswerColours.Length];

                var b = new Button(() => Vote(option)) { name = "option-" + i };
                b.AddToClassList("kiosk-option");
                b.style.borderLeftColor = colour;

                var fill = new VisualElement();
                fill.AddToClassList("kiosk-option-fill");
                fill.style.backgroundColor = colour;
                b.Add(fill);

                var label = new Label(poll.options[i]);
                label.AddToClassList("kiosk-option-label");
                b.Add(label);

                if (voted)
                {
                    if (i == mine)
                    {
                        b.AddToClassList("kiosk-option--mine");
                        var badge = new Label("YOUR VOTE");
                        badge.AddToClassList("kiosk-option-mine");
                        b.Add(badge);
                    }

                    var pctLabel = new Label(pct[i] + "%");
                    pctLabel.AddToClassList("kiosk-option-pct");
                    b.Add(pctLabel);

                    float target = pct[i];
                    // Width is set on a scheduler tick 16 ms later rather than at creation, so the
                    // fill is first laid out without it.
                    fill.schedule.Execute(() => fill.style.width = Length.Percent(target)).StartingIn(16);
                }

                options.Add(b);
            }
        }

        private void Share()
        {
            var poll = CurrentPoll();
            if (poll == null) return;

            // Copies the question with the share base followed by the poll id to the system
            // clipboard.
            GUIUtility.systemCopyBuffer = $"Vote with me at SyraNo: \"{poll.question}\" {shareUrl}{poll.id}";
            ShowToast("INVITE LINK COPIED - BRING YOUR CREW TO SYRANO");
        }

        private void ShowToast(string text)
        {
            // Text is set only if the toast element is a Label; any other element is just shown.
            if (toast is Label l) l.text = text;

            toast?.RemoveFromClassList("kiosk-hidden");
            // Each new toast restarts the 2.6-second timer that Update checks.
            toastUntil = Time.unscaledTime + 2.6f;
        }
    }
}
