using System;
using System.Collections.Generic;

namespace Eltedor.UI.Core
{
    /// <summary>A player's place in the guided tour, saved with their profile.</summary>
    [Serializable]
    public sealed class TutorialState
    {
        /// <summary>The current step's id; empty before the tour has ever started.</summary>
        public string step = "";
        public bool skipped;
        /// <summary>The controls the player has tried during the controls step.</summary>
        public List<string> ticks = new List<string>();
    }
}
