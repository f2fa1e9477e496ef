// Stand-in for the Unity engine: rigid bodies (mass, velocities, forces, kinematic moves, sleep) and their mode enums.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Keeps each body's velocities and its pose for the current step apart from its transform. It
    /// folds gravity, forces and impulses into velocities, and velocities and position pushes into
    /// the step pose. It puts still bodies to sleep. Unlike Unity, where PhysX does this work, the
    /// whole simulation here is this small solver.
    /// </summary>
    public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
    public enum CollisionDetectionMode { Discrete = 0, Continuous = 1, ContinuousDynamic = 2, ContinuousSpeculative = 3 }
    public enum RigidbodyInterpolation { None = 0, Interpolate = 1, Extrapolate = 2 }

    public class Rigidbody : Component
    {
        internal static readonly List<Rigidbody> All = new();
        const float SleepSpeed = .05f, SleepSpin = .1f, SleepDelay = .5f;

        public float mass = 1;
        bool kinematic, gravity = true;
        float damping;
        internal float angularDamping = .05f;
        float depenetration = 1e32f;
        int iterations = 6, velocityIterations = 1;
        bool customCenter;
        Vector3 center;

        [NonSerialized] internal Vector3 velocity, spin;
        [NonSerialized] internal Vector3 moveVelocity, moveSpin;
        [NonSerialized] Vector3 force, torque, impulse, angularImpulse;
        [NonSerialized] Vector3? targetPosition;
        [NonSerialized] Quaternion? targetRotation;
        [NonSerialized] internal bool sleeping;
        [NonSerialized] float idle;
        [NonSerialized] Vector3 restPosition;
        [NonSerialized] Quaternion restRotation;
        [NonSerialized] bool autoCenterKnown;
        [NonSerialized] Vector3 autoCenter;
        // State of the current physics step: pose, mass properties and accumulated position correction.
        [NonSerialized] internal Vector3 startPosition, simPosition, localCenter, invInertia, correction, turn;
        [NonSerialized] internal Quaternion simRotation;
        [NonSerialized] internal float invMass;
        [NonSerialized] internal bool dynamic;
        [NonSerialized] internal int depth;
        [NonSerialized] internal float volume;
        [NonSerialized] internal Vector3 weighted, localMin, localMax;

        /// <summary>
        /// Writes the transform at once, unlike Unity, where setting Rigidbody.position moves the
        /// body and the transform follows only after the next physics step.
        /// </summary>
        public Vector3 position { get => transform.position; set { transform.position = value; WakeUp(); } }
        public Quaternion rotation { get => transform.rotation; set { transform.rotation = value; WakeUp(); } }
        public Vector3 linearVelocity
        {
            get => kinematic ? moveVelocity : velocity;
            set { velocity = value; if (value != Vector3.zero) WakeUp(); }
        }
        public Vector3 angularVelocity
        {
            get => kinematic ? moveSpin : spin;
            set { spin = value; if (value != Vector3.zero) WakeUp(); }
        }
        public Vector3 centerOfMass
        {
            get
            {
                if (customCenter) return center;
                if (!autoCenterKnown) Physics.MassProperties(this);
                return autoCenter;
            }
            set { center = value; customCenter = true; }
        }
        public Vector3 worldCenterOfMass => transform.position + transform.rotation * centerOfMass;
        public bool isKinematic
        {
            get => kinematic;
            set
            {
                if (kinematic == value) return;
                kinematic = value;
                velocity = spin = moveVelocity = moveSpin = Vector3.zero;
                WakeUp();
            }
        }
        public bool useGravity { get => gravity; set { gravity = value; WakeUp(); } }
        public float linearDamping { get => damping; set => damping = Mathf.Max(0, value); }
        public float maxDepenetrationVelocity { get => depenetration; set => depenetration = Mathf.Max(0, value); }
        public int solverIterations { get => iterations; set => iterations = Mathf.Max(1, value); }
        public int solverVelocityIterations { get => velocityIterations; set => velocityIterations = Mathf.Max(1, value); }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (kinematic) return;
            switch (mode)
            {
                case ForceMode.Force: this.force += force; break;
                case ForceMode.Acceleration: this.force += force * mass; break;
                case ForceMode.Impulse: impulse += force; break;
                case ForceMode.VelocityChange: impulse += force * mass; break;
            }
            WakeUp();
        }

        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (kinematic) return;
            AddForce(force, mode);
            Vector3 arm = Vector3.Cross(position - worldCenterOfMass, force);
            switch (mode)
            {
                case ForceMode.Force: torque += arm; break;
                case ForceMode.Acceleration: torque += arm * mass; break;
                case ForceMode.Impulse: angularImpulse += arm; break;
                case ForceMode.VelocityChange: angularImpulse += arm * mass; break;
            }
        }

        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);

        public void MovePosition(Vector3 position)
        {
            targetPosition = position;
            WakeUp();
        }

        public void MoveRotation(Quaternion rot)
        {
            targetRotation = rot.normalized;
            WakeUp();
        }

        public void WakeUp()
        {
            sleeping = false;
            idle = 0;
        }

        internal override void Attached() => All.Add(this);
        internal override void Detached() => All.Remove(this);

        internal void SetAutoCenter(Vector3 local)
        {
            autoCenter = local;
            autoCenterKnown = true;
        }

        /// <summary>Carries out MovePosition and MoveRotation: a kinematic body moves to its target, and that motion is its velocity for the step.</summary>
        internal void ApplyMoves(float dt)
        {
            Transform t = transform;
            if (kinematic)
            {
                moveVelocity = moveSpin = Vector3.zero;
                if (targetPosition.HasValue) moveVelocity = (targetPosition.Value - t.position) / dt;
                if (targetRotation.HasValue)
                {
                    Quaternion delta = targetRotation.Value * Quaternion.Inverse(t.rotation);
                    if (delta.w < 0) delta = new Quaternion(-delta.x, -delta.y, -delta.z, -delta.w);
                    delta.ToAngleAxis(out float angle, out Vector3 axis);
                    if (angle > 180) angle -= 360;
                    if (Mathf.Abs(angle) > 1e-5f) moveSpin = axis.normalized * (angle * Mathf.Deg2Rad / dt);
                }
            }
            if (targetPosition.HasValue) simPosition = targetPosition.Value;
            if (targetRotation.HasValue) simRotation = targetRotation.Value;
            if (targetPosition.HasValue || targetRotation.HasValue)
            {
                t.SetPositionAndRotation(simPosition, simRotation);
                startPosition = simPosition;
            }
            targetPosition = null;
            targetRotation = null;
        }

        /// <summary>Takes the pose for the step; a sleeping body that something else moved wakes.</summary>
        internal void BeginStep()
        {
            Transform t = transform;
            simPosition = startPosition = t.position;
            simRotation = t.rotation;
            dynamic = !kinematic;
            correction = turn = Vector3.zero;
            if (sleeping && (simPosition != restPosition || Quaternion.Angle(simRotation, restRotation) > .01f)) WakeUp();
            depth = 0;
            for (Transform p = t.parent; p; p = p.parent) depth++;
            volume = 0;
            weighted = Vector3.zero;
            localMin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            localMax = -localMin;
        }

        /// <summary>Takes the pose again after the kinematic moves: kinematic and sleeping bodies ride along with their parents.</summary>
        internal void Resync()
        {
            Transform t = transform;
            simPosition = startPosition = t.position;
            simRotation = t.rotation;
        }

        /// <summary>Mass properties from the shapes gathered in body space: centre by volume, inertia of their box.</summary>
        internal void EndGather()
        {
            SetAutoCenter(volume > 0 ? weighted / volume : Vector3.zero);
            localCenter = customCenter ? center : autoCenterKnown ? autoCenter : Vector3.zero;
            float m = Mathf.Max(mass, 1e-7f);
            Vector3 size = volume > 0 ? localMax - localMin : Vector3.one;
            float x = Mathf.Max(size.x, .05f), y = Mathf.Max(size.y, .05f), z = Mathf.Max(size.z, .05f);
            // Inertia is that of a solid box filling the shapes' bounds, with each side at least
            // 0.05. Unity instead derives the inertia tensor from the colliders' own shapes. For
            // example, mass 12 with a 1×1×1 box gives 12/12·(1+1) = 2 on each axis.
            var inertia = new Vector3(m / 12 * (y * y + z * z), m / 12 * (x * x + z * z), m / 12 * (x * x + y * y));
            invMass = dynamic && !sleeping ? 1 / m : 0;
            invInertia = dynamic && !sleeping ? new Vector3(1 / inertia.x, 1 / inertia.y, 1 / inertia.z) : Vector3.zero;
        }

        internal Vector3 Center => simPosition + simRotation * localCenter;

        internal Vector3 ApplyInverseInertia(Vector3 v) => simRotation * Vector3.Scale(invInertia, Quaternion.Inverse(simRotation) * v);

        internal Vector3 VelocityAt(Vector3 point) => dynamic
            ? velocity + Vector3.Cross(spin, point - Center)
            : moveVelocity + Vector3.Cross(moveSpin, point - Center);

        internal void ApplyImpulse(Vector3 impulse, Vector3 point)
        {
            if (!dynamic) return;
            velocity += impulse * invMass;
            spin += ApplyInverseInertia(Vector3.Cross(point - Center, impulse));
        }

        /// <summary>A position-level push at a point: moves and turns the body's correction for the step.</summary>
        internal void Nudge(Vector3 push, Vector3 point)
        {
            if (!dynamic) return;
            correction += push * invMass;
            turn += ApplyInverseInertia(Vector3.Cross(point - Center, push));
        }

        internal void ApplyCorrection(float dt)
        {
            if (!dynamic || correction == Vector3.zero && turn == Vector3.zero) return;
            Vector3 c = Center + Vector3.ClampMagnitude(correction, depenetration * dt);
            float angle = Mathf.Min(turn.magnitude, .2f);
            if (angle > 1e-9f) simRotation = (Quaternion.AngleAxis(angle * Mathf.Rad2Deg, turn) * simRotation).normalized;
            simPosition = c - simRotation * localCenter;
            correction = turn = Vector3.zero;
        }

        /// <summary>Gravity, forces and damping into the velocities, then the velocities into the pose, turning about the centre of mass.</summary>
        internal void Integrate(float dt, Vector3 g)
        {
            if (!dynamic || sleeping)
            {
                force = torque = impulse = angularImpulse = Vector3.zero;
                return;
            }
            velocity += ((gravity ? g : Vector3.zero) + force * invMass) * dt + impulse * invMass;
            spin += ApplyInverseInertia(torque * dt + angularImpulse);
            force = torque = impulse = angularImpulse = Vector3.zero;
            velocity *= Mathf.Max(0, 1 - damping * dt);
            spin *= Mathf.Max(0, 1 - angularDamping * dt);
            if (spin.sqrMagnitude > 50 * 50) spin = spin.normalized * 50;
            Vector3 c = Center + velocity * dt;
            float angle = spin.magnitude * dt;
            if (angle > 1e-9f) simRotation = (Quaternion.AngleAxis(angle * Mathf.Rad2Deg, spin) * simRotation).normalized;
            simPosition = c - simRotation * localCenter;
        }

        /// <summary>A body that has hardly moved for a while falls asleep until something wakes it.</summary>
        internal void UpdateSleep(float dt)
        {
            if (!dynamic || sleeping) return;
            if (Still) idle += dt;
            else idle = 0;
            if (idle < SleepDelay) return;
            sleeping = true;
            velocity = spin = Vector3.zero;
        }

        /// <summary>
        /// A body sleeps after its speed stays below 0.05 and its spin below 0.1 for half a second.
        /// Unity instead compares the mass-normalized kinetic energy with Rigidbody.sleepThreshold.
        /// </summary>
        bool Still => velocity.sqrMagnitude < SleepSpeed * SleepSpeed && spin.sqrMagnitude < SleepSpin * SleepSpin;
        /// <summary>Awake and not still at the end of the last step (or just woken): it wakes sleeping bodies it touches.</summary>
        internal bool Restless => dynamic && !sleeping && idle == 0;

        internal void EndStep()
        {
            restPosition = transform.position;
            restRotation = transform.rotation;
        }
    }
}
