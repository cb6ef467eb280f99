/*
 * Keeps the saved run history as ranked boards. RunRecord snapshots one run's totals and sanitises
 * them. TrainingLeaderboard groups records under a station + combo + difficulty key and keeps each
 * group sorted. Loading takes a saved list, Submit adds one run, trims its board to five and
 * reports the placing, and ToList flattens every board back out for saving while clearing the
 * Dirty flag that Submit sets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.Training
{
    // One run as it is remembered. Carries the station, combo and difficulty
    // it was earned on, since a score means nothing without them.
    [Serializable]
    public sealed class RunRecord
    {
        public string stationId = "";
        public string comboId = "";
        public int difficulty;
        public int score;
        public int bestStreak;
        public float accuracy01;
        public int beats;
        public int perfects;
        public int goods;
        public int earlies;
        public int lates;
        public int wrongs;
        public int misses;
        public float workSeconds;
        public float peakPower;
        /// <summary>
        /// Stored as an int for serialisation. Medal clamps it into 0..4 before casting.
        /// </summary>
        public int medal;
        public string achievedUtc = "";
        public bool completed;

        public RunMedal Medal => (RunMedal)Mathf.Clamp(medal, 0, 4);

        public void Clamp()
        {
            // Makes loaded or fresh values usable. Counts floor at 0, NaN or infinite floats
            // become 0, accuracy and peak power fall into 0..1, and work time into 0..100000 s.
            // Ids, difficulty and the timestamp are left as they are.
            score = Mathf.Max(0, score);
            bestStreak = Mathf.Max(0, bestStreak);
            accuracy01 = Mathf.Clamp01(Safe(accuracy01));
            beats = Mathf.Max(0, beats);
            perfects = Mathf.Max(0, perfects);
            goods = Mathf.Max(0, goods);
            earlies = Mathf.Max(0, earlies);
            lates = Mathf.Max(0, lates);
            wrongs = Mathf.Max(0, wrongs);
            misses = Mathf.Max(0, misses);
            workSeconds = Mathf.Clamp(Safe(workSeconds), 0f, 100000f);
            peakPower = Mathf.Clamp01(Safe(peakPower));
            medal = Mathf.Clamp(medal, 0, 4);
        }

        static float Safe(float v) => (float.IsNaN(v) || float.IsInfinity(v)) ? 0f : v;

        public static RunRecord From(string stationId, string comboId, DrillDifficulty d, TrainingTotals t, bool completed, DateTime utcNow)
        {
            // achievedUtc uses the round-trip "o" format. For UTC times its fixed width makes
            // ordinal order match time order, which Sort uses to break ties. The medal comes from
            // RunGrade, and strays and landed counts are not kept.
            var r = new RunRecord
            {
                stationId = stationId ?? "",
                comboId = comboId ?? "",
                difficulty = (int)d,
                score = t.Score,
                bestStreak = t.BestStreak,
                accuracy01 = t.Accuracy01,
                beats = t.Beats,
                perfects = t.Perfects,
                goods = t.Goods,
                earlies = t.Earlies,
                lates = t.Lates,
                wrongs = t.Wrongs,
                misses = t.Misses,
                workSeconds = t.WorkSeconds,
                peakPower = t.PeakPower,
                medal = (int)RunGrade.For(t),
                completed = completed,
                achievedUtc = utcNow.ToString("o")
            };
            r.Clamp();
            return r;
        }
    }

    // Top five runs per station + combo + difficulty, ranked by score, then
    // accuracy, then the earliest achieved.
    public sealed class TrainingLeaderboard
    {
        public const int Capacity = 5;

        /// <summary>
        /// Keys match only on exact characters.
        /// </summary>
        readonly Dictionary<string, List<RunRecord>> byKey = new Dictionary<string, List<RunRecord>>(StringComparer.Ordinal);

        public TrainingLeaderboard(List<RunRecord> runs)
        {
            // Records missing a station or combo id are dropped as they load.
            if (runs == null) return;
            foreach (RunRecord r in runs)
            {
                if (r == null || string.IsNullOrEmpty(r.stationId) || string.IsNullOrEmpty(r.comboId)) continue;
                r.Clamp();
                string key = TrainingBests.KeyOf(r.stationId, r.comboId, (DrillDifficulty)r.difficulty);
                Rows(key).Add(r);
            }
            // Each board is sorted once, after every record has been placed.
            foreach (KeyValuePair<string, List<RunRecord>> kv in byKey) Sort(kv.Value);
        }

        public bool Dirty { get; private set; }

        /// <summary>
        /// An unknown board gives an empty list, not null.
        /// </summary>
        public IReadOnlyList<RunRecord> For(string stationId, string comboId, DrillDifficulty d)
            => byKey.TryGetValue(TrainingBests.KeyOf(stationId, comboId, d), out List<RunRecord> rows) ? rows : Array.Empty<RunRecord>();

        // Records a run. Returns the 1st..5th placing, or 0 when the run did not
        // make the board. A run with no score or no beats earns no placing.
        public int Submit(RunRecord run)
        {
            if (run == null) return 0;
            if (string.IsNullOrEmpty(run.stationId) || string.IsNullOrEmpty(run.comboId)) return 0;
            if (run.score <= 0 || run.beats <= 0) return 0;
            run.Clamp();
            string key = TrainingBests.KeyOf(run.stationId, run.comboId, (DrillDifficulty)run.difficulty);
            List<RunRecord> rows = Rows(key);
            // The run is added, sorted in, and the board cut back to five. If it sorts sixth it is
            // removed again, IndexOf returns -1 and the placing is 0. Example: against scores
            // 900..500, a new 400 leaves the board's contents unchanged.
            rows.Add(run);
            Sort(rows);
            if (rows.Count > Capacity) rows.RemoveRange(Capacity, rows.Count - Capacity);
            Dirty = true;
            int rank = rows.IndexOf(run);
            return rank >= 0 ? rank + 1 : 0;
        }

        // The whole board, flattened, in the rank order each key is kept in.
        public List<RunRecord> ToList()
        {
            var all = new List<RunRecord>();
            foreach (KeyValuePair<string, List<RunRecord>> kv in byKey) all.AddRange(kv.Value);
            // Taking the whole list is treated as saving it, so the flag is cleared here.
            Dirty = false;
            return all;
        }

        List<RunRecord> Rows(string key)
        {
            // Room for a full board plus the new run before trimming.
            if (!byKey.TryGetValue(key, out List<RunRecord> rows)) byKey[key] = rows = new List<RunRecord>(Capacity + 1);
            return rows;
        }

        static void Sort(List<RunRecord> rows)
        {
            // Higher score first, then higher accuracy, then the earlier timestamp. Example: of
            // two 800-point runs at 0.9 accuracy, the older ranks above.
            rows.Sort((a, b) =>
            {
                int byScore = b.score.CompareTo(a.score);
                if (byScore != 0) return byScore;
                int byAcc = b.accuracy01.CompareTo(a.accuracy01);
                if (byAcc != 0) return byAcc;
                return string.CompareOrdinal(a.achievedUtc, b.achievedUtc);
            });
        }
    }
}
