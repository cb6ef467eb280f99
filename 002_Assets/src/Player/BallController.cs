/*
 * Drives a physics ball from WASD and Space through its Rigidbody. Update samples the keyboard
 * into moveInput, jumpHeld and the jump press time. FixedUpdate then runs, in order, a ground
 * probe, camera-relative acceleration or braking, a buffered coyote jump, and extra gravity for
 * falls and released jumps. The probe runs first because the later steps read isGrounded,
 * groundNormal and lastGroundedTime.
 */
using UnityEngine;
using UnityEngine.InputSystem;

[RequireComponent(typeof(Rigidbody))]
[RequireComponent(typeof(SphereCollider))]
public sealed class BallController : MonoBehaviour
{
    [Header("Movement")]
    [SerializeField]
    private float maxGroundSpeed = 4.5f;
    [SerializeField]
    private float groundAcceleration = 22f;
    [SerializeField]
    private float groundDeceleration = 26f;
    [SerializeField]
    private float airAcceleration = 10f;
    [SerializeField]
    private float airControl = 0.45f;
    [SerializeField]
    private float turnResponsiveness = 10f;

    [Header("Jump")]
    [SerializeField]
    private float jumpImpulse = 7.25f;
    [SerializeField]
    private float coyoteTime = 0.12f;
    [SerializeField]
    private float jumpBufferTime = 0.12f;
    [SerializeField]
    private float fallGravityMultiplier = 1.55f;
    [SerializeField]
    private float lowJumpGravityMultiplier = 1.25f;

    [Header("Grounding")]
    [SerializeField]
    private LayerMask groundLayers = ~0;
    [SerializeField]
    private float groundProbeDistance = 0.74f;
    [SerializeField]
    private float groundProbeRadius = 0.42f;
    [SerializeField, Range(0f, 89f)]
    private float maxGroundAngle = 55f;

    [Header("Feel")]
    [SerializeField]
    private float rollingTorque = 5f;
    [SerializeField]
    private float stopDeadZone = 0.08f;

    private Rigidbody body;
    private SphereCollider sphereCollider;
    private PhysicsMaterial ballPhysicsMaterial;
    private Vector2 moveInput;
    private Vector3 groundNormal = Vector3.up;
    private bool isGrounded;
    private bool jumpHeld;
    /// <summary>
    /// The -999 start keeps the coyote and buffer windows closed until a real landing or press sets
    /// these times.
    /// </summary>
    private float lastGroundedTime = -999f;
    private float lastJumpPressedTime = -999f;

    /// <summary>
    /// This is world velocity with y zeroed, so on a slope it is not the speed along the surface.
    /// </summary>
    public Vector3 HorizontalVelocity
    {
        get
        {
            Vector3 velocity = body.linearVelocity;
            velocity.y = 0f;
            return velocity;
        }
    }

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        sphereCollider = GetComponent<SphereCollider>();
        body.mass = 1f;
        body.linearDamping = 0f;
        body.angularDamping = 0.08f;
        body.interpolation = RigidbodyInterpolation.Interpolate;
        body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        body.maxAngularVelocity = 60f;

        // With Minimum combine, friction never exceeds these low values and bounciness stays zero,
        // so landings do not rebound.
        ballPhysicsMaterial = new PhysicsMaterial("Player Ball Runtime Physics")
        {
            dynamicFriction = 0.15f,
            staticFriction = 0.25f,
            bounciness = 0.0f,
            frictionCombine = PhysicsMaterialCombine.Minimum,
            bounceCombine = PhysicsMaterialCombine.Minimum
        };
        sphereCollider.sharedMaterial = ballPhysicsMaterial;
    }

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;

        if (keyboard == null)
        {
            moveInput = Vector2.zero;
            jumpHeld = false;
            return;
        }

        moveInput = Vector2.zero;

        if (keyboard.wKey.isPressed)
        {
            moveInput.y += 1f;
        }

        if (keyboard.sKey.isPressed)
        {
            moveInput.y -= 1f;
        }

        if (keyboard.dKey.isPressed)
        {
            moveInput.x += 1f;
        }

        if (keyboard.aKey.isPressed)
        {
            moveInput.x -= 1f;
        }

        // A diagonal sums to length about 1.41, and clamping brings it back to 1.
        moveInput = Vector2.ClampMagnitude(moveInput, 1f);

        jumpHeld = keyboard.spaceKey.isPressed;

        if (keyboard.spaceKey.wasPressedThisFrame)
        {
            // Only the press time is stored. ApplyJump accepts it for jumpBufferTime, so a press
            // just before landing still jumps.
            lastJumpPressedTime = Time.time;
        }
    }

    private void FixedUpdate()
    {
        ProbeGround();
        ApplyMovement();
        ApplyJump();
        ApplyExtraGravity();
    }

    private void ProbeGround()
    {
        // The origin is lifted 0.08 so the cast does not begin inside the floor, which SphereCast
        // would not report.
        Vector3 origin = transform.position + (Vector3.up * 0.08f);

        if (Physics.SphereCast(origin, groundProbeRadius, Vector3.down, out RaycastHit hit, groundProbeDistance, groundLayers, QueryTriggerInteraction.Ignore))
        {
            float groundAngle = Vector3.Angle(hit.normal, Vector3.up);
            // Slopes steeper than maxGroundAngle count as airborne, so they get air control and
            // extra gravity.
            if (groundAngle <= maxGroundAngle)
            {
                isGrounded = true;
                groundNormal = hit.normal;
                lastGroundedTime = Time.time;
                return;
            }
        }

        isGrounded = false;
        groundNormal = Vector3.up;
    }

    private void ApplyMovement()
    {
        Vector3 inputDirection = GetCameraRelativeDirection(moveInput);
        Vector3 horizontalVelocity = Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up);

        if (inputDirection.sqrMagnitude > 0.001f)
        {
            Vector3 surfaceNormal = isGrounded ? groundNormal : Vector3.up;
            // The target is projected onto the ground plane so it follows slopes. Normalizing
            // gives every nonzero input the full maxGroundSpeed.
            Vector3 targetVelocity = Vector3.ProjectOnPlane(inputDirection, surfaceNormal).normalized * maxGroundSpeed;
            // In the air, the ball gets 10 × 0.45 = 4.5 m/s² instead of 22.
            float acceleration = isGrounded ? groundAcceleration : airAcceleration * airControl;
            Vector3 velocityChange = targetVelocity - horizontalVelocity;
            // This caps each step's change. At 22 and a 0.02 s step, velocity changes by at most
            // 0.44 m/s per FixedUpdate.
            velocityChange = Vector3.ClampMagnitude(velocityChange, acceleration * Time.fixedDeltaTime);
            body.AddForce(velocityChange, ForceMode.VelocityChange);

            // Cross(up, dir) is the axis that rolls the ball toward dir. For example, dir = +Z
            // gives +X, which spins the top of the ball toward +Z.
            Vector3 rollAxis = Vector3.Cross(Vector3.up, inputDirection);
            body.AddTorque(rollAxis * rollingTorque, ForceMode.Acceleration);
            return;
        }

        // There is no braking in the air or below stopDeadZone, so airborne momentum is kept.
        if (!isGrounded || horizontalVelocity.sqrMagnitude <= stopDeadZone * stopDeadZone)
        {
            return;
        }

        // Braking removes at most 26 × 0.02 = 0.52 m/s per step.
        Vector3 brakedVelocity = Vector3.MoveTowards(horizontalVelocity, Vector3.zero, groundDeceleration * Time.fixedDeltaTime);
        body.AddForce(brakedVelocity - horizontalVelocity, ForceMode.VelocityChange);
    }

    private void ApplyJump()
    {
        bool hasBufferedJump = Time.time - lastJumpPressedTime <= jumpBufferTime;
        bool hasCoyoteJump = Time.time - lastGroundedTime <= coyoteTime;

        // Both the press and the ground contact must be recent. With 0.12 s windows, pressing 0.1
        // s after leaving a ledge still jumps.
        if (!hasBufferedJump || !hasCoyoteJump)
        {
            return;
        }

        // Clearing both times consumes the press, so one press gives one impulse. Clearing
        // isGrounded lets extra gravity apply in this same step.
        lastJumpPressedTime = -999f;
        lastGroundedTime = -999f;
        isGrounded = false;

        Vector3 velocity = body.linearVelocity;
        // Cancelling downward speed keeps the jump height the same when jumping during a coyote
        // fall.
        if (velocity.y < 0f)
        {
            velocity.y = 0f;
            body.linearVelocity = velocity;
        }

        // Mass is 1, so this adds 7.25 m/s upward.
        body.AddForce(Vector3.up * jumpImpulse, ForceMode.Impulse);
    }

    private void ApplyExtraGravity()
    {
        if (isGrounded)
        {
            return;
        }

        // Falling uses 1.55× gravity. Rising with Space released uses 1.25×, which shortens the
        // jump, and rising while Space is held adds nothing.
        float gravityMultiplier = body.linearVelocity.y < 0f
            ? fallGravityMultiplier
            : (jumpHeld ? 1f : lowJumpGravityMultiplier);

        if (gravityMultiplier <= 1f)
        {
            return;
        }

        // Only the excess over 1× is added. For example, 1.55 adds 0.55 × Physics.gravity.
        body.AddForce(Physics.gravity * (gravityMultiplier - 1f), ForceMode.Acceleration);
    }

    private Vector3 GetCameraRelativeDirection(Vector2 input)
    {
        if (input.sqrMagnitude <= 0.001f)
        {
            return Vector3.zero;
        }

        // Without a main camera, input maps to world X and Z.
        Transform cameraTransform = Camera.main != null ? Camera.main.transform : null;
        Vector3 cameraForward = cameraTransform != null ? cameraTransform.forward : Vector3.forward;
        Vector3 cameraRight = cameraTransform != null ? cameraTransform.right : Vector3.right;

        cameraForward.y = 0f;
        cameraRight.y = 0f;
        cameraForward.Normalize();
        cameraRight.Normalize();

        Vector3 targetDirection = (cameraRight * input.x) + (cameraForward * input.y);
        // Above about 0.32 m/s (sqrt of 0.1), the turn starts from the current travel direction,
        // so steering bends gradually.
        Vector3 currentDirection = HorizontalVelocity.sqrMagnitude > 0.1f
            ? HorizontalVelocity.normalized
            : targetDirection;

        // Each step turns at most turnResponsiveness × dt radians, which is 10 × 0.02 = 0.2 rad,
        // about 11.5°.
        Vector3 smoothedDirection = Vector3.RotateTowards(
            currentDirection,
            targetDirection.normalized,
            turnResponsiveness * Time.fixedDeltaTime,
            0f);

        return smoothedDirection.normalized;
    }
}
