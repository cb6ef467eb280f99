/*
 * Takes punch hits for a training context: checks and registrations carry an integer impact-window
 * key, and other calls report accepted impacts and the begin, end and events of the punch
 * animation.
 */
using UnityEngine;

public interface IPunchImpactSink
{
    bool TrainingActive { get; }
    IPunchTarget ExpectedTarget { get; }
    float PunchPowerScale { get; }

    Vector3 GetPlayerToTargetDirection();
    bool CanAcceptPunchHit(int impactWindowKey);
    bool RegisterPunchHit(int impactWindowKey);
    void NotifyAcceptedPunchImpact(Vector3 hitPoint, Vector3 direction, float impulse);
    void SetPunchImpactWindow(bool active, int impactWindowKey);
    void BeginPunchAnimationState();
    void EndPunchAnimationState();
    void NotifyPunchAnimationEvent();
}
