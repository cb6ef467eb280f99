/*
 * Keeps a player's personal bests, one record per station, combo and difficulty, and saves them as
 * JSON. TrainingBests indexes the loaded records by a joined key. Submit compares a run's totals
 * stat by stat, raising each one independently and marking the set dirty when any rises. ToFile
 * hands back the records and clears that mark. TrainingBestsStore writes the file and reads it
 * back, turning a missing or broken file into an empty one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Eltedor.Training
{
    // The best a player has done on one station + combo + difficulty, stat by stat.
    [Serializable]
    public sealed class TrainingBestRecord
    {
        public string stationId = "";
        public string comboId = "";
        public int difficulty;
        public int bestScore;
        public int bestStreak;
        public float bestAccuracy01;
        public int bestLanded;
        public float bestPeakPower;
        public float bestPerMinute;
        /// <summary>
        /// Written in the round-trip "o" format each time any of this record's stats improves.
        /// </summary>
        public string achievedUtc = "";
    }

    // What is saved: the personal bests and the leaderboard runs, one file.
    [Serializable]
    public sealed class TrainingBestsFile
    {
        public List<TrainingBestRecord> bests = new List<TrainingBestRecord>();
        public List<RunRecord> runs = new List<RunRecord>();
    }

    public sealed class TrainingBests
    {
        /// <summary>
        /// Keys come from KeyOf and are compared ordinally, so case matters.
        /// </summary>
        readonly Dictionary<string, TrainingBestRecord> byKey = new Dictionary<string, TrainingBestRecord>(StringComparer.Ordinal);

        public TrainingBests(TrainingBestsFile file)
        {
            if (file?.bests == null) return;
            // Records lacking a station or combo id are dropped; when two share a key the later
            // one wins.
            foreach (TrainingBestRecord r in file.bests)
                if (r != null && !string.IsNullOrEmpty(r.stationId) && !string.IsNullOrEmpty(r.comboId))
                    byKey[KeyOf(r.stationId, r.comboId, (DrillDifficulty)r.difficulty)] = r;
        }

        public bool Dirty { get; private set; }

        /// <summary>
        /// The difficulty joins by its enum name, so stationId "bag" and comboId "jab" give
        /// "bag|jab|" followed by that name.
        /// </summary>
        public static string KeyOf(string stationId, string comboId, DrillDifficulty difficulty)
            => stationId + "|" + comboId + "|" + difficulty;

        public bool TryGet(string stationId, string comboId, DrillDifficulty difficulty, out TrainingBestRecord record)
            => byKey.TryGetValue(KeyOf(stationId, comboId, difficulty), out record);

        // Folds a run in; returns which stats it beat.
        public PersonalBestFlags Submit(string stationId, string comboId, DrillDifficulty difficulty, TrainingTotals t, DateTime utcNow, out TrainingBestRecord record)
        {
            string key = KeyOf(stationId, comboId, difficulty);
            // A first run creates a zeroed record, so any stat above zero counts as a best; the
            // record stays in the table even if nothing beat it.
            if (!byKey.TryGetValue(key, out record))
                byKey[key] = record = new TrainingBestRecord { stationId = stationId, comboId = comboId, difficulty = (int)difficulty };

            var flags = PersonalBestFlags.None;
            // Each comparison is strict: equalling a best raises no flag.
            if (t.Score > record.bestScore) { record.bestScore = t.Score; flags |= PersonalBestFlags.Score; }
            if (t.BestStreak > record.bestStreak) { record.bestStreak = t.BestStreak; flags |= PersonalBestFlags.Streak; }
            if (t.Accuracy01 > record.bestAccuracy01) { record.bestAccuracy01 = t.Accuracy01; flags |= PersonalBestFlags.Accuracy; }
            if (t.Landed > record.bestLanded) { record.bestLanded = t.Landed; flags |= PersonalBestFlags.Landed; }
            if (t.PeakPower > record.bestPeakPower) { record.bestPeakPower = t.PeakPower; flags |= PersonalBestFlags.PeakPower; }
            if (t.PerMinute > record.bestPerMinute) { record.bestPerMinute = t.PerMinute; flags |= PersonalBestFlags.PerMinute; }
            if (flags != PersonalBestFlags.None)
            {
                record.achievedUtc = utcNow.ToString("o");
                Dirty = true;
            }
            return flags;
        }

        public TrainingBestsFile ToFile()
        {
            // Clears Dirty whether or not the result is saved; the returned file carries only the
            // bests, with its runs list empty.
            Dirty = false;
            return new TrainingBestsFile { bests = new List<TrainingBestRecord>(byKey.Values) };
        }
    }

    // Reads and writes the bests file as JSON.
    public sealed class TrainingBestsStore
    {
        readonly string path;

        public TrainingBestsStore(string path)
        {
            this.path = path;
        }

        public static string DefaultPath => Path.Combine(Application.persistentDataPath, "training-bests.json");

        // Never null: a missing or unreadable file reads as empty.
        public TrainingBestsFile Load()
        {
            TrainingBestsFile file = null;
            try
            {
                // A missing file leaves file null, and the code below replaces it with a fresh
                // one.
                if (File.Exists(path)) file = JsonUtility.FromJson<TrainingBestsFile>(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                // Read or parse failures are logged, not thrown, and loading continues from empty
                // bests.
                Debug.LogWarning($"[TrainingBestsStore] {path} unreadable ({e.Message}); starting fresh.");
            }
            // Each level is filled in so callers get non-null lists even when the JSON lacked
            // them.
            file ??= new TrainingBestsFile();
            file.bests ??= new List<TrainingBestRecord>();
            file.runs ??= new List<RunRecord>();
            return file;
        }

        public void Save(TrainingBestsFile file)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // The JSON goes to a side file first, so a failed write leaves the existing file
                // untouched; the copy then overwrites it and the side file is removed. Any failure
                // is only logged.
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonUtility.ToJson(file, true));
                File.Copy(temp, path, true);
                File.Delete(temp);
            }
            catch (Exception e)
            {
                Debug.LogWarning($"[TrainingBestsStore] could not save {path}: {e.Message}");
            }
        }
    }
}
