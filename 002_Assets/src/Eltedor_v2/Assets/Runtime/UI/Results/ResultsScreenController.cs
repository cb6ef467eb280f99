/*
 * Shows a round's result when a valid run finishes: it clones a results layout, builds
 * per-judgement bars and leaderboard rows, reveals the root and registers a claim with the UI
 * state service. Bind must run first, because it clones the document and looks up every named
 * element; until it does, root stays null and both OnRunCompleted and Open do nothing. Open and
 * Close toggle the "cb-hidden" class and push or remove the claim, each guarded by IsOpen so the
 * claim is never pushed or removed twice. A switch to Rounds mode, any station exit or entry, the
 * continue button and HandleCancel all end in Close.
 */
using System;
using System.Collections.Generic;
using Eltedor.Training;
using Eltedor.UI.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Eltedor.UI
{
    /// <summary>
    /// Grading screen, claimed at level 25 while a round result is showing.
    /// It paints the grade, the timing breakdown and the leaderboard rows and
    /// offers a single way out.
    /// </summary>
    public sealed partial class ResultsScreenController : MonoBehaviour, IUiClaimant
    {
        /// <summary>
        /// Every element reference stays null until Bind finds it by name, and each method that
        /// uses one checks for null first.
        /// </summary>
        VisualElement root, breakdown, board;
        Label station, code, combo;
        Label grade, note, score, par, accuracy, streak, personalBest;
        Button cont;
        TrainingRunResult pending;

        public static ResultsScreenController Instance { get; private set; }

        public UiClaimPriority Priority => UiClaimPriority.RoundModal;     // 25
        public bool BlocksGameplay => IsOpen;
        public bool IsOpen { get; private set; }

        void Awake()
        {
            // Only this component is destroyed, not its GameObject, and the first instance keeps
            // Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(this);
                return;
            }
            Instance = this;
        }

        void OnDestroy()
        {
            // Only the registered instance clears Instance, so a destroyed duplicate leaves the
            // live one reachable.
            if (Instance == this) Instance = null;
        }

        void OnEnable()
        {
            // The handlers are subscribed in OnEnable and removed in OnDisable, so a disabled
            // controller ignores runs and station changes.
            TrainingEvents.RunCompleted += OnRunCompleted;
            TrainingEvents.ModeChanged += OnModeChanged;
            TrainingEvents.StationExited += OnStationExited;
            TrainingEvents.StationEntered += OnStationEntered;
        }

        void OnDisable()
        {
            TrainingEvents.RunCompleted -= OnRunCompleted;
            TrainingEvents.ModeChanged -= OnModeChanged;
            TrainingEvents.StationExited -= OnStationExited;
            TrainingEvents.StationEntered -= OnStationEntered;
        }

        void OnModeChanged(ITrainingStation station, DrillMode mode)
        {
            // Only a switch to Rounds closes the screen; every other mode leaves it as it is.
            if (mode == DrillMode.Rounds) Close();
        }

        // Changing station voids the result on show.
        void OnStationExited(ITrainingStation station) => Close();
        void OnStationEntered(ITrainingStation station) => Close();

        internal void Bind(VisualElement screenRoot, UiRigAssets assets)
        {
            // Returning here leaves root null, so every later run completes without any screen
            // appearing.
            if (assets == null || assets.resultsDocument == null)
            {
                Debug.LogWarning("[UI] No results document; a finished round will score silently.");
                return;
            }

            assets.resultsDocument.CloneTree(screenRoot);
            root = screenRoot.Q<VisualElement>("results-root");
            station = screenRoot.Q<Label>("results-station");
            code = screenRoot.Q<Label>("results-code");
            combo = screenRoot.Q<Label>("results-combo");
            grade = screenRoot.Q<Label>("results-grade");
            note = screenRoot.Q<Label>("results-note");
            score = screenRoot.Q<Label>("results-score");
            par = screenRoot.Q<Label>("results-par");
            accuracy = screenRoot.Q<Label>("results-accuracy");
            streak = screenRoot.Q<Label>("results-streak");
            personalBest = screenRoot.Q<Label>("results-pb");
            breakdown = screenRoot.Q<VisualElement>("results-breakdown");
            board = screenRoot.Q<VisualElement>("results-board");

            cont = screenRoot.Q<Button>("results-continue");
            if (cont != null) cont.clicked += Close;
        }

        public bool HandleCancel()
        {
            // False tells the caller the cancel was not consumed, so it can pass it on; true means
            // the screen took it and closed.
            if (!IsOpen) return false;
            Close();
            return true;
        }

        void OnRunCompleted(TrainingRunResult result)
        {
            // Only grade valid runs.
            if (!result.Valid || root == null) return;
            // The result is filled in before Open, so the screen first becomes visible with the
            // new content already in place.
            pending = result;
            Fill(result);
            Open();
        }

        void Open()
        {
            if (IsOpen || root == null) return;
            IsOpen = true;
            root.RemoveFromClassList("cb-hidden");
            UIStateService.Instance?.PushClaim(this);
            cont?.Focus();
        }

        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            if (root != null) root.AddToClassList("cb-hidden");
            UIStateService.Instance?.RemoveClaim(this);
        }

        void FillBreakdown(TrainingTotals t)
        {
            if (breakdown == null) return;
            // Clearing first means each fill rebuilds the bars rather than appending to the
            // previous run's.
            breakdown.Clear();
            // Clamping to at least 1 avoids dividing by zero: with 0 beats, a count of 0 gives
            // 0/1, a 0% bar. With 8 beats and 2 goods the bar is 25%.
            int n = Mathf.Max(1, t.Beats);
            AddBar("PERFECT", t.Perfects, n, "res-break__fill--perfect");
            AddBar("GOOD", t.Goods, n, "res-break__fill--good");
            AddBar("EARLY", t.Earlies, n, "res-break__fill--soft");
            AddBar("LATE", t.Lates, n, "res-break__fill--soft");
            AddBar("WRONG", t.Wrongs, n, "res-break__fill--bad");
            AddBar("MISS", t.Misses, n, "res-break__fill--bad");
        }

        void AddBar(string key, int count, int max, string fillClass)
        {
            // Ignoring picking lets pointer events pass through these display-only rows.
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList("res-break");
            var k = new Label(key) { pickingMode = PickingMode.Ignore };
            k.AddToClassList("res-break__key");
            var track = new VisualElement { pickingMode = PickingMode.Ignore };
            track.AddToClassList("res-break__track");
            var fill = new VisualElement { pickingMode = PickingMode.Ignore };
            fill.AddToClassList("res-break__fill");
            fill.AddToClassList(fillClass);
            // A count above max is capped at a full bar; 3 of 4 gives 75%.
            fill.style.width = Length.Percent(Mathf.Clamp01(count / (float)max) * 100f);
            track.Add(fill);
            var v = new Label(count.ToString()) { pickingMode = PickingMode.Ignore };
            v.AddToClassList("res-break__value");
            row.Add(k); row.Add(track); row.Add(v);
            breakdown.Add(row);
        }

        void FillBoard(TrainingRunResult r)
        {
            if (board == null) return;
            board.Clear();
            IReadOnlyList<RunRecord> rows = r.Leaderboard;
            // A null or empty leaderboard shows one placeholder label instead of rows.
            if (rows == null || rows.Count == 0)
            {
                var none = new Label("NO RUNS RECORDED") { pickingMode = PickingMode.Ignore };
                none.AddToClassList("res-empty");
                board.Add(none);
                return;
            }
            for (int i = 0; i < rows.Count; i++)
            {
                var row = new VisualElement { pickingMode = PickingMode.Ignore };
                row.AddToClassList("res-row");
                // Placing is compared with the 1-based rank, so Placing 2 highlights the row shown
                // as "#2"; a Placing of 0 or past the last row highlights nothing.
                if (r.Placing == i + 1) row.AddToClassList("res-row--new");
                row.Add(Cell("res-row__rank", "#" + (i + 1)));
                row.Add(Cell("res-row__score", rows[i].score.ToString()));
                row.Add(Cell("res-row__grade", RunGrade.Label(rows[i].Medal)));
                row.Add(Cell("res-row__date", ShortDate(rows[i].achievedUtc)));
                board.Add(row);
            }
        }

        static Label Cell(string cls, string text)
        {
            var l = new Label(text) { pickingMode = PickingMode.Ignore };
            l.AddToClassList(cls);
            return l;
        }

        static string ShortDate(string utc)
        {
            // RoundtripKind keeps the kind that the stored string carries, so a UTC timestamp
            // converts correctly in ToLocalTime; an unparseable string yields an empty cell.
            if (!DateTime.TryParse(utc, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out var when))
                return "";
            // The output is day, abbreviated month and 24-hour time, all upper-cased.
            return when.ToLocalTime().ToString("dd MMM HH:mm").ToUpperInvariant();
        }
    }
}
