// Stand-in for UnityEngine.Joint and UnityEngine.ConfigurableJoint with their settings: SoftJointLimit,
// SoftJointLimitSpring, JointDrive, ConfigurableJointMotion, RotationDriveMode and JointProjectionMode.
// What the stand-in simulates (in PhysicsWorld, each fixed step): the joint's anchor point on the body is
// held where the connected anchor is along every Locked (or Limited) linear axis, so a body hung by a
// locked joint swings as a pendulum about it; the rotation away from the rest pose (the pose relative to
// the connected body when the joint was first simulated) is held by the angular motions — Locked keeps it,
// Limited lets it move within the limits, where a limit spring pulls back softly or, without one, stops it
// hard — and a Slerp drive pulls towards the rest pose with its spring and damper. The connected body is
// never moved by the joint. Projection and preprocessing settings are kept as set.
namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }

    public enum RotationDriveMode { XYAndZ = 0, Slerp = 1 }

    public enum JointProjectionMode { None = 0, PositionAndRotation = 1 }

    public struct SoftJointLimit
    {
        float limitValue;
        float bouncinessValue;
        float contactDistanceValue;

        /// <summary>Degrees for angular limits.</summary>
        public float limit { get => limitValue; set => limitValue = value; }

        public float bounciness { get => bouncinessValue; set => bouncinessValue = value; }

        public float contactDistance { get => contactDistanceValue; set => contactDistanceValue = value; }
    }

    public struct SoftJointLimitSpring
    {
        float springValue;
        float damperValue;

        /// <summary>Torque per radian past the limit; 0 makes the limit hard.</summary>
        public float spring { get => springValue; set => springValue = value; }

        public float damper { get => damperValue; set => damperValue = value; }
    }

    public struct JointDrive
    {
        float positionSpringValue;
        float positionDamperValue;
        float maximumForceValue;

        public float positionSpring { get => positionSpringValue; set => positionSpringValue = value; }

        public float positionDamper { get => positionDamperValue; set => positionDamperValue = value; }

        /// <summary>Caps the spring's torque. A new struct has 0, as in Unity; a new joint's drives have no cap.</summary>
        public float maximumForce { get => maximumForceValue; set => maximumForceValue = value; }
    }

    [RequireComponent(typeof(Rigidbody))]
    public class Joint : Component
    {
        Rigidbody connectedBodyValue;
        Vector3 anchorValue;
        Vector3 connectedAnchorValue;
        bool autoConfigureConnectedAnchorValue = true;
        bool enablePreprocessingValue = true;

        // Captured when the joint is first simulated after it was set up.
        internal bool captured;
        internal Quaternion restRotation = Quaternion.identity;

        public Rigidbody connectedBody
        {
            get => connectedBodyValue;
            set
            {
                connectedBodyValue = value;
                captured = false;
            }
        }

        /// <summary>The joint's point on this body, in its local space.</summary>
        public Vector3 anchor
        {
            get => anchorValue;
            set
            {
                anchorValue = value;
                if (autoConfigureConnectedAnchorValue) captured = false;
            }
        }

        /// <summary>Where the anchor is held: in the connected body's local space, or in world space without one.</summary>
        public Vector3 connectedAnchor { get => connectedAnchorValue; set => connectedAnchorValue = value; }

        public bool autoConfigureConnectedAnchor
        {
            get => autoConfigureConnectedAnchorValue;
            set
            {
                autoConfigureConnectedAnchorValue = value;
                if (value) captured = false;
            }
        }

        public bool enablePreprocessing { get => enablePreprocessingValue; set => enablePreprocessingValue = value; }

        internal Quaternion ConnectedRotation => connectedBodyValue != null ? connectedBodyValue.transform.rotation : Quaternion.identity;

        internal Vector3 WorldAnchor => transform.TransformPoint(anchorValue);

        internal Vector3 WorldConnectedAnchor
            => connectedBodyValue != null ? connectedBodyValue.transform.TransformPoint(connectedAnchorValue) : connectedAnchorValue;

        /// <summary>On the first step after set-up: the rest pose, and with autoConfigureConnectedAnchor the connected
        /// anchor where the anchor is now.</summary>
        internal void Capture()
        {
            if (captured) return;
            captured = true;
            restRotation = Quaternion.Inverse(ConnectedRotation) * transform.rotation;
            if (autoConfigureConnectedAnchorValue)
            {
                Vector3 world = WorldAnchor;
                connectedAnchorValue = connectedBodyValue != null ? connectedBodyValue.transform.InverseTransformPoint(world) : world;
            }
        }
    }

    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;

        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;

        public SoftJointLimit lowAngularXLimit { get; set; }

        public SoftJointLimit highAngularXLimit { get; set; }

        public SoftJointLimit angularYLimit { get; set; }

        public SoftJointLimit angularZLimit { get; set; }

        public SoftJointLimitSpring angularXLimitSpring { get; set; }

        public SoftJointLimitSpring angularYZLimitSpring { get; set; }

        public RotationDriveMode rotationDriveMode { get; set; } = RotationDriveMode.XYAndZ;

        public JointDrive slerpDrive { get; set; } = new JointDrive { maximumForce = float.MaxValue };

        public JointProjectionMode projectionMode { get; set; } = JointProjectionMode.None;

        public float projectionDistance { get; set; } = 0.1f;

        public float projectionAngle { get; set; } = 180f;
    }
}
