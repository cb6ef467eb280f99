using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Eltedor.AnimLab
{
    /// <summary>
    /// Orbit camera for the animation lab. Right-drag orbits around a pivot,
    /// scroll zooms, middle-drag pans. Pointer input over UI Toolkit elements is
    /// ignored. The pivot follows the subject's hips until the view is panned,
    /// and the framing is shifted sideways by a fraction of the frustum width.
    /// </summary>
    public sealed class AnimLabOrbitCamera : MonoBehaviour
    {
        [SerializeField] private Transform subject;          // the character (FBX root)
        [SerializeField] private UIDocument document;        // gates pointer input off panel elements

        [SerializeField] private float distance = 4.2f;      // metres from the character's centre
        [SerializeField] private float yaw = 205f;
        [SerializeField] private float pitch = 10f;          // degrees - near the horizontal plane
        [SerializeField] private float pivotHeight = 1.0f;   // aim at the character's body, not its feet
        [SerializeField] private float screenOffset = 0.15f; // shift the model right to clear the panels

        /// <summary>
        /// True while the pivot tracks the model. Set false by a middle-button pan
        /// so the pan is not undone while the model moves.
        /// </summary>
        public bool Follow { get; set; } = true;

        private Vector3 pivot;
        private Animator subjectAnimator;

        private void Start()
        {
            subjectAnimator = subject.GetComponent<Animator>();
            Frame();
        }

        /// <summary>Centres the pivot on the subject and resets the zoom.</summary>
        public void Frame()
        {
            pivot = SubjectGround() + Vector3.up * pivotHeight;
            distance = 4.2f;
        }

        // The subject moves while clips play, so the pivot follows the
        // pelvis. The transform's own position is only the standing spot.
        private Vector3 SubjectGround()
        {
            var pelvis = subjectAnimator != null && subjectAnimator.isHuman
                ? subjectAnimator.GetBoneTransform(HumanBodyBones.Hips) : null;
            var p = pelvis != null ? pelvis.position : subject.position;
            return new Vector3(p.x, 0f, p.z);
        }

        private bool PointerOverUi(Vector2 screen)
        {
            var root = document == null ? null : document.rootVisualElement;
            if (root?.panel == null) return false;

            // Screen coordinates start at the bottom, panel coordinates at the
            // top, so y is flipped before converting to panel space.
            var pos = RuntimePanelUtils.ScreenToPanel(root.panel,
                new Vector2(screen.x, Screen.height - screen.y));

            // Anything picked other than the root element is UI.
            var hit = root.panel.Pick(pos);
            return hit != null && hit != root;
        }

        private void LateUpdate()
        {
            var mouse = Mouse.current;
            if (mouse != null && !PointerOverUi(mouse.position.ReadValue()))
            {
                var delta = mouse.delta.ReadValue();
                if (mouse.rightButton.isPressed)
                {
                    yaw += delta.x * 0.25f;
                    pitch = Mathf.Clamp(pitch - delta.y * 0.25f, -10f, 80f);
                }
                if (mouse.middleButton.isPressed)
                {
                    // Move the aim point across the screen plane. The gain is
                    // linear in distance, so a zoomed-out framing pans faster.
                    // The pivot no longer tracks the model, so a pan sticks.
                    var right = transform.right;
                    var up = Vector3.up;
                    pivot -= (right * delta.x + up * delta.y) * distance * 0.0015f;
                    Follow = false;
                }
                var wheel = mouse.scroll.ReadValue().y;
                if (Mathf.Abs(wheel) > 0.01f)
                {
                    distance = Mathf.Clamp(distance * (wheel > 0f ? 0.9f : 1.1f), 1.2f, 14f);
                }
            }
            if (Follow)
            {
                // Exponential lag toward the subject: Exp rather than a fixed Lerp
                // factor keeps it the same speed at any frame rate, and unscaled
                // time keeps it running when Time.timeScale is 0.
                var target = SubjectGround() + Vector3.up * pivotHeight;
                pivot = Vector3.Lerp(pivot, target, 1f - Mathf.Exp(-8f * Time.unscaledDeltaTime));
            }

            var rotation = Quaternion.Euler(pitch, yaw, 0f);

            // The aim point is offset to the camera's right by a fraction of
            // the frustum's half width at the current distance.
            var cam = GetComponent<Camera>();
            var halfW = distance * Mathf.Tan(
                   Camera.VerticalToHorizontalFieldOfView(cam.fieldOfView, cam.aspect)
                   * 0.5f * Mathf.Deg2Rad);
            var offset = rotation * Vector3.right * (screenOffset * halfW);

            transform.SetPositionAndRotation(pivot - rotation * Vector3.forward * distance - offset, rotation);
        }
    }
}
