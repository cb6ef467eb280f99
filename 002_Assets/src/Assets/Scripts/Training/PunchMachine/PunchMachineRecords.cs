/*
 * Keeps a best-first table of at most five scores per machine id, stored as JSON under a
 * per-machine PlayerPrefs key. Load reads and sorts a table once, then serves it from an in-memory
 * cache. Submit inserts into that cached table, trims it to five and writes it back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.Training.PunchMachine
{
    /// <summary>Local top-5 per machine id (kept in PlayerPrefs, JSON blob per machine).</summary>
    public static class PunchMachineRecords
    {
        public const int Size = 5;

        [Serializable] public sealed class Entry { public int score; public string name = ""; public string utc = ""; }
        [Serializable] private sealed class Table { public List<Entry> entries = new List<Entry>(); }

        private static readonly Dictionary<string, Table> cache = new Dictionary<string, Table>();

        private static string Key(string machineId) => "cb.punchmachine." + machineId;

        /// <summary>Current table, best first.</summary>
        public static IReadOnlyList<Entry> For(string machineId) => Load(machineId).entries;
        /// <summary>
        /// Returns null when the table is empty.
        /// </summary>
        public static Entry Top(string machineId) { var t = Load(machineId); return t.entries.Count > 0 ? t.entries[0] : null; }

        /// <summary>Returns the 0-based rank where this score landed, or -1 if it didn't make the table.</summary>
        public static int Submit(string machineId, int score, string name)
        {
            // Zero and negative scores never enter the table.
            if (score <= 0) return -1;
            var t = Load(machineId);
            // Rank ends after every entry with an equal or higher score, so a tie goes below older
            // entries; with 90, 80, 80 stored, a new 80 gets rank 3.
            int rank = 0;
            while (rank < t.entries.Count && t.entries[rank].score >= score) rank++;
            // With a full table, rank 5 means the score beat no entry.
            if (rank >= Size) return -1;
            // Blank names become PLAYER, other names are trimmed and upper-cased, and the time is
            // stored as a round-trip UTC string.
            t.entries.Insert(rank, new Entry { score = score, name = string.IsNullOrWhiteSpace(name) ? "PLAYER" : name.Trim().ToUpperInvariant(), utc = DateTime.UtcNow.ToString("o") });
            while (t.entries.Count > Size) t.entries.RemoveAt(t.entries.Count - 1);
            // A failed save is only logged, and the cached table still keeps the new entry.
            try { PlayerPrefs.SetString(Key(machineId), JsonUtility.ToJson(t)); PlayerPrefs.Save(); }
            catch (Exception e) { Debug.LogWarning("PunchMachineRecords: could not save " + machineId + ": " + e.Message); }
            return rank;
        }

        private static Table Load(string machineId)
        {
            if (cache.TryGetValue(machineId, out var t)) return t;
            t = null;
            string raw = PlayerPrefs.GetString(Key(machineId), "");
            // Unreadable JSON falls back to an empty table.
            if (!string.IsNullOrEmpty(raw)) { try { t = JsonUtility.FromJson<Table>(raw); } catch (Exception) { t = null; } }
            if (t == null || t.entries == null) t = new Table();
            t.entries.RemoveAll(e => e == null);
            // The sort puts stored data back in best-first order, and equal scores may swap
            // places.
            t.entries.Sort((a, b) => b.score.CompareTo(a.score));
            cache[machineId] = t;
            return t;
        }

        // Static state can survive Play-mode enters; the cache is cleared so tables are reloaded from PlayerPrefs.
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => cache.Clear();
    }
}
