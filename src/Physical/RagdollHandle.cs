using System.Collections.Generic;
using Interaction;
using Player;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// Grips a ragdolled body, or a severed part, by the limb that was aimed at, and drags it: while
    /// the interaction runs, the gripped point is pulled toward the dragger's drag anchor.
    /// </summary>
    public class RagdollHandle : NetworkInteraction
    {
        [Tooltip("Where the gripped point is held, in the dragger's space.")]
        public Vector3 dragAnchor = new Vector3(0f, .8f, 1.1f);
        [Tooltip("How fast the gripped point closes the gap to the anchor, per second.")]
        [Min(0)] public float dragStrength = 8f;
        [Tooltip("The most the pull changes the gripped limb's velocity in a second, in m/s.")]
        [Min(0)] public float maximumPull = 40f;
        [Tooltip("The grip breaks when the gripped point is this far from the anchor.")]
        [Min(0)] public float breakDistance = 3f;
        readonly Dictionary<InteractionController, Grip> grips = new();
        readonly List<InteractionController> released = new();
        InteractionController predictedDragger;
        Grip predictedGrip;

        struct Grip
        {
            public Rigidbody body;
            public Vector3 local;
        }

        NetworkRagdoll Ragdoll => GetComponent<NetworkRagdoll>();
        Rigidbody[] Bodies => Ragdoll is NetworkRagdoll ragdoll && ragdoll ? ragdoll.Bodies : GetComponentsInChildren<Rigidbody>();

        /// <summary>The body belongs to a player.</summary>
        public bool IsPlayerCarry => GetComponentInParent<NetworkPlayer>();
        public override InteractionMode Mode => InteractionMode.Continuous;
        /// <summary>A body while it lies in its ragdoll; a severed part while it lies free.</summary>
        public override bool IsActionable
        {
            get
            {
                if (!base.IsActionable) return false;
                NetworkRagdoll ragdoll = Ragdoll;
                if (ragdoll) return ragdoll.IsRagdolled;
                DetachedBodyPart part = GetComponent<DetachedBodyPart>();
                return !part || part.IsAvailable;
            }
        }

        /// <summary>
        /// The velocity of a point at offset from a body that moves at planar and turns at yaw
        /// degrees per second about the vertical.
        /// </summary>
        public static Vector3 AnchorVelocity(Vector3 planar, float yaw, Vector3 offset) => planar + Vector3.Cross(Vector3.up * (yaw * Mathf.Deg2Rad), offset);

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            reason = string.Empty;
            return player.transform != transform && !transform.IsChildOf(player.transform);
        }

        /// <summary>The id is the limb that was hit, counted from one, and the point lies in that limb's space.</summary>
        public override bool TryCreateInteractionHit(RaycastHit hit, out ushort subTargetId, out Vector3 localHitPoint)
        {
            int index = hit.collider ? System.Array.IndexOf(Bodies, hit.collider.attachedRigidbody) : -1;
            if (index < 0) return base.TryCreateInteractionHit(hit, out subTargetId, out localHitPoint);
            subTargetId = (ushort)(index + 1);
            localHitPoint = Bodies[index].transform.InverseTransformPoint(hit.point);
            return true;
        }

        public override bool TryResolveInteractionHit(ushort subTargetId, Vector3 localHitPoint, Vector3 requestedWorldPoint, out Vector3 worldPoint, out Rigidbody hitBody)
        {
            if (subTargetId == 0) return base.TryResolveInteractionHit(subTargetId, localHitPoint, requestedWorldPoint, out worldPoint, out hitBody);
            Rigidbody[] bodies = Bodies;
            hitBody = subTargetId <= bodies.Length ? bodies[subTargetId - 1] : null;
            worldPoint = hitBody ? hitBody.transform.TransformPoint(localHitPoint) : Vector3.zero;
            return hitBody && float.IsFinite(worldPoint.x) && float.IsFinite(worldPoint.y) && float.IsFinite(worldPoint.z);
        }

        /// <summary>The owner's own pull until the server's grip takes over; the host needs none.</summary>
        public void BeginOwnerDrag(InteractionController controller, ushort subTargetId, Vector3 localHitPoint, uint actionId)
        {
            if (isServer || !controller || !TryResolveInteractionHit(subTargetId, localHitPoint, Vector3.zero, out Vector3 point, out Rigidbody body) || !body) return;
            predictedDragger = controller;
            predictedGrip = new Grip { body = body, local = body.transform.InverseTransformPoint(point) };
        }

        protected override void OnInteractionStarted(InteractionController player, Vector3 hitPoint, Rigidbody hitBody)
        {
            if (!hitBody || System.Array.IndexOf(Bodies, hitBody) < 0) hitBody = Nearest(hitPoint);
            if (hitBody) grips[player] = new Grip { body = hitBody, local = hitBody.transform.InverseTransformPoint(hitPoint) };
        }

        protected override void OnInteractionCancelled(InteractionController player) => grips.Remove(player);

        Rigidbody Nearest(Vector3 point)
        {
            Rigidbody best = null;
            foreach (Rigidbody body in Bodies)
                if (body && (!best || (body.worldCenterOfMass - point).sqrMagnitude < (best.worldCenterOfMass - point).sqrMagnitude)) best = body;
            return best;
        }

        void FixedUpdate()
        {
            if (isServer)
            {
                released.Clear();
                foreach (KeyValuePair<InteractionController, Grip> grip in grips)
                    if (!grip.Key || !Pull(grip.Key, grip.Value)) released.Add(grip.Key);
                foreach (InteractionController player in released)
                    if (player) ServerCancel(player); else grips.Remove(player);
                return;
            }
            if (!predictedDragger) return;
            if (predictedDragger.ActiveInteraction != this) predictedDragger = null;
            else Pull(predictedDragger, predictedGrip);
        }

        /// <summary>Pulls the gripped point toward the dragger's anchor; false once the grip breaks.</summary>
        bool Pull(InteractionController dragger, Grip grip)
        {
            if (!grip.body || !IsActionable && Ragdoll) return false;
            if (grip.body.isKinematic) return true;
            Vector3 point = grip.body.transform.TransformPoint(grip.local);
            Vector3 anchor = dragger.DragAnchorWorld(dragAnchor);
            if ((anchor - point).sqrMagnitude > breakDistance * breakDistance) return false;
            // The anchor's own motion, plus a spring that closes the gap.
            Vector3 wanted = dragger.DragAnchorVelocity(anchor - dragger.transform.position) + (anchor - point) * dragStrength;
            Vector3 change = Vector3.ClampMagnitude(wanted - grip.body.GetPointVelocity(point), maximumPull * Time.fixedDeltaTime);
            grip.body.AddForce(change, ForceMode.VelocityChange);
            return true;
        }
    }
}
