// Stand-in for UnityEngine.Physics (gravity, the layer-mask constants, Raycast, RaycastNonAlloc, SphereCast,
// SphereCastNonAlloc, Linecast, SyncTransforms), UnityEngine.Ray, UnityEngine.RaycastHit and
// UnityEngine.QueryTriggerInteraction. Queries test the colliders' own shapes: boxes (oriented, scaled),
// spheres and capsules exactly, a sphere cast as a ray against the shape grown by the sphere's radius
// (boxes grow square-cornered). As in Unity, a ray that starts inside a collider does not hit it, and
// the "All"/"NonAlloc" sphere casts report colliders the sphere starts in at distance 0.
// The simulation itself (rigidbodies, joints, trigger messages) runs in PhysicsWorld, once per fixed step.
using System;
using System.Collections.Generic;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct Ray : IFormattable
    {
        Vector3 originValue;
        Vector3 directionValue;

        public Ray(Vector3 origin, Vector3 direction)
        {
            originValue = origin;
            directionValue = direction.normalized;
        }

        public Vector3 origin { get => originValue; set => originValue = value; }

        public Vector3 direction { get => directionValue; set => directionValue = value.normalized; }

        public override string ToString() => ToString(null, null);

        public string ToString(string format, IFormatProvider formatProvider)
            => "Origin: " + originValue.ToString(format, formatProvider) + ", Dir: " + directionValue.ToString(format, formatProvider);
    }

    public struct RaycastHit
    {
        Vector3 pointValue;
        Vector3 normalValue;
        float distanceValue;
        Collider colliderValue;

        internal RaycastHit(Collider collider, Vector3 point, Vector3 normal, float distance)
        {
            colliderValue = collider;
            pointValue = point;
            normalValue = normal;
            distanceValue = distance;
        }

        public Collider collider => colliderValue;

        public Vector3 point { get => pointValue; set => pointValue = value; }

        public Vector3 normal { get => normalValue; set => normalValue = value; }

        public float distance { get => distanceValue; set => distanceValue = value; }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;

        static Physics()
        {
            Engine.FixedStepped += PhysicsWorld.Step;
        }

        public static Vector3 gravity { get; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>A no-op here: queries and the simulation always read the transforms as they are.</summary>
        public static void SyncTransforms() { }

        // ---- raycasts ----

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        /// <summary>Fills <paramref name="results"/> nearest first; returns how many it holds.</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, false), results);

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 d = end - start;
            return Raycast(start, d, out hitInfo, d.magnitude, layerMask, queryTriggerInteraction);
        }

        // ---- sphere casts ----

        /// <summary>Sweeps a sphere; colliders the sphere starts in are not reported.</summary>
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, false), out hitInfo);

        /// <summary>Fills <paramref name="results"/> nearest first. A collider the sphere starts in is reported at
        /// distance 0, with point zero and the normal opposite the sweep, as Unity does.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, direction, Mathf.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, true), results);

        // ---- the stand-in's own entry points ----

        internal static void Register(Collider collider) => PhysicsWorld.Add(collider);

        internal static void Register(Rigidbody body) => PhysicsWorld.Add(body);

        /// <summary>Back to a fresh process: no contacts, no registered colliders or bodies.</summary>
        internal static void ResetState() => PhysicsWorld.Clear();

        static bool First(List<RaycastHit> hits, out RaycastHit hitInfo)
        {
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Fill(List<RaycastHit> hits, RaycastHit[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(hits.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        /// <summary>Every collider a ray (or a sphere of <paramref name="radius"/>) meets within maxDistance, nearest first.</summary>
        internal static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
            QueryTriggerInteraction query, bool reportInitialOverlaps)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f || float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            Vector3 dir = direction.normalized;
            bool hitTriggers = query != QueryTriggerInteraction.Ignore;
            foreach (var c in PhysicsWorld.LiveColliders())
            {
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && !hitTriggers) continue;
                if (!c.CastShape(origin, dir, radius, out float distance, out Vector3 normal, out bool startsInside)) continue;
                if (startsInside)
                {
                    if (reportInitialOverlaps) hits.Add(new RaycastHit(c, Vector3.zero, -dir, 0f));
                    continue;
                }
                if (distance > maxDistance) continue;
                hits.Add(new RaycastHit(c, origin + dir * distance - normal * radius, normal, distance));
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }
    }
}
