using UnityEngine;

/// <summary>A struck speed bag driven by simple momentum.</summary>
/// <remarks>
/// Hit it and it builds, between hits it swings on its own and dies unless you keep it alive,
/// and hitting it well off the rhythm knocks it off rather than feeding it.
/// The swing can also be driven externally through <see cref="SetDrivenPhase"/>.
/// </remarks>
public sealed class SpeedBagPhysics : MonoBehaviour, IPunchTarget
{
    [Header("Rig")]
    [Tooltip("The bag mesh. It is posed about the swivel each frame rather than parented under a " +
             "pivot: re-importing the FBX reverts prefab-instance re-parenting, which silently left " +
             "the pivot rotating nothing at all.")]
    [SerializeField] private Transform bag;

    [Tooltip("Axis the bag swings about, in the pivot's local space. The bag travels front-to-back " +
             "relative to the boxer, so this is the boxer's LEFT-RIGHT axis.")]
    [SerializeField] private Vector3 swingAxis = Vector3.right;

    [Tooltip("World point the bag swings about - the swivel under the platform. Defaults to this " +
             "transform's position.")]
    [SerializeField] private Transform pivot;

    [Header("Rhythm")]
    [Tooltip("Platform strikes per second at full tempo. Three strikes make one punch cycle.")]
    [SerializeField] private float strikesPerSecond = 5.4f;

    [SerializeField] private float maxSwingDegrees = 26f;

    [Tooltip("How fast the swing dies without input. A real bag runs down in a few seconds.")]
    [SerializeField] private float energyDecayPerSecond = 0.42f;

    [Tooltip("Energy a well-timed punch restores.")]
    [SerializeField] private float energyPerHit = 0.55f;

    [Tooltip("How hard a hit yanks the phase back onto the beat, 0..1. At 1 every punch hard-resets " +
             "the rhythm and the drill becomes untimeable.")]
    [SerializeField, Range(0f, 1f)] private float phaseLockStrength = 0.35f;

    [Tooltip("Punching well outside the rhythm knocks the bag off instead of feeding it.")]
    [SerializeField, Range(0f, 1f)] private float desyncPenalty = 0.45f;

    [Header("Audio")]
    [SerializeField] private AudioSource source;
    [SerializeField] private AudioClip[] pops = System.Array.Empty<AudioClip>();
    [SerializeField] private float minPopInterval = 0.055f;
    [SerializeField, Range(0f, 0.5f)] private float pitchJitter = 0.07f;

    private float phase;
    private bool driven;
    private float drivenPhase01;
    private float energy;
    private int lastStrikeIndex = -1;
    private float lastPopTime = -99f;
    private int lastPopClip = -1;
    private Quaternion restRotation;
    private Vector3 bagRestOffset;
    private Quaternion bagRestRotation;
    private bool captured;

    /// <summary>Swing energy right now.</summary>
    public float Energy => energy;
    public float Phase => phase;

    /// <summary>Whether the bag is moving enough to be worth posing and feeding.</summary>
    public bool Alive => energy > 0.08f;

    /// <summary>Platform strikes per second at full tempo - exposed for the gear ramp.</summary>
    public float StrikesPerSecond { get => strikesPerSecond; set => strikesPerSecond = Mathf.Max(0.5f, value); }

    /// <summary>How fast the swing dies with no input, per second. Used to size the per-gear tap energy.</summary>
    public float EnergyDecayPerSecond => energyDecayPerSecond;

    /// <summary>
    /// Fires once each time the bag's platform strikes - three strikes per punch cycle - with the
    /// 0-based strike index.
    /// </summary>
    public event System.Action<int> PlatformStrike;

    private void Awake()
    {
        if (pivot == null) pivot = transform;
        if (bag == null)
        {
            MeshFilter mf = GetComponentInChildren<MeshFilter>();
            if (mf != null) bag = mf.transform;
        }
        CaptureRest();
        restRotation = pivot.localRotation;

        // The pop rides with the bag as a one-shot 3D sound, never a looping one.
        if (source == null) source = GetComponent<AudioSource>();
        if (source != null)
        {
            // These are forced in code, so inspector values on the AudioSource are overridden.
            // With linear rolloff the pop is full volume inside 2 m and silent past 18 m.
            source.playOnAwake  = false;
            source.loop         = false;
            source.spatialBlend = 1f;
            source.rolloffMode  = AudioRolloffMode.Linear;
            source.dopplerLevel = 0f;
            source.minDistance  = 2f;
            source.maxDistance  = 18f;
        }
    }

    /// <summary>Remembers where the bag sits RELATIVE to the pivot it swings about.</summary>
    /// <remarks>
    /// Posing by moving a transform - rather than parenting the mesh under a pivot - is what makes
    /// this survive re-importing the source asset. The offset is captured lazily so it does not
    /// matter which of Awake/Update runs first when the rig is assigned later.
    /// </remarks>
    private void CaptureRest()
    {
        // Captured once per rig. SetRig clears the flag, so the next Update recaptures from
        // wherever the new bag sits then.
        if (captured || bag == null || pivot == null) return;
        bagRestOffset   = bag.position - pivot.position;
        bagRestRotation = bag.rotation;
        captured = true;
    }

    private void Pose(float angle)
    {
        if (bag == null || pivot == null) return;
        // The axis is turned from pivot-local to world each frame, so rotating the pivot rotates
        // the swing plane. Normalizing lets an authored axis of any length work.
        Quaternion swing = Quaternion.AngleAxis(angle, pivot.TransformDirection(swingAxis.normalized));
        bag.position = pivot.position + swing * bagRestOffset;
        bag.rotation = swing * bagRestRotation;
    }

    private void Update()
    {
        CaptureRest();

        // At rest and not driven, the phase is frozen and the bag held at its rest pose. A driven
        // bag keeps running the strike detector even at zero energy, so it still pops.
        if (energy <= 0.0001f && !driven)
        {
            Pose(0f);
            return;
        }

        // Linear decay: at 0.42 per second, a full bag (1.0) runs flat in about 2.4 s.
        energy = Mathf.Max(0f, energy - energyDecayPerSecond * Time.deltaTime);

        float swing;
        int  strikeIndex;

        // While driven, the phase comes from outside; otherwise it advances at one punch cycle
        // per three strikes.
        if (driven)
        {
            phase = Mathf.Repeat(drivenPhase01, 1f);
        }
        else
        {
            float swingRate = strikesPerSecond / 3f;
            phase += swingRate * Time.deltaTime;
            // Floor keeps only the fraction, so a long frame that overshoots by more than a whole
            // cycle still lands in [0,1).
            if (phase >= 1f) phase -= Mathf.Floor(phase);
        }

        // The swing oscillates 1.5 times per punch cycle, scaled by the remaining energy.
        swing       = Mathf.Sin(phase * Mathf.PI * 2f * 1.5f);
        // Amplitude scales with energy, e.g. 26 degrees at energy 0.5 peaks at 13 degrees.
        swing       = maxSwingDegrees * energy * swing;
        Pose(swing);

        // The nearest third of the cycle is the current strike, 0..2.
        int strikeIndexRaw = Mathf.FloorToInt(phase * 3f + 0.5f);
        strikeIndex = strikeIndexRaw % 3;
        // Fires only on a change of index. Resetting lastStrikeIndex to -1 makes the next Update
        // pop at once.
        if (strikeIndex != lastStrikeIndex)
        {
            lastStrikeIndex = strikeIndex;
            Pop(energy);
            PlatformStrike?.Invoke(strikeIndex);
        }
    }

    /// <summary>Drives the bag's swing phase from outside instead of its own clock.</summary>
    public void SetDrivenPhase(float phase01)
    {
        driven = true;
        drivenPhase01 = phase01;
    }

    /// <summary>Returns the bag to its own clock.</summary>
    public void ClearDrivenPhase() => driven = false;

    /// <summary>True while the swing phase is driven from outside.</summary>
    public bool IsDriven => driven;

    /// <summary>Adds swing energy - what a well-timed hit does.</summary>
    public void Kick(float amount = 0.7f)
    {
        // Negative amounts are ignored, and energy stays in 0..1.
        energy = Mathf.Clamp01(energy + Mathf.Max(0f, amount));
    }

    /// <summary>Removes swing energy - what a missed beat does to the bag's swing.</summary>
    public void Drain(float amount)
    {
        energy = Mathf.Clamp01(energy - Mathf.Max(0f, amount));
    }

    public void Stop()
    {
        energy = 0f;
        phase = 0f;
        lastStrikeIndex = -1;
        Pose(0f);
    }

    /// <summary>Points the swing at a different rig.</summary>
    public void SetRig(Transform bagTransform, Transform pivotTransform)
    {
        bag = bagTransform;
        pivot = pivotTransform;
        captured = false;
    }

    /// <summary>
    /// A punch that landed on the bag: a padded thud that feeds it if it was on the beat and
    /// knocks it off if it was not.
    /// </summary>
    public bool ApplyPunch(Vector3 worldPoint, Vector3 worldDirection, float impulse)
    {
        // How close the hit was to the nearest strike: 0 = dead centre of a strike, 1 = dead
        // between two of them.
        float local = Mathf.Repeat(phase * 3f, 1f);
        // Example: phase 0.25 gives local 0.75 and offBeat 0.5.
        float offBeat = Mathf.Min(local, 1f - local) * 2f;   // 0..1

        if (!Alive)
        {
            // A dead bag comes to life off any impact, and the strike detector is re-armed so
            // the next strike pops.
            Kick(0.75f);
            // A driven phase is rewritten on the next Update anyway, so only the bag's own clock
            // is reset.
            if (!driven)
            {
                phase = 0f;
                lastStrikeIndex = -1;
            }
            Pop(0.75f);
            return true;
        }

        // offBeat > 0.62 means local lies in roughly 0.31..0.69, the middle 38% between two
        // strikes.
        if (offBeat > 0.62f)
        {
            energy = Mathf.Max(0f, energy - desyncPenalty);
            // Knocks the rhythm about a third of a strike interval later (0.11 * 3 = 0.33).
            if (!driven) phase += 0.11f;
            Pop(0.4f);
            return true;
        }

        float alignment = 1f - offBeat;
        energy = Mathf.Clamp01(energy + energyPerHit * alignment);
        if (!driven)
        {
            // Pull the phase part of the way onto the nearest strike.
            float nearestStrike = Mathf.Round(phase * 3f) / 3f;
            // Example at strength 0.35: phase 0.30 moves toward 1/3 and becomes about 0.312. Near
            // the end of the cycle the target can be 1.0; Update wraps the phase.
            phase = Mathf.Lerp(phase, nearestStrike, phaseLockStrength);
        }
        // Clean hits are louder: alignment 1 gives loudness 1, the threshold case gives about
        // 0.69.
        Pop(Mathf.Clamp01(0.5f + alignment * 0.5f));
        return true;
    }

    private void Pop(float loudness)
    {
        if (source == null || pops == null || pops.Length == 0) return;

        // Rapid hits would otherwise smear into one hiss.
        if (Time.time - lastPopTime < minPopInterval) return;
        lastPopTime = Time.time;

        int pick = pops.Length == 1 ? 0 : Random.Range(0, pops.Length);
        // Never repeats the previous clip; with exactly two clips they strictly alternate.
        if (pops.Length > 1 && pick == lastPopClip) pick = (pick + 1) % pops.Length;
        lastPopClip = pick;
        if (pops[pick] == null) return;

        source.pitch = 1f + Random.Range(-pitchJitter, pitchJitter);
        // Volume runs from 0.35 at loudness 0 to 1 at loudness 1.
        source.PlayOneShot(pops[pick], Mathf.Clamp01(0.35f + loudness * 0.65f));
    }
}
