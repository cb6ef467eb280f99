using System.Collections.Generic;
using UnityEngine;

namespace Eltedor.Navigation
{
    /// <summary>
    /// Lights the meshes of the active goal (the machine, the counter, the door panel) with an emissive glow,
    /// faded by <see cref="Intensity"/> alongside the marker. Each lit renderer keeps its own property block
    /// underneath, restored when the glow moves on. The player's own renderers are occluders: never lit, even
    /// when they sit inside the goal.
    /// </summary>
    public static class TargetHighlight
    {
        static readonly Color Glow = new Color(0.949f, 0.761f, 0.188f, 1f);
        static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");

        static readonly Dictionary<Renderer, MaterialPropertyBlock> lit = new Dictionary<Renderer, MaterialPropertyBlock>();
        static readonly HashSet<Renderer> occluders = new HashSet<Renderer>();
        // Filled from each lit renderer in turn as the glow is applied (once a frame while it fades).
        static readonly MaterialPropertyBlock scratch = new MaterialPropertyBlock();
        static Renderer[] targets;
        static float intensity;

        /// <summary>0 (off) to 1 (full glow).</summary>
        public static float Intensity
        {
            get => intensity;
            set
            {
                float clamped = Mathf.Clamp01(value);
                if (Mathf.Approximately(clamped, intensity)) return;
                intensity = clamped;
                Apply();
            }
        }

        /// <summary>The goal's renderers; the ones lit before and not in the new set go back to normal.</summary>
        public static void Set(Renderer[] renderers)
        {
            if (renderers == targets) return;
            Restore();
            targets = renderers;
            Apply();
        }

        public static void Clear()
        {
            Restore();
            targets = null;
        }

        /// <summary>The player's renderers, which the glow never lights.</summary>
        public static void SetOccluders(Renderer[] renderers)
        {
            occluders.Clear();
            if (renderers != null)
                foreach (Renderer r in renderers)
                    if (r != null) occluders.Add(r);
            Restore();
            Apply();
        }

        static void Apply()
        {
            if (targets == null) return;
            foreach (Renderer r in targets)
            {
                if (r == null || occluders.Contains(r)) continue;
                if (!lit.TryGetValue(r, out MaterialPropertyBlock own))
                {
                    own = new MaterialPropertyBlock();
                    r.GetPropertyBlock(own);
                    lit[r] = own;
                }
                r.GetPropertyBlock(scratch);
                scratch.SetColor(EmissionColor, Glow * (intensity * 2f));
                r.SetPropertyBlock(scratch);
            }
        }

        static void Restore()
        {
            foreach (var pair in lit)
                if (pair.Key != null) pair.Key.SetPropertyBlock(pair.Value);
            lit.Clear();
        }
    }
}
