using UnityEngine;

/// <summary>
/// Holds a station's looping clip (the rope turn, the bag strike) still and moves it one step at a
/// time, so the animation lands each rep on the player's beat rather than running on its own clock.
/// A step is one of the clip's stepsPerLoop equal parts, covered over the seconds asked for.
/// </summary>
public sealed class StationClipStepper
{
    private readonly int stateHash;
    private readonly int stepsPerLoop;
    private float cursor;
    private float target;
    private float rate;

    public StationClipStepper(int stateHash, int stepsPerLoop)
    {
        this.stateHash = stateHash;
        this.stepsPerLoop = Mathf.Max(1, stepsPerLoop);
    }

    /// <summary>Where the clip stands in its loop, 0..1.</summary>
    public float StepPhase01 => Mathf.Repeat(cursor / stepsPerLoop, 1f);

    /// <summary>Moves on by one more step, reached <paramref name="seconds"/> from now.</summary>
    public void Step(float seconds)
    {
        target = Mathf.Max(target, cursor) + 1f;
        rate = (target - cursor) / Mathf.Max(0.01f, seconds);
    }

    /// <summary>Advances the cursor and holds the clip there.</summary>
    public void Tick(Animator animator, float deltaTime)
    {
        cursor = Mathf.MoveTowards(cursor, target, rate * Mathf.Max(0f, deltaTime));
        if (cursor >= stepsPerLoop && target >= stepsPerLoop)
        {
            cursor -= stepsPerLoop;
            target -= stepsPerLoop;
        }
        if (animator != null && animator.isActiveAndEnabled)
        {
            animator.Play(stateHash, 0, StepPhase01);
        }
    }

    /// <summary>Stops where it is: the step under way is abandoned.</summary>
    public void Cancel()
    {
        target = cursor;
        rate = 0f;
    }

    public void Reset()
    {
        cursor = target = rate = 0f;
    }
}
