// Stand-in for the Unity engine: the character controller, a capsule that Move sweeps through the world, sliding along what it meets, climbing steps and reporting what it touched.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4 }

    public class ControllerColliderHit
    {
        readonly Collider hitCollider;
        readonly Vector3 hitNormal, direction;
        internal ControllerColliderHit(Collider collider, Vector3 normal, Vector3 moveDirection)
        {
            hitCollider = collider;
            hitNormal = normal;
            direction = moveDirection;
        }
        public Collider collider => hitCollider;
        public Vector3 normal => hitNormal;
        public Vector3 moveDirection => direction;
    }

    public class CharacterController : Collider
    {
        const int Up = 0, Side = 1, Down = 2;
        Vector3 controllerCenter = new Vector3(0, 1, 0);
        float controllerRadius = .5f, controllerHeight = 2, step = .3f, slope = 45, skin = .08f;
        [NonSerialized] Vector3 lastVelocity;
        [NonSerialized] CollisionFlags flags;
        [NonSerialized] readonly List<Collider> obstacles = new();
        [NonSerialized] readonly List<Shape> shapes = new();
        [NonSerialized] readonly List<ControllerColliderHit> hits = new();

        public Vector3 center { get => controllerCenter; set => controllerCenter = value; }
        public float radius { get => controllerRadius; set => controllerRadius = value; }
        public float height { get => controllerHeight; set => controllerHeight = value; }
        public float skinWidth { get => skin; set => skin = Mathf.Max(0, value); }
        public Vector3 velocity => lastVelocity;
        public bool isGrounded => (flags & CollisionFlags.Below) != 0;

        internal override bool TryShape(out Shape s)
        {
            s = CapsuleShape(transform, controllerCenter, Mathf.Abs(controllerRadius), Mathf.Abs(controllerHeight));
            return true;
        }

        bool Walkable(Vector3 normal) => Vector3.Dot(normal, Vector3.up) >= Mathf.Cos(slope * Mathf.Deg2Rad) - 1e-4f;

        /// <summary>
        /// Moves by motion: out of any static overlap first, then up (a jump, or stepOffset to climb a step), across sliding
        /// along what it meets, and down (the fall, and the climb again); the capsule keeps skinWidth from everything.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            if (!Live)
            {
                Debug.LogError("CharacterController.Move called on inactive controller");
                return CollisionFlags.None;
            }
            Transform t = transform;
            Vector3 start = t.position;
            TryShape(out Shape body);
            Gather(body, motion);
            hits.Clear();
            Vector3 at = Recover(body);
            Shape probe = body;
            probe.radius += skin;

            float vertical = motion.y;
            var across = new Vector3(motion.x, 0, motion.z);
            CollisionFlags result = CollisionFlags.None;
            Vector3 end = Plan(probe, at, across, vertical, 0, ref result, out _);
            if (isGrounded && vertical <= 0 && step > 0 && (result & CollisionFlags.Sides) != 0)
            {
                // Blocked on the ground: try again raised by stepOffset, and keep that if it gets further and lands on walkable ground.
                int mark = hits.Count;
                CollisionFlags climbed = CollisionFlags.None;
                Vector3 over = Plan(probe, at, across, vertical, step, ref climbed, out bool landed);
                if (landed && Vector3.Dot(over - end, across) > 1e-3f * across.magnitude)
                {
                    hits.RemoveRange(0, mark);
                    end = over;
                    result = climbed;
                }
                else hits.RemoveRange(mark, hits.Count - mark);
            }
            t.position = start + end;
            lastVelocity = Time.deltaTime > 0 ? end / Time.deltaTime : Vector3.zero;
            flags = result;
            ControllerColliderHit[] touched = hits.ToArray();
            hits.Clear();
            foreach (ControllerColliderHit hit in touched) Physics.Send(gameObject, "OnControllerColliderHit", hit);
            return result;
        }

        /// <summary>Up, across and down from at; landed tells that a climb came down first on walkable ground.</summary>
        Vector3 Plan(in Shape probe, Vector3 at, Vector3 across, float vertical, float climb, ref CollisionFlags result, out bool landed)
        {
            landed = false;
            Vector3 before = at;
            float rise = Mathf.Max(vertical, 0) + climb;
            if (rise > 0) Pass(probe, ref at, Vector3.up * rise, Up, vertical > 0, ref result, out _);
            float raised = climb > 0 ? at.y - before.y : 0;
            Pass(probe, ref at, across, Side, true, ref result, out _);
            float fall = raised + Mathf.Max(-vertical, 0);
            if (fall > 0 && Pass(probe, ref at, Vector3.down * fall, Down, true, ref result, out Vector3 landing)) landed = Walkable(landing);
            return at;
        }

        /// <summary>One leg of the move: sweep, stop short of the hit, slide the rest along its surface, up to four times.</summary>
        bool Pass(in Shape probe, ref Vector3 at, Vector3 motion, int leg, bool report, ref CollisionFlags result, out Vector3 landing)
        {
            landing = Vector3.zero;
            bool touched = false;
            for (int i = 0; i < 4 && motion.sqrMagnitude > 1e-12f; i++)
            {
                float length = motion.magnitude;
                Vector3 dir = motion / length;
                if (!First(probe.Moved(at), dir, length, out float distance, out Vector3 normal, out Collider hit))
                {
                    at += motion;
                    break;
                }
                float travel = Mathf.Max(0, distance - 1e-3f);
                at += dir * travel;
                if (leg == Down && !touched) landing = normal;
                touched = true;
                bool walkable = Walkable(normal);
                if (report)
                {
                    hits.Add(new ControllerColliderHit(hit, normal, dir));
                    result |= leg == Up ? CollisionFlags.Above : leg == Side || !walkable ? CollisionFlags.Sides : CollisionFlags.Below;
                }
                if (leg == Up || leg == Down && walkable) break;
                motion = Vector3.ProjectOnPlane(dir * (length - travel), normal);
                if (leg == Side && !walkable && motion.y > 0) motion.y = 0;
                if (leg == Down && motion.y > 0) motion.y = 0;
            }
            return touched;
        }

        /// <summary>The nearest obstacle along the sweep; one the capsule already overlaps blocks only motion into it.</summary>
        bool First(in Shape probe, Vector3 dir, float length, out float distance, out Vector3 normal, out Collider hit)
        {
            distance = float.MaxValue;
            normal = Vector3.zero;
            hit = null;
            for (int i = 0; i < obstacles.Count; i++)
            {
                if (!Collide.Sweep(probe, dir, length, shapes[i], out float d, out Vector3 n, out _, out bool start)) continue;
                if (start && Vector3.Dot(n, dir) >= 0) continue;
                if (d < distance) { distance = d; normal = n; hit = obstacles[i]; }
            }
            return hit != null;
        }

        /// <summary>Non-trigger colliders the move may reach, less this one, those it ignores and those that ride on it.</summary>
        void Gather(in Shape body, Vector3 motion)
        {
            obstacles.Clear();
            shapes.Clear();
            Bounds reach = body.Bounds;
            float margin = motion.magnitude + step + skin + .1f;
            reach.extents += new Vector3(margin, margin, margin);
            Transform own = transform;
            foreach (Collider c in All)
            {
                if (ReferenceEquals(c, this) || !c.Live || c.isTrigger || Ignores(c) || c.transform.IsChildOf(own) || !c.TryShape(out Shape s) || !s.Bounds.Intersects(reach)) continue;
                obstacles.Add(c);
                shapes.Add(s);
            }
        }

        /// <summary>Pushes the bare capsule out of the static and kinematic colliders it overlaps.</summary>
        Vector3 Recover(in Shape body)
        {
            Vector3 at = Vector3.zero;
            for (int k = 0; k < 3; k++)
            {
                bool moved = false;
                for (int i = 0; i < obstacles.Count; i++)
                {
                    Rigidbody r = obstacles[i].attachedRigidbody;
                    if (r && !r.isKinematic) continue;
                    float gap = Collide.Gap(body.Moved(at), shapes[i], out Vector3 n, out _, out _);
                    if (gap >= -Collide.Tolerance) continue;
                    at += n * gap;
                    moved = true;
                }
                if (!moved) break;
            }
            return at;
        }
    }
}
