/*
 * A punchable object applies a hit at a world point with a direction and impulse, and returns a
 * bool.
 */
using UnityEngine;

public interface IPunchTarget
{
    bool ApplyPunch(Vector3 worldPoint, Vector3 worldDirection, float impulse);
}
