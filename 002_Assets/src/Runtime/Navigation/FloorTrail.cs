/*
 * Draws the wayfinding route as a textured ribbon lying on the floor, fading in and out smoothly.
 * Each LateUpdate reads the current route from WayfindingService and eases a visibility value
 * toward shown or hidden. Only when PathVersion changes does it rebuild, in this order: smooth the
 * corners, resample them every 0.2 m along the route, snap each sample onto the floor by raycast,
 * then build a two-vertex-per-sample strip. On every visible frame it recolours only the vertex
 * alphas, based on how far each sample lies ahead of the player.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Eltedor.Navigation
{
    // Paints the active waypoint route onto the floor as an animated chevron trail.
    public sealed class FloorTrail : MonoBehaviour
    {
        public const string MaterialResourcePath = "Navigation/M_FloorChevrons";

        /// <summary>
        /// Shared by every instance; RaycastNonAlloc keeps at most 16 hits per probe and drops any
        /// beyond that.
        /// </summary>
        private static readonly RaycastHit[] hits = new RaycastHit[16];

        /// <summary>
        /// Spacing in metres between resampled points along the route.
        /// </summary>
        private const float Step = 0.2f;
        private const float HalfWidth = 0.28f;   // 0.56 m ribbon
        private const float Lift = 0.012f;

        /// <summary>
        /// These distances are measured along the route from the player's nearest point, in metres;
        /// EndFade is measured back from the route's end.
        /// </summary>
        private const float FadeInStart = 1.2f;
        private const float FadeInEnd = 2.4f;
        private const float FadeOutStart = 18f;
        private const float FadeOutEnd = 28f;
        private const float EndFade = 0.9f;
        private const float AppearSeconds = 0.35f;

        /// <summary>
        /// Working buffers, cleared and refilled on each rebuild; samples, normals and along always
        /// hold the same count.
        /// </summary>
        private readonly List<Vector3> rounded = new List<Vector3>();
        private readonly List<Vector3> samples = new List<Vector3>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private readonly List<float> along = new List<float>();
        private readonly List<Vector3> verts = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<Color> colors = new List<Color>();
        private readonly List<int> tris = new List<int>();

        private Mesh mesh;
        private MeshRenderer meshRenderer;
        private Material material;
        /// <summary>
        /// The PathVersion the mesh was last built from; -1 means nothing has been built yet.
        /// </summary>
        private int builtVersion = -1;
        /// <summary>
        /// Eased between 0 and 1 and multiplied into every vertex alpha.
        /// </summary>
        private float visibility;
        private int floorMask;

        private void Awake()
        {
            material = Resources.Load<Material>(MaterialResourcePath);
            if (material == null)
            {
                Debug.LogWarning($"[Navigation] Resources/{MaterialResourcePath} missing; no floor trail.");
                // With the component disabled LateUpdate never runs, so mesh and meshRenderer stay
                // null.
                enabled = false;
                return;
            }
            var child = new GameObject("FloorTrail");
            child.transform.SetParent(transform, false);
            // Puts the trail on layer 2, which floorMask leaves out.
            child.layer = 2;
            mesh = new Mesh { name = "FloorTrail" };
            mesh.MarkDynamic();
            child.AddComponent<MeshFilter>().sharedMesh = mesh;
            meshRenderer = child.AddComponent<MeshRenderer>();
            meshRenderer.sharedMaterial = material;
            meshRenderer.shadowCastingMode = ShadowCastingMode.Off;
            meshRenderer.receiveShadows = false;
            meshRenderer.lightProbeUsage = LightProbeUsage.Off;
            meshRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
            meshRenderer.enabled = false;
            floorMask = ~(1 << 2);    // everything but Ignore Raycast
            int remote = LayerMask.NameToLayer("RemotePlayer");
            if (remote >= 0) floorMask &= ~(1 << remote);    // never raycast onto other players
        }

        private void LateUpdate()
        {
            var service = WayfindingService.Instance;
            bool shouldShow = service != null && service.HasGoal && !service.Arrived
                && service.Corners.Count >= 2 && service.Player != null;
            // Uses unscaled time, so a full fade takes 0.35 s even while the game is paused or
            // slowed.
            visibility = Mathf.MoveTowards(visibility, shouldShow ? 1f : 0f, Time.unscaledDeltaTime / AppearSeconds);
            if (visibility <= 0f)
            {
                if (meshRenderer != null) meshRenderer.enabled = false;
                return;
            }
            if (service == null || service.Player == null) return;
            // While fading out, shouldShow is false and the last mesh is kept as it is rather than
            // rebuilt.
            if (shouldShow && service.PathVersion != builtVersion)
            {
                Rebuild(service.Corners, service.Player);
                builtVersion = service.PathVersion;
            }
            if (samples.Count < 2) { meshRenderer.enabled = false; return; }
            UpdateFade(service.Player.position);
            meshRenderer.enabled = true;
        }

        private void Rebuild(IReadOnlyList<Vector3> corners, Transform player)
        {
            Round(corners);
            Resample(player);
            BuildMesh();
        }

        /// <summary>
        /// Two passes of corner cutting that keep both endpoints. With corners A,B,C, the first
        /// pass gives A, the point 75% along AB, the point 25% along BC, then C. A two-point route
        /// is left straight.
        /// </summary>
        private void Round(IReadOnlyList<Vector3> corners)
        {
            rounded.Clear();
            for (int i = 0; i < corners.Count; i++) rounded.Add(corners[i]);
            var work = new List<Vector3>(rounded.Count * 2);
            for (int pass = 0; pass < 2 && rounded.Count > 2; pass++)
            {
                work.Clear();
                work.Add(rounded[0]);
                for (int i = 0; i < rounded.Count - 1; i++)
                {
                    var a = rounded[i];
                    var b = rounded[i + 1];
                    if (i > 0) work.Add(Vector3.Lerp(a, b, 0.25f));
                    if (i < rounded.Count - 2) work.Add(Vector3.Lerp(a, b, 0.75f));
                }
                work.Add(rounded[rounded.Count - 1]);
                rounded.Clear();
                rounded.AddRange(work);
            }
        }

        private void Resample(Transform player)
        {
            samples.Clear();
            normals.Clear();
            along.Clear();
            float distance = 0f;
            AddSample(rounded[0], 0f, player);
            for (int i = 1; i < rounded.Count; i++)
            {
                Vector3 a = rounded[i - 1];
                Vector3 b = rounded[i];
                float length = Vector3.Distance(a, b);
                if (length < 1e-4f) continue;
                // Starts each segment where the last one left off, so samples sit at multiples of
                // 0.2 of the total distance. After a 0.5 m segment, the next one begins at d = 0.2
                // − 0.1 = 0.1, which is 0.6 overall.
                for (float d = Step - distance % Step; d < length; d += Step)
                    AddSample(Vector3.Lerp(a, b, d / length), distance + d, player);
                distance += length;
            }
            // The end point is always added, even when it falls very close to the last regular
            // sample.
            AddSample(rounded[rounded.Count - 1], distance, player);
        }

        private void AddSample(Vector3 p, float s, Transform player)
        {
            Vector3 pos = p;
            Vector3 normal = Vector3.up;
            // The probe runs from 0.6 m above the point to 1.0 m below it. The closest hit wins,
            // skipping the player's own colliders and surfaces steeper than 60°. With no hit, the
            // unsnapped point and the up vector are used.
            int count = Physics.RaycastNonAlloc(p + Vector3.up * 0.6f, Vector3.down, hits, 1.6f,
                floorMask, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var h = hits[i];
                if (h.collider == null) continue;
                if (player != null && h.collider.transform.IsChildOf(player)) continue;
                if (h.normal.y < 0.5f) continue;
                if (h.distance >= best) continue;
                best = h.distance;
                pos = h.point;
                normal = h.normal;
            }
            samples.Add(pos + normal * Lift);
            normals.Add(normal);
            along.Add(s);
        }

        private void BuildMesh()
        {
            verts.Clear();
            uvs.Clear();
            tris.Clear();
            colors.Clear();
            for (int i = 0; i < samples.Count; i++)
            {
                // Uses a central difference for the tangent, or a one-sided one at the two ends;
                // the side vector lies across the tangent within the floor plane.
                var prev = samples[Mathf.Max(0, i - 1)];
                var next = samples[Mathf.Min(samples.Count - 1, i + 1)];
                var tangent = next - prev;
                if (tangent.sqrMagnitude < 1e-6f) tangent = Vector3.forward;
                var side = Vector3.Cross(normals[i], tangent.normalized).normalized * HalfWidth;
                verts.Add(samples[i] - side);
                verts.Add(samples[i] + side);
                // U is the distance along the route in metres and V runs 0 to 1 across the ribbon;
                // alpha starts at zero until UpdateFade sets it.
                uvs.Add(new Vector2(along[i], 0f));
                uvs.Add(new Vector2(along[i], 1f));
                colors.Add(Color.clear);
                colors.Add(Color.clear);
                if (i == 0) continue;
                int v = i * 2;
                // Joins the previous left/right pair (v−2, v−1) to the current pair (v, v+1). For
                // i = 1 that gives (0,2,1) and (1,2,3).
                tris.Add(v - 2); tris.Add(v); tris.Add(v - 1);
                tris.Add(v - 1); tris.Add(v); tris.Add(v + 1);
            }
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
        }

        private void UpdateFade(Vector3 playerPos)
        {
            float playerAlong = 0f;
            float bestSq = float.MaxValue;
            // Projects the player onto each segment and keeps the nearest point's interpolated
            // distance along the route.
            for (int i = 1; i < samples.Count; i++)
            {
                var a = samples[i - 1];
                var seg = samples[i] - a;
                float t = seg.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(playerPos - a, seg) / seg.sqrMagnitude) : 0f;
                float sq = (a + seg * t - playerPos).sqrMagnitude;
                if (sq >= bestSq) continue;
                bestSq = sq;
                playerAlong = Mathf.Lerp(along[i - 1], along[i], t);
            }
            float end = along[along.Count - 1];
            for (int i = 0; i < samples.Count; i++)
            {
                float rel = along[i] - playerAlong;
                // The alpha is zero behind the player and ramps up from 1.2 to 2.4 m ahead. It
                // ramps back down from 18 to 28 m, and fades over the last 0.9 m before the end.
                // At 1.8 m ahead that gives smoothstep(0.5) = 0.5.
                float fade = rel <= 0f
                    ? 0f
                    : Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FadeInStart, FadeInEnd, rel))
                      * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(FadeOutStart, FadeOutEnd, rel)))
                      * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((end - along[i]) / EndFade));
                var c = new Color(1f, 1f, 1f, fade * visibility);
                colors[i * 2] = c;
                colors[i * 2 + 1] = c;
            }
            // Geometry is left untouched; only the vertex colours are re-uploaded each frame.
            mesh.SetColors(colors);
        }
    }
}
