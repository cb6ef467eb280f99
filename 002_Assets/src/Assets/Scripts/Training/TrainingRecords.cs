/*
 * Loads the saved personal bests and run history on first use and sends each finished run into
 * both the bests table and the leaderboard. Writes the shared file back when either has changed.
 * SubmitRun builds the TrainingRunResult that drills and listeners receive, and saves before
 * RunRecorded fires. Unity runtime hooks clear the static state at startup and save on quit or
 * when focus is lost.
 */
using System;
using UnityEngine;

namespace Eltedor.Training
{
    // The single place run results get recorded, so every station shows the
    // same numbers.
    public static class TrainingRecords
    {
        public static event Action<TrainingRunResult> RunRecorded;

        public static TrainingBests Bests { get { EnsureLoaded(); return bests; } }
        public static TrainingLeaderboard Leaderboard { get { EnsureLoaded(); return leaderboard; } }
        static TrainingBests bests;
        static TrainingLeaderboard leaderboard;
        static TrainingBestsStore store;

        static void EnsureLoaded()
        {
            // bests doubles as the loaded flag. Store, bests and board are built together from one
            // load.
            if (bests != null) return;
            store = new TrainingBestsStore(TrainingBestsStore.DefaultPath);
            TrainingBestsFile loaded = store.Load();
            bests = new TrainingBests(loaded);
            leaderboard = new TrainingLeaderboard(loaded.runs);
        }

        public static TrainingRunResult SubmitRun(
            ITrainingStation station,
            TrainingSession session,
            ComboDefinition combo,
            DrillDifficulty difficulty,
            ScoringRules rules,
            bool completed)
        {
            EnsureLoaded();
            TrainingTotals t = session != null ? session.Totals : default;
            string stationId = station != null ? station.StationId : "station";
            string comboId = combo != null ? combo.id : null;
            // Runs with no combo id or no judged beats are not recorded and yield the invalid None
            // result.
            if (string.IsNullOrEmpty(comboId) || t.Beats <= 0) return TrainingRunResult.None;

            // The same totals feed both tables. DateTime.UtcNow is read twice, so the two
            // timestamps can differ slightly.
            PersonalBestFlags flags = bests.Submit(stationId, comboId, difficulty, t, DateTime.UtcNow, out TrainingBestRecord record);
            RunRecord run = RunRecord.From(stationId, comboId, difficulty, t, completed, DateTime.UtcNow);
            int placing = leaderboard.Submit(run);
            var result = new TrainingRunResult(station, combo, difficulty, t, run, placing, flags, record, rules, leaderboard.For(stationId, comboId, difficulty));
            // Saved before listeners are told, so the disk matches what they see.
            Flush();
            if (RunRecorded != null) RunRecorded(result);
            return result;
        }

        public static void Flush()
        {
            if (bests == null || store == null) return;
            // Nothing is written unless one side has unsaved changes.
            if (!bests.Dirty && (leaderboard == null || !leaderboard.Dirty)) return;
            TrainingBestsFile file = bests.ToFile();
            // The personal-best board and the leaderboard are one file on disk.
            if (leaderboard != null) file.runs = leaderboard.ToList();
            store.Save(file);
        }

        // Play Mode may skip the domain reload, so the cached records and
        // listeners are dropped on every start.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            bests = null;
            leaderboard = null;
            store = null;
            RunRecorded = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void HookApplicationLifecycle()
        {
            // Removing before adding keeps a single subscription even if this hook runs more than
            // once in a process.
            Application.quitting -= OnQuitting;
            Application.quitting += OnQuitting;
            Application.focusChanged -= OnFocusChanged;
            Application.focusChanged += OnFocusChanged;
        }

        static void OnQuitting() => Flush();

        static void OnFocusChanged(bool focused)
        {
            // Losing focus saves as well as quitting, so records reach disk while the app is in
            // the background.
            if (!focused) Flush();
        }
    }
}
