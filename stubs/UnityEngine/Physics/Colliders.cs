// Stand-in for UnityEngine.Collider, BoxCollider, SphereCollider and CapsuleCollider, and for Unity 6's
// PhysicsMaterial and PhysicsMaterialCombine. A collider's shape follows its transform (position, rotation,
// lossyScale) as in Unity: a box scales on each axis; a sphere's radius by the largest scale; a capsule's
// height by the scale along its axis and its radius by the larger of the other two. `bounds` is the
// world-space box around the shape, empty while the collider is disabled or its object inactive.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public abstract class Collider : Component
    {
        bool enabledValue = true;
        bool isTriggerValue;
        PhysicsMaterial sharedMaterialValue;

        protected Collider()
        {
            Physics.Register(this);
        }

        public bool enabled { get => enabledValue; set => enabledValue = value; }

        public bool isTrigger { get => isTriggerValue; set => isTriggerValue = value; }

        public PhysicsMaterial sharedMaterial { get => sharedMaterialValue; set => sharedMaterialValue = value; }

        /// <summary>The Rigidbody on this object or the nearest parent that has one.</summary>
        public Rigidbody attachedRigidbody
        {
            get
            {
                for (Transform t = transform; t != null; t = t.parent)
                {
                    var body = t.gameObject.GetComponent<Rigidbody>();
                    if (body != null) return body;
                }
                return null;
            }
        }

        public Bounds bounds
        {
            get
            {
                if (destroyed || gameObject == null || !enabledValue || !gameObject.activeInHierarchy) return new Bounds(Vector3.zero, Vector3.zero);
                return WorldBounds();
            }
        }

        /// <summary>Takes part in the simulation and in queries: enabled, on an active object in a scene.</summary>
        internal bool IsLive => !destroyed && gameObject != null && !gameObject.isAsset && enabledValue && gameObject.activeInHierarchy;

        internal abstract Bounds WorldBounds();

        /// <summary>A ray from <paramref name="origin"/> along the unit <paramref name="direction"/> against the shape grown
        /// by <paramref name="inflate"/>: the distance to the surface and the outward normal there, or that the ray starts inside.</summary>
        internal abstract bool CastShape(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal, out bool startsInside);

        /// <summary>The shape's centre in world space.</summary>
        internal abstract Vector3 WorldCenter();

        /// <summary>The shape's volume in world units, for mass properties.</summary>
        internal abstract float WorldVolume();

        /// <summary>The principal moments of inertia of the shape with the given mass, about its own local axes.</summary>
        internal abstract Vector3 PrincipalInertia(float mass);

        internal Vector3 Scale => transform.lossyScale;
    }

    public class BoxCollider : Collider
    {
        Vector3 centerValue;
        Vector3 sizeValue = Vector3.one;

        public BoxCollider() { }

        public Vector3 center { get => centerValue; set => centerValue = value; }

        public Vector3 size { get => sizeValue; set => sizeValue = value; }

        internal override Bounds WorldBounds() => new Bounds(centerValue, sizeValue).Transformed(transform.localToWorldMatrix);

        internal override Vector3 WorldCenter() => transform.TransformPoint(centerValue);

        Vector3 WorldSize() => new Vector3(Mathf.Abs(sizeValue.x * Scale.x), Mathf.Abs(sizeValue.y * Scale.y), Mathf.Abs(sizeValue.z * Scale.z));

        internal override float WorldVolume()
        {
            Vector3 s = WorldSize();
            return s.x * s.y * s.z;
        }

        internal override Vector3 PrincipalInertia(float mass)
        {
            Vector3 s = WorldSize();
            float k = mass / 12f;
            return new Vector3(k * (s.y * s.y + s.z * s.z), k * (s.x * s.x + s.z * s.z), k * (s.x * s.x + s.y * s.y));
        }

        internal override bool CastShape(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal, out bool startsInside)
        {
            distance = 0f;
            normal = Vector3.zero;
            startsInside = false;
            Matrix4x4 toWorld = transform.localToWorldMatrix;
            Matrix4x4 toLocal = toWorld.inverse;
            Vector3 o = toLocal.MultiplyPoint3x4(origin) - centerValue;
            Vector3 d = toLocal.MultiplyVector(direction);
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int nearAxis = -1;
            float nearSign = 0f;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                float axisScale = new Vector3(toWorld[0, i], toWorld[1, i], toWorld[2, i]).magnitude;
                if (axisScale < 1e-9f) return false;
                // A sphere cast grows each half-extent by the radius, turned into local units
                // along that axis, so the grown box keeps square edges and corners; Unity sweeps
                // the sphere against the box exactly, with rounded edges and corners, so near an
                // edge or corner this can report a hit that Unity misses.
                float h = Mathf.Abs(sizeValue[i]) * 0.5f + inflate / axisScale;
                if (o[i] <= -h || o[i] >= h) inside = false;
                if (Mathf.Abs(d[i]) < 1e-12f)
                {
                    if (o[i] < -h || o[i] > h) return false;
                    continue;
                }
                float t1 = (-h - o[i]) / d[i];
                float t2 = (h - o[i]) / d[i];
                float near = Mathf.Min(t1, t2), far = Mathf.Max(t1, t2);
                if (near > tNear)
                {
                    tNear = near;
                    nearAxis = i;
                    nearSign = d[i] > 0f ? -1f : 1f;
                }
                if (far < tFar) tFar = far;
                if (tNear > tFar) return false;
            }
            if (inside)
            {
                startsInside = true;
                return true;
            }
            if (tFar < 0f || nearAxis < 0 || tNear < 0f) return false;
            distance = tNear;
            // The face's outward normal in world space: the gradient of the local coordinate across that face.
            normal = new Vector3(toLocal[nearAxis, 0], toLocal[nearAxis, 1], toLocal[nearAxis, 2]).normalized * nearSign;
            return true;
        }
    }

    public class SphereCollider : Collider
    {
        float radiusValue = 0.5f;

        public SphereCollider() { }

        public float radius { get => radiusValue; set => radiusValue = value; }

        float WorldRadius()
        {
            Vector3 s = Scale;
            return Mathf.Abs(radiusValue) * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }

        internal override Bounds WorldBounds()
        {
            float r = WorldRadius();
            return new Bounds(WorldCenter(), new Vector3(r, r, r) * 2f);
        }

        /// <summary>
        /// The sphere's centre is always the transform's position, because this stub has no center
        /// property; Unity's SphereCollider has one, and it offsets the sphere in local space.
        /// </summary>
        internal override Vector3 WorldCenter() => transform.TransformPoint(Vector3.zero);

        internal override float WorldVolume()
        {
            float r = WorldRadius();
            return 4f / 3f * Mathf.PI * r * r * r;
        }

        internal override Vector3 PrincipalInertia(float mass)
        {
            float r = WorldRadius();
            float i = 0.4f * mass * r * r;
            return new Vector3(i, i, i);
        }

        internal override bool CastShape(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal, out bool startsInside)
            => ShapeMath.CastSphere(origin, direction, WorldCenter(), WorldRadius() + inflate, out distance, out normal, out startsInside);
    }

    public class CapsuleCollider : Collider
    {
        Vector3 centerValue;
        float radiusValue = 0.5f;
        float heightValue = 2f;
        int directionValue = 1;

        public CapsuleCollider() { }

        public Vector3 center { get => centerValue; set => centerValue = value; }

        public float radius { get => radiusValue; set => radiusValue = value; }

        public float height { get => heightValue; set => heightValue = value; }

        /// <summary>The capsule's axis in local space: 0 = X, 1 = Y, 2 = Z.</summary>
        public int direction { get => directionValue; set => directionValue = value; }

        void WorldShape(out Vector3 a, out Vector3 b, out float r, out float h)
        {
            int axis = Mathf.Clamp(directionValue, 0, 2);
            Vector3 s = Scale;
            float sa = Mathf.Abs(s[axis]);
            float so = Mathf.Max(Mathf.Abs(s[(axis + 1) % 3]), Mathf.Abs(s[(axis + 2) % 3]));
            r = Mathf.Abs(radiusValue) * so;
            h = Mathf.Max(Mathf.Abs(heightValue) * sa, 2f * r);
            Vector3 local = Vector3.zero;
            local[axis] = 1f;
            Vector3 axisWorld = (transform.rotation * local).normalized;
            Vector3 c = WorldCenter();
            float half = h * 0.5f - r;
            a = c - axisWorld * half;
            b = c + axisWorld * half;
        }

        internal override Bounds WorldBounds()
        {
            WorldShape(out Vector3 a, out Vector3 b, out float r, out _);
            return ShapeMath.SegmentBounds(a, b, r);
        }

        internal override Vector3 WorldCenter() => transform.TransformPoint(centerValue);

        internal override float WorldVolume()
        {
            WorldShape(out _, out _, out float r, out float h);
            return ShapeMath.CapsuleVolume(r, h);
        }

        internal override Vector3 PrincipalInertia(float mass)
        {
            WorldShape(out _, out _, out float r, out float h);
            Vector3 inertia = ShapeMath.CapsuleInertia(mass, r, h);
            // ShapeMath gives the axis as Y; move it to this capsule's axis.
            int axis = Mathf.Clamp(directionValue, 0, 2);
            Vector3 result = new Vector3(inertia.x, inertia.x, inertia.x);
            result[axis] = inertia.y;
            return result;
        }

        internal override bool CastShape(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal, out bool startsInside)
        {
            WorldShape(out Vector3 a, out Vector3 b, out float r, out _);
            return ShapeMath.CastCapsule(origin, direction, a, b, r + inflate, out distance, out normal, out startsInside);
        }
    }

    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    /// <summary>Surface friction and bounce. Kept as set; the stand-in's simple contacts do not use them.</summary>
    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }

        public PhysicsMaterial(string name)
        {
            this.name = name;
        }

        public float dynamicFriction { get; set; } = 0.6f;

        public float staticFriction { get; set; } = 0.6f;

        public float bounciness { get; set; }

        public PhysicsMaterialCombine frictionCombine { get; set; } = PhysicsMaterialCombine.Average;

        public PhysicsMaterialCombine bounceCombine { get; set; } = PhysicsMaterialCombine.Average;
    }

    /// <summary>Ray tests and mass properties of spheres and capsules, shared by the colliders.</summary>
    internal static class ShapeMath
    {
        internal static Bounds SegmentBounds(Vector3 a, Vector3 b, float r)
        {
            var box = new Bounds(a, Vector3.zero);
            box.Encapsulate(b);
            box.extents += new Vector3(r, r, r);
            return box;
        }

        internal static float CapsuleVolume(float r, float h) => Mathf.PI * r * r * Mathf.Max(0f, h - 2f * r) + 4f / 3f * Mathf.PI * r * r * r;

        /// <summary>A capsule's moments as a solid cylinder of the full height: (across the axis, along the axis, across).</summary>
        internal static Vector3 CapsuleInertia(float mass, float r, float h)
        {
            float across = mass * (3f * r * r + h * h) / 12f;
            float along = 0.5f * mass * r * r;
            return new Vector3(across, along, across);
        }

        internal static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            float len2 = Vector3.Dot(ab, ab);
            if (len2 < 1e-12f) return a;
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        internal static bool CastSphere(Vector3 origin, Vector3 direction, Vector3 center, float r, out float distance, out Vector3 normal, out bool startsInside)
        {
            distance = 0f;
            normal = Vector3.zero;
            startsInside = false;
            Vector3 oc = origin - center;
            float c = Vector3.Dot(oc, oc) - r * r;
            if (c < 0f)
            {
                startsInside = true;
                return true;
            }
            if (!RaySphere(origin, direction, center, r, out float t)) return false;
            distance = t;
            normal = r > 0f ? (origin + direction * t - center) / r : -direction;
            return true;
        }

        static bool RaySphere(Vector3 origin, Vector3 direction, Vector3 center, float r, out float t)
        {
            t = 0f;
            Vector3 oc = origin - center;
            float b = Vector3.Dot(oc, direction);
            float c = Vector3.Dot(oc, oc) - r * r;
            float disc = b * b - c;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }

        internal static bool CastCapsule(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, float r, out float distance, out Vector3 normal, out bool startsInside)
        {
            distance = 0f;
            normal = Vector3.zero;
            startsInside = false;
            if ((origin - ClosestOnSegment(origin, a, b)).sqrMagnitude < r * r)
            {
                startsInside = true;
                return true;
            }
            float best = float.PositiveInfinity;
            Vector3 ba = b - a;
            float baba = Vector3.Dot(ba, ba);
            if (baba > 1e-12f)
            {
                // The side of the cylinder between the two end spheres.
                Vector3 oa = origin - a;
                float bard = Vector3.Dot(ba, direction);
                float baoa = Vector3.Dot(ba, oa);
                float rdoa = Vector3.Dot(direction, oa);
                float oaoa = Vector3.Dot(oa, oa);
                float qa = baba - bard * bard;
                float qb = baba * rdoa - baoa * bard;
                float qc = baba * oaoa - baoa * baoa - r * r * baba;
                if (qa > 1e-12f)
                {
                    float h = qb * qb - qa * qc;
                    if (h >= 0f)
                    {
                        float t = (-qb - Mathf.Sqrt(h)) / qa;
                        float y = baoa + t * bard;
                        if (t >= 0f && y > 0f && y < baba) best = t;
                    }
                }
            }
            if (RaySphere(origin, direction, a, r, out float ta) && ta < best) best = ta;
            if (RaySphere(origin, direction, b, r, out float tb) && tb < best) best = tb;
            if (float.IsPositiveInfinity(best)) return false;
            distance = best;
            Vector3 p = origin + direction * best;
            Vector3 n = p - ClosestOnSegment(p, a, b);
            normal = n.sqrMagnitude > 1e-12f ? n.normalized : -direction;
            return true;
        }
    }
}
