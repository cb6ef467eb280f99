/*
 * Holds the programme's films and clock settings as a Unity asset and maps a UTC instant to a
 * place in the programme. Lengths copies each film's length into one reused array, which
 * HasPlaylist, Locate and SyncedTime pass to FilmSchedule. Locate and SyncedTime also pass the
 * seconds elapsed since Epoch. Urls lists the films when the programme's total length is positive
 * and falls back to videoUrl otherwise.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Eltedor.UI.Core;
using UnityEngine;

namespace Eltedor.Theater
{
    // Where the Theater's video lives and how its programme clock is anchored. Loaded as a
    // resource (see TheaterFilmCache.ResourcePath).
    [CreateAssetMenu(menuName = "Eltedor/Theater Config", fileName = "TheaterConfig")]
    public sealed class TheaterConfig : ScriptableObject
    {
        [Serializable]
        public struct Film
        {
            [Tooltip("HTTPS only - release builds refuse plain HTTP. Must allow range requests (R2 does). "
                     + "Encode H.264 Main + AAC with +faststart (tools/theater/mirror-shorts.sh).")]
            public string url;

            [Tooltip("Seconds, from ffprobe. Drives the shared programme clock.")]
            public double lengthSeconds;
        }

        [Tooltip("The programme, looped in order.")]
        public List<Film> films = new List<Film>();

        [Tooltip("Legacy single film, used only when Films is empty (its length is read from the file).")]
        public string videoUrl = "";

        [Tooltip("The UTC instant that programme position 0 corresponds to (ISO 8601).")]
        public string syncEpochUtc = "2026-01-01T00:00:00Z";

        [Range(0f, 1f)]
        public float volume = 0.85f;

        [Tooltip("After a failed load, wait this long before trying again.")]
        public float retrySeconds = 20f;

        [Tooltip("Re-seek when local playback drifts further than this from the shared clock.")]
        public float driftToleranceSeconds = 0.75f;

        /// <summary>
        /// A string without an offset is read as UTC, and one with an offset is converted to UTC.
        /// An unparseable string falls back to the same instant as the field's default.
        /// </summary>
        public DateTime Epoch =>
            DateTime.TryParse(syncEpochUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed)
                ? parsed
                : new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // Reused for the duration lookups.
        double[] lengthCache;

        /// <summary>
        /// The array is reallocated only when the film count changes, but it is refilled on every
        /// call so that inspector edits show up. Callers all get the same shared array, so its
        /// contents change with the next call. A null list gives an empty array.
        /// </summary>
        IReadOnlyList<double> Lengths()
        {
            int count = films?.Count ?? 0;
            if (lengthCache == null || lengthCache.Length != count) lengthCache = new double[count];
            for (int i = 0; i < count; i++) lengthCache[i] = films[i].lengthSeconds;
            return lengthCache;
        }

        public bool HasPlaylist => films != null && FilmSchedule.TotalLength(Lengths()) > 0;

        // URLs in schedule order.
        public List<string> Urls()
        {
            var urls = new List<string>();
            if (HasPlaylist)
            {
                // Every film's url is added, including empty ones.
                foreach (var film in films) urls.Add(film.url);
            }
            else if (!string.IsNullOrWhiteSpace(videoUrl))
            {
                urls.Add(videoUrl);
            }
            return urls;
        }

        // (schedule index, offset) for a wall-clock instant
        public (int index, double offset) Locate(DateTime utcNow) =>
            FilmSchedule.Locate(Lengths(), (utcNow - Epoch).TotalSeconds);

        /// <summary>
        /// Treats one film of the given length as the whole programme and keeps only the offset
        /// into it.
        /// </summary>
        public double SyncedTime(double length, DateTime utcNow) =>
            FilmSchedule.Locate(new[] { length }, (utcNow - Epoch).TotalSeconds).offset;
    }
}
