using System;
using UnityEngine;

/// <summary>
/// A glove of the player's rig. While the active station has opened an impact window, a glove
/// touching that station's punch target lands a punch: the impulse is the glove's speed times the
/// station's power scale, along the glove's travel, the target takes it, and the station counts it
/// once for that window.
/// Every landed punch, detected here or reported by a station that resolves its own, is announced
/// through PunchLanded.
/// </summary>
[RequireComponent(typeof(SphereCollider))]
public sealed class FistHitDetector : MonoBehaviour
{
    [Tooltip("Impulse per m/s of glove speed.")]
    [SerializeField] private float impulsePerMeterPerSecond = 1.8f;

    private bool windowOpen;
    private int windowKey = -1;
    private Vector3 lastPosition;
    private Vector3 velocity;

    /// <summary>A punch landed: the target struck, where, in which direction and how hard.</summary>
    public static event Action<Component, Vector3, Vector3, float> PunchLanded;

    private void Awake()
    {
        GetComponent<SphereCollider>().isTrigger = true;
        lastPosition = transform.position;
    }

    // Measured once the frame's animation has posed the glove.
    private void LateUpdate()
    {
        Vector3 position = transform.position;
        if (Time.deltaTime > 0f)
        {
            velocity = (position - lastPosition) / Time.deltaTime;
        }
        lastPosition = position;
    }

    public void SetImpactWindow(bool active, int impactWindowKey)
    {
        windowOpen = active;
        windowKey = impactWindowKey;
    }

    private void OnTriggerEnter(Collider other) => TryLand(other);

    // A glove already in contact when the window opens lands too.
    private void OnTriggerStay(Collider other) => TryLand(other);

    private void TryLand(Collider other)
    {
        if (!windowOpen || other == null)
        {
            return;
        }

        IPunchImpactSink sink = PunchImpactRouter.Active;
        IPunchTarget target = other.GetComponentInParent<IPunchTarget>();
        if (sink == null || target == null || !sink.TrainingActive || !ReferenceEquals(target, sink.ExpectedTarget)
            || !sink.CanAcceptPunchHit(windowKey))
        {
            return;
        }

        float speed = velocity.magnitude;
        Vector3 direction = speed > 0.0001f ? velocity / speed : sink.GetPlayerToTargetDirection();
        Vector3 point = transform.position;
        float impulse = speed * impulsePerMeterPerSecond * sink.PunchPowerScale;
        if (!target.ApplyPunch(point, direction, impulse) || !sink.RegisterPunchHit(windowKey))
        {
            return;
        }

        sink.NotifyAcceptedPunchImpact(point, direction, impulse);
        PunchLanded?.Invoke(target as Component, point, direction, impulse);
    }

    /// <summary>For stations that resolve a strike themselves: announces it as a landed punch.</summary>
    public static void ReportLanded(Component target, Vector3 point, Vector3 direction, float impulse)
    {
        PunchLanded?.Invoke(target, point, direction, impulse);
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        PunchLanded = null;
    }
}
