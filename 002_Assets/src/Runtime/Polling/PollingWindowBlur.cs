using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Eltedor.Polling
{
    // Frosts everything beyond the room's window-glass plane — a URP global Volume whose
    // depth-of-field (Gaussian) kicks in just past the glass and ramps to its configured radius.
    [ExecuteAlways]
    [RequireComponent(typeof(Volume))]
    public sealed class PollingWindowBlur : MonoBehaviour
    {
        [Tooltip("World Z of the window glass (the room runs toward -Z).")]
        [SerializeField] private float windowZ = -45.15f;
        [Tooltip("Blur starts this far beyond the glass.")]
        [SerializeField] private float margin = 0.1f;
        [Tooltip("Metres over which the blur ramps to full.")]
        [SerializeField] private float ramp = 1.5f;
        [Range(0.5f, 1.5f), SerializeField] private float maxRadius = 1.5f;

        private VolumeProfile profile;
        private DepthOfField dof;

        private void OnEnable()
        {
            // Runtime profile, never an asset.
            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.hideFlags = HideFlags.HideAndDontSave;
            dof = profile.Add<DepthOfField>(overrides: true);
            dof.mode.Override(DepthOfFieldMode.Gaussian);
            dof.gaussianMaxRadius.Override(maxRadius);
            dof.highQualitySampling.Override(true);

            var volume = GetComponent<Volume>();
            volume.isGlobal = true;
            volume.priority = 10f;
            volume.sharedProfile = profile;
            RenderPipelineManager.beginCameraRendering += Before;
        }

        private void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= Before;
            var volume = GetComponent<Volume>();
            if (volume != null && volume.sharedProfile == profile) volume.sharedProfile = null;
            if (profile != null) DestroyImmediate(profile);
        }

        // Once per camera per frame: find where the view ray crosses the glass plane.
        private void Before(ScriptableRenderContext context, Camera cam)
        {
            if (dof == null || cam == null) return;
            float start = 1000f;                         // looking away from the glass: no blur
            var fwd = cam.transform.forward;
            float toGlass = cam.transform.position.z - windowZ;
            if (fwd.z < -0.05f && toGlass > 0f) start = toGlass / -fwd.z + margin;
            dof.gaussianStart.Override(start);
            dof.gaussianEnd.Override(start + ramp);
            dof.gaussianMaxRadius.Override(maxRadius);
        }
    }
}
