using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Gives the heavy bag a felt presence.
///
/// The bags are rigid bodies, so a punch moves one whole prefab and every panel
/// on it moves identically: it slides, but it never reads as having weight.
/// Here the leather gives where it is struck and relaxes afterwards, which is
/// something you see.
///
/// Method, and why: this deforms the mesh itself, not the transform. Sliding the
/// whole rigidbody is what is already there and is what makes the bag read as a
/// single solid thing; the dent is stored in displaced local offsets and added
/// at render, so a hit deforms the surface and NEVER moves the collider. The
/// punch still lands where it landed.
///
/// Efficient, in the way that actually matters: one mesh instance per bag,
/// because the bags are copies of the same FBX and must not start deforming in
/// unison; geometry is only recomputed on frames where something is actually
/// dented or moving; and impacts stop being tracked the moment their
/// contribution falls below a threshold, so the steady state costs nothing.
///
/// Attach to the MESH CHILD, not the root: the root also carries the rigidbody.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
public sealed class HeavyBagDeformer : MonoBehaviour
{
    [Header("Dent")]
    [Tooltip("How deep a full-strength punch pushes the leather in, in metres.")]
    [SerializeField] private float maxDentDepth = 0.062f;

    [Tooltip("Radius of the dent on the bag surface, in metres. The bag itself is 0.42 m across.")]
    [SerializeField] private float dentRadius = 0.26f;

    [Tooltip("How much surface is pushed outwards around the dent. This is what stops a hit reading as a hole and makes the bag look filled.")]
    [Range(0f, 1f)]
    [SerializeField] private float bulgeRatio = 0.3f;

    [Header("Spring")]
    [Tooltip("Wobbles per second as the leather recovers.")]
    [SerializeField] private float oscillationHz = 8.5f;
    [Tooltip("How quickly the wobble dies away. Higher settles sooner.")]
    [SerializeField] private float damping = 7.5f;

    [Tooltip("Impacts are dropped once their contribution falls below this fraction of a full hit.")]
    [SerializeField] private float cullThreshold = 0.004f;

    [Tooltip("Most recent impacts kept alive at once. Older ones are recycled.")]
    [SerializeField] private int maxConcurrentImpacts = 6;

    private struct Impact
    {
        public Vector3 LocalPoint;
        public Vector3 LocalDirection;
        public float Strength;
        public float Age;
    }

    private readonly List<Impact> impacts = new List<Impact>();

    private Mesh workingMesh;
    private Vector3[] baseVertices;
    private Vector3[] baseNormals;
    private Vector3[] displaced;
    /// <summary>
    /// Starts true because the new mesh is already at rest, so no upload happens until something is
    /// dented.
    /// </summary>
    private bool restored = true;
    private float localPerMetre = 1f;

    private void Awake()
    {
        MeshFilter filter = GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null)
        {
            enabled = false;
            return;
        }

        // Instantiate before touching a single vertex. Writing to the shared
        // asset would scar every bag in the room at once, and would scar the
        // project asset in the editor.
        workingMesh = Instantiate(filter.sharedMesh);
        workingMesh.name = filter.sharedMesh.name + " (deformable)";
        workingMesh.MarkDynamic();
        filter.sharedMesh = workingMesh;

        baseVertices = workingMesh.vertices;
        baseNormals = workingMesh.normals;
        displaced = new Vector3[baseVertices.Length];

        // The mesh can be scaled inside the prefab, and the dent radius is
        // fixed in world metres. Everything is kept in local space for the
        // loop, so scale is converted once here rather than per vertex.
        float scale = Mathf.Abs(transform.lossyScale.x);
        // Only the x scale is read. A scale of 0.5 gives 2, so a 0.062 m dent becomes 0.124 local
        // units.
        localPerMetre = scale > 0.0001f ? 1f / scale : 1f;
    }

    /// <param name="worldPoint">Where the punch landed, in world space.</param>
    /// <param name="worldDirection">Direction the fist was travelling, in world
    /// space. A zero direction adds no dent.</param>
    /// <param name="strength01">Normalised punch power, so the hardest punch has
    /// its unique character rather than remapping every punch onto one range.</param>
    public void AddImpact(Vector3 worldPoint, Vector3 worldDirection, float strength01)
    {
        if (!enabled || baseVertices == null)
        {
            return;
        }

        Vector3 localDirection = transform.InverseTransformDirection(worldDirection);
        // Rejects travel shorter than 0.01 local units, which has no usable direction.
        if (localDirection.sqrMagnitude < 0.0001f)
        {
            return;
        }

        // Max keeps at least one slot even when the setting is zero or negative. Impacts are
        // appended, so index 0 is always the oldest.
        if (impacts.Count >= Mathf.Max(1, maxConcurrentImpacts))
        {
            impacts.RemoveAt(0);
        }

        impacts.Add(new Impact
        {
            LocalPoint = transform.InverseTransformPoint(worldPoint),
            LocalDirection = localDirection.normalized,
            Strength = Mathf.Clamp01(strength01),
            Age = 0f,
        });
    }

    private void LateUpdate()
    {
        if (baseVertices == null)
        {
            return;
        }

        AgeImpacts(Time.deltaTime);

        if (impacts.Count == 0)
        {
            RestoreRestShape();
            return;
        }

        Rebuild();
    }

    private void AgeImpacts(float deltaTime)
    {
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int i = impacts.Count - 1; i >= 0; i--)
        {
            Impact impact = impacts[i];
            impact.Age += deltaTime;

            // The cull tests the decay envelope alone, without the cosine, so an impact passing a
            // zero crossing is never dropped early. At full strength, damping 7.5 and threshold
            // 0.004, it lives about ln(250)/7.5 ≈ 0.74 s.
            if (impact.Strength * Mathf.Exp(-damping * impact.Age) <= cullThreshold)
            {
                impacts.RemoveAt(i);
            }
            else
            {
                // Impact is a struct, so the aged copy must be written back.
                impacts[i] = impact;
            }
        }
    }

    /// <summary>
    /// Decaying oscillation: depth(t) = exp(-damping * t) * cos(2 * pi * Hz * t).
    /// The cosine carries sign, so the leather overshoots and comes back rather
    /// than merely easing; the decay is what guarantees it stops.
    /// </summary>
    private float Envelope(float age)
    {
        // At 8.5 Hz the cosine reaches -1 after about 0.059 s. The surface then sits outward at
        // exp(-0.44) ≈ 0.64 of the initial depth.
        return Mathf.Exp(-damping * age) * Mathf.Cos(2f * Mathf.PI * oscillationHz * age);
    }

    private void Rebuild()
    {
        float depth = maxDentDepth * localPerMetre;
        float radius = dentRadius * localPerMetre;
        float invRadius = radius > 0.0001f ? 1f / radius : 0f;

        // Each frame starts from the rest shape, so offsets never accumulate across frames.
        System.Array.Copy(baseVertices, displaced, baseVertices.Length);

        for (int i = 0; i < impacts.Count; i++)
        {
            Impact impact = impacts[i];
            float offset = impact.Strength * Envelope(impact.Age) * depth;
            // An impact at a cosine zero crossing adds nothing this frame but stays in the list
            // for later frames.
            if (Mathf.Abs(offset) < 1e-9f)
            {
                continue;
            }

            for (int v = 0; v < displaced.Length; v++)
            {
                Vector3 toVertex = baseVertices[v] - impact.LocalPoint;
                float normalised = toVertex.magnitude * invRadius;
                if (normalised >= 1f)
                {
                    continue;
                }

                // Smooth falloff that is exactly zero at the rim, so there is
                // no seam between dented and resting leather.
                float falloff = 1f - normalised * normalised * (3f - 2f * normalised);

                // Inwards along the travel of the fist.
                displaced[v] += impact.LocalDirection * (offset * falloff);

                // Sideways component: push the leather away from the strike.
                // Peaks mid-dent, which is what gets a bulge ring without a
                // triangle ever folding through itself.
                if (bulgeRatio > 0f)
                {
                    Vector3 planar = Vector3.ProjectOnPlane(toVertex, impact.LocalDirection);
                    if (planar.sqrMagnitude > 1e-10f)
                    {
                        // 4f(1-f) is 0 at the centre and rim and peaks at 1 where the falloff is
                        // 0.5.
                        float ring = falloff * (1f - falloff) * 4f;
                        displaced[v] += planar.normalized * (offset * bulgeRatio * ring);
                    }
                }
            }
        }

        workingMesh.SetVertices(displaced);
        // Normals are recomputed rather than offset analytically: the bulge
        // genuinely changes the surface orientation, and shading from stale
        // ones is the usual tell that a mesh has been cheated.
        workingMesh.RecalculateNormals();
        workingMesh.RecalculateBounds();

        // Makes the first frame without impacts upload the rest shape exactly once.
        restored = false;
    }

    private void RestoreRestShape()
    {
        if (restored)
        {
            return;
        }

        workingMesh.SetVertices(baseVertices);
        if (baseNormals != null && baseNormals.Length == baseVertices.Length)
        {
            // Reuses the stored rest normals instead of recalculating them.
            workingMesh.SetNormals(baseNormals);
        }
        workingMesh.RecalculateBounds();
        restored = true;
    }

    private void OnDestroy()
    {
        if (workingMesh != null)
        {
            // Destroys only the instance made in Awake; the shared asset is left alone.
            Destroy(workingMesh);
        }
    }
}
