/*
 * Builds a table of target zones on a training bag from the contact points of the punch
 * definitions that land, once, during static initialisation. Build merges nearby contact points
 * into clusters, orders them into rows from top to bottom and left to right, and names each zone
 * by row and column. As side effects it sets the average landing stamina cost and the punch types
 * that reach each zone. The lookup helpers then map a code or a position back to a zone, label it,
 * and score how close a hit landed.
 */
using System.Text;
using UnityEngine;

namespace Eltedor.Training
{
    public readonly struct BagTargetZone
    {
        public readonly int Code;
        public readonly string Token;
        public readonly string DisplayName;
        public readonly float Lateral;
        public readonly float Height;

        public BagTargetZone(int code, string token, string displayName,
                             float lateral, float height)
        {
            Code = code;
            Token = token;
            DisplayName = displayName;
            Lateral = lateral;
            Height = height;
        }
    }

    public static class BagTargetZones
    {
        const float MergeRadius = 0.10f;
        const float RowMergeHeight = 0.12f;
        public const float MaxCueLateralFraction = 0.60f;

        public static float StaminaCost { get; private set; } = 0.05f;

        /// <summary>
        /// Static initialisers run in text order, so StaminaCost already holds its default when
        /// Build runs, and the values Build assigns to StaminaCost and ReachedBy are the ones that
        /// remain.
        /// </summary>
        static readonly BagTargetZone[] All = Build();

        public static int Count => All.Length;

        public static BagTargetZone Get(int code)
        {
            // Out-of-range codes clamp to the first or last zone instead of throwing, so code -3
            // returns zone 0.
            return All[Mathf.Clamp(code, 0, All.Length - 1)];
        }

        public static BagTargetZone[] Zones => All;

        public static PunchType[][] ReachedBy { get; private set; }

        public static float CueLateral(float lateral, float bagRadius)
        {
            // The radius is floored at 0.01, so a zero or negative radius still gives a non-zero
            // limit. With a radius of 0.2, cues stay within ±0.12.
            float limit = Mathf.Max(0.01f, bagRadius) * MaxCueLateralFraction;
            return Mathf.Clamp(lateral, -limit, limit);
        }

        public static float CueFacing(float lateral, float bagRadius)
        {
            float radius = Mathf.Max(0.01f, bagRadius);
            float x = CueLateral(lateral, radius);
            // Gives the bag surface's depth at that offset as a fraction of the radius. It is 1 at
            // the centre, and with a radius of 0.2 and a lateral of 0.12 it is sqrt(0.04 - 0.0144)
            // / 0.2 = 0.8.
            return Mathf.Sqrt(Mathf.Max(0f, radius * radius - x * x)) / radius;
        }

        static BagTargetZone[] Build()
        {
            var clusters = new System.Collections.Generic.List<Cluster>();
            float staminaSum = 0f;
            int landingCount = 0;

            foreach (var d in PunchDefinitions.Definitions)
            {
                if (!d.Lands) continue;
                staminaSum += d.StaminaCost;
                landingCount++;

                float x = d.ContactPoint.x;
                float y = d.ContactPoint.y;

                Cluster target = null;
                // Only clusters within MergeRadius qualify, compared as squared distance 0.01.
                // Because the test uses <=, the last of several equally near clusters wins.
                // Cluster centres are running means, so they shift as punches join.
                float best = MergeRadius * MergeRadius;
                for (int i = 0; i < clusters.Count; i++)
                {
                    float dx = x - clusters[i].X;
                    float dy = y - clusters[i].Y;
                    float dist = dx * dx + dy * dy;
                    if (dist <= best)
                    {
                        best = dist;
                        target = clusters[i];
                    }
                }
                if (target == null)
                {
                    target = new Cluster();
                    clusters.Add(target);
                }
                target.SumX += x;
                target.SumY += y;
                target.PunchCount++;
                target.Punches.Add(d.Type);
            }

            // With no landing punches, this falls back to a single centre zone that no punch
            // reaches.
            if (clusters.Count == 0)
            {
                StaminaCost = 0.05f;
                ReachedBy = new[] { System.Array.Empty<PunchType>() };
                return new[] { new BagTargetZone(0, "MC", "Mid Centre", 0f, 1.06f) };
            }

            StaminaCost = staminaSum / Mathf.Max(1, landingCount);

            clusters.Sort((a, b) =>
            {
                // Clusters more than RowMergeHeight apart in height sort higher first; otherwise
                // they sort by X, left to right.
                if (Mathf.Abs(a.Y - b.Y) > RowMergeHeight) return b.Y.CompareTo(a.Y);
                return a.X.CompareTo(b.X);
            });

            var result = new BagTargetZone[clusters.Count];
            var reachedBy = new PunchType[clusters.Count][];
            string[] rowNames = { "High", "Mid", "Low" };

            int rowIndex = 0;
            int start = 0;
            for (int i = 0; i < clusters.Count; i++)
            {
                // A row ends at the last cluster, or where the next cluster is more than 0.12
                // lower than this one.
                bool endOfRow = i == clusters.Count - 1
                                || Mathf.Abs(clusters[i + 1].Y - clusters[i].Y) > RowMergeHeight;
                if (!endOfRow) continue;

                int width = i - start + 1;
                // The first three rows are named High, Mid and Low, and any later rows are named
                // "Row 4" and so on.
                string rowName = rowIndex < rowNames.Length ? rowNames[rowIndex] : "Row " + (rowIndex + 1);

                for (int k = start; k <= i; k++)
                {
                    // A single cluster is Centre, and the two ends of a wider row are Left and
                    // Right. Every interior cluster is Centre, so a row of four gives two zones
                    // with the same name and token. Tokens take the first letters, for example
                    // "HL" or "MC".
                    string colName = width == 1 ? "Centre"
                                   : k == start ? "Left"
                                   : k == i ? "Right" : "Centre";
                    string token = rowName.Substring(0, 1) + colName.Substring(0, 1);
                    result[k] = new BagTargetZone(k, token, rowName + " " + colName,
                                                  clusters[k].X, clusters[k].Y);
                    reachedBy[k] = clusters[k].Punches.ToArray();
                }

                rowIndex++;
                start = i + 1;
            }

            ReachedBy = reachedBy;
            return result;
        }

        public static string KeyLabel(int code)
        {
            // Joins the short labels of the punches that reach the zone with '/'. If the code is
            // out of range or no punch reaches the zone, it falls back to the token of the clamped
            // zone.
            var punches = code >= 0 && code < All.Length ? ReachedBy[code] : null;
            if (punches == null || punches.Length == 0) return Get(code).Token;

            var sb = new StringBuilder();
            for (int i = 0; i < punches.Length; i++)
            {
                if (i > 0) sb.Append('/');
                sb.Append(PunchDefinitions.ShortLabel(punches[i]));
            }
            return sb.ToString();
        }

        public static int NearestTo(float lateral, float height)
        {
            int best = 0;
            float bestDist = float.MaxValue;
            for (int i = 0; i < All.Length; i++)
            {
                float dx = lateral - All[i].Lateral;
                float dy = height - All[i].Height;
                float d = dx * dx + dy * dy;
                // The strict comparison keeps the first of several equally near zones, and index 0
                // is returned if no distance beats float.MaxValue.
                if (d < bestDist)
                {
                    bestDist = d;
                    best = i;
                }
            }
            return best;
        }

        public static float Precision01(int code, float lateral, float height,
                                        float falloff = 0.16f)
        {
            var z = Get(code);
            float dx = lateral - z.Lateral;
            float dy = height - z.Height;
            float dist = Mathf.Sqrt(dx * dx + dy * dy);
            // The score falls linearly from 1 at the zone centre to 0 at the falloff distance,
            // with falloff floored at 0.02. With the default of 0.16, a hit 0.08 away scores 0.5.
            return Mathf.Clamp01(1f - dist / Mathf.Max(0.02f, falloff));
        }

        /// <summary>
        /// A cluster is created only when a punch joins it, so PunchCount is at least 1 before X or
        /// Y are read.
        /// </summary>
        sealed class Cluster
        {
            public float SumX;
            public float SumY;
            public int PunchCount;
            public readonly System.Collections.Generic.List<PunchType> Punches
                = new System.Collections.Generic.List<PunchType>();
            public float X => SumX / PunchCount;
            public float Y => SumY / PunchCount;
        }
    }
}
