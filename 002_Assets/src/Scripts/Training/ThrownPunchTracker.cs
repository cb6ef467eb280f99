using UnityEngine;
using Eltedor.Training;

/// <summary>
/// Reads the punches the player threw into a queue of timestamped presses, each stamped at the
/// moment of the press rather than when the queue is read.
/// </summary>
/// <remarks>
/// Presses older than the expiry are dropped, so a press cannot be graded against a beat long
/// after it was thrown.
/// </remarks>
public sealed class ThrownPunchTracker
{
    private struct Entry { public PunchType Type; public float At; }

    private readonly float expirySeconds;
    private readonly System.Collections.Generic.List<Entry> queue = new System.Collections.Generic.List<Entry>(8);

    public ThrownPunchTracker(float expirySeconds = 0.6f)
    {
        this.expirySeconds = Mathf.Max(0.1f, expirySeconds);
    }

    /// <summary>Whether a recorded press is still queued.</summary>
    public bool HasPending => queue.Count > 0;

    /// <summary>The type of the oldest queued press.</summary>
    public PunchType? Peek => queue.Count > 0 ? queue[0].Type : (PunchType?)null;

    /// <summary>
    /// Drops presses older than the expiry, reads this frame's input, and returns any press so the
    /// caller can see WHAT was thrown.
    /// </summary>
    public PunchType? Poll(float now)
    {
        // Drop anything too old to be part of the beat it was thrown for.
        for (int i = queue.Count - 1; i >= 0; i--)
        {
            if (now - queue[i].At > expirySeconds) queue.RemoveAt(i);
        }

        PunchType? pressed = TrainingInput.ReadPunch();
        // Only punches that land are queued; the press is returned either way.
        if (pressed.HasValue && PunchDefinitions.DoesLand(pressed.Value))
        {
            // Bounded, so unread presses cannot pile up into a string of graded taps later.
            const int maxQueued = 6;
            if (queue.Count >= maxQueued) queue.RemoveAt(0);
            queue.Add(new Entry { Type = pressed.Value, At = now });
        }

        return pressed;
    }

    /// <summary>
    /// Pops the oldest recorded press that has not yet expired.
    /// </summary>
    public bool TryConsume(float now, out PunchType type, out float pressedAt)
    {
        while (queue.Count > 0)
        {
            Entry e = queue[0];
            queue.RemoveAt(0);
            if (now - e.At > expirySeconds) continue;

            type = e.Type;
            pressedAt = e.At;
            return true;
        }

        type = PunchType.Jab;
        pressedAt = 0f;
        return false;
    }

    public void Clear() => queue.Clear();
}
