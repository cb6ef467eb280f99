// The stand-in engine's physics step (not a Unity API): the registry of colliders and rigidbodies, and what
// happens once per fixed step after FixedUpdate — rigidbody motion with joints, then trigger messages.
// Also the box sweeps CharacterController.Move uses.
//
// Triggers: a pair of colliders (at least one a trigger, on different objects and not on one rigidbody,
// with a Rigidbody or a CharacterController on at least one side) whose world bounds overlap.
// OnTriggerEnter / OnTriggerStay / OnTriggerExit(Collider other) go to every MonoBehaviour (enabled or not,
// as in Unity) on each collider's object and on its rigidbody's object if that is another one. Exit is sent
// when the bounds part, or when either collider is disabled, deactivated or destroyed (to the side still
// there), at the next fixed step.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.StandIn
{
    internal static class PhysicsWorld
    {
        const float Eps = 1e-4f;
        const float SleepThreshold = 0.005f;
        const float SleepDelay = 0.5f;
        const float SleepAcceleration = 0.05f;

        static readonly List<Collider> colliders = new List<Collider>();
        static readonly List<Rigidbody> bodies = new List<Rigidbody>();
        static List<Pair> contacts = new List<Pair>();
        static HashSet<Pair> contactSet = new HashSet<Pair>(new PairComparer());

        internal static void Add(Collider c) => colliders.Add(c);

        internal static void Add(Rigidbody b) => bodies.Add(b);

        internal static void Clear()
        {
            colliders.Clear();
            bodies.Clear();
            contacts.Clear();
            contactSet.Clear();
        }

        static bool Gone(Component c) => c.destroyed || (c.gameObject != null && (c.gameObject.isAsset || c.gameObject.destroyed));

        internal static List<Collider> LiveColliders()
        {
            colliders.RemoveAll(Gone);
            var list = new List<Collider>(colliders.Count);
            foreach (var c in colliders) if (c.IsLive) list.Add(c);
            return list;
        }

        // ---- the fixed step ----

        internal static void Step()
        {
            float dt = Time.fixedDeltaTime;
            if (dt > 0f)
            {
                bodies.RemoveAll(Gone);
                foreach (var body in bodies.ToArray())
                    if (body.IsLive) Simulate(body, dt);
            }
            UpdateTriggers();
        }

        // ---- rigidbodies ----

        internal static Vector3 WorldCenterOfMass(Rigidbody body)
            => body.transform.position + body.transform.rotation * body.centerOfMass;

        static List<Collider> SolidCollidersOf(Rigidbody body)
        {
            var list = new List<Collider>();
            foreach (var c in LiveColliders())
                if (!c.isTrigger && ReferenceEquals(c.attachedRigidbody, body)) list.Add(c);
            return list;
        }

        internal static Vector3 AutomaticCenterOfMass(Rigidbody body)
        {
            if (body.gameObject == null) return Vector3.zero;
            Vector3 sum = Vector3.zero;
            float weight = 0f;
            foreach (var c in SolidCollidersOf(body))
            {
                float v = Mathf.Max(1e-9f, c.WorldVolume());
                sum += c.WorldCenter() * v;
                weight += v;
            }
            if (weight <= 0f) return Vector3.zero;
            Transform t = body.transform;
            return Quaternion.Inverse(t.rotation) * (sum / weight - t.position);
        }

        /// <summary>The body's principal moments and the world rotation of their axes, from its largest solid collider.</summary>
        static void Inertia(Rigidbody body, List<Collider> solids, out Vector3 principal, out Quaternion frame)
        {
            Collider best = null;
            float bestVolume = -1f;
            foreach (var c in solids)
            {
                float v = c.WorldVolume();
                if (v > bestVolume) { best = c; bestVolume = v; }
            }
            float m = body.mass;
            if (best == null)
            {
                principal = Vector3.one * (0.1f * m);
                frame = body.transform.rotation;
            }
            else
            {
                principal = best.PrincipalInertia(m);
                frame = best is CharacterController ? Quaternion.identity : best.transform.rotation;
            }
            principal = Vector3.Max(principal, Vector3.one * 1e-6f);
        }

        struct InertiaTensor
        {
            public Vector3 principal;
            public Quaternion frame;
            public Quaternion inverseFrame;

            public Vector3 Apply(Vector3 w)
            {
                Vector3 l = inverseFrame * w;
                return frame * new Vector3(l.x * principal.x, l.y * principal.y, l.z * principal.z);
            }

            public Vector3 Solve(Vector3 torque)
            {
                Vector3 l = inverseFrame * torque;
                return frame * new Vector3(l.x / principal.x, l.y / principal.y, l.z / principal.z);
            }

            public float About(Vector3 unitAxis) => Vector3.Dot(unitAxis, Apply(unitAxis));
        }

        static void Simulate(Rigidbody body, float dt)
        {
            var joints = body.GetComponents<ConfigurableJoint>();
            foreach (var j in joints) j.Capture();
            if (body.isKinematic || body.sleeping)
            {
                body.ClearAdded();
                return;
            }

            Transform t = body.transform;
            Vector3 pos = t.position;
            Quaternion rot = t.rotation;
            Vector3 comLocal = body.centerOfMass;
            Vector3 com = pos + rot * comLocal;
            float m = body.mass;
            var solids = SolidCollidersOf(body);
            // Unlike Unity, which builds the inertia tensor from all of a body's colliders, only
            // the largest solid collider counts here (see Inertia). Smaller colliders add nothing
            // to how the body turns.
            Inertia(body, solids, out Vector3 principal, out Quaternion frame);
            var inertia = new InertiaTensor { principal = principal, frame = frame, inverseFrame = Quaternion.Inverse(frame) };

            bool constrained = false;
            foreach (var j in joints) constrained |= LinearAxes(j, out _) > 0;
            // A body with any held linear joint axis gets no bounds here. StopAgainstSolids is
            // then skipped and the body passes through every collider, whereas in Unity jointed
            // bodies still collide.
            Bounds? before = constrained ? null : SolidBounds(solids);

            // Gravity, forces and impulses, then damping.
            Vector3 v = body.velocityRaw;
            Vector3 w = body.angularVelocityRaw;
            Vector3 v0 = v, w0 = w;
            Vector3 g = body.useGravity ? Physics.gravity : Vector3.zero;
            v += (body.force / m + body.acceleration + g) * dt + body.impulse / m + body.velocityChange;
            w += inertia.Solve(body.torque * dt + body.angularImpulse) + body.angularAcceleration * dt + body.angularVelocityChange;
            body.ClearAdded();
            v *= Mathf.Max(0f, 1f - body.linearDamping * dt);
            w *= Mathf.Max(0f, 1f - body.angularDamping * dt);

            // Joints: limits and drives on the rotation, then the anchor held in place.
            foreach (var j in joints) w = AngularJoint(j, rot, w, inertia, dt);
            if (w.sqrMagnitude > body.maxAngularVelocity * body.maxAngularVelocity) w = w.normalized * body.maxAngularVelocity;
            foreach (var j in joints) HoldAnchor(j, com, m, inertia, ref v, ref w, Mathf.Max(4, body.solverIterations));

            // Move and turn about the centre of mass.
            com += v * dt;
            float angle = w.magnitude * dt;
            if (angle > 1e-9f) rot = (Quaternion.AngleAxis(angle * Mathf.Rad2Deg, w) * rot).normalized;
            pos = com - rot * comLocal;
            t.SetPositionAndRotation(pos, rot);

            foreach (var j in joints)
            {
                ProjectRotation(j, body);
                ProjectAnchor(j);
            }

            if (before.HasValue) StopAgainstSolids(body, solids, before.Value, ref v);

            body.velocityRaw = v;
            body.angularVelocityRaw = w;

            // Asleep once it has been slow and no longer sped up or slowed down (at rest, not at the end of a swing) for a while.
            float energy = 0.5f * (v.sqrMagnitude + Vector3.Dot(w, inertia.Apply(w)) / m);
            bool steady = (v - v0).magnitude < SleepAcceleration * dt && (w - w0).magnitude < SleepAcceleration * dt;
            if (energy < SleepThreshold && steady)
            {
                body.quietTime += dt;
                if (body.quietTime >= SleepDelay) body.Sleep();
            }
            else body.quietTime = 0f;
        }

        /// <summary>The world box around a body's solid colliders, or null without any.</summary>
        static Bounds? SolidBounds(List<Collider> solids)
        {
            Bounds? box = null;
            foreach (var c in solids)
            {
                Bounds b = c.WorldBounds();
                if (box.HasValue) { var u = box.Value; u.Encapsulate(b); box = u; }
                else box = b;
            }
            return box;
        }

        /// <summary>A free body stops where its box meets a solid collider that is not another moving body.</summary>
        static void StopAgainstSolids(Rigidbody body, List<Collider> solids, Bounds before, ref Vector3 v)
        {
            Bounds? after = SolidBounds(solids);
            if (!after.HasValue) return;
            Vector3 motion = after.Value.center - before.center;
            var obstacles = new List<Bounds>();
            foreach (var c in LiveColliders())
            {
                if (c.isTrigger) continue;
                Rigidbody other = c.attachedRigidbody;
                // Other non-kinematic bodies are left out, and each obstacle is only its
                // axis-aligned world box. Dynamic bodies therefore pass through each other and
                // stop square against boxes with no bounce, friction or spin. Unlike Unity, these
                // stops also send no OnCollisionEnter, OnCollisionStay or OnCollisionExit
                // messages.
                if (ReferenceEquals(other, body) || (other != null && !other.isKinematic)) continue;
                obstacles.Add(c.WorldBounds());
            }
            Bounds box = before;
            Vector3 allowed = Vector3.zero;
            foreach (int axis in new[] { 0, 2, 1 })
            {
                if (motion[axis] == 0f) continue;
                float a = SweepAxis(box, axis, motion[axis], obstacles, float.NegativeInfinity, out bool blocked);
                Vector3 c = box.center;
                c[axis] += a;
                box.center = c;
                allowed[axis] = a;
                if (blocked && v[axis] * motion[axis] > 0f) v[axis] = 0f;
            }
            body.transform.position += allowed - motion;
        }

        // ---- joints ----

        /// <summary>How many of the joint's linear axes hold the anchor (Locked or Limited), and those axes in world space.</summary>
        static int LinearAxes(ConfigurableJoint j, out Vector3[] axes)
        {
            var list = new List<Vector3>(3);
            Quaternion frame = j.ConnectedRotation * j.restRotation;
            // Limited counts the same as Locked: the anchor is held fixed and linearLimit is
            // ignored, whereas Unity lets a Limited axis move within that limit. Linear drives are
            // not applied either.
            if (j.xMotion != ConfigurableJointMotion.Free) list.Add(frame * Vector3.right);
            if (j.yMotion != ConfigurableJointMotion.Free) list.Add(frame * Vector3.up);
            if (j.zMotion != ConfigurableJointMotion.Free) list.Add(frame * Vector3.forward);
            axes = list.ToArray();
            return axes.Length;
        }

        static ConfigurableJointMotion AngularMotion(ConfigurableJoint j, int axis)
            => axis == 0 ? j.angularXMotion : axis == 1 ? j.angularYMotion : j.angularZMotion;

        /// <summary>The allowed range of the rotation about a joint axis, in radians.</summary>
        static void AngularRange(ConfigurableJoint j, int axis, out float lo, out float hi)
        {
            if (AngularMotion(j, axis) == ConfigurableJointMotion.Locked) { lo = hi = 0f; return; }
            if (axis == 0)
            {
                float a = j.lowAngularXLimit.limit, b = j.highAngularXLimit.limit;
                lo = Mathf.Min(a, b) * Mathf.Deg2Rad;
                hi = Mathf.Max(a, b) * Mathf.Deg2Rad;
                return;
            }
            float l = Mathf.Abs((axis == 1 ? j.angularYLimit : j.angularZLimit).limit) * Mathf.Deg2Rad;
            lo = -l;
            hi = l;
        }

        static SoftJointLimitSpring LimitSpring(ConfigurableJoint j, int axis)
        {
            if (AngularMotion(j, axis) == ConfigurableJointMotion.Locked) return default;
            return axis == 0 ? j.angularXLimitSpring : j.angularYZLimitSpring;
        }

        /// <summary>The rotation as a rotation vector (axis times angle in radians), the short way round.</summary>
        static Vector3 RotationVector(Quaternion q)
        {
            q = q.normalized;
            if (q.w < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            Vector3 v = new Vector3(q.x, q.y, q.z);
            float s = v.magnitude;
            if (s < 1e-7f) return v * 2f;
            return v / s * (2f * Mathf.Atan2(s, q.w));
        }

        static Vector3 AngularJoint(ConfigurableJoint j, Quaternion rot, Vector3 w, InertiaTensor inertia, float dt)
        {
            Quaternion rest = j.ConnectedRotation * j.restRotation;
            Quaternion toRest = Quaternion.Inverse(rest);
            Vector3 phi = RotationVector(toRest * rot);
            Vector3 wr = toRest * w;
            Vector3 springTorque = Vector3.zero;
            Vector3 damper = Vector3.zero;
            bool slerp = j.rotationDriveMode == RotationDriveMode.Slerp;
            JointDrive drive = j.slerpDrive;

            for (int i = 0; i < 3; i++)
            {
                if (AngularMotion(j, i) == ConfigurableJointMotion.Free) continue;
                AngularRange(j, i, out float lo, out float hi);
                float excess = phi[i] > hi ? phi[i] - hi : phi[i] < lo ? phi[i] - lo : 0f;
                if (excess == 0f) continue;
                SoftJointLimitSpring spring = LimitSpring(j, i);
                if (spring.spring > 0f)
                {
                    springTorque[i] -= spring.spring * excess;
                    damper[i] += Mathf.Max(0f, spring.damper);
                }
                else if (wr[i] * excess > 0f) wr[i] = 0f;
            }

            // Only the slerp drive acts here, and it pulls toward the rest rotation with no target
            // rotation or target angular velocity. In Unity, the X and YZ drives act in XYAndZ
            // mode, and every drive aims at targetRotation.
            if (slerp)
            {
                Vector3 pull = -drive.positionSpring * phi;
                if (pull.magnitude > drive.maximumForce) pull = pull.normalized * drive.maximumForce;
                springTorque += pull;
                float d = Mathf.Max(0f, drive.positionDamper);
                damper += new Vector3(d, d, d);
            }

            // Dampers implicitly (stable for any setting), about each joint axis.
            for (int i = 0; i < 3; i++)
            {
                if (damper[i] <= 0f) continue;
                Vector3 axisWorld = rest * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
                float about = Mathf.Max(1e-6f, inertia.About(axisWorld));
                wr[i] /= 1f + damper[i] * dt / about;
            }

            w = rest * wr;
            if (springTorque != Vector3.zero) w += inertia.Solve(rest * springTorque) * dt;
            return w;
        }

        /// <summary>Makes the anchor's velocity zero along the held axes with an impulse at the anchor.</summary>
        static void HoldAnchor(ConfigurableJoint j, Vector3 com, float m, InertiaTensor inertia, ref Vector3 v, ref Vector3 w, int iterations)
        {
            int n = LinearAxes(j, out Vector3[] axes);
            if (n == 0) return;
            Vector3 r = j.WorldAnchor - com;
            // The anchor's velocity change per unit impulse applied there.
            Vector3 Response(Vector3 impulse) => impulse / m - Vector3.Cross(r, inertia.Solve(Vector3.Cross(r, impulse)));
            if (n == 3)
            {
                var k = Matrix3.FromColumns(Response(Vector3.right), Response(Vector3.up), Response(Vector3.forward));
                if (k.TryInverse(out Matrix3 inv))
                {
                    Vector3 impulse = inv * -(v + Vector3.Cross(w, r));
                    v += impulse / m;
                    w += inertia.Solve(Vector3.Cross(r, impulse));
                    return;
                }
            }
            for (int it = 0; it < iterations; it++)
                foreach (var a in axes)
                {
                    float k = Vector3.Dot(a, Response(a));
                    if (k < 1e-9f) continue;
                    float lambda = -Vector3.Dot(a, v + Vector3.Cross(w, r)) / k;
                    Vector3 impulse = a * lambda;
                    v += impulse / m;
                    w += inertia.Solve(Vector3.Cross(r, impulse));
                }
        }

        /// <summary>After the move: back inside any hard angular limit, turning about the anchor when it is held.</summary>
        static void ProjectRotation(ConfigurableJoint j, Rigidbody body)
        {
            Transform t = body.transform;
            Quaternion rest = j.ConnectedRotation * j.restRotation;
            Vector3 phi = RotationVector(Quaternion.Inverse(rest) * t.rotation);
            Vector3 pivot = LinearAxes(j, out _) > 0 ? j.WorldConnectedAnchor : WorldCenterOfMass(body);
            for (int i = 0; i < 3; i++)
            {
                if (AngularMotion(j, i) == ConfigurableJointMotion.Free || LimitSpring(j, i).spring > 0f) continue;
                AngularRange(j, i, out float lo, out float hi);
                float excess = phi[i] > hi ? phi[i] - hi : phi[i] < lo ? phi[i] - lo : 0f;
                if (Mathf.Abs(excess) < 1e-6f) continue;
                Vector3 axisWorld = rest * (i == 0 ? Vector3.right : i == 1 ? Vector3.up : Vector3.forward);
                Quaternion back = Quaternion.AngleAxis(-excess * Mathf.Rad2Deg, axisWorld);
                t.SetPositionAndRotation(pivot + back * (t.position - pivot), (back * t.rotation).normalized);
            }
        }

        /// <summary>After the move: the anchor put back on the connected anchor along the held axes.</summary>
        static void ProjectAnchor(ConfigurableJoint j)
        {
            int n = LinearAxes(j, out Vector3[] axes);
            if (n == 0) return;
            Vector3 error = j.WorldConnectedAnchor - j.WorldAnchor;
            Vector3 shift = Vector3.zero;
            if (n == 3) shift = error;
            else foreach (var a in axes) shift += a * Vector3.Dot(error, a);
            j.transform.position += shift;
        }

        // ---- character controller sweeps ----

        /// <summary>The world bounds of the solid colliders a character controller can run into (not its own or its children's).</summary>
        internal static List<Bounds> SolidBoundsAround(CharacterController cc)
        {
            var list = new List<Bounds>();
            Transform self = cc.transform;
            foreach (var c in LiveColliders())
            {
                // Obstacles are the colliders' axis-aligned world boxes, so the controller moves
                // as a box against boxes, unlike Unity's capsule swept against the real collider
                // shapes.
                if (c.isTrigger || ReferenceEquals(c, cc) || c.transform.IsChildOf(self)) continue;
                list.Add(c.WorldBounds());
            }
            return list;
        }

        static bool Overlap(float aMin, float aMax, float bMin, float bMax) => aMin < bMax - Eps && aMax > bMin + Eps;

        /// <summary>How far <paramref name="box"/> can move along one axis before it meets an obstacle. Obstacles it
        /// already overlaps are let go (it can move out of them), and across, those whose top is at or below
        /// <paramref name="stepTop"/> (ledges to step onto).</summary>
        internal static float SweepAxis(Bounds box, int axis, float delta, List<Bounds> obstacles, float stepTop, out bool blocked)
        {
            blocked = false;
            float allowed = delta;
            Vector3 lo = box.min, hi = box.max;
            foreach (var o in obstacles)
            {
                Vector3 olo = o.min, ohi = o.max;
                bool across = true;
                for (int k = 0; k < 3 && across; k++)
                    if (k != axis && !Overlap(lo[k], hi[k], olo[k], ohi[k])) across = false;
                if (!across || Overlap(lo[axis], hi[axis], olo[axis], ohi[axis])) continue;
                if (axis != 1 && ohi.y <= stepTop + Eps) continue;
                if (delta > 0f && olo[axis] >= hi[axis] - Eps)
                {
                    float gap = Mathf.Max(0f, olo[axis] - hi[axis]);
                    if (gap < allowed) { allowed = gap; blocked = true; }
                }
                else if (delta < 0f && ohi[axis] <= lo[axis] + Eps)
                {
                    float gap = Mathf.Min(0f, ohi[axis] - lo[axis]);
                    if (gap > allowed) { allowed = gap; blocked = true; }
                }
            }
            return allowed;
        }

        /// <summary>How far up the box must go to stand on the obstacles its bottom has sunk into, if no more than <paramref name="step"/>.</summary>
        internal static float StepUpHeight(Bounds box, List<Bounds> obstacles, float step)
        {
            float lift = 0f;
            Vector3 lo = box.min, hi = box.max;
            foreach (var o in obstacles)
            {
                Vector3 olo = o.min, ohi = o.max;
                if (!Overlap(lo.x, hi.x, olo.x, ohi.x) || !Overlap(lo.y, hi.y, olo.y, ohi.y) || !Overlap(lo.z, hi.z, olo.z, ohi.z)) continue;
                float rise = ohi.y - lo.y;
                if (rise > 0f && rise <= step + Eps && rise > lift) lift = rise;
            }
            return lift;
        }

        // ---- triggers ----

        struct Pair
        {
            public Collider a;
            public Collider b;

            public Pair(Collider x, Collider y)
            {
                if (x.GetInstanceID() <= y.GetInstanceID()) { a = x; b = y; }
                else { a = y; b = x; }
            }
        }

        sealed class PairComparer : IEqualityComparer<Pair>
        {
            public bool Equals(Pair x, Pair y) => ReferenceEquals(x.a, y.a) && ReferenceEquals(x.b, y.b);

            public int GetHashCode(Pair p) => HashCode.Combine(RuntimeHelpers.GetHashCode(p.a), RuntimeHelpers.GetHashCode(p.b));
        }

        static void UpdateTriggers()
        {
            var live = LiveColliders();
            int n = live.Count;
            var boxes = new Bounds[n];
            var owners = new Rigidbody[n];
            for (int i = 0; i < n; i++)
            {
                boxes[i] = live[i].WorldBounds();
                owners[i] = live[i].attachedRigidbody;
            }

            var now = new List<Pair>();
            var nowSet = new HashSet<Pair>(new PairComparer());
            for (int i = 0; i < n; i++)
            for (int k = i + 1; k < n; k++)
            {
                Collider a = live[i], b = live[k];
                if (!a.isTrigger && !b.isTrigger) continue;
                if (ReferenceEquals(a.gameObject, b.gameObject)) continue;
                if (owners[i] != null && ReferenceEquals(owners[i], owners[k])) continue;
                bool aMoves = owners[i] != null || a is CharacterController;
                bool bMoves = owners[k] != null || b is CharacterController;
                if (!aMoves && !bMoves) continue;
                // Overlap is tested on axis-aligned world bounds, so rotated or round colliders
                // can trigger where Unity, which tests the actual shapes, would not.
                if (!boxes[i].Intersects(boxes[k])) continue;
                var pair = new Pair(a, b);
                if (nowSet.Add(pair)) now.Add(pair);
            }

            var before = contacts;
            var beforeSet = contactSet;
            contacts = now;
            contactSet = nowSet;

            foreach (var p in before) if (!nowSet.Contains(p)) Send(p, "OnTriggerExit");
            foreach (var p in now) if (!beforeSet.Contains(p)) Send(p, "OnTriggerEnter");
            // Stay goes to every pair still overlapping, including pairs whose rigidbody is
            // asleep, whereas Unity sends no stay events for sleeping rigidbodies.
            foreach (var p in now) if (beforeSet.Contains(p)) Send(p, "OnTriggerStay");
        }

        static void Send(Pair p, string message)
        {
            Deliver(p.a, p.b, message);
            Deliver(p.b, p.a, message);
        }

        static void Deliver(Collider self, Collider other, string message)
        {
            if (self.destroyed) return;
            GameObject go = self.gameObject;
            if (go == null || go.destroyed || !go.activeInHierarchy) return;
            DeliverTo(go, other, message);
            Rigidbody body = self.attachedRigidbody;
            if (body != null && !ReferenceEquals(body.gameObject, go) && body.gameObject.activeInHierarchy) DeliverTo(body.gameObject, other, message);
        }

        static void DeliverTo(GameObject go, Collider other, string message)
        {
            foreach (var mb in go.GetComponents<MonoBehaviour>())
                if (!mb.destroyed && mb.awoken) Engine.Invoke(mb, message, other);
        }
    }

    /// <summary>A 3×3 matrix, for the joint solve.</summary>
    internal struct Matrix3
    {
        float m00, m01, m02, m10, m11, m12, m20, m21, m22;

        internal static Matrix3 FromColumns(Vector3 c0, Vector3 c1, Vector3 c2) => new Matrix3
        {
            m00 = c0.x, m10 = c0.y, m20 = c0.z,
            m01 = c1.x, m11 = c1.y, m21 = c1.z,
            m02 = c2.x, m12 = c2.y, m22 = c2.z,
        };

        public static Vector3 operator *(Matrix3 m, Vector3 v) => new Vector3(
            m.m00 * v.x + m.m01 * v.y + m.m02 * v.z,
            m.m10 * v.x + m.m11 * v.y + m.m12 * v.z,
            m.m20 * v.x + m.m21 * v.y + m.m22 * v.z);

        internal bool TryInverse(out Matrix3 inv)
        {
            float c00 = m11 * m22 - m12 * m21;
            float c01 = m12 * m20 - m10 * m22;
            float c02 = m10 * m21 - m11 * m20;
            float det = m00 * c00 + m01 * c01 + m02 * c02;
            inv = default;
            if (Mathf.Abs(det) < 1e-20f) return false;
            float s = 1f / det;
            inv.m00 = c00 * s;
            inv.m01 = (m02 * m21 - m01 * m22) * s;
            inv.m02 = (m01 * m12 - m02 * m11) * s;
            inv.m10 = c01 * s;
            inv.m11 = (m00 * m22 - m02 * m20) * s;
            inv.m12 = (m02 * m10 - m00 * m12) * s;
            inv.m20 = c02 * s;
            inv.m21 = (m01 * m20 - m00 * m21) * s;
            inv.m22 = (m00 * m11 - m01 * m10) * s;
            return true;
        }
    }
}
