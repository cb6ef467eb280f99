/*
 * Reports punch hit windows to PunchImpactRouter.Active from the animator state this behaviour is
 * attached to, and does so only when the animator's object has a BoxerMovement. On entry it begins
 * a punch state on the router and resets the window. Each update maps the clip's normalized time
 * to a window index and forwards only changes. On exit it closes the window before ending the
 * state.
 */
using UnityEngine;

/// <summary>
/// Tags the punch animation window. Hit timing follows the clip's body motion instead
/// of the first rapid-press frame, and every state exit closes the window so a previous
/// punch cannot damage during recovery.
/// </summary>
public sealed class PunchImpactWindowBehaviour : StateMachineBehaviour
{
    /// <summary>
    /// Used only when impactWindows is null or empty, and then it gives a single window with index
    /// 0.
    /// </summary>
    [SerializeField] private float impactStartNormalizedTime = 0.19f;
    [SerializeField] private float impactEndNormalizedTime = 0.59f;
    /// <summary>
    /// Windows are checked in order and include both ends. The first match wins, and the gaps
    /// between ranges, such as 0.28 to 0.29, report no window.
    /// </summary>
    [SerializeField] private Vector2[] impactWindows = new[]
    {
        new Vector2(0.19f, 0.28f),
        new Vector2(0.29f, 0.37f),
        new Vector2(0.39f, 0.48f),
        new Vector2(0.50f, 0.59f)
    };

    private bool windowOpen;
    private int activeWindowKey = -1;
    private static int nextStateEntryId;
    private int stateEntryId;
    /// <summary>
    /// 0 means not yet checked, 1 means the object has a BoxerMovement, and 2 means it does not.
    /// The lookup runs once and is then cached.
    /// </summary>
    private int ownerKnown;

    private bool IsLocalPlayer(Animator animator)
    {
        if (ownerKnown == 0)
        {
            ownerKnown = animator.GetComponent<BoxerMovement>() != null ? 1 : 2;
        }
        return ownerKnown == 1;
    }

    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (!IsLocalPlayer(animator)) return;
        stateEntryId = ++nextStateEntryId;
        PunchImpactRouter.Active?.BeginPunchAnimationState();
        SetWindow(false, -1);
    }

    public override void OnStateUpdate(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (!IsLocalPlayer(animator)) return;
        // Modulo keeps looping clips in range: normalized time 1.25 becomes 0.25, which falls in
        // window 0.
        float normalized = stateInfo.normalizedTime % 1f;
        int windowIndex = GetActiveWindowIndex(normalized);
        SetWindow(windowIndex >= 0, windowIndex);
    }

    public override void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        if (!IsLocalPlayer(animator)) return;
        SetWindow(false, -1);
        PunchImpactRouter.Active?.EndPunchAnimationState();
    }

    private int GetActiveWindowIndex(float normalizedTime)
    {
        if (impactWindows != null && impactWindows.Length > 0)
        {
            for (int index = 0; index < impactWindows.Length; index++)
            {
                Vector2 window = impactWindows[index];
                if (normalizedTime >= window.x && normalizedTime <= window.y)
                {
                    return index;
                }
            }
            return -1;
        }

        return normalizedTime >= impactStartNormalizedTime && normalizedTime <= impactEndNormalizedTime
            ? 0
            : -1;
    }

    private void SetWindow(bool open, int windowIndex)
    {
        // The key combines entry id and window index, so entry 7 with window 2 gives 702. The same
        // window in a later entry therefore still counts as a change, while repeated identical
        // states return early without calling the router.
        int nextActiveWindowKey = open ? stateEntryId * 100 + windowIndex : -1;
        if (windowOpen == open && activeWindowKey == nextActiveWindowKey)
        {
            return;
        }
        windowOpen = open;
        activeWindowKey = nextActiveWindowKey;
        PunchImpactRouter.Active?.SetPunchImpactWindow(open, nextActiveWindowKey);
    }
}
