using UnityEngine;

/// <summary>
/// The seam between fist impact detection and downstream instruments.
///
/// The fist detector reports an impact exactly once, where it is decided, and
/// the training stations own what a punch means. Everything else that wants to
/// react to a landed punch, such as a heavy bag deforming where it was struck,
/// should receive that same event rather than measuring the swing a second
/// time. Measuring it twice is how two instruments end up disagreeing about the
/// hardest punch of a combo.
///
/// Deliberately thin: one optional sink, no list, no delegate allocation on the
/// hot path, and a no-op when nothing is registered. Registration belongs to
/// the station that owns the gesture.
/// </summary>
public static class PunchImpactRouter
{
    public static IPunchImpactSink Active { get; private set; }

    /// <summary>
    /// Makes this the receiver of accepted punches.
    ///
    /// Last registration wins, because a heavy bag is part of the scene rather
    /// than owned by one station, and a station entering later should not have
    /// to know who held the slot before it. Unregister only releases the slot
    /// for the object that actually holds it.
    /// </summary>
    public static void Register(IPunchImpactSink sink)
    {
        Active = sink;
    }

    public static void Unregister(IPunchImpactSink sink)
    {
        if (ReferenceEquals(Active, sink))
        {
            Active = null;
        }
    }

    // Static state survives scene and play-mode reloads, and a destroyed
    // station must not be offered impacts afterwards.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        Active = null;
    }
}
