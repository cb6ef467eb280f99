/*
 * Serializable per-beat tuning for one combo step. A new struct starts with all three fields at
 * zero, which the tooltips treat as "use the default" for the interval and the grid steps.
 */
using System;
using UnityEngine;

namespace Eltedor.Training
{
    [Serializable]
    public struct ComboBeatOverride
    {
        [Tooltip("Seconds before this beat. 0 = use the combo's authored interval. Only read when the station's tempo source is Combo.")]
        public float intervalOverride;

        [Tooltip("Multiplies the timing window for this beat only. <1 tightens it.")]
        public float windowScale;

        [Tooltip("Grid beats before this beat. 0 or 1 = one. Only read when the station's tempo source is Station - a double-under occupies two rope revolutions, so it is 2 there and nothing anywhere else.")]
        public int gridSteps;
    }
}
