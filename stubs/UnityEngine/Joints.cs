// Stand-in for the Unity engine: joints; a configurable joint holds its locked and limited linear motion as a distance between its anchors.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ConfigurableJointMotion { Locked = 0, Limited = 1, Free = 2 }
    public enum JointProjectionMode { None = 0, PositionAndRotation = 1 }

    public struct SoftJointLimit
    {
        public float limit { get; set; }
        public float contactDistance { get; set; }
    }

    public struct SoftJointLimitSpring
    {
        public float spring { get; set; }
        public float damper { get; set; }
    }

    [RequireComponent(typeof(Rigidbody))]
    public class Joint : Component
    {
        internal static readonly List<Joint> All = new();
        Rigidbody connected;
        Vector3 ownAnchor, otherAnchor;
        bool autoConfigure = true;
        float maxForce = Mathf.Infinity, maxTorque = Mathf.Infinity;
        bool collide;
        [NonSerialized] bool configured;

        public Rigidbody connectedBody { get => connected; set { connected = value; configured = false; } }
        public Vector3 anchor { get => ownAnchor; set { ownAnchor = value; configured = false; } }
        public Vector3 connectedAnchor { get => otherAnchor; set => otherAnchor = value; }
        public bool autoConfigureConnectedAnchor { get => autoConfigure; set { autoConfigure = value; configured = false; } }
        /// <summary>
        /// Nothing reads these, so a joint in this stub never breaks; in Unity a joint is destroyed
        /// once the force or torque it applies goes past breakForce or breakTorque.
        /// </summary>
        public float breakForce { get => maxForce; set => maxForce = value; }
        public float breakTorque { get => maxTorque; set => maxTorque = value; }
        public bool enableCollision { get => collide; set => collide = value; }

        internal override void Attached() => All.Add(this);
        internal override void Detached() => All.Remove(this);

        /// <summary>The part of the anchors' separation d (world) that the joint forbids, for the joint's frame.</summary>
        internal virtual Vector3 Excess(Vector3 d, Quaternion frame) => Vector3.zero;

        bool Bodies(out Rigidbody own, out Rigidbody other)
        {
            own = GetComponent<Rigidbody>();
            other = connected ? connected : null;
            return own && gameObject.activeInHierarchy && (!other || other.gameObject.activeInHierarchy);
        }

        /// <summary>Body pairs whose contacts the joints switch off.</summary>
        internal static void Joined(HashSet<(Rigidbody, Rigidbody)> pairs)
        {
            foreach (Joint j in All)
                if (j && !j.collide && j.Bodies(out Rigidbody own, out Rigidbody other) && other)
                {
                    pairs.Add((own, other));
                    pairs.Add((other, own));
                }
        }

        internal static void SolveAll(float dt)
        {
            foreach (Joint j in All.ToArray())
                if (j && j.Bodies(out Rigidbody own, out Rigidbody other)) j.Solve(own, other);
        }

        static Vector3 Anchor(Rigidbody body, Vector3 local) => body.simPosition + body.simRotation * Vector3.Scale(body.transform.lossyScale, local);

        /// <summary>Moves the free body or bodies so the anchors keep within the joint, and stops their motion further out.</summary>
        void Solve(Rigidbody own, Rigidbody other)
        {
            Vector3 pa = Anchor(own, ownAnchor);
            if (autoConfigure && !configured)
            {
                otherAnchor = other ? Vector3.Scale(Inverse(other.transform.lossyScale), Quaternion.Inverse(other.simRotation) * (pa - other.simPosition)) : pa;
                configured = true;
            }
            Vector3 pb = other ? Anchor(other, otherAnchor) : otherAnchor;
            Vector3 excess = Excess(pb - pa, own.simRotation);
            float length = excess.magnitude;
            if (length < 1e-6f) return;
            float wa = own.dynamic ? own.invMass : 0, wb = other && other.dynamic ? other.invMass : 0, w = wa + wb;
            if (w <= 0) return;
            if (own.dynamic) own.WakeUp();
            if (other && other.dynamic) other.WakeUp();
            own.simPosition += excess * (wa / w);
            if (other) other.simPosition -= excess * (wb / w);
            Vector3 u = excess / length;
            float outward = Vector3.Dot((other ? other.VelocityAt(pb) : Vector3.zero) - own.VelocityAt(pa), u);
            if (outward <= 0) return;
            if (own.dynamic) own.velocity += u * (outward * wa / w);
            if (other && other.dynamic) other.velocity -= u * (outward * wb / w);
        }

        static Vector3 Inverse(Vector3 s) => new Vector3(s.x != 0 ? 1 / s.x : 0, s.y != 0 ? 1 / s.y : 0, s.z != 0 ? 1 / s.z : 0);
    }

    public class ConfigurableJoint : Joint
    {
        ConfigurableJointMotion motionX = ConfigurableJointMotion.Free, motionY = ConfigurableJointMotion.Free, motionZ = ConfigurableJointMotion.Free;
        ConfigurableJointMotion turnX = ConfigurableJointMotion.Free, turnY = ConfigurableJointMotion.Free, turnZ = ConfigurableJointMotion.Free;
        SoftJointLimit limit;
        internal Vector3 axis = Vector3.right, secondaryAxis = Vector3.up;

        public ConfigurableJointMotion xMotion { get => motionX; set => motionX = value; }
        public ConfigurableJointMotion yMotion { get => motionY; set => motionY = value; }
        public ConfigurableJointMotion zMotion { get => motionZ; set => motionZ = value; }
        /// <summary>
        /// Unity applies these to rotation about the joint's axes; in this stub they are only
        /// stored.
        /// </summary>
        public ConfigurableJointMotion angularXMotion { get => turnX; set => turnX = value; }
        public ConfigurableJointMotion angularYMotion { get => turnY; set => turnY = value; }
        public ConfigurableJointMotion angularZMotion { get => turnZ; set => turnZ = value; }
        public SoftJointLimit linearLimit { get => limit; set => limit = value; }
        /// <summary>
        /// Nothing reads this, so linear limits here are always hard; in Unity a spring above zero
        /// makes the limit soft, pulling the body back instead of stopping it.
        /// </summary>
        public SoftJointLimitSpring linearLimitSpring { get; set; }
        /// <summary>
        /// Nothing reads projectionMode or projectionDistance, and Solve corrects every separation
        /// it finds; in Unity, projection with PositionAndRotation only snaps bodies back when the
        /// error goes past projectionDistance.
        /// </summary>
        public JointProjectionMode projectionMode { get; set; }
        public float projectionDistance { get; set; } = .1f;

        /// <summary>Locked axes allow no offset; the limited ones together allow linearLimit.limit; angular motion is left free.</summary>
        internal override Vector3 Excess(Vector3 d, Quaternion frame)
        {
            Vector3 x = (frame * axis).normalized;
            Vector3 y = Vector3.ProjectOnPlane(frame * secondaryAxis, x).normalized;
            Vector3 z = Vector3.Cross(x, y);
            Vector3 excess = Vector3.zero, limited = Vector3.zero;
            Take(motionX, x, d, ref excess, ref limited);
            Take(motionY, y, d, ref excess, ref limited);
            Take(motionZ, z, d, ref excess, ref limited);
            float length = limited.magnitude, allowed = Mathf.Max(0, limit.limit);
            if (length > allowed) excess += limited * ((length - allowed) / length);
            return excess;
        }

        static void Take(ConfigurableJointMotion motion, Vector3 axis, Vector3 d, ref Vector3 excess, ref Vector3 limited)
        {
            if (motion == ConfigurableJointMotion.Locked) excess += axis * Vector3.Dot(d, axis);
            else if (motion == ConfigurableJointMotion.Limited) limited += axis * Vector3.Dot(d, axis);
        }
    }
}
