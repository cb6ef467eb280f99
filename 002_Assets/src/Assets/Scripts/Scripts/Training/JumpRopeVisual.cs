using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public sealed class JumpRopeVisual : MonoBehaviour
{
    private const float FullTurnRadians = Mathf.PI * 2f;
    private const float TopPassPhase = Mathf.PI * 0.5f;
    private const float BottomPassPhase = Mathf.PI * 1.5f;

    [SerializeField] private Transform playerRoot;
    [SerializeField] private Transform leftHand;
    [SerializeField] private Transform rightHand;
    [SerializeField] private Transform leftHandle;
    [SerializeField] private Transform rightHandle;
    [SerializeField] private Vector3 leftHandOffset = new(-0.03f, -0.05f, 0.02f);
    [SerializeField] private Vector3 rightHandOffset = new(0.03f, -0.05f, 0.02f);
    [SerializeField] private float handleTipInset = 0.015f;
    [SerializeField] private float handleHalfLength = 0.12f;
    [SerializeField] private int segmentCount = 48;
    [SerializeField] private float rotationSpeed = 2.8f;
    [SerializeField] private float bottomDrop = 1.38f;
    [SerializeField] private float overheadLift = 0.92f;
    [SerializeField] private float frontBackDepth = 0.92f;
    [SerializeField] private float sidePadding = 0.18f;
    [SerializeField] private AudioSource ropeAudioSource;
    [SerializeField] private AudioClip ropePassSound;
    [SerializeField] private bool playSoundOnTopPass;
    [SerializeField] private bool playSoundOnBottomPass = true;
    [SerializeField] private float ropePassVolume = 1f;
    [SerializeField] private float minimumSoundInterval = 0.06f;

    [Header("Rope simulation")]
    [Tooltip("Simulate the rope as a verlet chain instead of sweeping a fixed arc. The swept arc cannot sag at the top or whip at the bottom, which is most of what a rope actually looks like.")]
    [SerializeField] private bool useVerlet = true;
    [SerializeField] private int constraintIterations = 3;
    [Tooltip("Extra rope length over the straight handle-to-handle distance. Without slack a verlet chain is a taut string and never sags.")]
    [SerializeField] private float slackFactor = 1.22f;
    [SerializeField] private float ropeGravity = -22f;
    [SerializeField, Range(0f, 1f)] private float ropeDamping = 0.03f;
    [Tooltip("How hard the handles drag the rope round. This is what replaces the swept arc: the handles move, and the rope follows because it is attached to them.")]
    [SerializeField] private float handleDrive = 1f;
    private float tripUntil = -1f;
    [Tooltip("How many jumps the synced clip contains in one loop. Counted on the rig, not guessed: 'Jumping Rope' is 2.567 s long and the hips rise six times in it.")]
    [SerializeField] private int jumpsPerClipLoop = 6;

    private LineRenderer ropeLine;
    private bool visible;
    private float phase;
    private bool driven;
    private float drivenPhase01;
    private Vector3[] nodePos, nodePrev;
    private bool verletReady;

    // When set, the rope's phase is read off this animator's current state instead
    // of free-running, so the rope cannot drift against the hop it is measured by.
    private Animator syncAnimator;
    private int syncStateHash;
    private bool syncToAnimator;

    private float lastSoundTime = -999f;

    public bool Visible => visible;

    private void Awake()
    {
        ropeLine = GetComponent<LineRenderer>();
        if (ropeAudioSource == null) ropeAudioSource = GetComponent<AudioSource>();
        ConfigureLineRenderer();
        ConfigureAudioSource();
        ropeLine.enabled = visible;
        SetHandlesVisible(visible);
    }

    private void LateUpdate()
    {
        if (!visible) return;
        UpdateRope(Time.deltaTime);
    }

    /// <summary>Calling this with <c>true</c> activates the GameObject so the rope appears the
    /// moment a rope mode is chosen; calling it with <c>false</c> hides the line renderer and the
    /// handle GameObjects, stops the rope sound, and deactivates the rope host.</summary>
    public void SetVisible(bool show)
    {
        if (show && !gameObject.activeSelf) gameObject.SetActive(true);
        visible = show;
        if (ropeLine == null)
        {
            ropeLine = GetComponent<LineRenderer>();
            ConfigureLineRenderer();
        }
        ropeLine.enabled = show;
        SetHandlesVisible(show);
        if (show)
            UpdateRope(0f);
        else
        {
            if (ropeAudioSource != null) ropeAudioSource.Stop();
            gameObject.SetActive(false);
        }
    }

    /// <summary>Current rotation phase, normalised to [0, 1). 0.25 = rope passing the top of
    /// the arc, 0.75 = passing the bottom.</summary>
    public float Phase01 => Mathf.Repeat(phase / FullTurnRadians, 1f);

    /// <summary>Rotation speed in full swings per second (<c>rotationSpeed</c> field).
    /// Setter clamps to ≥ 0 so a caller cannot set a reverse rotation by accident.</summary>
    public float TurnsPerSecond
    {
        get => Mathf.Max(0f, rotationSpeed);
        set => rotationSpeed = Mathf.Max(0f, value);
    }

    /// <summary>Lock the rope's rotation phase onto an animator's current state instead of
    /// free-running. The phase tracks the clip's normalised time, so the rope and the hop being
    /// drawn through it cannot drift.</summary>
    public void SyncTo(Animator animator, int stateHash)
    {
        syncAnimator = animator;
        syncStateHash = stateHash;
        syncToAnimator = animator != null;
    }

    /// <summary>Sets the rotation phase directly from an external [0,1) value (e.g. the boxer's jump),
    /// bypassing any animator/engine sync or free-run.</summary>
    public void SetDrivenPhase(float phase01)
    {
        driven = true;
        drivenPhase01 = phase01;
    }

    public void ClearDrivenPhase() => driven = false;

    /// <summary>True while <see cref="SetDrivenPhase"/> is overriding the rope's phase with an
    /// external source (the boxer's jump). While driven the rope's own idle turning is gated off.</summary>
    public bool IsDriven => driven;

    /// <summary>Fire when the rope passes its lowest point — the instant a jump counts.</summary>
    public event System.Action BottomPass;

    /// <summary>True while the rope is mid-trip: loose, with the feet to catch. See <see cref="Trip"/>.</summary>
    public bool Tripped => Time.time < tripUntil;

    /// <summary>Snag the rope: the handles stop driving it for a moment and it hangs loose.
    /// The rope is the one driving the hands, so without this the hands just kept swinging
    /// straight through it while it floated on.</summary>
    public void Trip(float seconds) => tripUntil = Time.time + Mathf.Max(0.1f, seconds);

    public int JumpsPerClipLoop => Mathf.Max(1, jumpsPerClipLoop);

    public void ResetPhase(float phase01 = 0f)
    {
        phase = Mathf.Repeat(phase01, 1f) * FullTurnRadians;
        verletReady = false;   // a phase jump is a turn, not continuous motion
        tripUntil = -1f;
    }

    public void SetRig(Transform root, Transform left, Transform right)
    {
        playerRoot = root;
        leftHand = left;
        rightHand = right;
    }

    public void SetHandles(Transform left, Transform right)
    {
        leftHandle = left;
        rightHandle = right;
        SetHandlesVisible(visible);
    }

    private void UpdateRope(float deltaTime)
    {
        if ((leftHandle == null && leftHand == null) || (rightHandle == null && rightHand == null))
        {
            ropeLine.enabled = false;
            return;
        }

        ropeLine.enabled = true;
        float previousPhase = phase;

        // While tripped the handles stop driving the rope, so it hangs loose between them.
        if (Time.time < tripUntil)
        {
            Vector3 looseLeft = GetLeftRopeEndpoint(GetPlayerRight());
            Vector3 looseRight = GetRightRopeEndpoint(GetPlayerRight());
            SimulateVerlet(looseLeft, looseRight, GetPlayerForward(), Vector3.up, deltaTime, 0f);
            return;
        }

        if (driven)
        {
            // An external source sets the rotation (e.g. the boxer's jump): the rope is exactly
            // where the hands drive it, so the two cannot disagree.
            phase = Mathf.Repeat(drivenPhase01, 1f) * FullTurnRadians;
        }
        else if (syncToAnimator && syncAnimator != null)
        {
            // Track the animator's own clip. The phase is the clip's normalised time, so the
            // rope and the hop being drawn through it are the same motion and cannot slip apart.
            AnimatorStateInfo info = syncAnimator.GetCurrentAnimatorStateInfo(0);
            if (info.shortNameHash == syncStateHash || syncStateHash == 0)
                phase = Mathf.Repeat(info.normalizedTime * Mathf.Max(1, jumpsPerClipLoop), 1f) * FullTurnRadians;
            else
                phase = Mathf.Repeat(phase + deltaTime * Mathf.Max(0f, rotationSpeed) * FullTurnRadians, FullTurnRadians);
        }
        else
        {
            phase = Mathf.Repeat(phase + deltaTime * Mathf.Max(0f, rotationSpeed) * FullTurnRadians, FullTurnRadians);
        }

        Vector3 playerRight = GetPlayerRight();
        Vector3 left = GetLeftRopeEndpoint(playerRight);
        Vector3 right = GetRightRopeEndpoint(playerRight);
        Vector3 forward = GetPlayerForward();
        Vector3 up = Vector3.up;

        if (useVerlet)
            SimulateVerlet(left, right, forward, up, deltaTime, handleDrive);
        else
            SweepArc(left, right, forward, up);

        if (deltaTime > 0f)
        {
            PlayRopePassSounds(previousPhase, phase);

            if (CrossedPhase(previousPhase, phase, BottomPassPhase))
                BottomPass?.Invoke();
        }
    }

    // The original approach: the rope is a fixed arc swept between the handles.
    // Kept as a fallback - it cannot sag at the top or snap at the bottom.
    private void SweepArc(Vector3 left, Vector3 right, Vector3 forward, Vector3 up)
    {
        float sine = Mathf.Sin(phase);
        float cosine = Mathf.Cos(phase);
        int pointCount = ropeLine.positionCount;

        for (int index = 0; index < pointCount; index++)
        {
            float t = pointCount <= 1 ? 0f : index / (float)(pointCount - 1);
            float arc = Mathf.Sin(t * Mathf.PI);
            Vector3 point = Vector3.Lerp(left, right, t);
            Vector3 offset = up * arc * Mathf.Lerp(-bottomDrop, overheadLift, (sine + 1f) * 0.5f)
                + forward * arc * cosine * frontBackDepth;
            ropeLine.SetPosition(index, point + offset);
        }
    }

    // A verlet chain between the two handles. Each point remembers where it was a frame ago; the
    // difference is its velocity, and gravity points down. The shape is what falls out of that -
    // it is not drawn, it settles. That is why it can sag and kick instead of looking like a shape
    // that got swept.
    private void SimulateVerlet(Vector3 left, Vector3 right, Vector3 forward, Vector3 up, float deltaTime, float driveStrength)
    {
        int count = ropeLine.positionCount;
        if (nodePos == null || nodePos.Length != count)
        {
            nodePos = new Vector3[count];
            nodePrev = new Vector3[count];
            verletReady = false;
        }

        float sine = Mathf.Sin(phase);
        float cosine = Mathf.Cos(phase);
        Vector3 drive = up * Mathf.Lerp(-bottomDrop, overheadLift, (sine + 1f) * 0.5f) + forward * cosine * frontBackDepth;

        if (!verletReady)
        {
            for (int i = 0; i < count; i++)
            {
                float t = count <= 1 ? 0f : i / (float)(count - 1);
                nodePos[i] = Vector3.Lerp(left, right, t) + drive * Mathf.Sin(t * Mathf.PI);
                nodePrev[i] = nodePos[i];
            }
            verletReady = true;
        }

        float dt = Mathf.Clamp(deltaTime, 0.0005f, 0.033f);
        float friction = 1f - Mathf.Clamp01(ropeDamping);
        Vector3 gravity = up * ropeGravity;

        // The handles do not pull the rope - they drag it, because it is attached. So each middle
        // point is also carried toward the point the circle wants it at, and the chain swings round
        // to it. This is what replaces the swept arc: the shape is the rope's own, and the turning
        // still comes from the hands.
        for (int i = 1; i < count - 1; i++)
        {
            Vector3 current = nodePos[i];
            Vector3 velocity = (current - nodePrev[i]) * friction;
            float t = i / (float)(count - 1);
            Vector3 target = Vector3.Lerp(left, right, t) + drive * Mathf.Sin(t * Mathf.PI);
            Vector3 carry = (target - current) * (driveStrength * 42f);
            nodePrev[i] = current;
            nodePos[i] = current + velocity + (gravity + carry) * (dt * dt);
        }

        nodePos[0] = left;  nodePrev[0] = left;
        nodePos[count - 1] = right;  nodePrev[count - 1] = right;

        // Rest length is the straight gap plus slack. Without the slack the chain is taut and
        // there is nothing for gravity to gather into a sag; with it, the rope hangs and the
        // middle drops, which is the whole point.
        float restGlobal = Vector3.Distance(left, right) * Mathf.Max(1f, slackFactor) / Mathf.Max(1, count - 1);

        for (int pass = 0; pass < Mathf.Max(1, constraintIterations); pass++)
        {
            for (int i = 0; i < count - 1; i++)
            {
                Vector3 a = nodePos[i];
                Vector3 b = nodePos[i + 1];
                Vector3 delta = b - a;
                float distance = delta.magnitude;
                if (distance < 0.000001f) continue;
                float difference = (distance - restGlobal) / distance * 0.5f;
                Vector3 push = delta * difference;
                if (i != 0) nodePos[i] += push;
                if (i + 1 != count - 1) nodePos[i + 1] -= push;
            }
            nodePos[0] = left;
            nodePos[count - 1] = right;
        }

        for (int i = 0; i < count; i++)
            ropeLine.SetPosition(i, nodePos[i]);
    }

    private void ConfigureLineRenderer()
    {
        if (ropeLine == null) return;
        ropeLine.useWorldSpace = true;
        ropeLine.positionCount = Mathf.Max(8, segmentCount + 1);
        ropeLine.widthMultiplier = 0.038f;
        ropeLine.numCapVertices = 4;
        ropeLine.numCornerVertices = 4;
    }

    private void ConfigureAudioSource()
    {
        if (ropeAudioSource == null) return;
        ropeAudioSource.playOnAwake = false;
        ropeAudioSource.loop = false;
        ropeAudioSource.spatialBlend = 1f;
        ropeAudioSource.rolloffMode = AudioRolloffMode.Linear;
        ropeAudioSource.dopplerLevel = 0f;
        ropeAudioSource.minDistance = 2f;
        ropeAudioSource.maxDistance = 16f;
        ropeAudioSource.volume = 1f;
    }

    private Vector3 GetLeftRopeEndpoint(Vector3 playerRight)
    {
        if (leftHandle != null) return GetHandleTip(leftHandle);
        return leftHand.TransformPoint(leftHandOffset) - playerRight * sidePadding;
    }

    private Vector3 GetRightRopeEndpoint(Vector3 playerRight)
    {
        if (rightHandle != null) return GetHandleTip(rightHandle);
        return rightHand.TransformPoint(rightHandOffset) + playerRight * sidePadding;
    }

    private Vector3 GetHandleTip(Transform handle)
    {
        return handle.position + handle.up * Mathf.Max(0f, handleHalfLength - handleTipInset);
    }

    private void PlayRopePassSounds(float previousPhase, float currentPhase)
    {
        if (ropePassSound == null || ropeAudioSource == null) return;

        bool crossedTop = playSoundOnTopPass && CrossedPhase(previousPhase, currentPhase, TopPassPhase);
        bool crossedBottom = playSoundOnBottomPass && CrossedPhase(previousPhase, currentPhase, BottomPassPhase);
        if (!crossedTop && !crossedBottom) return;

        if (Time.time - lastSoundTime < minimumSoundInterval) return;
        lastSoundTime = Time.time;
        ropeAudioSource.PlayOneShot(ropePassSound, Mathf.Clamp01(ropePassVolume));
    }

    // Phase wraps at FullTurnRadians, so a forward crossing covers either the normal case
    // (previous < target <= current) or the wrap case (previous > current).
    private static bool CrossedPhase(float previousPhase, float currentPhase, float targetPhase)
    {
        // A step of more than half a turn forward is read as a small step backward, which crosses nothing.
        float step = Mathf.Repeat(currentPhase - previousPhase, FullTurnRadians);
        if (step > FullTurnRadians * 0.5f) return false;
        if (previousPhase <= currentPhase) return previousPhase < targetPhase && currentPhase >= targetPhase;
        return previousPhase < targetPhase || currentPhase >= targetPhase;
    }

    private void SetHandlesVisible(bool show)
    {
        if (leftHandle != null) leftHandle.gameObject.SetActive(show);
        if (rightHandle != null) rightHandle.gameObject.SetActive(show);
    }

    private Vector3 GetPlayerForward()
    {
        if (playerRoot == null) return Vector3.forward;
        Vector3 forward = Vector3.ProjectOnPlane(playerRoot.forward, Vector3.up);
        return forward.sqrMagnitude > 0.0001f ? forward.normalized : Vector3.forward;
    }

    private Vector3 GetPlayerRight()
    {
        if (playerRoot == null) return Vector3.right;
        Vector3 right = Vector3.ProjectOnPlane(playerRoot.right, Vector3.up);
        return right.sqrMagnitude > 0.0001f ? right.normalized : Vector3.right;
    }

    private void OnValidate()
    {
        segmentCount = Mathf.Max(8, segmentCount);
        handleTipInset = Mathf.Max(0f, handleTipInset);
        handleHalfLength = Mathf.Max(0.01f, handleHalfLength);
        rotationSpeed = Mathf.Max(0f, rotationSpeed);
        bottomDrop = Mathf.Max(0.1f, bottomDrop);
        overheadLift = Mathf.Max(0f, overheadLift);
        frontBackDepth = Mathf.Max(0f, frontBackDepth);
        sidePadding = Mathf.Max(0f, sidePadding);
        ropePassVolume = Mathf.Clamp01(ropePassVolume);
        minimumSoundInterval = Mathf.Max(0f, minimumSoundInterval);
        ConfigureLineRenderer();
        ConfigureAudioSource();
    }
}
