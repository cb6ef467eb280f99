using UnityEngine;

public abstract class PunchStation : TrainingStation, IPunchImpactSink
{
    [Header("Punch detection")]
    [SerializeField] protected FistHitDetector[] fistHitDetectors;

    public abstract IPunchTarget ExpectedTarget { get; }

    public int PunchCount { get; private set; }

    /// <summary>
    /// Shared trajectory gate. Concrete training scenes only describe the
    /// punch, target and award they need; the physics and stale-contact policy
    /// live here so every station judges a throw the same way.
    /// </summary>
    protected ThrownPunchTracker Thrown { get; private set; }

    private int lastCountedImpactWindowKey = int.MinValue;
    private bool punchLandedThisState;

    /// <summary>Multiplies the punch intent's strike speed, for scenes that
    /// grade power. Stamina's fatigue scaler when a round is running, so a
    /// tired fighter's swings read as tired ones; neutral in free training.</summary>
    public virtual float PunchPowerScale =>
        Drill == null ? 1f : Drill.Stamina.PowerScale;

    protected override void Awake()
    {
        base.Awake();
        Thrown = new ThrownPunchTracker(0.6f);
        ResolveFistHitDetectors();
    }

    // Searched at activation as well as in Awake. Detectors live on the player
    // rig, which is frequently not a child of this station and may not exist
    // yet when Awake runs.
    protected void ResolveFistHitDetectors()
    {
        bool anyAssigned = fistHitDetectors != null && fistHitDetectors.Length > 0;
        if (anyAssigned)
        {
            anyAssigned = false;
            for (int i = 0; i < fistHitDetectors.Length; i++)
            {
                if (fistHitDetectors[i] != null)
                {
                    anyAssigned = true;
                    break;
                }
            }
        }

        if (anyAssigned)
        {
            return;
        }

        if (player == null)
        {
            ResolveReferences();
        }

        if (player == null)
        {
            return;
        }

        fistHitDetectors = player.GetComponentsInChildren<FistHitDetector>(true);
    }

    protected override void OnStationEntered()
    {
        ResolveFistHitDetectors();
        PunchCount = 0;
        punchLandedThisState = false;
        lastCountedImpactWindowKey = int.MinValue;
        Thrown.Clear();

        // Last registration wins, so the station being entered receives the
        // accepted impacts.
        PunchImpactRouter.Register(this);
        SetPunchImpactWindow(false, -1);
        OnPunchStationEntered();
    }

    protected override void OnStationExiting()
    {
        OnPunchStationExiting();
        SetPunchImpactWindow(false, -1);
        PunchImpactRouter.Unregister(this);
    }

    protected virtual void OnPunchStationEntered()
    {
    }

    protected virtual void OnPunchStationExiting()
    {
    }

    protected override void OnStationTick(float deltaTime)
    {
        Thrown.Poll(Time.time);
        OnPunchStationTick(deltaTime);
    }

    protected virtual void OnPunchStationTick(float deltaTime)
    {
    }

    public Vector3 GetPlayerToTargetDirection()
    {
        MonoBehaviour targetBehaviour = ExpectedTarget as MonoBehaviour;
        if (targetBehaviour == null || player == null)
        {
            return transform.forward;
        }

        Vector3 direction = targetBehaviour.transform.position - player.position;
        direction.y = 0f;

        return direction.sqrMagnitude < 0.0001f
            ? transform.forward
            : direction.normalized;
    }

    /// <summary>
    /// Opens or closes the impact window on every relayed player fist. This is
    /// the explicit guard against counting incidental overlap as a punch.
    /// </summary>
    public void SetPunchImpactWindow(bool active, int impactWindowKey)
    {
        if (fistHitDetectors == null)
        {
            return;
        }

        for (int i = 0; i < fistHitDetectors.Length; i++)
        {
            if (fistHitDetectors[i] != null)
            {
                fistHitDetectors[i].SetImpactWindow(active, impactWindowKey);
            }
        }
    }

    public void BeginPunchAnimationState()
    {
        punchLandedThisState = false;
    }

    public void EndPunchAnimationState()
    {
        SetPunchImpactWindow(false, -1);
    }

    /// <summary>
    /// Optional authored-animation marker. Receiving it changes nothing; it
    /// does not replace impact windows or trajectory checks.
    /// </summary>
    public void NotifyPunchAnimationEvent()
    {
    }

    public bool CanAcceptPunchHit(int impactWindowKey)
    {
        if (punchLandedThisState)
        {
            return false;
        }

        return impactWindowKey < 0 || impactWindowKey != lastCountedImpactWindowKey;
    }

    public bool RegisterPunchHit(int impactWindowKey)
    {
        if (!CanAcceptPunchHit(impactWindowKey))
        {
            return false;
        }

        PunchCount++;
        punchLandedThisState = true;
        lastCountedImpactWindowKey = impactWindowKey;
        return true;
    }

    public void NotifyAcceptedPunchImpact(Vector3 hitPoint, Vector3 direction, float impulse)
    {
        OnPunchAccepted(hitPoint, direction, impulse);
    }

    protected abstract void OnPunchAccepted(
        Vector3 hitPoint,
        Vector3 direction,
        float impulse);
}
