using UnityEngine;

/// <summary>
/// Animation-event dispatcher for boxer punch clips. Empty <c>NewEvent</c> absorbs inspector-assigned
/// events left on the clips, while <c>punch</c> notifies the active impact sink.
/// </summary>
public sealed class BoxerPunchAnimationEvents : MonoBehaviour
{
    public void punch()
    {
        NotifyPunchEvent();
    }

    public void NewEvent()
    {
    }

    private static void NotifyPunchEvent()
    {
        IPunchImpactSink sink = PunchImpactRouter.Active;
        if (sink != null)
        {
            sink.NotifyPunchAnimationEvent();
        }
    }
}
