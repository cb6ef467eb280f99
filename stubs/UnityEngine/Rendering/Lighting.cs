// Stand-in for UnityEngine.Light, LightProbes and UnityEngine.Rendering.SphericalHarmonicsL2: lights keep
// their colour and intensity, nothing is lit. No light probes are baked here, so interpolated probes are
// zero light and no occlusion; tetrahedralization has nothing to do but report that it is done.
using System;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public sealed class Light : Behaviour
    {
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
    }

    public sealed class LightProbes : Object
    {
        /// <summary>Raised when the probe set changed and needs tetrahedralizing again (never here: the set never changes).</summary>
        public static event Action needsRetetrahedralization;

        /// <summary>Raised when the probes in use changed (never here).</summary>
        public static event Action lightProbesUpdated;

        /// <summary>Raised when a tetrahedralization finishes.</summary>
        public static event Action tetrahedralizationCompleted;

        public static void Tetrahedralize() => tetrahedralizationCompleted?.Invoke();

        /// <summary>Finishes at the end of the frame.</summary>
        public static void TetrahedralizeAsync() => RenderLoop.AtFrameEnd(() => tetrahedralizationCompleted?.Invoke());

        /// <summary>The probe light and occlusion at each position: with no probes, zero light and no occlusion.</summary>
        public static void CalculateInterpolatedLightAndOcclusionProbes(Vector3[] positions, SphericalHarmonicsL2[] lightProbes, Vector4[] occlusionProbes)
        {
            if (positions == null) throw new ArgumentNullException(nameof(positions));
            if (lightProbes != null && lightProbes.Length < positions.Length) throw new ArgumentException("lightProbes", "Argument lightProbes has less elements than positions.");
            if (occlusionProbes != null && occlusionProbes.Length < positions.Length) throw new ArgumentException("occlusionProbes", "Argument occlusionProbes has less elements than positions.");
            for (int i = 0; i < positions.Length; i++)
            {
                if (lightProbes != null) lightProbes[i] = default;
                // Every channel is 1, so nothing is occluded, whatever the scene; Unity
                // interpolates the baked probes instead.
                if (occlusionProbes != null) occlusionProbes[i] = new Vector4(1f, 1f, 1f, 1f);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>A light probe's second-order spherical harmonics. No probes are baked here, so every one is zero.</summary>
    public struct SphericalHarmonicsL2
    {
    }
}
