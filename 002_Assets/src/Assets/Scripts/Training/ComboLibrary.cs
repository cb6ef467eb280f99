/*
 * Holds an ordered list of combos that can be looked up by index or id, and steps forward or back
 * through the ones allowed at a given difficulty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.Training
{
    // The combos a station offers, in the order they are cycled through.
    [CreateAssetMenu(menuName = "Eltedor/Combo Library", fileName = "ComboLibrary")]
    public sealed class ComboLibrary : ScriptableObject
    {
        [SerializeField] private List<ComboDefinition> combos = new List<ComboDefinition>();

        public int Count => combos.Count;

        public ComboDefinition Get(int index) => index >= 0 && index < combos.Count ? combos[index] : null;

        public ComboDefinition Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (ComboDefinition c in combos)
                if (c != null && c.id == id) return c;
            return null;
        }

        // The next combo offered at this difficulty, wrapping round; the current one
        // when nothing else is.
        public ComboDefinition NextAfter(ComboDefinition current, DrillDifficulty difficulty) => Step(current, difficulty, +1);

        public ComboDefinition PreviousBefore(ComboDefinition current, DrillDifficulty difficulty) => Step(current, difficulty, -1);

        ComboDefinition Step(ComboDefinition current, DrillDifficulty difficulty, int direction)
        {
            if (combos.Count == 0) return null;
            int start = current != null ? combos.IndexOf(current) : -1;
            // A current combo that is not in the list starts the search just before index 0 when
            // going forward, or at 0 when going back. This way the first entry checked is the
            // first combo or the last one.
            if (start < 0) start = direction > 0 ? -1 : 0;
            for (int i = 1; i <= combos.Count; i++)
            {
                // The double modulo keeps a backward step in range: with start 0 and a count of 4,
                // (-1 % 4 + 4) % 4 = 3.
                ComboDefinition c = combos[((start + direction * i) % combos.Count + combos.Count) % combos.Count];
                if (c != null && c.difficulty <= difficulty) return c;
            }
            // When no combo is at or below the difficulty, the current combo stays, or the first
            // one is used when there is no current combo.
            return current ?? combos[0];
        }
    }
}
