/*
 * Moves a CharacterController-based boxer each frame from scripted commands, the training overlay,
 * input actions or raw keyboard keys, and feeds speed and punch triggers into its Animator. Update
 * first resolves a punch trigger, throwing it at once or buffering it while the current punch is
 * still before its cancel time. It then reads movement and builds a target direction, either
 * relative to the camera or by turning the boxer and moving along his forward axis.
 * ResolvePlanarVelocity ramps speed and heading separately, and ApplyMovement moves the controller
 * with its own gravity. Awake must run before Update, and the Set* methods let other code freeze
 * movement or punching while clearing buffered state.
 */
using System;
using Eltedor;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Unity adds these components when the script is attached in the editor; Awake still adds a
/// CharacterController if none is present at runtime.
/// </summary>
[RequireComponent(typeof(Animator))]
[RequireComponent(typeof(CharacterController))]
public sealed class BoxerMovement : MonoBehaviour
{
    private static readonly int SpeedHash = Animator.StringToHash("Speed");
    /// <summary>
    /// The three punch tables are filled in PunchDefinitions order, so index i in each refers to
    /// the same punch; ReadPunchTrigger and IsPunchLocked rely on that shared indexing.
    /// </summary>
    private static readonly int[] PunchStateHashes = BuildStateHashes();
    private static readonly string[] PunchActionNames = BuildActionNames();
    private static readonly int[] PunchTriggerHashes = BuildTriggerHashes();

    /// <summary>
    /// Speeds are in units per second and are overwritten in Awake when a feel profile is assigned.
    /// </summary>
    [SerializeField] private float moveSpeed = 1.919f;
    [SerializeField] private float runSpeed = 5.461f;

    [Header("Punching")]
    [Tooltip("Fraction of normal speed retained while a punch is playing. 0 hard-stops the boxer.")]
    [SerializeField, Range(0f, 1f)] private float punchMoveScale = 0.35f;
    [Tooltip("How long a punch press stays queued while the current punch is still locked in. Must comfortably outlast the gap between a press and the current punch's cancel point, or the queued punch expires unthrown.")]
    [SerializeField] private float punchBufferSeconds = 0.35f;
    [SerializeField] private float turnSpeed = 265f;
    /// <summary>
    /// Acceleration and deceleration are speed changes per second in ResolvePlanarVelocity, e.g. 0
    /// to 1.919 at 22 takes about 0.09 s. SmoothMoveInput reuses them as exponential sharpness in
    /// the tank-control path.
    /// </summary>
    [SerializeField] private float movementAcceleration = 22f;
    [SerializeField] private float movementDeceleration = 30f;
    [Tooltip("How fast the boxer's direction of travel can turn, in degrees per second. Speed and heading are ramped separately: interpolating the velocity vector in a straight line made every direction change cut a chord through a slower speed instead of arcing around, and that dip is what read as skating.")]
    [SerializeField] private float velocityTurnSpeed = 540f;
    /// <summary>
    /// Only read when camera-relative movement is off and immediateDigitalInput is false.
    /// </summary>
    [SerializeField] private float turnInputSharpness = 70f;
    [Tooltip("Keyboard movement should react immediately. Disable this only for analog input that needs filtering.")]
    [SerializeField] private bool immediateDigitalInput = true;
    [Header("Third Person Movement")]
    [Tooltip("Moves in the direction of the gameplay camera instead of using tank controls.")]
    [SerializeField] private bool cameraRelativeMovement = true;
    [Tooltip("Optional camera override. The Main Camera is used when this is empty.")]
    [SerializeField] private Transform movementCamera;
    [Tooltip("Maximum speed used to face a newly requested movement direction.")]
    [SerializeField] private float facingTurnSpeed = 720f;
    [Tooltip("Face where the camera looks instead of where you walk, so A/D strafe and S backpedals instead of spinning the boxer around. Required for the 2D locomotion blend tree and for any future combat.")]
    [SerializeField] private bool faceCameraForward = true;
    [Tooltip("Keeps a held movement direction stable while the follow camera turns behind the boxer.")]
    [SerializeField] private bool holdCameraBasisWhileMoving = true;
    [Header("Shared feel profile")]
    [Tooltip("Single source of truth for movement feel across every scene. When assigned it overrides the per-scene values above on Awake, so scenes cannot drift apart.")]
    [SerializeField] private PlayerFeelProfile feelProfile;
    /// <summary>
    /// While grounded, vertical velocity is pinned to this small negative value so each Move keeps
    /// pressing the capsule into the ground; OnValidate keeps it at or below zero.
    /// </summary>
    [SerializeField] private float groundedGravity = -2f;
    [SerializeField] private float controllerRadius = 0.32f;
    [SerializeField] private float controllerHeight = 1.8f;
    [SerializeField] private float controllerStepOffset = 0.25f;
    [SerializeField] private float controllerSlopeLimit = 55f;

    [Header("Input")]
    [Tooltip("Input Actions asset. When empty, movement falls back to direct keyboard polling.")]
    [SerializeField] private InputActionAsset inputActions;

    /// <summary>
    /// These stay null when there is no asset or no "Player" map, which routes each read to
    /// keyboard polling. punchActions runs parallel to PunchActionNames.
    /// </summary>
    private InputActionMap playerMap;
    private InputAction moveAction;
    private InputAction sprintAction;
    private InputAction[] punchActions;

    private Animator animator;
    private CharacterController characterController;
    private bool movementEnabled = true;
    private bool punchEnabled = true;
    /// <summary>
    /// While true, Update never reads punch input; SetPunchAnimationSuppressed also clears pending
    /// triggers when it turns on.
    /// </summary>
    private bool punchAnimationSuppressed;
    /// <summary>
    /// horizontalVelocity is the displacement measured after the move, while planarVelocity is the
    /// desired velocity carried between frames for ramping.
    /// </summary>
    private Vector3 horizontalVelocity;
    private Vector3 planarVelocity;
    /// <summary>
    /// A hash of zero means "no punch" for both the buffer and the scripted queue.
    /// </summary>
    private int bufferedPunchHash;
    private float bufferedPunchExpiry;
    private float smoothedForwardInput;
    private float smoothedTurnInput;
    private float verticalVelocity;
    private Vector2 previousMoveInput;
    /// <summary>
    /// Camera axes captured when a movement direction is first pressed, reused while the direction
    /// is held if holdCameraBasisWhileMoving is on.
    /// </summary>
    private Vector3 heldCameraForward;
    private Vector3 heldCameraRight;
    private bool hasHeldCameraBasis;
    private int scriptedPunchHash;

    public bool MovementEnabled => movementEnabled;
    public bool PunchEnabled => punchEnabled;
    public bool PunchAnimationSuppressed => punchAnimationSuppressed;
    public Vector3 HorizontalVelocity => horizontalVelocity;

    // Scripted-control surface for opponent controllers (coaching drills). When ScriptedMove is non-null the
    // movement source switches from player input to this direction for the frame; controllers are responsible
    // for returning it to null when done, so player input reclaims control without residual state.
    public Vector2? ScriptedMove { get; set; }
    /// <summary>
    /// Only read while ScriptedMove has a value, so player Shift cannot make a scripted boxer run.
    /// </summary>
    public bool ScriptedRun { get; set; }

    /// <summary>
    /// Only one scripted punch is held; queuing again before Update consumes it replaces the
    /// earlier one.
    /// </summary>
    public void QueueScriptedPunch(PunchType punch)
    {
        // Consumed by ReadPunchTrigger like a player press, so it is buffered while the current punch is
        // locked in and thrown straight away on an idle boxer.
        scriptedPunchHash = PunchDefinitions.Get(punch).TriggerHash;
    }

    private static int[] BuildStateHashes()
    {
        int[] hashes = new int[PunchDefinitions.Count];
        for (int i = 0; i < hashes.Length; i++)
        {
            hashes[i] = PunchDefinitions.Definitions[i].StateHash;
        }

        return hashes;
    }

    private static string[] BuildActionNames()
    {
        string[] names = new string[PunchDefinitions.Count];
        for (int i = 0; i < names.Length; i++)
        {
            names[i] = PunchDefinitions.Definitions[i].Trigger;
        }

        return names;
    }

    private static int[] BuildTriggerHashes()
    {
        int[] hashes = new int[PunchDefinitions.Count];
        for (int i = 0; i < hashes.Length; i++)
        {
            hashes[i] = PunchDefinitions.Definitions[i].TriggerHash;
        }

        return hashes;
    }
    /// <summary>
    /// Input actions are resolved here because Unity runs Awake before OnEnable, and OnEnable
    /// enables the map found here.
    /// </summary>
    private void Awake()
    {
        animator = GetComponent<Animator>();
        characterController = GetComponent<CharacterController>();
        if (characterController == null)
        {
            characterController = gameObject.AddComponent<CharacterController>();
        }

        ApplyFeelProfile();
        ConfigureCharacterController();
        ConfigureLegacyPhysicsComponents();
        ResolveInputActions();
    }

    /// <summary>
    /// Profile values are copied as-is and bypass the OnValidate clamps applied to inspector
    /// values.
    /// </summary>
    private void ApplyFeelProfile()
    {
        if (feelProfile == null)
        {
            return;
        }

        moveSpeed = feelProfile.moveSpeed;
        runSpeed = feelProfile.runSpeed;
        movementAcceleration = feelProfile.movementAcceleration;
        movementDeceleration = feelProfile.movementDeceleration;
        velocityTurnSpeed = feelProfile.velocityTurnSpeed;
        punchMoveScale = feelProfile.punchMoveScale;
        punchBufferSeconds = feelProfile.punchBufferSeconds;
        faceCameraForward = feelProfile.faceCameraForward;
        facingTurnSpeed = feelProfile.facingTurnSpeed;
    }

    /// <summary>
    /// Lookups pass false so missing entries come back null instead of throwing. A missing Move or
    /// Sprint action falls back to the keyboard, but a missing punch action never fires because
    /// punch keyboard polling is skipped while the map is enabled.
    /// </summary>
    private void ResolveInputActions()
    {
        if (inputActions == null)
        {
            return;
        }

        playerMap = inputActions.FindActionMap("Player", false);
        if (playerMap == null)
        {
            Debug.LogWarning($"BoxerMovement: '{inputActions.name}' has no 'Player' action map; falling back to keyboard polling.", this);
            return;
        }

        moveAction = playerMap.FindAction("Move", false);
        sprintAction = playerMap.FindAction("Sprint", false);
        punchActions = new InputAction[PunchActionNames.Length];
        for (int i = 0; i < PunchActionNames.Length; i++)
        {
            punchActions[i] = playerMap.FindAction(PunchActionNames[i], false);
        }
    }

    /// <summary>
    /// With the map disabled, both action reads see it as inactive and polling takes over.
    /// </summary>
    private void OnEnable() => playerMap?.Enable();

    private void OnDisable() => playerMap?.Disable();

    private void Update()
    {
        Vector3 frameStartPosition = transform.position;
        // The floor keeps rates finite on a zero-length frame.
        float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
        // When punches are blocked, ReadPunchTrigger is not called, so a queued scripted punch
        // stays pending until punches are allowed again.
        int punchTriggerHash = punchEnabled && !punchAnimationSuppressed ? ReadPunchTrigger() : 0;
        bool readInput = punchTriggerHash != 0;

        // Both flags reflect the animator before this frame's trigger, so a punch thrown this
        // frame is caught through readInput instead.
        bool punching = IsPunching();
        bool punchLocked = punching && IsPunchLocked();
        if (readInput)
        {
            // Presses made while the current punch is locked in wait until it reaches its cancel window, then
            // the latest one is thrown. Idle presses throw straight away.
            if (punchLocked)
            {
                // A newer press overwrites any buffered one and restarts its expiry, so the latest
                // press wins.
                bufferedPunchHash = punchTriggerHash;
                bufferedPunchExpiry = Time.time + punchBufferSeconds;
            }
            else
            {
                animator.SetTrigger(punchTriggerHash);
            }
        }
        else if (bufferedPunchHash != 0)
        {
            // The buffer is only examined on frames with no new press; expiry uses a strict
            // comparison with Time.time.
            if (Time.time > bufferedPunchExpiry)
            {
                bufferedPunchHash = 0;
            }
            else if (!punchLocked)
            {
                animator.SetTrigger(bufferedPunchHash);
                bufferedPunchHash = 0;
                // Marks the frame as an active punch so movement slows at once, before the
                // animator has entered the punch state.
                readInput = true;
            }
        }

        // Punch handling above still runs while movement is frozen, but gravity and the controller
        // move are skipped entirely.
        if (!movementEnabled)
        {
            animator.SetFloat(SpeedHash, 0f);
            horizontalVelocity = Vector3.zero;
            planarVelocity = Vector3.zero;
            ResetSmoothedMovement();
            return;
        }

        bool activePunch = readInput || punching;
        Vector2 rawMoveInput = ReadMoveInput();
        Vector3 moveDirection = Vector3.zero;
        float moveInput = rawMoveInput.magnitude;
        bool running;
        float targetSpeed;

        // Camera mode keeps steering during a punch at reduced speed; tank mode only steers when
        // not punching.
        if (cameraRelativeMovement)
        {
            moveDirection = GetCameraRelativeMoveDirection(rawMoveInput);
            smoothedForwardInput = 0f;
            smoothedTurnInput = 0f;
        }
        else if (!activePunch)
        {
            // Tank controls only move forward: backward input gives a target of 0, and analog
            // forward input is rounded up to 1.
            float targetForwardInput = rawMoveInput.y > 0.001f ? 1f : 0f;
            if (immediateDigitalInput)
            {
                smoothedTurnInput = rawMoveInput.x;
                smoothedForwardInput = targetForwardInput;
            }
            else
            {
                smoothedTurnInput = SmoothInput(smoothedTurnInput, rawMoveInput.x, turnInputSharpness, deltaTime);
                smoothedForwardInput = SmoothMoveInput(smoothedForwardInput, targetForwardInput, deltaTime);
            }

            ApplyTurn(smoothedTurnInput, deltaTime);
            moveDirection = GetCharacterRelativeMoveDirection(smoothedForwardInput);
            moveInput = Mathf.Abs(smoothedForwardInput);
        }
        else
        {
            smoothedTurnInput = 0f;
            smoothedForwardInput = 0f;
            ReleaseCameraMovementBasis();
        }

        // Releasing the stick drops the held camera basis so the next press samples the camera
        // afresh.
        if (cameraRelativeMovement && rawMoveInput.sqrMagnitude <= 0.0001f)
        {
            ReleaseCameraMovementBasis();
        }

        // In camera mode this is the raw stick length; in tank mode it is the smoothed forward
        // value.
        bool hasMoveInput = moveInput > 0.001f;

        running = hasMoveInput && !activePunch && ReadRunInput();
        targetSpeed = running ? runSpeed : moveSpeed;
        if (activePunch)
        {
            targetSpeed *= punchMoveScale;
        }

        planarVelocity = ResolvePlanarVelocity(moveDirection, targetSpeed, deltaTime);

        // When facing follows movement, the actual velocity is preferred so the body turns along
        // the arc the boxer is travelling.
        if (!activePunch && cameraRelativeMovement)
        {
            ApplyFacing(planarVelocity.sqrMagnitude > 0.0001f ? planarVelocity : moveDirection, deltaTime);
        }

        // The Speed parameter gets the desired planar speed, damped over 0.08 s, not the measured
        // displacement.
        animator.SetFloat(SpeedHash, planarVelocity.magnitude, 0.08f, deltaTime);
        ApplyMovement(planarVelocity, deltaTime);
        // frameStartPosition was taken before the move, so this measures exactly this frame's
        // controller displacement.
        UpdateHorizontalVelocity(frameStartPosition);
    }

    /// <summary>
    /// Example at 60 fps with defaults: speed rises by 22/60 ≈ 0.37 per frame, and heading turns at
    /// most 540/60 = 9° per frame. A full reversal therefore sweeps around over about 20 frames
    /// instead of passing through zero.
    /// </summary>
    private Vector3 ResolvePlanarVelocity(Vector3 moveDirection, float targetSpeed, float deltaTime)
    {
        // A half-tilted stick (length 0.5) while walking targets 0.5 × 1.919 ≈ 0.96.
        float targetAmount = Mathf.Min(moveDirection.magnitude, 1f) * targetSpeed;
        float currentSpeed = planarVelocity.magnitude;
        float speedRate = targetAmount > currentSpeed ? movementAcceleration : movementDeceleration;
        float nextSpeed = Mathf.MoveTowards(currentSpeed, targetAmount, speedRate * deltaTime);

        // Returning zero drops the stored heading, so the next start jumps straight to the
        // requested direction.
        if (nextSpeed <= 0.0001f)
        {
            return Vector3.zero;
        }

        Vector3 currentDirection = currentSpeed > 0.0001f ? planarVelocity / currentSpeed : Vector3.zero;
        if (moveDirection.sqrMagnitude <= 0.0001f)
        {
            // Releasing the stick leaves the boxer coasting along its last heading as it decelerates.
            return currentDirection * nextSpeed;
        }

        Vector3 targetDirection = moveDirection.normalized;
        if (currentDirection == Vector3.zero)
        {
            return targetDirection * nextSpeed;
        }

        // Rotate along the arc between the two directions rather than interpolating the vector, so the boxer
        // carries his speed through a turn instead of dipping to a chord between the old and new heading.
        float turnAngle = Vector3.SignedAngle(currentDirection, targetDirection, Vector3.up);
        float maxTurn = velocityTurnSpeed * deltaTime;
        Quaternion turn = Quaternion.AngleAxis(Mathf.Clamp(turnAngle, -maxTurn, maxTurn), Vector3.up);
        return (turn * currentDirection).normalized * nextSpeed;
    }

    /// <summary>
    /// Triggers are reset only on the change to suppressed; turning suppression off just lets input
    /// be read again. A queued scripted punch is not cleared here.
    /// </summary>
    public void SetPunchAnimationSuppressed(bool suppressed)
    {
        if (punchAnimationSuppressed == suppressed)
        {
            return;
        }

        punchAnimationSuppressed = suppressed;
        if (!suppressed)
        {
            return;
        }

        // Drop queued and already armed punches so none fires once input is read again.
        bufferedPunchHash = 0;
        // The animator is null if this is called before Awake.
        if (animator == null)
        {
            return;
        }

        foreach (PunchDefinitions.Definition punch in PunchDefinitions.Definitions)
        {
            animator.ResetTrigger(punch.TriggerHash);
        }
    }

    /// <summary>
    /// Animator triggers already set are left armed; only the buffered press is dropped.
    /// </summary>
    public void SetPunchEnabled(bool enabled)
    {
        punchEnabled = enabled;
        if (!enabled)
        {
            bufferedPunchHash = 0;
        }
    }

    /// <summary>
    /// Velocities, buffer and smoothing are cleared whether movement is being enabled or disabled,
    /// so either change starts from rest.
    /// </summary>
    public void SetMovementEnabled(bool enabled)
    {
        movementEnabled = enabled;
        horizontalVelocity = Vector3.zero;
        planarVelocity = Vector3.zero;
        bufferedPunchHash = 0;
        ResetSmoothedMovement();

        if (animator != null)
        {
            animator.SetFloat(SpeedHash, 0f);
        }
    }

    /// <summary>
    /// With defaults: radius 0.32, height 1.8, center 0.9, so the capsule's bottom sits at the
    /// transform's origin. Height is kept at least twice the radius and step offset no more than
    /// the height.
    /// </summary>
    private void ConfigureCharacterController()
    {
        characterController.radius = Mathf.Max(0.05f, controllerRadius);
        characterController.height = Mathf.Max(characterController.radius * 2f, controllerHeight);
        characterController.center = Vector3.up * (characterController.height * 0.5f);
        characterController.stepOffset = Mathf.Clamp(controllerStepOffset, 0f, characterController.height);
        characterController.slopeLimit = Mathf.Clamp(controllerSlopeLimit, 0f, 89f);
        // Zero minimum distance lets tiny per-frame moves, such as slow deceleration, still be
        // applied.
        characterController.minMoveDistance = 0f;
    }

    private void ConfigureLegacyPhysicsComponents()
    {
        // Legacy capsule and rigidbody components are made inert so the CharacterController alone drives the
        // boxer and owns gravity.
        if (TryGetComponent(out CapsuleCollider legacyCapsule))
        {
            legacyCapsule.isTrigger = true;
        }

        if (TryGetComponent(out Rigidbody legacyBody))
        {
            // Kinematic with no gravity, the body no longer moves the transform on its own.
            legacyBody.isKinematic = true;
            legacyBody.useGravity = false;
            legacyBody.interpolation = RigidbodyInterpolation.None;
        }
    }

    /// <summary>
    /// Sources are tried in order: scripted direction, then the Move action, then W/A/S/D. Holding
    /// W and D gives (1, 1), clamped to about (0.707, 0.707).
    /// </summary>
    private Vector2 ReadMoveInput()
    {
        if (ScriptedMove.HasValue)
        {
            return Vector2.ClampMagnitude(ScriptedMove.Value, 1f);
        }

        if (moveAction != null && moveAction.enabled)
        {
            return Vector2.ClampMagnitude(moveAction.ReadValue<Vector2>(), 1f);
        }

        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return Vector2.zero;
        }

        Vector2 input = Vector2.zero;
        if (keyboard.wKey.isPressed) input.y += 1f;
        if (keyboard.sKey.isPressed) input.y -= 1f;
        if (keyboard.dKey.isPressed) input.x += 1f;
        if (keyboard.aKey.isPressed) input.x -= 1f;
        return Vector2.ClampMagnitude(input, 1f);
    }

    private bool ReadRunInput()
    {
        if (ScriptedMove.HasValue)
        {
            return ScriptedRun;
        }

        if (sprintAction != null && sprintAction.enabled)
        {
            return sprintAction.IsPressed();
        }

        Keyboard keyboard = Keyboard.current;
        return keyboard != null && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
    }

    /// <summary>
    /// Within the action loop the lowest definition index wins when two punches are pressed in the
    /// same frame.
    /// </summary>
    private int ReadPunchTrigger()
    {
        // Scripted punches take priority and are consumed once.
        if (scriptedPunchHash != 0)
        {
            int scripted = scriptedPunchHash;
            scriptedPunchHash = 0;
            return scripted;
        }

        // Presses routed through the training overlay arrive as punches rather than key names.
        PunchType? trainerPunch = TrainingInput.ReadPunch();
        if (trainerPunch.HasValue)
        {
            return PunchDefinitions.Get(trainerPunch.Value).TriggerHash;
        }

        // While the map is enabled, punch keyboard polling is skipped even if no action matched.
        if (punchActions != null && playerMap != null && playerMap.enabled)
        {
            for (int punchIndex = 0; punchIndex < punchActions.Length; punchIndex++)
            {
                if (punchActions[punchIndex] != null && punchActions[punchIndex].WasPressedThisFrame())
                {
                    return PunchTriggerHashes[punchIndex];
                }
            }

            return 0;
        }

        Keyboard keyboard = Keyboard.current;
        if (keyboard == null)
        {
            return 0;
        }

        PunchType? punch = PunchDefinitions.ReadPressedKey(keyboard);
        return punch.HasValue ? PunchDefinitions.Get(punch.Value).TriggerHash : 0;
    }

    /// <summary>
    /// Only layer 0 is checked; a transition into a punch counts as punching before the state
    /// starts.
    /// </summary>
    private bool IsPunching()
    {
        if (IsPunchState(animator.GetCurrentAnimatorStateInfo(0)))
        {
            return true;
        }

        return animator.IsInTransition(0) && IsPunchState(animator.GetNextAnimatorStateInfo(0));
    }

    // Past a move's cancel point it behaves like a plain punch, so a press during the recovery swaps straight
    // into the next attack rather than waiting for the old clip to finish.
    private bool IsPunchLocked()
    {
        // A transition into a punch is always locked, so a press made then waits in the buffer.
        if (animator.IsInTransition(0) && IsPunchState(animator.GetNextAnimatorStateInfo(0)))
        {
            return true;
        }

        AnimatorStateInfo stateInfo = animator.GetCurrentAnimatorStateInfo(0);
        int punchIndex = PunchStateIndex(stateInfo);
        if (punchIndex < 0)
        {
            return false;
        }

        // The modulo wraps looping playback: with a cancel time of 0.6, normalized time 0.45 is
        // locked, 0.7 is cancellable, and 1.3 wraps to 0.3 and is locked again.
        return (stateInfo.normalizedTime % 1f) < PunchDefinitions.Definitions[punchIndex].CancelTime;
    }

    /// <summary>
    /// shortNameHash is the state name without its layer path, matched by a linear scan of the
    /// punch table.
    /// </summary>
    private static int PunchStateIndex(AnimatorStateInfo stateInfo)
    {
        for (int i = 0; i < PunchStateHashes.Length; i++)
        {
            if (stateInfo.shortNameHash == PunchStateHashes[i])
            {
                return i;
            }
        }

        return -1;
    }

    private static bool IsPunchState(AnimatorStateInfo stateInfo)
    {
        for (int i = 0; i < PunchStateHashes.Length; i++)
        {
            if (stateInfo.shortNameHash == PunchStateHashes[i])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Projecting onto the ground plane drops falling and step movement, e.g. 0.032 units moved in
    /// 1/60 s reports 1.92 units per second.
    /// </summary>
    private void UpdateHorizontalVelocity(Vector3 frameStartPosition)
    {
        // Measure the CharacterController's actual displacement rather than reporting the desired speed, so slope
        // resolution and step offset are reflected.
        float deltaTime = Mathf.Max(Time.deltaTime, 0.0001f);
        horizontalVelocity = Vector3.ProjectOnPlane((transform.position - frameStartPosition) / deltaTime, Vector3.up);
    }

    /// <summary>
    /// At full input, 265 degrees per second turns the boxer about 4.4° per frame at 60 fps.
    /// </summary>
    private void ApplyTurn(float turnInput, float deltaTime)
    {
        if (Mathf.Abs(turnInput) <= 0.001f)
        {
            return;
        }

        transform.Rotate(Vector3.up, turnInput * turnSpeed * deltaTime);
    }

    private Vector3 GetCharacterRelativeMoveDirection(float forwardInput)
    {
        if (Mathf.Abs(forwardInput) <= 0.001f)
        {
            return Vector3.zero;
        }

        Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (forward.sqrMagnitude <= 0.001f)
        {
            return Vector3.zero;
        }

        return forward.normalized * forwardInput;
    }

    /// <summary>
    /// With faceCameraForward on, the movement direction passed in is ignored and the boxer turns
    /// toward the camera's planar heading.
    /// </summary>
    private void ApplyFacing(Vector3 moveDirection, float deltaTime)
    {
        if (!faceCameraForward)
        {
            FaceMovementDirection(moveDirection, deltaTime);
            return;
        }

        // Hold the last facing when the camera hasn't produced a heading yet rather than oscillating against
        // transform.forward while standing still.
        Transform camera = ResolveMovementCamera();
        // Prefers the follow camera's PlanarForward, then the camera's flattened forward, then the
        // boxer's own forward, which makes the turn a no-op.
        PlayerCameraFollow follow = camera != null ? camera.GetComponent<PlayerCameraFollow>() : null;
        Vector3 target = follow != null
            ? follow.PlanarForward
            : camera != null
                ? Vector3.ProjectOnPlane(camera.forward, Vector3.up)
                : Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (target.sqrMagnitude <= 0.001f)
        {
            return;
        }

        Quaternion toward = Quaternion.LookRotation(target.normalized, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, toward, facingTurnSpeed * deltaTime);
    }

    /// <summary>
    /// Example: with the camera looking along +X, forward is (1,0,0) and right is up × forward =
    /// (0,0,-1), so D moves toward -Z.
    /// </summary>
    private Vector3 GetCameraRelativeMoveDirection(Vector2 input)
    {
        if (input.sqrMagnitude <= 0.0001f)
        {
            return Vector3.zero;
        }

        Transform camera = ResolveMovementCamera();
        PlayerCameraFollow follow = camera != null ? camera.GetComponent<PlayerCameraFollow>() : null;
        Vector3 forward = follow != null
            ? follow.PlanarForward
            : camera != null
                ? Vector3.ProjectOnPlane(camera.forward, Vector3.up)
                : Vector3.ProjectOnPlane(transform.forward, Vector3.up);
        if (forward.sqrMagnitude <= 0.001f)
        {
            forward = Vector3.forward;
        }

        forward.Normalize();
        Vector3 right = Vector3.Cross(Vector3.up, forward);
        // Guards against a forward vector parallel to up, for which the cross product would
        // vanish.
        if (right.sqrMagnitude <= 0.001f)
        {
            right = Vector3.right;
        }

        right.Normalize();

        // Holding W while the camera follows around into a turn would make the character spiral away. Keep the
        // first pressed camera basis until the directional intent changes, so circling still works.
        bool changedInput = previousMoveInput.sqrMagnitude > 0.0001f &&
            Vector2.Dot(previousMoveInput.normalized, input.normalized) < 0.999f;
        if (holdCameraBasisWhileMoving)
        {
            if (!hasHeldCameraBasis || changedInput)
            {
                heldCameraForward = forward;
                heldCameraRight = right;
                hasHeldCameraBasis = true;
            }

            forward = heldCameraForward;
            right = heldCameraRight;
        }

        previousMoveInput = input;
        Vector3 direction = forward * input.y + right * input.x;
        return Vector3.ClampMagnitude(direction, 1f);
    }

    // Releasing movement ends the camera-locked intent, so the next move resamples the now-settled camera.
    private void ReleaseCameraMovementBasis()
    {
        previousMoveInput = Vector2.zero;
        heldCameraForward = Vector3.zero;
        heldCameraRight = Vector3.zero;
        hasHeldCameraBasis = false;
    }

    /// <summary>
    /// Caches the Main Camera's transform into the serialized field, so later calls skip the
    /// lookup; returns null if no Main Camera exists.
    /// </summary>
    private Transform ResolveMovementCamera()
    {
        if (movementCamera != null)
        {
            return movementCamera;
        }

        Camera main = Camera.main;
        if (main != null)
        {
            movementCamera = main.transform;
        }

        return movementCamera;
    }

    /// <summary>
    /// Used only when faceCameraForward is off; turns toward the given direction at
    /// facingTurnSpeed.
    /// </summary>
    private void FaceMovementDirection(Vector3 moveDirection, float deltaTime)
    {
        Vector3 forward = Vector3.ProjectOnPlane(moveDirection, Vector3.up);
        if (forward.sqrMagnitude <= 0.001f)
        {
            return;
        }

        Quaternion targetRotation = Quaternion.LookRotation(forward.normalized, Vector3.up);
        transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRotation, facingTurnSpeed * deltaTime);
    }

    /// <summary>
    /// These clamps run in the editor only; feel profile values copied in Awake are not clamped.
    /// velocityTurnSpeed keeps a floor of 1 so the heading can always turn.
    /// </summary>
    private void OnValidate()
    {
        controllerRadius = Mathf.Max(0.05f, controllerRadius);
        controllerHeight = Mathf.Max(controllerRadius * 2f, controllerHeight);
        controllerStepOffset = Mathf.Max(0f, controllerStepOffset);
        controllerSlopeLimit = Mathf.Clamp(controllerSlopeLimit, 0f, 89f);
        turnSpeed = Mathf.Max(0f, turnSpeed);
        movementAcceleration = Mathf.Max(0f, movementAcceleration);
        movementDeceleration = Mathf.Max(0f, movementDeceleration);
        velocityTurnSpeed = Mathf.Max(1f, velocityTurnSpeed);
        turnInputSharpness = Mathf.Max(0f, turnInputSharpness);
        facingTurnSpeed = Mathf.Max(0f, facingTurnSpeed);
        groundedGravity = Mathf.Min(groundedGravity, 0f);
    }

    /// <summary>
    /// Vertical velocity is cleared too, so a boxer frozen mid-air starts falling again from zero.
    /// </summary>
    private void ResetSmoothedMovement()
    {
        smoothedForwardInput = 0f;
        smoothedTurnInput = 0f;
        verticalVelocity = 0f;
        ReleaseCameraMovementBasis();
    }

    /// <summary>
    /// A growing input ramps at the acceleration sharpness and a shrinking one at the deceleration
    /// sharpness.
    /// </summary>
    private float SmoothMoveInput(float current, float target, float deltaTime)
    {
        float sharpness = Mathf.Abs(target) > Mathf.Abs(current) ? movementAcceleration : movementDeceleration;
        return SmoothInput(current, target, sharpness, deltaTime);
    }

    /// <summary>
    /// Frame-rate independent smoothing: with sharpness 70 at 1/60 s, exp(-1.17) ≈ 0.31, so about
    /// 69% of the remaining gap closes each frame. Values near zero snap to exactly zero so the
    /// input settles.
    /// </summary>
    private static float SmoothInput(float current, float target, float sharpness, float deltaTime)
    {
        if (sharpness <= 0f)
        {
            return target;
        }

        float next = Mathf.Lerp(current, target, 1f - Mathf.Exp(-sharpness * deltaTime));
        return Mathf.Abs(next) < 0.0005f && Mathf.Abs(target) < 0.0005f ? 0f : next;
    }

    /// <summary>
    /// isGrounded reflects the previous Move. In the air, gravity accumulates each frame; when
    /// grounded, groundedGravity (-2 by default) pushes about 0.033 units down per frame at 60 fps.
    /// </summary>
    private void ApplyMovement(Vector3 desiredHorizontalVelocity, float deltaTime)
    {
        if (characterController.isGrounded && verticalVelocity < 0f)
        {
            verticalVelocity = groundedGravity;
        }
        else
        {
            verticalVelocity += Physics.gravity.y * deltaTime;
        }

        Vector3 motion = desiredHorizontalVelocity * deltaTime;
        motion.y = verticalVelocity * deltaTime;
        CollisionFlags flags = characterController.Move(motion);
        // Landing during this move resets the fall speed at once, so the next frame does not carry
        // the accumulated downward velocity.
        if ((flags & CollisionFlags.Below) != 0 && verticalVelocity < 0f)
        {
            verticalVelocity = groundedGravity;
        }
    }
}
