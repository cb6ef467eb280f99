/*
 * Simulates the striking pad as a damped pendulum with its own integration instead of physics
 * bodies, and turns the transform to match. A strike through ApplyPunch or Launch sets an upward
 * angular speed. Each Update then runs two half-steps of gravity and damping, holds lift between
 * the rest stop and the back stop with partial bounces, and writes the rotation. Init runs once,
 * from Awake or from the first strike, so a strike that arrives before Awake still has the base
 * pose and swing sign. PeakLiftSinceHit resets to the current lift on each strike and climbs each
 * frame.
 */
using System;
using UnityEngine;

namespace Eltedor.Training.PunchMachine
{
    /// <summary>
    /// The striking pad as a pendulum: striking lifts it toward the marquee.
    /// A simple integration in two substeps per frame, not a rigidbody.
    /// </summary>
    public sealed class PunchMachinePad : MonoBehaviour, IPunchTarget
    {
        [Tooltip("Elevation of the pivot-to-ball line at rest, degrees: -90"
                + " is plumb.")]
        [SerializeField] private float restElevation = -90f;
        [Tooltip("Back stop, degrees of swing: the ball is well up inside the"
                + " housing here.")]
        [SerializeField] private float maxLift = 105f;
        [Tooltip("g / rod length, as degrees per second squared"
                + " (9.81 / 0.63 m).")]
        [SerializeField] private float gravity = 890f;
        [SerializeField] private float damping = 0.35f;
        [Tooltip("Degrees per second of lift per unit of punch impulse. A"
                + " rear hook (~10) lifts the ball most of the way to the"
                + " marquee.")]
        [SerializeField] private float kickPerImpulse = 38f;
        [SerializeField] private float maxKick = 470f;
        [Range(0f, 1f)]
        [SerializeField] private float stopRestitution = 0.28f;
        [Range(0f, 1f)]
        [SerializeField] private float topRestitution = 0.2f;
        [SerializeField] private AudioSource impactSource;
        [SerializeField] private AudioClip stopClip;
        [Tooltip("The glove on the leather.")]
        [SerializeField] private AudioClip hitClip;

        public event Action<Vector3, Vector3, float> Punched;
        private Quaternion baseRotation;
        private float upSign = -1f;
        private float lift;
        private float velocity;
        private bool initialised;

        public Vector3 BallCentre
        {
            get
            {
                var col = GetComponent<CapsuleCollider>();
                // Without a capsule collider this falls back to a point 0.63 below the pivot in
                // local space.
                return transform.TransformPoint(col != null ? col.center : new Vector3(0f, -0.63f, 0f));
            }
        }
        public float BallRadius { get { return 0.2f; } }

        public float Lift { get { return lift; } }
        /// <summary>Highest lift since the last strike.</summary>
        public float PeakLiftSinceHit { get; private set; }
        public bool AtRest
        {
            get { return lift < 3f && Mathf.Abs(velocity) < 30f; }
        }

        private void Awake()
        {
            Init();
        }

        private void Init()
        {
            if (initialised) return;
            initialised = true;
            // Captured once; Apply rotates relative to this authored pose, so lift 0 is the pose
            // the pad was placed in.
            baseRotation = transform.localRotation;
            // Derived, not assumed: which sign of local angle swings the
            // ball toward -z on this model.
            var col = GetComponent<CapsuleCollider>();
            Vector3 ball = col != null ? col.center : new Vector3(0f, -0.63f, 0f);
            // Turning the ball 5 degrees about local x shows which way it moves: if its z drops, a
            // positive angle lifts it and upSign is +1.
            Vector3 up = Quaternion.AngleAxis(5f, Vector3.right) * ball;
            upSign = up.z < ball.z ? 1f : -1f;
            Apply();
        }

        /// <summary>
        /// The hit is a velocity impulse.
        /// </summary>
        public bool ApplyPunch(Vector3 worldPoint, Vector3 worldDirection, float impulse)
        {
            Init();
            // A hit on a pad already well up only adds a part of its kick.
            float bite = lift < 15f ? 1f : 0.3f;
            velocity = Mathf.Max(velocity, 0f)
                     + Mathf.Min(maxKick, impulse * kickPerImpulse) * bite;
            if (hitClip != null && impactSource != null)
                impactSource.PlayOneShot(hitClip, Mathf.Clamp(impulse / 12f, 0.35f, 1f));
            PeakLiftSinceHit = lift;
            Punched?.Invoke(worldPoint, worldDirection, impulse);
            return true;
        }

        /// <summary>Send the pad up with a kick scaled by strength01.</summary>
        public void Launch(float strength01)
        {
            Init();
            // Strength 0 gives 150 degrees per second and 1 gives maxKick.
            velocity = Mathf.Lerp(150f, maxKick, Mathf.Clamp01(strength01));
            PeakLiftSinceHit = lift;
        }

        private void Update()
        {
            // Capping dt at 1/30 keeps a long frame from carrying the pad far past a stop in one
            // step.
            float dt = Mathf.Min(Time.deltaTime, 1f / 30f);
            int steps = 2;
            for (int s = 0; s < steps; s++) Step(dt / steps);
            PeakLiftSinceHit = Mathf.Max(PeakLiftSinceHit, lift);
            Apply();
        }

        private void Step(float dt)
        {
            float theta = (restElevation + lift) * Mathf.Deg2Rad;
            // Since theta is restElevation + lift, cos(theta) is sin(lift) at the default -90: no
            // pull at rest, full pull back at 90 degrees of lift.
            float a = -gravity * Mathf.Cos(theta) - damping * velocity;
            velocity += a * dt;
            // Speed is updated before position, so this step already moves with the new speed.
            lift += velocity * dt;
            if (lift <= 0f)
            {
                lift = 0f;
                if (velocity < 0f)
                {
                    float shock = -velocity;
                    if (shock > 70f && impactSource != null && stopClip != null)
                        impactSource.PlayOneShot(stopClip, Mathf.Clamp01(shock / 450f) * 0.7f);
                    // A fall faster than 40 bounces back at stopRestitution, so 200 returns as 56.
                    // Slower falls stop dead. The clank only sounds above 70.
                    velocity = shock > 40f ? shock * stopRestitution : 0f;
                }
            }
            else if (lift >= maxLift)
            {
                lift = maxLift;
                // Hitting the back stop reverses and shrinks the speed, so 300 comes back as -60.
                if (velocity > 0f) velocity = -velocity * topRestitution;
            }
        }

        private void Apply()
        {
            transform.localRotation = baseRotation * Quaternion.AngleAxis(upSign * lift, Vector3.right);
        }
    }
}
