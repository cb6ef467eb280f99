/*
 * Drives a third-person follow camera from LateUpdate. Each frame it measures how far the target
 * moved, updates a flat heading, and builds a desired position behind and above a look point. The
 * heading either recentres on the target's facing after a delay or is orbited by mouse and gamepad
 * look input. While a heavy bag or training station is active, that position blends toward a
 * framing around a focus point. Punch kicks and handheld noise are then added, a sphere cast pulls
 * the position in front of obstacles, and position and rotation are smoothed.
 * NotifyHeavyBagPunchImpact adds kick state, which UpdatePunchResponse decays each frame.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using Eltedor;
using Eltedor.Multiplayer;

#nullable enable

[RequireComponent(typeof(Camera))]
public sealed class PlayerCameraFollow : MonoBehaviour
{
    /// <summary>
    /// The followed transform. While it is null, LateUpdate calls ResolveTarget every frame until a
    /// BoxerMovement is found.
    /// </summary>
    [SerializeField] private Transform? target;
    /// <summary>
    /// Shifts the normal follow position along the heading's right axis. Framing uses
    /// heavyBagSideOffset or the station's own offset instead.
    /// </summary>
    [SerializeField] private float sideOffset;
    [SerializeField] private float followDistance = 4.0f;
    /// <summary>
    /// Measured from the target's pivot, not from the look point. GetDesiredPosition uses
    /// followHeight - lookAtHeight as the vertical part of the offset, so the defaults give 2.0 -
    /// 1.45 = 0.55 above the look point.
    /// </summary>
    [SerializeField] private float followHeight = 2.0f;
    /// <summary>
    /// Smooth time for SmoothDamp. It is lerped toward heavyBagPositionSmoothTime by heavyBagBlend.
    /// </summary>
    [SerializeField] private float positionSmoothTime = 0.12f;
    /// <summary>
    /// Exponential rate. Each frame moves 1 - exp(-k*dt) of the remaining angle, so at 14 and 60
    /// fps that is 1 - exp(-0.233), about 21% per frame, at any frame rate.
    /// </summary>
    [SerializeField] private float rotationSharpness = 14.0f;
    [Tooltip("How quickly the camera moves around the player when the player turns.")]
    [SerializeField] private float orbitSharpness = 24.0f;

    [Header("Follow Heading")]
    [Tooltip("When disabled, the camera keeps its own heading instead of rotating every time the player changes direction.")]
    [SerializeField] private bool followTargetHeading = true;
    [Tooltip("How long a new character heading must persist before the camera begins recentering.")]
    [SerializeField] private float headingFollowDelay = 0.15f;
    [Tooltip("Maximum automatic recenter speed. This prevents abrupt 90-degree camera whips.")]
    [SerializeField] private float headingFollowMaxSpeed = 120.0f;
    [Tooltip("How quickly automatic recentering reaches its maximum angular speed.")]
    [SerializeField] private float headingFollowAcceleration = 480.0f;
    /// <summary>
    /// Degrees. Inside this angle between the smoothed and desired heading, the recenter timer and
    /// speed reset to zero. ApplyValidatedSettings clamps it to 0..30.
    /// </summary>
    [SerializeField] private float headingFollowDeadZone = 1.5f;
    [Tooltip("Allow the player to orbit an independent camera with look input.")]
    [SerializeField] private bool mouseOrbitEnabled;
    [SerializeField] private bool requireRightMouseButtonForOrbit = true;
    /// <summary>
    /// Multiplies the raw per-frame mouse delta, and the result is used directly as degrees of yaw.
    /// A 50-pixel move at 0.12 turns the heading 6 degrees.
    /// </summary>
    [SerializeField] private float mouseOrbitSensitivity = 0.12f;
    [SerializeField] private float mousePitchSensitivity = 0.09f;
    /// <summary>
    /// Degrees per second at full stick deflection. Stick input is scaled by deltaTime; mouse delta
    /// is not.
    /// </summary>
    [SerializeField] private float gamepadOrbitSpeed = 120.0f;
    [SerializeField] private float gamepadPitchSpeed = 90.0f;
    /// <summary>
    /// Limits for desiredOrbitPitch. ApplyValidatedSettings raises the maximum to at least the
    /// minimum.
    /// </summary>
    [SerializeField] private float minimumOrbitPitch = -18.0f;
    [SerializeField] private float maximumOrbitPitch = 32.0f;
    [SerializeField] private bool lockCursorForOrbit = true;
    [Tooltip("Translate the camera by the player's exact frame delta before smoothing its offset.")]
    [SerializeField] private bool lockToTargetTranslation = true;

    [SerializeField] private float lookAtHeight = 1.45f;
    /// <summary>
    /// Height above the target pivot from which the obstruction sphere cast starts.
    /// </summary>
    [SerializeField] private float collisionOriginHeight = 1.05f;
    /// <summary>
    /// Awake passes this mask through RemotePlayerLayer.Exclude once. A mask assigned later at
    /// runtime skips that step.
    /// </summary>
    [SerializeField] private LayerMask obstructionLayers = ~0;
    [SerializeField] private float cameraCollisionRadius = 0.18f;
    [SerializeField] private float wallClearance = 0.18f;
    [SerializeField] private float fieldOfView = 45.0f;
    [SerializeField] private float fieldOfViewSmoothTime = 0.12f;

    [Header("Heavy Bag Camera")]
    [SerializeField] private bool heavyBagCameraEnabled = true;
    [SerializeField] private float heavyBagBlendSharpness = 9.0f;
    [SerializeField] private float heavyBagFollowDistance = 3.7f;
    [SerializeField] private float heavyBagFollowHeight = 1.82f;
    [SerializeField] private float heavyBagSideOffset = 0.34f;
    [SerializeField] private float heavyBagLookAtHeight = 1.36f;
    /// <summary>
    /// 0 aims the framing at the player's look point and 1 at the focus point. 0.36 lands about a
    /// third of the way toward the bag.
    /// </summary>
    [SerializeField] private float heavyBagFocusWeight = 0.36f;
    [SerializeField] private float heavyBagPositionSmoothTime = 0.095f;
    [SerializeField] private float heavyBagRotationSharpness = 18.0f;
    /// <summary>
    /// Lead is flat velocity times this time, clamped to maxMovementLead. Running at 3 m/s gives
    /// 0.24, which is clamped to 0.18.
    /// </summary>
    [SerializeField] private float movementLeadTime = 0.08f;
    [SerializeField] private float maxMovementLead = 0.18f;
    [SerializeField] private float movementLeadSharpness = 15.0f;

    [Header("Punch Camera Response")]
    [SerializeField] private float punchPositionKick = 0.055f;
    [SerializeField] private float punchLiftKick = 0.015f;
    [SerializeField] private float punchSideKick = 0.025f;
    [SerializeField] private float maxPunchOffset = 0.12f;
    [SerializeField] private float punchOffsetReturnTime = 0.16f;
    [SerializeField] private float punchPitchKickDegrees = 0.28f;
    [SerializeField] private float punchYawKickDegrees = 0.18f;
    [SerializeField] private float punchRollKickDegrees = 0.65f;
    [SerializeField] private float maxPunchRotationDegrees = 1.15f;
    [SerializeField] private float punchRotationReturnTime = 0.14f;
    [SerializeField] private float handheldPositionAmplitude = 0.012f;
    [SerializeField] private float handheldRotationDegrees = 0.16f;
    [SerializeField] private float punchShakeAmplitude = 0.035f;
    [SerializeField] private float maxPunchShakeAmplitude = 0.055f;
    [SerializeField] private float punchShakeReturnSharpness = 12.0f;
    [SerializeField] private float handheldFrequency = 1.65f;

    /// <summary>
    /// Reused result buffer for SphereCastNonAlloc. Hits beyond 12 are not reported.
    /// </summary>
    private readonly RaycastHit[] obstructionHits = new RaycastHit[12];
    private Camera followCamera = null!;
    private Vector3 positionVelocity;
    private float fieldOfViewVelocity;
    /// <summary>
    /// Heading the camera actually uses. desiredFollowForward is what it eases toward; both are
    /// kept flat on the horizontal plane.
    /// </summary>
    private Vector3 smoothedFollowForward;
    private Vector3 desiredFollowForward;
    /// <summary>
    /// Seconds the heading has stayed outside the dead zone. Recentering starts once this reaches
    /// headingFollowDelay.
    /// </summary>
    private float headingFollowTimer;
    /// <summary>
    /// Current recenter rate in degrees per second. It ramps up by headingFollowAcceleration and
    /// resets inside the dead zone.
    /// </summary>
    private float headingFollowSpeed;
    /// <summary>
    /// Orbit pitch in degrees, applied only when heading follow is off and mouse orbit is on. The
    /// smoothed value trails the desired one at orbitSharpness.
    /// </summary>
    private float desiredOrbitPitch;
    private float smoothedOrbitPitch;

    /// <summary>
    /// Target position from the previous LateUpdate, used to get this frame's delta. Every path
    /// that rebinds or snaps resets it so the next delta does not jump.
    /// </summary>
    private Vector3 previousTargetPosition;
    private Vector3 movementLead;
    private Vector3 punchOffset;
    private Vector3 punchOffsetVelocity;
    private Vector3 punchRotation;
    private Vector3 punchRotationVelocity;
    /// <summary>
    /// 0..1 weight between normal follow and bag/station framing. It also scales the handheld noise
    /// and blends the smoothing times.
    /// </summary>
    private float heavyBagBlend;
    /// <summary>
    /// Punch shake amplitude in metres. It is added to the handheld noise and decays in
    /// UpdatePunchResponse.
    /// </summary>
    private float punchShake;
    /// <summary>
    /// Noise phase. It advances only in GetHandheldOffset at handheldFrequency per second.
    /// </summary>
    private float handheldTime;
    /// <summary>
    /// Counts impacts. When a hit lands dead centre, its parity alternates the side of the kick.
    /// </summary>
    private int punchSequence;

    /// <summary>
    /// The bag whose renderers and colliders were last gathered. CacheHeavyBag rebuilds both arrays
    /// only when the bag transform changes.
    /// </summary>
    private Transform? cachedHeavyBag;
    private Renderer[]? cachedHeavyBagRenderers;
    private Collider[]? cachedHeavyBagColliders;

    /// <summary>Shared feel profile. When set, it overrides the per-instance values above on Awake
    /// (before ApplyValidatedSettings, so the clamps still apply to the overridden values). Left null,
    /// the per-instance values are used.</summary>
    [Header("Shared feel profile")]
    [Tooltip("Single source of truth for camera feel across every scene. When assigned it " +
             "overrides the per-scene values above on Awake. Before this existed the storefront " +
             "and gym had genuinely different control schemes.")]
    [SerializeField] private PlayerFeelProfile? feelProfile;

    /// <summary>
    /// Returns the smoothed heading flattened and normalised. When that is near zero, it falls back
    /// to the camera's own flat forward.
    /// </summary>
    public Vector3 PlanarForward =>
        Vector3.ProjectOnPlane(smoothedFollowForward, Vector3.up) is { sqrMagnitude: > 0.001f } planarForward
            ? planarForward.normalized
            : GetCameraPlanarForward();

    /// <summary>
    /// Copies ten values from the profile; every other setting keeps its per-instance value. Does
    /// nothing when no profile is assigned.
    /// </summary>
    private void ApplyFeelProfile()
    {
        if (feelProfile == null) return;
        followDistance = feelProfile.followDistance;
        followHeight = feelProfile.followHeight;
        fieldOfView = feelProfile.fieldOfView;
        lookAtHeight = feelProfile.lookAtHeight;
        followTargetHeading = feelProfile.followTargetHeading;
        mouseOrbitEnabled = feelProfile.mouseOrbitEnabled;
        requireRightMouseButtonForOrbit = feelProfile.requireRightMouseButtonForOrbit;
        lockCursorForOrbit = feelProfile.lockCursorForOrbit;
        mouseOrbitSensitivity = feelProfile.mouseOrbitSensitivity;
        orbitSharpness = feelProfile.orbitSharpness;
    }

    /// <summary>
    /// Order matters here. The profile is copied before clamping so its values are validated, and
    /// the FOV is set directly so the first frame does not ease in. The snap only runs if a target
    /// exists.
    /// </summary>
    private void Awake()
    {
        // The mask is filtered before any cast can use it.
        obstructionLayers = RemotePlayerLayer.Exclude(obstructionLayers);
        followCamera = GetComponent<Camera>();
        ApplyFeelProfile();
        ApplyValidatedSettings();
        ResolveTarget();
        followCamera.fieldOfView = fieldOfView;

        if (target != null)
        {
            previousTargetPosition = target.position;
            InitializeFollowHeading();
            SnapToTarget();
        }
    }

    private void OnEnable() => ApplyGameplayCursorLock();

    /// <summary>
    /// Releases the cursor only if this component may have locked it. Unlike the lock path, it does
    /// not check mouseOrbitEnabled.
    /// </summary>
    private void OnDisable()
    {
        if (!lockCursorForOrbit) return;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Regaining focus re-locks the cursor, since the platform may release it while the window is
    /// unfocused.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus) ApplyGameplayCursorLock();
    }

    /// <summary>
    /// Runs after Update, so it sees the target position movement code produced this frame.
    /// </summary>
    private void LateUpdate()
    {
        // Reasserted every frame, so anything else that unlocks the cursor is overridden while
        // orbit and cursor locking are both enabled.
        ApplyGameplayCursorLock();
        if (target == null)
        {
            ResolveTarget();
            if (target == null) return;
        }

        // The floor keeps the velocity division below and the exponential factors finite when a
        // frame reports zero time.
        var deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
        // Re-clamped every frame so values changed at runtime stay in range.
        ApplyValidatedSettings();
        followCamera.fieldOfView = Mathf.SmoothDamp(
            followCamera.fieldOfView,
            fieldOfView,
            ref fieldOfViewVelocity,
            fieldOfViewSmoothTime,
            Mathf.Infinity,
            deltaTime);

        // The full 3D delta drives the translation lock. Only its horizontal part becomes velocity
        // for the movement lead.
        var targetDelta = target.position - previousTargetPosition;
        var targetVelocity = Vector3.ProjectOnPlane(targetDelta / deltaTime, Vector3.up);

        // Moves the camera by exactly the target's delta before SmoothDamp runs, so smoothing acts
        // only on changes to the offset. Without this, steady running would leave the camera
        // trailing by roughly speed times the smooth time.
        if (lockToTargetTranslation)
            transform.position += targetDelta;

        var desiredMovementLead = Vector3.ClampMagnitude(targetVelocity * movementLeadTime, maxMovementLead);
        // An exponential lerp, so how fast the lead settles does not depend on frame rate.
        movementLead = Vector3.Lerp(movementLead, desiredMovementLead, 1.0f - Mathf.Exp(-movementLeadSharpness * deltaTime));
        // Updated only after the delta and velocity have been used.
        previousTargetPosition = target.position;

        if (followTargetHeading)
        {
            desiredFollowForward = GetTargetForward();

            // Inside the dead zone, small heading changes are ignored and any pending recenter is
            // cancelled.
            if (Vector3.Angle(smoothedFollowForward, desiredFollowForward) <= headingFollowDeadZone)
            {
                headingFollowTimer = 0.0f;
                headingFollowSpeed = 0.0f;
            }
            else
            {
                headingFollowTimer += deltaTime;
            }
        }
        else
        {
            // In orbit mode the heading is initialised lazily from the camera's own flat forward.
            if (desiredFollowForward.sqrMagnitude < 0.001f)
                desiredFollowForward = GetCameraPlanarForward();

            // Yaw rotates the desired heading about world up by input.x degrees. Positive input.y
            // lowers desiredOrbitPitch, which stays clamped to the configured range.
            var lookInput = ReadOrbitInput(deltaTime);
            if (Mathf.Abs(lookInput.x) > 0.0001f)
                desiredFollowForward = Quaternion.AngleAxis(lookInput.x, Vector3.up) * desiredFollowForward;
            desiredOrbitPitch = Mathf.Clamp(desiredOrbitPitch - lookInput.y, minimumOrbitPitch, maximumOrbitPitch);
        }

        // A degenerate heading, as on first use, adopts the desired one immediately instead of
        // interpolating from zero.
        if (smoothedFollowForward.sqrMagnitude < 0.001f)
            smoothedFollowForward = desiredFollowForward;
        else if (!followTargetHeading)
        {
            smoothedFollowForward = Vector3.Slerp(
                smoothedFollowForward,
                desiredFollowForward,
                1.0f - Mathf.Exp(-orbitSharpness * deltaTime)).normalized;
            smoothedOrbitPitch = Mathf.Lerp(smoothedOrbitPitch, desiredOrbitPitch, 1.0f - Mathf.Exp(-orbitSharpness * deltaTime));
        }
        else if (headingFollowTimer >= headingFollowDelay)
        {
            // In follow mode the heading holds still until the delay has elapsed, then turns at a
            // speed that ramps up. With defaults, speed reaches 120 deg/s after 0.25 s. The first
            // 1/60 s step gives 8 deg/s, which turns about 0.13 degrees.
            headingFollowSpeed = Mathf.MoveTowards(
                headingFollowSpeed,
                headingFollowMaxSpeed,
                headingFollowAcceleration * deltaTime);
            // Turns by at most speed*dt radians without overshooting. A magnitude delta of 0 keeps
            // the vector unit length.
            smoothedFollowForward = Vector3.RotateTowards(
                smoothedFollowForward,
                desiredFollowForward,
                headingFollowSpeed * Mathf.Deg2Rad * deltaTime,
                0.0f).normalized;
        }

        // A heavy bag in an active training session takes priority. The station is only consulted
        // when there is no active bag.
        var activeController = BoxerPunchTrainingController.ActiveController;
        var activeHeavyBag = activeController != null && activeController.TrainingActive
            ? activeController.ActiveHeavyBag
            : null;
        var stationFraming = activeHeavyBag == null ? TrainingStation.Active as IStationCameraFraming : null;
        // A station that reports its framing inactive is treated as no station.
        if (stationFraming is { CameraFramingActive: false })
            stationFraming = null;
        // && binds tighter than ?:, so this reads as (enabled && source exists) ? 1 : 0.
        var framingActive = heavyBagCameraEnabled
            && (activeHeavyBag != null || stationFraming != null)
                ? 1.0f
                : 0.0f;
        // The blend eases toward 0 or 1 exponentially, so framing fades in and out over several
        // frames.
        heavyBagBlend = Mathf.Lerp(heavyBagBlend, framingActive, 1.0f - Mathf.Exp(-heavyBagBlendSharpness * deltaTime));

        var baseLookTarget = target.position + Vector3.up * lookAtHeight;
        var lookTarget = baseLookTarget + movementLead;
        var desiredPosition = GetDesiredPosition(smoothedFollowForward);
        // Framing is applied only while the blend is above 0.001 and a source is live. After the
        // source disappears, the decaying blend still scales the noise and the smoothing times.
        if (heavyBagBlend > 0.001f && activeHeavyBag != null)
            ApplyHeavyBagFraming(activeHeavyBag, baseLookTarget, movementLead, ref lookTarget, ref desiredPosition);
        else if (heavyBagBlend > 0.001f && stationFraming != null)
            ApplyFocusFraming(stationFraming.CameraFocusPoint, movementLead, ref lookTarget, ref desiredPosition,
                stationFraming.CameraSideOffset, stationFraming.CameraDistance);

        // Decays existing punch state before adding it, so each kick eases back toward zero from
        // the frame after the impact.
        UpdatePunchResponse(deltaTime);
        desiredPosition += punchOffset;

        // The noise is oriented by the intended view direction, so it shakes along the camera's
        // own axes.
        var framingRotation = Quaternion.LookRotation(lookTarget - desiredPosition, Vector3.up);
        var handheldOffset = GetHandheldOffset(framingRotation, deltaTime);
        desiredPosition += handheldOffset;
        // Collision is resolved on the target point and again after smoothing, because the
        // smoothed path between frames can still pass into geometry.
        desiredPosition = ResolveCameraCollision(lookTarget, desiredPosition);

        transform.position = Vector3.SmoothDamp(
            transform.position,
            desiredPosition,
            ref positionVelocity,
            Mathf.Lerp(positionSmoothTime, heavyBagPositionSmoothTime, heavyBagBlend),
            Mathf.Infinity,
            deltaTime);

        transform.position = ResolveCameraCollision(lookTarget, transform.position);
        // Aims from the actual smoothed position so the look target stays centred. Noise and punch
        // rotation are then applied as local pitch, yaw and roll in degrees.
        var desiredRotation = Quaternion.LookRotation(lookTarget - transform.position, Vector3.up);
        desiredRotation *= Quaternion.Euler(GetHandheldRotation(deltaTime) + punchRotation);
        // Sharpness is blended toward the framing value, so the camera turns more tightly during
        // heavy bag framing.
        transform.rotation = Quaternion.Slerp(
            transform.rotation,
            desiredRotation,
            1.0f - Mathf.Exp(-Mathf.Lerp(rotationSharpness, heavyBagRotationSharpness, heavyBagBlend) * deltaTime));
    }


    private void ApplyGameplayCursorLock()
    {
        // Skipped outside play mode, so inspector edits in the editor never grab the cursor.
        // Writes happen only when the state differs.
        if (!Application.isPlaying || !mouseOrbitEnabled || !lockCursorForOrbit) return;

        if (Cursor.lockState != CursorLockMode.Locked)
            Cursor.lockState = CursorLockMode.Locked;
        if (Cursor.visible)
            Cursor.visible = false;
    }

    /// <summary>
    /// A null target just clears the binding, and LateUpdate then searches for a BoxerMovement
    /// again. With snap false the heading is reset, but the camera eases over from where it is.
    /// Resetting previousTargetPosition keeps the first delta from being a jump between targets.
    /// </summary>
    public void SetTarget(Transform? newTarget, bool snap = true)
    {
        target = newTarget;

        if (target == null)
        {
            return;
        }

        previousTargetPosition = target.position;
        InitializeFollowHeading();

        if (snap)
        {
            SnapToTarget();
        }
    }

    public void NotifyHeavyBagPunchImpact(Vector3 hitPoint, Vector3 punchDirection, float impulse)
    {
        // Ignored when framing is disabled or nothing is followed. The kick is built around the
        // punch's flat direction, falling back to the target's facing when the punch is nearly
        // vertical.
        if (!heavyBagCameraEnabled || target == null) return;

        var planarDirection = Vector3.ProjectOnPlane(punchDirection, Vector3.up);
        if (planarDirection.sqrMagnitude < 0.001f)
            planarDirection = GetTargetForward();
        planarDirection.Normalize();

        var planarRight = Vector3.Cross(Vector3.up, planarDirection).normalized;
        // Positive when the hit point lies on the right of the punch line from the target. A
        // dead-centre hit alternates sides by sequence parity.
        var lateralDot = Vector3.Dot(hitPoint - target.position, planarRight);
        var lateralSign = Mathf.Abs(lateralDot) > 0.001f
            ? Mathf.Sign(lateralDot)
            : punchSequence % 2 == 0 ? 1.0f : -1.0f;
        punchSequence++;

        // Impulse saturates at 12. For example, impulse 6 gives 0.5: the offset moves 0.0275 back,
        // 0.0075 up and 0.0125 sideways; rotation adds -0.14 pitch, 0.09 yaw and 0.325 roll
        // opposite the side sign; shake rises by 0.0175, capped at 0.055. Zero or negative impulse
        // adds nothing.
        var normalizedImpulse = Mathf.Clamp01(impulse / 12.0f);
        punchOffset += (
            -planarDirection * punchPositionKick
            + Vector3.up * punchLiftKick
            + planarRight * lateralSign * punchSideKick) * normalizedImpulse;
        punchOffset = Vector3.ClampMagnitude(punchOffset, maxPunchOffset);

        punchRotation += new Vector3(
            -punchPitchKickDegrees,
            punchYawKickDegrees * lateralSign,
            -punchRollKickDegrees * lateralSign) * normalizedImpulse;
        punchRotation = Vector3.ClampMagnitude(punchRotation, maxPunchRotationDegrees);
        punchShake = Mathf.Min(maxPunchShakeAmplitude, punchShake + punchShakeAmplitude * normalizedImpulse);
    }

    /// <summary>
    /// Takes whichever BoxerMovement FindAnyObjectByType returns, with no ordering guarantee when
    /// several exist. It does not snap, so the camera eases toward the newly found target.
    /// </summary>
    private void ResolveTarget()
    {
        if (target != null)
        {
            return;
        }

        var boxerMovement = FindAnyObjectByType<BoxerMovement>();

        if (boxerMovement != null)
        {
            target = boxerMovement.transform;
            previousTargetPosition = target.position;
            InitializeFollowHeading();
        }
    }

    private void InitializeFollowHeading()
    {
        // Follow mode starts aligned with the target's facing; orbit mode keeps the camera's
        // current heading. Pitch returns to level either way.
        desiredFollowForward = followTargetHeading ? GetTargetForward() : GetCameraPlanarForward();
        smoothedFollowForward = desiredFollowForward;
        headingFollowTimer = 0.0f;
        headingFollowSpeed = 0.0f;
        desiredOrbitPitch = 0.0f;
        smoothedOrbitPitch = 0.0f;
    }

    private Vector3 GetCameraPlanarForward()
    {
        var forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        // Falls back to the target's facing when the camera looks almost straight up or down and
        // its flat forward vanishes.
        return forward.sqrMagnitude > 0.001f ? forward.normalized : GetTargetForward();
    }

    /// <summary>
    /// Returns degrees for this frame, with x as yaw and y as pitch. The mouse delta is already
    /// per-frame, while the stick is a rate multiplied by deltaTime. Mouse and gamepad
    /// contributions add together.
    /// </summary>
    private Vector2 ReadOrbitInput(float deltaTime)
    {
        if (!mouseOrbitEnabled) return Vector2.zero;

        var input = Vector2.zero;
        var mouse = Mouse.current;
        if (mouse != null && (!requireRightMouseButtonForOrbit || mouse.rightButton.isPressed))
        {
            var mouseDelta = mouse.delta.ReadValue();
            input.x += mouseDelta.x * mouseOrbitSensitivity;
            input.y += mouseDelta.y * mousePitchSensitivity;
        }

        var gamepad = Gamepad.current;
        if (gamepad != null)
        {
            var stickLook = gamepad.rightStick.ReadValue();
            input.x += stickLook.x * gamepadOrbitSpeed * deltaTime;
            input.y += stickLook.y * gamepadPitchSpeed * deltaTime;
        }

        return input;
    }

    private Vector3 GetTargetForward()
    {
        // Falls back to world forward when there is no target or it faces almost vertically.
        if (target == null)
        {
            return Vector3.forward;
        }

        var flatForward = Vector3.ProjectOnPlane(target.forward, Vector3.up);

        return flatForward.sqrMagnitude > 0.001f
            ? flatForward.normalized
            : Vector3.forward;
    }

    /// <summary>
    /// Requires a non-null target; callers check first. With the target at the origin, forward +Z,
    /// distance 4, height 2, look height 1.45 and no side offset, the look point is (0,1.45,0), the
    /// offset is (0,0.55,-4) and the result is (0,2,-4). Pitch is applied only in orbit mode,
    /// rotating that offset about the right axis.
    /// </summary>
    private Vector3 GetDesiredPosition(Vector3 forward)
    {
        if (forward.sqrMagnitude < 0.001f)
            forward = GetTargetForward();
        forward.Normalize();
        var right = Vector3.Cross(Vector3.up, forward).normalized;
        var lookTargetPosition = target!.position + Vector3.up * lookAtHeight;
        var offset = -forward * followDistance + right * sideOffset + Vector3.up * (followHeight - lookAtHeight);
        if (!followTargetHeading && mouseOrbitEnabled)
            offset = Quaternion.AngleAxis(smoothedOrbitPitch, right) * offset;

        return lookTargetPosition + offset;
    }

    private void ApplyHeavyBagFraming(
        HeavyBagPhysics activeHeavyBag,
        Vector3 baseLookTarget,
        Vector3 currentMovementLead,
        ref Vector3 lookTarget,
        ref Vector3 desiredPosition)
    {
        // Refreshes the cached renderer and collider arrays only when the bag changes.
        CacheHeavyBag(activeHeavyBag.transform);

        ApplyFocusFraming(
            GetHeavyBagFocus(baseLookTarget),
            currentMovementLead,
            ref lookTarget,
            ref desiredPosition,
            heavyBagSideOffset,
            heavyBagFollowDistance);
    }

    /// <summary>Aims at an arbitrary focus point with custom offsets; used both for the heavy bag
    /// and for station training partners.</summary>
    private void ApplyFocusFraming(
        Vector3 bagFocus,
        Vector3 currentMovementLead,
        ref Vector3 lookTarget,
        ref Vector3 desiredPosition,
        float sideOffset,
        float followDistance)
    {
        // Uses heavyBagLookAtHeight rather than lookAtHeight for the player's point, for stations
        // as well as the bag.
        var playerLookTarget = target!.position + Vector3.up * heavyBagLookAtHeight;
        var toBag = bagFocus - playerLookTarget;
        var planarBagDirection = Vector3.ProjectOnPlane(toBag, Vector3.up);
        // The camera is placed behind the player on the side opposite the focus, so both stay in
        // view. A focus directly above or below falls back to the target's facing.
        var bagForward = planarBagDirection.sqrMagnitude > 0.001f
            ? planarBagDirection.normalized
            : GetTargetForward();
        var bagRight = Vector3.Cross(Vector3.up, bagForward).normalized;

        // Keep the player comfortable on-screen, but bias the framing toward
        // both the boxer's local position and the active bag's vertical centre.
        var heavyBagLookTarget = Vector3.Lerp(playerLookTarget, bagFocus, heavyBagFocusWeight) + currentMovementLead * 0.5f;
        // Measured from the target's pivot. The sideOffset and followDistance parameters hide the
        // fields of the same name. With the target at the origin and the focus along +Z, defaults
        // give (0.34, 1.82, -3.7).
        var heavyBagPosition = target.position
            - bagForward * followDistance
            + bagRight * sideOffset
            + Vector3.up * heavyBagFollowHeight;

        // Lerping by the blend means a half-blended frame sits midway between normal follow and
        // framing.
        lookTarget = Vector3.Lerp(lookTarget, heavyBagLookTarget, heavyBagBlend);
        desiredPosition = Vector3.Lerp(desiredPosition, heavyBagPosition, heavyBagBlend);
    }

    private void CacheHeavyBag(Transform heavyBag)
    {
        if (cachedHeavyBag == heavyBag)
        {
            return;
        }

        cachedHeavyBag = heavyBag;
        // GetComponentsInChildren without includeInactive skips inactive objects. Children enabled
        // or added later are not picked up until a different bag is cached.
        cachedHeavyBagRenderers = cachedHeavyBag != null
            ? cachedHeavyBag.GetComponentsInChildren<Renderer>()
            : null;
        cachedHeavyBagColliders = cachedHeavyBag != null
            ? cachedHeavyBag.GetComponentsInChildren<Collider>()
            : null;
    }

    /// <summary>
    /// Prefers the combined visual centre of enabled renderers, then of enabled colliders. Next
    /// comes the bag pivot at look height, and finally the given fallback.
    /// </summary>
    private Vector3 GetHeavyBagFocus(Vector3 fallback)
    {
        if (TryGetCombinedBounds(cachedHeavyBagRenderers, out var renderBounds))
        {
            return renderBounds.center;
        }

        if (TryGetCombinedBounds(cachedHeavyBagColliders, out var collisionBounds))
        {
            return collisionBounds.center;
        }

        return cachedHeavyBag != null
            ? cachedHeavyBag.position + Vector3.up * heavyBagLookAtHeight
            : fallback;
    }

    private static bool TryGetCombinedBounds(Renderer[]? renderers, out Bounds bounds)
    {
        // The hasBounds flag stops the default zero-size bounds at the world origin from being
        // encapsulated into the result. Null or disabled entries are skipped.
        bounds = default;
        var hasBounds = false;

        if (renderers == null) return false;
        for (var index = 0; index < renderers.Length; index++)
        {
            if (renderers[index] == null || !renderers[index].enabled) continue;

            if (!hasBounds)
            {
                bounds = renderers[index].bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(renderers[index].bounds);
            }
        }

        return hasBounds;
    }

    private static bool TryGetCombinedBounds(Collider[]? colliders, out Bounds bounds)
    {
        // Same merge as the renderer overload. It returns false when no collider is enabled.
        bounds = default;
        var hasBounds = false;

        if (colliders == null) return false;
        for (var index = 0; index < colliders.Length; index++)
        {
            if (colliders[index] == null || !colliders[index].enabled) continue;

            if (!hasBounds)
            {
                bounds = colliders[index].bounds;
                hasBounds = true;
            }
            else
            {
                bounds.Encapsulate(colliders[index].bounds);
            }
        }

        return hasBounds;
    }

    private void UpdatePunchResponse(float deltaTime)
    {
        // Offset and rotation spring back to zero with SmoothDamp. Shake decays exponentially: at
        // 12, after 0.1 s about exp(-1.2), or 30%, remains.
        punchOffset = Vector3.SmoothDamp(
            punchOffset,
            Vector3.zero,
            ref punchOffsetVelocity,
            punchOffsetReturnTime,
            Mathf.Infinity,
            deltaTime);
        punchRotation = Vector3.SmoothDamp(
            punchRotation,
            Vector3.zero,
            ref punchRotationVelocity,
            punchRotationReturnTime,
            Mathf.Infinity,
            deltaTime);
        punchShake = Mathf.Lerp(punchShake, 0.0f, 1.0f - Mathf.Exp(-punchShakeReturnSharpness * deltaTime));
    }

    private Vector3 GetHandheldOffset(Quaternion desiredRotation, float deltaTime)
    {
        // The only place the noise phase advances, so it must run before GetHandheldRotation each
        // frame. The phase advances even when the amplitude is zero.
        handheldTime += deltaTime * handheldFrequency;
        // Handheld drift appears only in proportion to the framing blend, while punch shake
        // applies at any blend. Full blend plus one default kick gives 0.012 + 0.035 = 0.047.
        var amplitude = heavyBagBlend * handheldPositionAmplitude + punchShake;
        if (amplitude <= 0.0001f) return Vector3.zero;

        var cameraRight = desiredRotation * Vector3.right;
        var cameraUp = desiredRotation * Vector3.up;
        var cameraForward = desiredRotation * Vector3.forward;
        // Separate seeds and rate factors keep the three axes uncorrelated. The forward component
        // is damped to 55%.
        var shakeRight = SmoothNoise(handheldTime, 0.17f);
        var shakeUp = SmoothNoise(handheldTime * 0.87f, 2.31f);
        var shakeForward = SmoothNoise(handheldTime * 1.11f, 4.79f) * 0.55f;

        return (cameraRight * shakeRight + cameraUp * shakeUp + cameraForward * shakeForward) * amplitude;
    }

    private Vector3 GetHandheldRotation(float deltaTime)
    {
        // Shake is converted to degrees at five per metre, so 0.035 m adds 0.175 degrees. Roll is
        // damped to 70%.
        var amplitude = heavyBagBlend * handheldRotationDegrees + punchShake * 5.0f;
        if (amplitude <= 0.0001f) return Vector3.zero;

        var time = handheldTime + deltaTime;
        return new Vector3(
            SmoothNoise(time * 0.72f, 6.41f) * amplitude,
            SmoothNoise(time * 0.61f, 8.23f) * amplitude,
            SmoothNoise(time * 0.91f, 9.87f) * amplitude * 0.7f);
    }

    /// <summary>
    /// Remaps Perlin noise from about 0..1 to about -1..1. The seed selects a separate row of the
    /// noise field.
    /// </summary>
    private static float SmoothNoise(float x, float seed) => (Mathf.PerlinNoise(x, seed) - 0.5f) * 2.0f;

    private void SnapToTarget()
    {
        if (target == null)
        {
            return;
        }

        // Clears all velocities and punch state so nothing carries momentum into the snapped pose.
        // heavyBagBlend and the FOV velocity are left as they are.
        positionVelocity = Vector3.zero;
        movementLead = Vector3.zero;
        punchOffset = Vector3.zero;
        punchOffsetVelocity = Vector3.zero;
        punchRotation = Vector3.zero;
        punchRotationVelocity = Vector3.zero;
        punchShake = 0.0f;
        previousTargetPosition = target.position;

        if (desiredFollowForward.sqrMagnitude < 0.001f)
            InitializeFollowHeading();
        else smoothedFollowForward = desiredFollowForward;

        var lookTargetPosition = target.position + Vector3.up * lookAtHeight;
        var desiredPosition = GetDesiredPosition(smoothedFollowForward);
        // Places and aims the camera immediately, after the same collision pull-in used every
        // frame.
        var resolvedPosition = ResolveCameraCollision(lookTargetPosition, desiredPosition);

        transform.position = resolvedPosition;
        transform.rotation = Quaternion.LookRotation(lookTargetPosition - resolvedPosition, Vector3.up);
    }

    private Vector3 ResolveCameraCollision(Vector3 lookTarget, Vector3 desiredPosition)
    {
        // Casts from collision height above the target, falling back to the look point when there
        // is no target.
        var origin = target != null ? target.position + Vector3.up * collisionOriginHeight : lookTarget;
        var offset = desiredPosition - origin;
        var distance = offset.magnitude;
        if (distance <= 0.001f)
        {
            return desiredPosition;
        }

        var direction = offset / distance;
        // Non-alloc results come back in no particular order, so the loop below picks the nearest
        // qualifying hit.
        var hitCount = Physics.SphereCastNonAlloc(
            origin,
            cameraCollisionRadius,
            direction,
            obstructionHits,
            distance,
            obstructionLayers,
            QueryTriggerInteraction.Ignore);

        RaycastHit? firstObstruction = null;

        for (var index = 0; index < hitCount; index++)
        {
            var hit = obstructionHits[index];

            if (hit.collider == null)
            {
                continue;
            }

            // Colliders within the target's own hierarchy never block the camera.
            if (target != null && hit.collider.transform.IsChildOf(target))
            {
                continue;
            }

            if (!firstObstruction.HasValue || hit.distance < firstObstruction.Value.distance)
            {
                firstObstruction = hit;
            }
        }

        if (!firstObstruction.HasValue)
        {
            return desiredPosition;
        }

        var hitThatBlockedTheCamera = firstObstruction.Value;
        // Stops wallClearance short of the hit, clamped to 0..distance. With distance 4, a hit at
        // 2.5 and clearance 0.18, the camera sits 2.32 from the origin. A hit closer than the
        // clearance puts it at the origin.
        var allowedDistance = Mathf.Clamp(hitThatBlockedTheCamera.distance - wallClearance, 0.0f, distance);

        return origin + direction * allowedDistance;
    }

    /// <summary>
    /// Clamps apply in order: the minimum pitch must be clamped before it bounds the maximum.
    /// Nothing here keeps followHeight above lookAtHeight, so the offset can point downward.
    /// </summary>
    private void ApplyValidatedSettings()
    {
        fieldOfView = Mathf.Clamp(fieldOfView, 20.0f, 120.0f);
        followDistance = Mathf.Max(0.5f, followDistance);
        followHeight = Mathf.Max(0.25f, followHeight);
        lookAtHeight = Mathf.Max(0.25f, lookAtHeight);
        collisionOriginHeight = Mathf.Max(0.25f, collisionOriginHeight);
        cameraCollisionRadius = Mathf.Max(0.05f, cameraCollisionRadius);
        wallClearance = Mathf.Max(0.0f, wallClearance);
        positionSmoothTime = Mathf.Max(0.01f, positionSmoothTime);
        orbitSharpness = Mathf.Max(0.01f, orbitSharpness);
        headingFollowDelay = Mathf.Max(0.0f, headingFollowDelay);
        headingFollowMaxSpeed = Mathf.Max(0.0f, headingFollowMaxSpeed);
        headingFollowAcceleration = Mathf.Max(0.0f, headingFollowAcceleration);
        headingFollowDeadZone = Mathf.Clamp(headingFollowDeadZone, 0.0f, 30.0f);
        mouseOrbitSensitivity = Mathf.Max(0.0f, mouseOrbitSensitivity);
        mousePitchSensitivity = Mathf.Max(0.0f, mousePitchSensitivity);
        gamepadOrbitSpeed = Mathf.Max(0.0f, gamepadOrbitSpeed);
        gamepadPitchSpeed = Mathf.Max(0.0f, gamepadPitchSpeed);
        minimumOrbitPitch = Mathf.Clamp(minimumOrbitPitch, -80.0f, 80.0f);
        maximumOrbitPitch = Mathf.Clamp(maximumOrbitPitch, minimumOrbitPitch, 80.0f);
        fieldOfViewSmoothTime = Mathf.Max(0.01f, fieldOfViewSmoothTime);
        heavyBagBlendSharpness = Mathf.Max(0.01f, heavyBagBlendSharpness);
        heavyBagFollowDistance = Mathf.Max(0.5f, heavyBagFollowDistance);
        heavyBagFollowHeight = Mathf.Max(0.25f, heavyBagFollowHeight);
        heavyBagFocusWeight = Mathf.Clamp01(heavyBagFocusWeight);
        heavyBagLookAtHeight = Mathf.Max(0.25f, heavyBagLookAtHeight);
        heavyBagPositionSmoothTime = Mathf.Max(0.01f, heavyBagPositionSmoothTime);
        heavyBagRotationSharpness = Mathf.Max(0.01f, heavyBagRotationSharpness);
        movementLeadTime = Mathf.Max(0.0f, movementLeadTime);
        maxMovementLead = Mathf.Max(0.0f, maxMovementLead);
        movementLeadSharpness = Mathf.Max(0.01f, movementLeadSharpness);
        punchPositionKick = Mathf.Max(0.0f, punchPositionKick);
        punchLiftKick = Mathf.Max(0.0f, punchLiftKick);
        punchSideKick = Mathf.Max(0.0f, punchSideKick);
        maxPunchOffset = Mathf.Max(0.0f, maxPunchOffset);
        punchOffsetReturnTime = Mathf.Max(0.01f, punchOffsetReturnTime);
        punchPitchKickDegrees = Mathf.Max(0.0f, punchPitchKickDegrees);
        punchYawKickDegrees = Mathf.Max(0.0f, punchYawKickDegrees);
        punchRollKickDegrees = Mathf.Max(0.0f, punchRollKickDegrees);
        maxPunchRotationDegrees = Mathf.Max(0.0f, maxPunchRotationDegrees);
        punchRotationReturnTime = Mathf.Max(0.01f, punchRotationReturnTime);
        handheldPositionAmplitude = Mathf.Max(0.0f, handheldPositionAmplitude);
        handheldRotationDegrees = Mathf.Max(0.0f, handheldRotationDegrees);
        punchShakeAmplitude = Mathf.Max(0.0f, punchShakeAmplitude);
        maxPunchShakeAmplitude = Mathf.Max(0.0f, maxPunchShakeAmplitude);
        punchShakeReturnSharpness = Mathf.Max(0.01f, punchShakeReturnSharpness);
        handheldFrequency = Mathf.Max(0.01f, handheldFrequency);
    }

    private void OnValidate()
    {
        // Keeps inspector edits in range at edit time, before Awake or LateUpdate run.
        ApplyValidatedSettings();
    }
}
