using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Eltedor.Theater
{
    /// Draws the seat mesh once per cinema seat in instanced passes, lit from the baked
    /// light probe grid.
    [ExecuteAlways]
    public sealed class TheaterSeatField : MonoBehaviour
    {
        [Serializable]
        public sealed class Batch
        {
            public string name;
            public Mesh mesh;
            public Material[] materials;
            public Bounds bounds;
            public List<Matrix4x4> matrices = new List<Matrix4x4>();

            // Kept across frames; filled by RefreshProbes.
            [NonSerialized] public MaterialPropertyBlock properties;
        }

        [SerializeField] private List<Batch> batches = new List<Batch>();
        [SerializeField] private ShadowCastingMode castShadows = ShadowCastingMode.On;

        [Tooltip(
            "Height above the seat pivot at which each instance samples the probe field.")]
        [SerializeField] private float probeHeight = 0.6f;

        public int InstanceCount
        {
            get
            {
                int total = 0;
                foreach (var batch in batches) total += batch.matrices.Count;
                return total;
            }
        }

        public void SetBatches(List<Batch> value)
        {
            batches = value;
            RefreshProbes();
        }

        private void OnEnable()
        {
            RefreshProbes();
            RenderPipelineManager.beginCameraRendering += Draw;
            // The probes may not exist yet when the cinema builds — refresh again once they do.
            LightProbes.lightProbesUpdated += RefreshProbes;
            LightProbes.tetrahedralizationCompleted += RefreshProbes;
        }

        private void Start() => RefreshProbes();

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Draw;
            LightProbes.lightProbesUpdated -= RefreshProbes;
            LightProbes.tetrahedralizationCompleted -= RefreshProbes;
        }

        /// Samples the probe field per instance and stores the results where the instanced
        /// renderer can reach them. Call after placing or removing instances — the seats are
        /// static, so this happens at world build, not per frame.
        public void RefreshProbes()
        {
            foreach (var batch in batches)
            {
                int count = batch.matrices.Count;
                if (count == 0) continue;

                var positions = new Vector3[count];
                for (int i = 0; i < count; i++)
                    positions[i] = batch.matrices[i].MultiplyPoint3x4(new Vector3(0f, probeHeight, 0f));

                var sh = new SphericalHarmonicsL2[count];
                var occlusion = new Vector4[count];
                LightProbes.CalculateInterpolatedLightAndOcclusionProbes(positions, sh, occlusion);

                batch.properties ??= new MaterialPropertyBlock();
                batch.properties.Clear();
                batch.properties.CopySHCoefficientArraysFrom(sh);
                batch.properties.CopyProbeOcclusionArrayFrom(occlusion);
            }
        }

        private void Draw(ScriptableRenderContext context, Camera cam)
        {
            int layer = gameObject.layer;
            // Reflection probes are outputs, not receivers: a seat reflecting the open screen
            // feeds a second generation of spill in from a mirror that should look empty.
            if (cam.cameraType == CameraType.Reflection || (cam.cullingMask & (1 << layer)) == 0)
                return;

            foreach (var batch in batches)
            {
                if (batch.mesh == null || batch.materials == null || batch.matrices.Count == 0)
                    continue;
                // The property blocks aren't serialized; build them if no refresh has landed yet.
                if (batch.properties == null) RefreshProbes();
                int subs = Mathf.Min(batch.mesh.subMeshCount, batch.materials.Length);
                for (int s = 0; s < subs; s++)
                {
                    var material = batch.materials[s];
                    if (material == null) continue;
                    var rp = new RenderParams(material)
                    {
                        camera = cam,
                        layer = layer,
                        worldBounds = batch.bounds,
                        shadowCastingMode = castShadows,
                        receiveShadows = true,
                        lightProbeUsage = LightProbeUsage.CustomProvided,
                        reflectionProbeUsage = ReflectionProbeUsage.BlendProbes,
                        matProps = batch.properties
                    };
                    Graphics.RenderMeshInstanced(rp, batch.mesh, s, batch.matrices, -1, 0);
                }
            }
        }
    }
}
