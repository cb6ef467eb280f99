/*
 * Finds the media resource named by the event's id and, when one exists, applies the event's tier
 * and fail flags to it.
 */
using GarveBex.Support;

namespace GarveBex
{
  internal class DebugOverlayHandler
  {
    public static void HandleDebugOverlayState(
      Beldenix.Events.DebugOverlayStateArgs args
    )
    {
      var res = MediaResource.Instances.Get(
        args.ResourceId
      );

      if (res != null)
      {
        res.SetState(
          args.Tier,
          args.FailFlags
        );
      }
    }
  }
}
