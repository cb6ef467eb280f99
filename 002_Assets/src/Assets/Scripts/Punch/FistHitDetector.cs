using System;
using UnityEngine;

/// <summary>
/// A glove of the player's rig. While the active station has opened an impact window, a glove
/// touching that station's punch target lands a punch: the impulse is the glove's speed times the
/// station's power scale, the target takes it, and the station counts it once for that window.
/// Every landed punch, detected here or reported by a station that resolves its own, is announced
/// through PunchLanded.
/// </summary>
[RequireComponent(typeof(SphereCollider))]
public sealed class FistHitDetector : MonoBehaviour
{
    [Tooltip("Impulse per m/s of glove speed.")]
    [SerializeField] private float impulsePerMeterPerSecond = 1.8f;
    [Tooltip("Below this glove speed a touch is a touch, not a punch.")]
    [SerializeField] private float minimumSpeed = 0.5f;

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

    private void FixedUpdate()
    {
        Vector3 position = transform.position;
        velocity = (position - lastPosition) / Mathf.Max(Time.fixedDeltaTime, 0.0001f);
        lastPosition = position;
    }

    public void SetImpactWindow(bool active, int impactWindowKey)
    {
        windowOpen = active;
        windowKey = impactWindowKey;
    }

    private void OnTriggerEnter(Collider other)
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
        if (speed < minimumSpeed)
        {
            return;
        }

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
