/*
 * Drives a punching bag hung from a chain as a physics body, turning each punch into a push, a
 * swing and a twist, and passing the hit's strength on to optional deformation and audio
 * components. Awake and Reset fit the collider to the mesh, set up the rigidbody, and hang the bag
 * from the anchor with a joint. They then place the bag at its rest pose and make it either
 * dynamic or kinematic. ApplyPunch checks the hit, computes a leverage factor and calls two
 * helpers that add torque and angular velocity. FixedUpdate then keeps the speeds within fixed
 * limits on every physics step.
 */
using UnityEngine;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(CapsuleCollider))]
[RequireComponent(typeof(ConfigurableJoint))]
public sealed class HeavyBagPhysics : MonoBehaviour, IPunchTarget
{
    [SerializeField] private float mass = 48f;
    [SerializeField] private float linearDamping = 0.65f;
    [SerializeField] private float angularDamping = 0.38f;
    [SerializeField] private float impulseMultiplier = 2.9f;
    [Tooltip("Hits weaker than this are ignored as grazes. This used to be a FLOOR applied with Max(), which made every punch under ~1.45 raw impulse produce identical bag physics - there was no such thing as a soft or a hard punch.")]
    [SerializeField] private float minimumVisibleImpulse = 0.4f;
    [SerializeField] private float maxImpulse = 26f;
    [Tooltip("Impulse that reads as full power. Deliberately NOT maxImpulse: that is a physics clamp sized so a hard punch does not launch the bag, and every straight in this clip set exceeds it - which pinned power01 at 1.0 for nearly every punch.")]
    [SerializeField] private float powerReferenceImpulse = 44f;
    [Tooltip("How much of a punch's vertical component pushes the bag. At 0 an uppercut is rejected outright, which is what used to happen: the direction was projected flat onto the ground plane and a near-vertical punch projected to nothing.")]
    [Range(0f, 1f)]
    [SerializeField] private float verticalPunchInfluence = 0.55f;
    [SerializeField] private float pivotTorqueMultiplier = 0.66f;
    [SerializeField] private float twistTorqueMultiplier = 0.32f;
    [SerializeField] private float followThroughMultiplier = 0.5f;
    [SerializeField] private float recoilLiftMultiplier = 0.08f;
    [SerializeField] private float angularVelocityKickMultiplier = 1.5f;
    [SerializeField] private float maxAngularVelocity = 7.5f;
    [SerializeField] private float maxLinearVelocity = 1.3f;
    [Tooltip("Maximum swing from rest. A real heavy bag on a 0.9 m chain reaches well past 30 degrees on a hard cross; 30 was what made it feel bolted down.")]
    [SerializeField] private float swingLimitDegrees = 62f;
    [Tooltip("Soft stop at the swing limit only. This is NOT a restoring spring toward upright - gravity does that, as it does on a real bag.")]
    [SerializeField] private float suspensionSpring = 4f;
    [Tooltip("Air resistance and swivel friction, applied as a pure angular damper.")]
    [SerializeField] private float suspensionDamper = 1.6f;
    [SerializeField] private Vector3 centerOfMassLocalOffset = new Vector3(0f, 0f, -0.0014f);
    [SerializeField] private Transform suspensionAnchor;
    /// <summary>
    /// While false the body is kinematic and ApplyPunch rejects every hit; Reset sets it false and
    /// SetInteractionEnabled changes it at runtime.
    /// </summary>
    [SerializeField] private bool interactionEnabled;
    /// <summary>
    /// When true, restLocalPosition and restLocalRotation are read relative to the parent each time
    /// the rest pose is resolved; otherwise the world pose at Awake is used.
    /// </summary>
    [SerializeField] private bool hasSerializedRestPose;
    [SerializeField] private Vector3 restLocalPosition;
    [SerializeField] private Quaternion restLocalRotation = Quaternion.identity;

    private Rigidbody body;
    private HeavyBagDeformer deformer;
    private HeavyBagAudio bagAudio;
    /// <summary>
    /// World-space rest pose that ApplyInteractionState moves the bag back to.
    /// </summary>
    private Vector3 restPosition;
    private Quaternion restRotation;

    public Rigidbody Body => body;
    public bool InteractionEnabled => interactionEnabled;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        deformer = GetComponent<HeavyBagDeformer>();
        bagAudio = GetComponent<HeavyBagAudio>();
        ResolveRestPose();
        ConfigureBody();
        ConfigureCollider();
        ConfigureJoint();
        ApplyInteractionState(resetToRestPose: true);
    }

    /// <summary>
    /// Unity calls Reset in the editor, so the bag's current pose becomes its stored rest pose and
    /// the body starts kinematic.
    /// </summary>
    private void Reset()
    {
        body = GetComponent<Rigidbody>();
        CaptureCurrentLocalRestPose();
        ResolveRestPose();
        interactionEnabled = false;
        ConfigureBody();
        ConfigureCollider();
        ConfigureJoint();
        ApplyInteractionState(resetToRestPose: true);
    }

    private void CaptureCurrentLocalRestPose()
    {
        hasSerializedRestPose = true;
        restLocalPosition = transform.localPosition;
        restLocalRotation = NormalizeRotation(transform.localRotation);
    }

    /// <summary>
    /// Converts the stored local pose to world space through the current parent, so a moved parent
    /// moves the rest pose too. With no parent, the local values are already world values.
    /// </summary>
    private void ResolveRestPose()
    {
        if (!hasSerializedRestPose)
        {
            restPosition = transform.position;
            restRotation = NormalizeRotation(transform.rotation);
            return;
        }
        restLocalRotation = NormalizeRotation(restLocalRotation);
        Transform parent = transform.parent;
        if (parent != null)
        {
            restPosition = parent.TransformPoint(restLocalPosition);
            restRotation = NormalizeRotation(parent.rotation * restLocalRotation);
        }
        else
        {
            restPosition = restLocalPosition;
            restRotation = restLocalRotation;
        }
    }

    /// <summary>
    /// Runs after the solver and caps speeds when the joint and impulses push them too high.
    /// Comparing squared magnitudes avoids a square root, and rescaling keeps the direction of
    /// motion.
    /// </summary>
    private void FixedUpdate()
    {
        if (body == null || !interactionEnabled || body.isKinematic)
        {
            return;
        }
        if (body.angularVelocity.sqrMagnitude > maxAngularVelocity * maxAngularVelocity)
        {
            body.angularVelocity = body.angularVelocity.normalized * maxAngularVelocity;
        }
        if (body.linearVelocity.sqrMagnitude > maxLinearVelocity * maxLinearVelocity)
        {
            body.linearVelocity = body.linearVelocity.normalized * maxLinearVelocity;
        }
    }

    /// <summary>
    /// Rebuilds the joint at once, because ConfigureJoint does nothing while the anchor is null.
    /// </summary>
    public void SetSuspensionAnchor(Transform anchor)
    {
        suspensionAnchor = anchor;
        ConfigureJoint();
    }

    /// <summary>
    /// Maps a raw punch impulse to 0..1 using the same multiplier as ApplyPunch but ignoring the
    /// maxImpulse clamp. Example: raw 10 × 2.9 = 29, and 29 / 44 ≈ 0.66; raw 20 gives 58 / 44,
    /// which clamps to 1. maxImpulse is the divisor only when powerReferenceImpulse is near zero,
    /// and 0 comes back if both are.
    /// </summary>
    public float Power01ForImpulse(float impulse)
    {
        float scaledImpulse = Mathf.Abs(impulse) * impulseMultiplier;
        float reference = powerReferenceImpulse > 0.0001f ? powerReferenceImpulse : maxImpulse;
        return reference > 0.0001f ? Mathf.Clamp01(scaledImpulse / reference) : 0f;
    }

    /// <summary>
    /// Fits the collider to the mesh before the body and joint are set up, because the centre of
    /// mass and the joint anchor are both derived from the capsule's size.
    /// </summary>
    public void RebuildFromMesh()
    {
        if (body == null)
        {
            body = GetComponent<Rigidbody>();
        }
        ConfigureCollider();
        ConfigureBody();
        ConfigureJoint();
    }

    /// <summary>
    /// ConfigureBody already sets isKinematic from the new flag before ApplyInteractionState
    /// switches the collision mode and wakes or sleeps the body.
    /// </summary>
    public void SetInteractionEnabled(bool enabled, bool resetToRestPose = false)
    {
        interactionEnabled = enabled;
        if (body == null)
        {
            body = GetComponent<Rigidbody>();
        }
        ConfigureBody();
        ApplyInteractionState(resetToRestPose);
    }

    /// <summary>
    /// Returns true only when the hit actually moved the bag. Returns false when interaction is
    /// off, the body is kinematic or missing, the impulse is not positive, the direction is near
    /// zero, or the scaled impulse is below the graze threshold.
    /// </summary>
    public bool ApplyPunch(Vector3 worldPoint, Vector3 worldDirection, float impulse)
    {
        if (!interactionEnabled)
        {
            return false;
        }
        if (body == null)
        {
            body = GetComponent<Rigidbody>();
        }
        if (body == null || body.isKinematic)
        {
            return false;
        }
        if (impulse <= 0f)
        {
            return false;
        }
        Vector3 normalizedDirection = worldDirection.normalized;
        if (normalizedDirection.sqrMagnitude < 0.001f)
        {
            return false;
        }
        // Scales the vertical part so uppercuts push mostly sideways. Example: direction (0.6,
        // 0.8, 0) becomes (0.6, 0.44, 0), which normalizes to about (0.81, 0.59, 0).
        Vector3 pushDirection = new Vector3(
            normalizedDirection.x,
            normalizedDirection.y * verticalPunchInfluence,
            normalizedDirection.z);
        if (pushDirection.sqrMagnitude < 0.0001f)
        {
            return false;
        }
        pushDirection.Normalize();
        // A purely vertical punch such as (0, 1, 0) has no horizontal part, so the swing helpers
        // fall back to the push direction itself.
        Vector3 horizontalDirection = Vector3.ProjectOnPlane(pushDirection, Vector3.up);
        horizontalDirection = horizontalDirection.sqrMagnitude < 0.001f ? pushDirection : horizontalDirection.normalized;
        float scaledImpulse = impulse * impulseMultiplier;
        // With the default multiplier of 2.9, raw impulses below about 0.14 are ignored.
        if (scaledImpulse < minimumVisibleImpulse)
        {
            return false;
        }
        // Above about 9 raw, the physics push stops growing at 26, but power01 for the deformer
        // and audio keeps rising until about 15 raw.
        float appliedImpulse = Mathf.Min(scaledImpulse, maxImpulse);
        float leverage = GetImpactLeverage(worldPoint);
        Vector3 force = pushDirection * appliedImpulse * leverage;
        body.WakeUp();
        // Applying the force at the hit point already gives some spin. The two helpers that follow
        // add extra pivot torque and a direct kick to the angular velocity.
        body.AddForceAtPosition(force, worldPoint, ForceMode.Impulse);
        ApplyPivotTorque(worldPoint, force, horizontalDirection, appliedImpulse, leverage);
        ApplyAngularVelocityKick(worldPoint, horizontalDirection, appliedImpulse, leverage);
        float power01 = Power01ForImpulse(impulse);
        if (deformer != null)
        {
            deformer.AddImpact(worldPoint, pushDirection, power01);
        }
        if (bagAudio != null)
        {
            bagAudio.PlayImpact(power01);
        }
        return true;
    }

    /// <summary>
    /// Shared by Awake, Reset, RebuildFromMesh and SetInteractionEnabled, so the settings here are
    /// applied again every time interaction is toggled.
    /// </summary>
    private void ConfigureBody()
    {
        if (body == null)
        {
            return;
        }
        body.mass = mass;
        body.useGravity = true;
        body.isKinematic = !interactionEnabled;
        body.linearDamping = linearDamping;
        body.angularDamping = angularDamping;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.Discrete;
        body.maxAngularVelocity = maxAngularVelocity;
        body.automaticCenterOfMass = false;
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        if (capsule != null)
        {
            // Moves the centre of mass 12% of the capsule height from its centre toward the
            // negative end of its axis. For example, a 1.2-unit capsule gets its centre of mass
            // 0.144 below centre, in local space.
            Vector3 axis = Vector3.zero;
            axis[capsule.direction] = 1f;
            body.centerOfMass = capsule.center - (axis * (capsule.height * 0.12f));
        }
        else
        {
            body.centerOfMass = centerOfMassLocalOffset;
        }
        body.solverIterations = 10;
        body.solverVelocityIterations = 4;
    }

    private void ConfigureCollider()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        if (capsule == null)
        {
            return;
        }
        capsule.isTrigger = false;
        MeshFilter meshFilter = GetComponent<MeshFilter>();
        Mesh bagMesh = meshFilter != null ? meshFilter.sharedMesh : null;
        if (bagMesh != null)
        {
            Vector3 size = bagMesh.bounds.size;
            Vector3 center = bagMesh.bounds.center;
            // Picks the longest bounds axis as the capsule axis, with ties going to the lower
            // index. Example: size (0.35, 1.2, 0.35) gives axis 1, height 1.2, and radius 0.5 ×
            // max(0.35, 0.35) = 0.175.
            int longAxis = size.x >= size.y && size.x >= size.z ? 0 : (size.y >= size.z ? 1 : 2);
            float height = size[longAxis];
            float radius = 0.5f * Mathf.Max(longAxis == 0 ? size.y : size.x, longAxis == 2 ? size.y : size.z);
            capsule.direction = longAxis;
            capsule.center = center;
            capsule.radius = Mathf.Max(0.01f, radius);
            // Height is never less than the diameter, so the capsule can be at most a sphere and
            // never a shorter shape.
            capsule.height = Mathf.Max(capsule.radius * 2f, height);
        }
        // A new material is created only when none is assigned, so a material set in the editor is
        // kept.
        if (capsule.sharedMaterial == null)
        {
            capsule.sharedMaterial = new PhysicsMaterial("Heavy Bag Runtime Physics")
            {
                dynamicFriction = 0.55f,
                staticFriction = 0.55f,
                bounciness = 0f,
                frictionCombine = PhysicsMaterialCombine.Average,
                bounceCombine = PhysicsMaterialCombine.Minimum
            };
        }
    }

    /// <summary>
    /// Without an anchor, the joint is left as it is. The anchor gets a kinematic rigidbody without
    /// gravity, so it holds the bag in place and never falls.
    /// </summary>
    private void ConfigureJoint()
    {
        ConfigurableJoint joint = GetComponent<ConfigurableJoint>();
        if (joint == null || suspensionAnchor == null)
        {
            return;
        }
        Rigidbody anchorBody = suspensionAnchor.GetComponent<Rigidbody>();
        if (anchorBody == null)
        {
            anchorBody = suspensionAnchor.gameObject.AddComponent<Rigidbody>();
        }
        anchorBody.isKinematic = true;
        anchorBody.useGravity = false;
        joint.connectedBody = anchorBody;
        joint.autoConfigureConnectedAnchor = false;
        // The bag hangs from the top end of its capsule, joined to the anchor's own origin.
        joint.anchor = GetTopOfBagLocal();
        joint.connectedAnchor = Vector3.zero;
        joint.xMotion = ConfigurableJointMotion.Locked;
        joint.yMotion = ConfigurableJointMotion.Locked;
        joint.zMotion = ConfigurableJointMotion.Locked;
        // Linear motion is locked so the top stays pinned, while rotation is limited on all three
        // axes to the swing angle.
        joint.angularXMotion = ConfigurableJointMotion.Limited;
        joint.angularYMotion = ConfigurableJointMotion.Limited;
        joint.angularZMotion = ConfigurableJointMotion.Limited;
        joint.lowAngularXLimit = CreateLimit(-swingLimitDegrees);
        joint.highAngularXLimit = CreateLimit(swingLimitDegrees);
        joint.angularYLimit = CreateLimit(swingLimitDegrees);
        joint.angularZLimit = CreateLimit(swingLimitDegrees);
        joint.angularXLimitSpring = CreateLimitSpring(suspensionSpring, suspensionDamper);
        joint.angularYZLimitSpring = CreateLimitSpring(suspensionSpring, suspensionDamper);
        joint.rotationDriveMode = RotationDriveMode.Slerp;
        // A slerp drive with zero spring only damps rotation, so gravity alone brings the bag back
        // to hanging straight.
        joint.slerpDrive = CreateDrive(0f, suspensionDamper);
        joint.projectionMode = JointProjectionMode.PositionAndRotation;
        joint.projectionDistance = 0.05f;
        joint.projectionAngle = 10f;
        joint.enablePreprocessing = false;
    }

    /// <summary>
    /// Returns the local-space end of the capsule on the positive side of its axis, which is the
    /// opposite end from the centre-of-mass offset. Without a capsule it returns the origin.
    /// </summary>
    private Vector3 GetTopOfBagLocal()
    {
        CapsuleCollider capsule = GetComponent<CapsuleCollider>();
        if (capsule == null)
        {
            return Vector3.zero;
        }
        Vector3 axis = Vector3.zero;
        axis[capsule.direction] = 1f;
        return capsule.center + (axis * (capsule.height * 0.5f));
    }

    private void ApplyInteractionState(bool resetToRestPose)
    {
        if (body == null)
        {
            return;
        }
        // The joint and rigidbody keep their own pose, so the transform and the body are both set
        // to the rest pose.
        if (resetToRestPose)
        {
            if (hasSerializedRestPose)
            {
                ResolveRestPose();
            }
            restRotation = NormalizeRotation(restRotation);
            transform.SetPositionAndRotation(restPosition, restRotation);
            body.position = restPosition;
            body.rotation = restRotation;
            // Velocities are cleared only on a dynamic body, since Unity does not support setting
            // velocity on a kinematic one.
            if (!body.isKinematic)
            {
                body.linearVelocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }
        if (interactionEnabled)
        {
            body.isKinematic = false;
            // ContinuousDynamic is used only while the bag swings, and Discrete is used while it
            // is parked.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        }
        else if (!body.isKinematic)
        {
            body.isKinematic = true;
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
        }
        else
        {
            body.collisionDetectionMode = CollisionDetectionMode.Discrete;
        }
        if (interactionEnabled)
        {
            body.WakeUp();
        }
        else
        {
            body.Sleep();
        }
    }

    /// <summary>
    /// Adds up four torque terms: the moment of the force about the suspension point, a
    /// follow-through swing about the horizontal axis at right angles to the punch, a twist about
    /// the bag's axis, and a small lift term. All are applied together as one impulse.
    /// </summary>
    private void ApplyPivotTorque(
        Vector3 worldPoint,
        Vector3 force,
        Vector3 horizontalDirection,
        float impulse,
        float leverage)
    {
        // The early return is taken only when all four multipliers are off. Each term that is zero
        // simply adds nothing.
        if (pivotTorqueMultiplier <= 0f && twistTorqueMultiplier <= 0f && followThroughMultiplier <= 0f && recoilLiftMultiplier <= 0f)
        {
            return;
        }
        Vector3 suspensionPoint = GetSuspensionWorldPosition();
        Vector3 leverArm = worldPoint - suspensionPoint;
        Vector3 torque = Vector3.Cross(leverArm, force) * pivotTorqueMultiplier;
        torque += Vector3.Cross(Vector3.up, horizontalDirection) * impulse * followThroughMultiplier * leverage;
        torque += GetTwistTorque(worldPoint, horizontalDirection, impulse);
        torque += Vector3.Cross(leverArm.normalized, Vector3.up) * impulse * recoilLiftMultiplier;
        if (torque.sqrMagnitude < 0.001f)
        {
            return;
        }
        body.AddTorque(torque, ForceMode.Impulse);
    }

    /// <summary>
    /// Sets the angular velocity directly instead of adding torque, so the swing speed depends on
    /// mass and length and not on the solver's inertia tensor. Example: mass 48 and length 1.2 give
    /// 48 × 1.2 × 0.44 ≈ 25.3. Impulse 26, leverage 1.38 and multiplier 1.5 give a kick of about
    /// 53.8 / 25.3 ≈ 2.1 rad/s.
    /// </summary>
    private void ApplyAngularVelocityKick(
        Vector3 worldPoint,
        Vector3 horizontalDirection,
        float impulse,
        float leverage)
    {
        if (angularVelocityKickMultiplier <= 0f)
        {
            return;
        }
        Vector3 suspensionPoint = GetSuspensionWorldPosition();
        Vector3 swingAxis = Vector3.Cross(worldPoint - suspensionPoint, horizontalDirection);
        // A hit in line with the suspension point gives no swing axis, so no kick is applied.
        if (swingAxis.sqrMagnitude < 0.001f)
        {
            return;
        }
        float bagLength = GetBagLength();
        float effectiveRotationalMass = Mathf.Max(1f, mass * bagLength * 0.44f);
        float omegaKick = impulse * leverage * angularVelocityKickMultiplier / effectiveRotationalMass;
        Vector3 nextAngularVelocity = body.angularVelocity + (swingAxis.normalized * omegaKick);
        float omegaCap = Mathf.Max(0.1f, maxAngularVelocity);
        body.angularVelocity = Vector3.ClampMagnitude(nextAngularVelocity, omegaCap);
    }

    /// <summary>
    /// Hits farther from the suspension point count for more. A hit at the suspension point gives
    /// 0.64, a hit half a bag length away gives smoothstep 0.5, so 1.01, and a hit a full bag
    /// length or more away gives 1.38.
    /// </summary>
    private float GetImpactLeverage(Vector3 worldPoint)
    {
        Vector3 suspensionPoint = GetSuspensionWorldPosition();
        float bagLength = GetBagLength();
        float straightLength01 = Mathf.Clamp01(Vector3.Distance(worldPoint, suspensionPoint) / bagLength);
        float smoothStep = straightLength01 * straightLength01 * (3f - 2f * straightLength01);
        return Mathf.Lerp(0.64f, 1.38f, smoothStep);
    }

    /// <summary>
    /// Uses the world-space vertical extent of the collider bounds, with a floor of 0.25 so that
    /// dividing by it in GetImpactLeverage cannot blow up.
    /// </summary>
    private float GetBagLength()
    {
        Collider col = GetComponent<Collider>();
        Bounds bounds = col != null ? col.bounds : new Bounds(transform.position, Vector3.one);
        return Mathf.Max(0.25f, bounds.size.y);
    }

    /// <summary>
    /// The signed offset of the hit from the bag's origin, measured across the punch, sets both the
    /// direction and the size of the twist. A hit through the centre line gives no twist.
    /// </summary>
    private Vector3 GetTwistTorque(Vector3 worldPoint, Vector3 horizontalDirection, float impulse)
    {
        if (twistTorqueMultiplier <= 0f)
        {
            return Vector3.zero;
        }
        Vector3 bagAxis = GetBagAxisWorld();
        Vector3 swingAxis = Vector3.Cross(Vector3.up, horizontalDirection);
        if (swingAxis.sqrMagnitude < 0.001f)
        {
            return Vector3.zero;
        }
        float twistSign = Vector3.Dot(worldPoint - transform.position, swingAxis.normalized);
        return bagAxis * twistSign * impulse * twistTorqueMultiplier;
    }

    /// <summary>
    /// Uses local forward as the long axis. When that points within about 14.5 degrees of
    /// horizontal (|dot| &lt; 0.25), world up is used instead.
    /// </summary>
    private Vector3 GetBagAxisWorld()
    {
        Vector3 bagAxis = transform.TransformDirection(Vector3.forward);
        if (Mathf.Abs(Vector3.Dot(bagAxis.normalized, Vector3.up)) < 0.25f)
        {
            bagAxis = Vector3.up;
        }
        return bagAxis.normalized;
    }

    /// <summary>
    /// Uses the anchor's position if one is set. Otherwise it uses the joint's anchor point in
    /// world space, or the bag's own position if there is no joint.
    /// </summary>
    private Vector3 GetSuspensionWorldPosition()
    {
        if (suspensionAnchor != null)
        {
            return suspensionAnchor.position;
        }
        ConfigurableJoint joint = GetComponent<ConfigurableJoint>();
        return joint != null ? transform.TransformPoint(joint.anchor) : transform.position;
    }

    private static SoftJointLimit CreateLimit(float limit)
    {
        SoftJointLimit result = new SoftJointLimit();
        result.limit = limit;
        result.bounciness = 0f;
        // contactDistance sets how close to the limit the solver starts treating it as in contact,
        // which helps avoid jitter at the swing limit.
        result.contactDistance = 0.5f;
        return result;
    }

    private static SoftJointLimitSpring CreateLimitSpring(float spring, float damper)
    {
        SoftJointLimitSpring result = new SoftJointLimitSpring();
        result.spring = spring;
        result.damper = damper;
        return result;
    }

    private static JointDrive CreateDrive(float spring, float damper)
    {
        JointDrive drive = new JointDrive();
        drive.positionSpring = spring;
        drive.positionDamper = damper;
        drive.maximumForce = Mathf.Infinity;
        return drive;
    }

    /// <summary>
    /// Rescales to unit length so that values entered by hand or serialized give a valid rotation.
    /// A zero-length quaternion, such as an all-zero field, becomes identity.
    /// </summary>
    private static Quaternion NormalizeRotation(Quaternion rotation)
    {
        float magnitude = Mathf.Sqrt(rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w);
        if (magnitude < 0.0001f)
        {
            return Quaternion.identity;
        }
        float inverseMagnitude = 1f / magnitude;
        return new Quaternion(rotation.x * inverseMagnitude, rotation.y * inverseMagnitude, rotation.z * inverseMagnitude, rotation.w * inverseMagnitude);
    }
}
