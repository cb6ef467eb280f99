// Stand-in for UnityEngine.CharacterController and UnityEngine.CollisionFlags: an upright capsule moved by
// Move(motion), which slides along the solid (non-trigger) colliders in its way, steps onto ledges no higher
// than stepOffset, keeps skinWidth of clearance, and reports what stopped it (Below sets isGrounded).
// The sweep is box against box (the capsule's and each obstacle's world bounds), an axis at a time:
// across first, then up or down. Disabled, the controller neither moves nor collides, and the transform can
// be set directly. It is a Collider: trigger volumes see it, and raycasts hit it.
using System;
using UnityEngine.StandIn;

namespace UnityEngine
{
    [Flags]
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class CharacterController : Collider
    {
        Vector3 centerValue;
        float radiusValue = 0.5f;
        float heightValue = 2f;
        float skinWidthValue = 0.08f;
        float stepOffsetValue = 0.3f;
        float slopeLimitValue = 45f;
        float minMoveDistanceValue = 0.001f;
        bool grounded;

        public CharacterController() { }

        public Vector3 center { get => centerValue; set => centerValue = value; }

        public float radius { get => radiusValue; set => radiusValue = value; }

        public float height { get => heightValue; set => heightValue = value; }

        public float skinWidth { get => skinWidthValue; set => skinWidthValue = value; }

        public float stepOffset { get => stepOffsetValue; set => stepOffsetValue = value; }

        /// <summary>Kept as set: every surface here is a flat-topped box, so no slope is too steep.</summary>
        public float slopeLimit { get => slopeLimitValue; set => slopeLimitValue = value; }

        public float minMoveDistance { get => minMoveDistanceValue; set => minMoveDistanceValue = value; }

        /// <summary>Whether something stopped the last Move from below.</summary>
        public bool isGrounded => grounded;

        /// <summary>Moves by <paramref name="motion"/>, sliding along what it meets; returns which sides met something.</summary>
        public CollisionFlags Move(Vector3 motion)
        {
            // Disabled, this returns None without moving and without a word; Unity logs an error
            // when Move is called on an inactive controller.
            if (!IsLive) return CollisionFlags.None;
            if (motion.magnitude < minMoveDistanceValue) return CollisionFlags.None;

            var obstacles = PhysicsWorld.SolidBoundsAround(this);
            Bounds box = SkinBounds();
            Vector3 moved = Vector3.zero;
            CollisionFlags flags = CollisionFlags.None;
            bool mayStep = motion.y <= 0f || grounded;
            float step = Mathf.Max(0f, stepOffsetValue);

            foreach (int axis in new[] { 0, 2 })
            {
                float d = motion[axis];
                if (d == 0f) continue;
                float allowed = PhysicsWorld.SweepAxis(box, axis, d, obstacles, mayStep ? box.min.y + step : float.NegativeInfinity, out bool blocked);
                Vector3 c = box.center;
                c[axis] += allowed;
                box.center = c;
                moved[axis] += allowed;
                if (blocked) flags |= CollisionFlags.Sides;
            }

            if (mayStep)
            {
                // Onto a ledge within stepOffset that the move across went into (or that the feet sank into).
                float lift = PhysicsWorld.StepUpHeight(box, obstacles, step);
                if (lift > 0f)
                {
                    float up = PhysicsWorld.SweepAxis(box, 1, lift, obstacles, float.NegativeInfinity, out _);
                    box.center += new Vector3(0f, up, 0f);
                    moved.y += up;
                }
            }

            if (motion.y != 0f)
            {
                float allowed = PhysicsWorld.SweepAxis(box, 1, motion.y, obstacles, float.NegativeInfinity, out bool blocked);
                box.center += new Vector3(0f, allowed, 0f);
                moved.y += allowed;
                if (blocked) flags |= motion.y < 0f ? CollisionFlags.Below : CollisionFlags.Above;
            }

            transform.position += moved;
            grounded = (flags & CollisionFlags.Below) != 0;
            return flags;
        }

        void WorldShape(out Vector3 a, out Vector3 b, out float r, out float h)
        {
            Vector3 s = Scale;
            r = Mathf.Abs(radiusValue) * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z));
            h = Mathf.Max(Mathf.Abs(heightValue * s.y), 2f * r);
            Vector3 c = WorldCenter();
            float half = h * 0.5f - r;
            a = c - Vector3.up * half;
            b = c + Vector3.up * half;
        }

        /// <summary>The box the controller collides with: its bounds grown by skinWidth.</summary>
        internal Bounds SkinBounds()
        {
            Bounds box = WorldBounds();
            box.Expand(2f * Mathf.Max(0f, skinWidthValue));
            return box;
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
            return ShapeMath.CapsuleInertia(mass, r, h);
        }

        internal override bool CastShape(Vector3 origin, Vector3 direction, float inflate, out float distance, out Vector3 normal, out bool startsInside)
        {
            WorldShape(out Vector3 a, out Vector3 b, out float r, out _);
            return ShapeMath.CastCapsule(origin, direction, a, b, r + inflate, out distance, out normal, out startsInside);
        }
    }
}
