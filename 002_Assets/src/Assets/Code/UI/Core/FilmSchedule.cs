using System;
using System.Collections.Generic;

namespace Eltedor.UI.Core
{
    /// <summary>A programme of films looped back to back from an epoch: which film is on at a moment,
    /// and how far into it.</summary>
    public static class FilmSchedule
    {
        /// <summary>The length of one pass through the programme. Unknown (zero, negative or not a
        /// number) lengths count as nothing.</summary>
        public static double TotalLength(IReadOnlyList<double> lengths)
        {
            double total = 0d;
            if (lengths == null) return total;
            for (int i = 0; i < lengths.Count; i++) total += Usable(lengths[i]);
            return total;
        }

        /// <summary>The film on at <paramref name="secondsSinceEpoch"/> (before the epoch too, the loop
        /// runs backwards) and the offset into it; (-1, 0) when the programme has no length.</summary>
        public static (int index, double offset) Locate(IReadOnlyList<double> lengths, double secondsSinceEpoch)
        {
            double total = TotalLength(lengths);
            if (total <= 0d || double.IsNaN(secondsSinceEpoch) || double.IsInfinity(secondsSinceEpoch)) return (-1, 0d);

            double position = secondsSinceEpoch % total;
            if (position < 0d) position += total;
            if (position >= total) position = 0d; // a tiny negative rounded up to a whole loop

            int last = -1;
            for (int i = 0; i < lengths.Count; i++)
            {
                double length = Usable(lengths[i]);
                if (length <= 0d) continue;
                if (position < length) return (i, position);
                position -= length;
                last = i;
            }
            // rounding left the position at the very end of the loop: the last film's end
            return (last, Usable(lengths[last]));
        }

        static double Usable(double length) => length > 0d && !double.IsInfinity(length) ? length : 0d;
    }
}
