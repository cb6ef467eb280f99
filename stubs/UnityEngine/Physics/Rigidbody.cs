// Stand-in for UnityEngine.Rigidbody (Unity 6 names: linearVelocity, linearDamping, angularDamping,
// automaticCenterOfMass) with ForceMode, RigidbodyInterpolation and CollisionDetectionMode.
// Forces and impulses added during a frame are applied at the next fixed step, as in Unity; setting a
// velocity takes effect at once. Each fixed step a non-kinematic, awake body gets gravity, its forces,
// damping, its joints (see Joints.cs), then moves and turns about its centre of mass; a body without a
// joint stops against solid colliders that are not other moving bodies. A body that stays at rest (below
// Unity's sleep threshold of kinetic energy, and no longer being sped up or slowed) for half a second goes
// to sleep until woken. The inertia comes from its largest solid collider. Interpolation, collision-detection
// mode and solver iterations are kept as set (solverIterations bounds the joint solve).
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }

    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }

    public class Rigidbody : Component
    {
        float massValue = 1f;
        bool useGravityValue = true;
        bool isKinematicValue;
        float linearDampingValue;
        float angularDampingValue = 0.05f;
        Vector3 linearVelocityValue;
        Vector3 angularVelocityValue;
        Vector3 centerOfMassValue;
        bool automaticCenterOfMassValue = true;
        RigidbodyInterpolation interpolationValue;
        CollisionDetectionMode collisionDetectionModeValue;
        float maxAngularVelocityValue = 7f;
        int solverIterationsValue = 6;
        int solverVelocityIterationsValue = 1;

        // What was added since the last fixed step, by kind.
        internal Vector3 force, impulse, acceleration, velocityChange;
        internal Vector3 torque, angularImpulse, angularAcceleration, angularVelocityChange;
        internal bool sleeping;
        internal float quietTime;

        public Rigidbody()
        {
            Physics.Register(this);
        }

        public float mass { get => massValue; set => massValue = Mathf.Max(1e-7f, value); }

        public bool useGravity { get => useGravityValue; set => useGravityValue = value; }

        public bool isKinematic
        {
            get => isKinematicValue;
            set
            {
                if (isKinematicValue == value) return;
                isKinematicValue = value;
                if (!value) WakeUp();
            }
        }

        public float linearDamping { get => linearDampingValue; set => linearDampingValue = Mathf.Max(0f, value); }

        public float angularDamping { get => angularDampingValue; set => angularDampingValue = Mathf.Max(0f, value); }

        /// <summary>The velocity of the centre of mass, in world space.</summary>
        public Vector3 linearVelocity
        {
            get => linearVelocityValue;
            set
            {
                linearVelocityValue = value;
                if (value.sqrMagnitude > 0f) WakeUp();
            }
        }

        /// <summary>Radians per second about the centre of mass, in world space.</summary>
        public Vector3 angularVelocity
        {
            get => angularVelocityValue;
            set
            {
                angularVelocityValue = value;
                if (value.sqrMagnitude > 0f) WakeUp();
            }
        }

        public Vector3 position { get => transform.position; set => transform.position = value; }

        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }

        /// <summary>Relative to the transform's position, in its rotated (unscaled) frame. Setting it turns off
        /// automaticCenterOfMass; while that is on, it is the volume-weighted centre of the solid colliders.</summary>
        public Vector3 centerOfMass
        {
            get => automaticCenterOfMassValue ? PhysicsWorld.AutomaticCenterOfMass(this) : centerOfMassValue;
            set
            {
                centerOfMassValue = value;
                automaticCenterOfMassValue = false;
            }
        }

        public bool automaticCenterOfMass
        {
            get => automaticCenterOfMassValue;
            set
            {
                if (automaticCenterOfMassValue == value) return;
                if (!value) centerOfMassValue = PhysicsWorld.AutomaticCenterOfMass(this);
                automaticCenterOfMassValue = value;
            }
        }

        public RigidbodyInterpolation interpolation { get => interpolationValue; set => interpolationValue = value; }

        public CollisionDetectionMode collisionDetectionMode { get => collisionDetectionModeValue; set => collisionDetectionModeValue = value; }

        public float maxAngularVelocity { get => maxAngularVelocityValue; set => maxAngularVelocityValue = Mathf.Max(0f, value); }

        public int solverIterations { get => solverIterationsValue; set => solverIterationsValue = Mathf.Max(1, value); }

        public int solverVelocityIterations { get => solverVelocityIterationsValue; set => solverVelocityIterationsValue = Mathf.Max(1, value); }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (isKinematicValue || destroyed) return;
            switch (mode)
            {
                case ForceMode.Force: this.force += force; break;
                case ForceMode.Impulse: impulse += force; break;
                case ForceMode.VelocityChange: velocityChange += force; break;
                case ForceMode.Acceleration: acceleration += force; break;
            }
            if (force.sqrMagnitude > 0f) WakeUp();
        }

        /// <summary>The force at a world point: the same push as AddForce, plus the turn about the centre of mass.</summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematicValue || destroyed) return;
            AddForce(force, mode);
            AddTorque(Vector3.Cross(position - PhysicsWorld.WorldCenterOfMass(this), force), mode);
        }

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
        {
            if (isKinematicValue || destroyed) return;
            switch (mode)
            {
                case ForceMode.Force: this.torque += torque; break;
                case ForceMode.Impulse: angularImpulse += torque; break;
                case ForceMode.VelocityChange: angularVelocityChange += torque; break;
                case ForceMode.Acceleration: angularAcceleration += torque; break;
            }
            if (torque.sqrMagnitude > 0f) WakeUp();
        }

        public void WakeUp()
        {
            sleeping = false;
            quietTime = 0f;
        }

        /// <summary>Stops the body and clears what was added to it until something wakes it.</summary>
        public void Sleep()
        {
            sleeping = true;
            linearVelocityValue = Vector3.zero;
            angularVelocityValue = Vector3.zero;
            ClearAdded();
        }

        internal void ClearAdded()
        {
            force = impulse = acceleration = velocityChange = Vector3.zero;
            torque = angularImpulse = angularAcceleration = angularVelocityChange = Vector3.zero;
        }

        internal Vector3 velocityRaw { get => linearVelocityValue; set => linearVelocityValue = value; }

        internal Vector3 angularVelocityRaw { get => angularVelocityValue; set => angularVelocityValue = value; }

        internal bool IsLive => !destroyed && gameObject != null && !gameObject.isAsset && gameObject.activeInHierarchy;
    }
}
