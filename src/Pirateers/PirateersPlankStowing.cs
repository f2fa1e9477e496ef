/*
 * Lets a carried boarding plank be slotted into a plank box by aiming at it. Each physics step the
 * server checks, across all enabled boxes, whether the holder is close, aims a clear line into a
 * box's aim volume and has a free slot whose placement pose is collision-free; the chosen slot is
 * replicated as the preview. Every peer eases the plank toward that slot with network sync off,
 * and when the preview ends the plank returns to its carry pose if the way is clear, then sync is
 * restored. TryStore places the plank using the same slot search.
 */
using System.Collections.Generic;
using Interaction;
using Physical;
using PurrNet;
using Player;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    /// <summary>A true aimed slot volume. A miss remains a carried plank.</summary>
    public sealed class PirateersPlankBox : MonoBehaviour
    {
        /// <summary>
        /// FindSlot takes the first box in set order that yields a slot, so overlapping boxes have
        /// no defined priority.
        /// </summary>
        public static readonly HashSet<PirateersPlankBox> Live = new();
        public BoxCollider aimVolume;
        public ItemSocket[] slots;
        public float reach = 1.25f;
        readonly RaycastHit[] hits = new RaycastHit[64];

        public static ItemSocket FindSlot(InteractionController actor, PhysicalItem item)
        {
            // Only boarding planks held by this actor qualify.
            if (!actor || !item || !item.GetComponent<PirateersBoardingPlank>() || !item.IsHeldBy(actor))
                return null;
            foreach (PirateersPlankBox box in Live)
                if (box && box.TrySlot(actor, item, out ItemSocket chosen)) return chosen;
            return null;
        }

        void OnEnable() => Live.Add(this);
        void OnDisable() => Live.Remove(this);

        bool TrySlot(InteractionController actor, PhysicalItem item, out ItemSocket chosen)
        {
            chosen = null;
            // Actors at a station or unable to start an interaction get no slot.
            if (!aimVolume || slots == null || actor.CurrentStation || !actor.CanStartInteraction)
                return false;
            // Reach is measured to the nearest point of the aim volume, not its centre.
            if (Vector3.Distance(actor.transform.position,
                    aimVolume.ClosestPoint(actor.transform.position)) > reach)
                return false;
            Ray ray = actor.AimRay;
            // The aim ray must hit the volume within 3.5 units and get there without passing
            // through anything but the box, the plank, the actor or items already socketed here.
            if (!aimVolume.Raycast(ray, out RaycastHit aimed, 3.5f) ||
                !ClearRoute(ray.origin, aimed.point, item, actor))
                return false;
            float best = float.PositiveInfinity;
            Collider[] carried = item.GetComponentsInChildren<Collider>();
            foreach (ItemSocket slot in slots)
            {
                // Of the free, unlocked, accepting slots whose pose the plank fits without
                // collision, the one nearest the aim point wins; squared distance suffices for
                // comparison.
                if (!slot || slot.Occupant || slot.IsLocked || !slot.Accepts(item)) continue;
                Pose pose = slot.PlacementPose(item);
                if (!CarryCollision.Clear(item.transform, carried, pose.position, pose.rotation, actor))
                    continue;
                float distance = (slot.transform.position - aimed.point).sqrMagnitude;
                if (distance < best) { best = distance; chosen = slot; }
            }
            return chosen;
        }

        public bool ClearRoute(Vector3 from, Vector3 to, PhysicalItem item,
            InteractionController actor)
        {
            Vector3 delta = to - from;
            // A near-zero route counts as clear, so no zero direction is cast.
            if (delta.sqrMagnitude < .0001f) return true;
            int count = Physics.RaycastNonAlloc(from, delta.normalized, hits, delta.magnitude, ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped hits, so it is treated as blocked.
            if (count == hits.Length) return false;
            for (int i = 0; i < count; i++)
            {
                Transform part = hits[i].collider ? hits[i].collider.transform : null;
                // Hits on the box, plank or actor are ignored; any other collider blocks unless it
                // belongs to an item held in a socket under this box.
                if (!part || part.IsChildOf(transform) || part.IsChildOf(item.transform) ||
                    part.IsChildOf(actor.transform)) continue;
                PhysicalItem other = part.GetComponentInParent<PhysicalItem>();
                if (!other || !other.Socket || !other.Socket.transform.IsChildOf(transform))
                    return false;
            }
            return true;
        }
    }

    /// <summary>Aimed placement preview. A miss remains a manual carry.</summary>
    [DefaultExecutionOrder(-50)]
    [PreserveAttribute]
    public sealed class PirateersPlankStow : NetworkBehaviour, IPhysicalAttachmentPolicy
    {
        /// <summary>
        /// Slot the server currently previews, replicated to all peers; null means none.
        /// </summary>
        public SyncVar<ItemSocket> preview = new(null);
        PirateersPlankBox lastBox;
        PhysicalItem item;
        Rigidbody body;
        NetworkRigidbody networkBody;
        NetworkTransform networkTransform;
        bool applied, restoreBody, restoreTransform;

        /// <summary>
        /// A preview shows only while the plank is carried; dropping or placing it ends the preview
        /// on the next LateUpdate.
        /// </summary>
        public bool IsAttached => preview.value && item && item.State == PhysicalItemState.Carried;

        void Awake()
        {
            item = GetComponent<PhysicalItem>();
            body = GetComponent<Rigidbody>();
            networkBody = GetComponent<NetworkRigidbody>();
            networkTransform = GetComponent<NetworkTransform>();
        }

        void FixedUpdate()
        {
            // Only the spawned server instance searches, once per physics step, for the primary
            // holder.
            if (!isSpawned || !isServer) return;
            InteractionController actor = item.PrimaryHolder;
            preview.value = actor ? PirateersPlankBox.FindSlot(actor, item) : null;
        }

        void LateUpdate()
        {
            if (!isSpawned) return;
            if (!IsAttached)
            {
                Restore();
                return;
            }
            // Sync is switched off once per preview, after saving its enabled state, so replicated
            // transforms don't pull the plank away from the local easing.
            if (!applied)
            {
                applied = true;
                restoreBody = networkBody && networkBody.enabled;
                restoreTransform = networkTransform && networkTransform.enabled;
                if (networkBody) networkBody.enabled = false;
                if (networkTransform) networkTransform.enabled = false;
            }
            // Kept for Restore, which uses this box's ClearRoute to move the plank back out.
            lastBox = preview.value.GetComponentInParent<PirateersPlankBox>();
            body.isKinematic = true;
            Pose target = preview.value.PlacementPose(item);
            // Frame-rate independent easing: at 60 fps blend is about 0.26, and after 0.25 s about
            // 1% of the gap remains.
            float blend = 1 - Mathf.Exp(-18 * Time.deltaTime);
            Vector3 position = Vector3.Lerp(transform.position, target.position, blend);
            Quaternion rotation = Quaternion.Slerp(transform.rotation, target.rotation, blend);
            body.position = position;
            body.rotation = rotation;
            transform.SetPositionAndRotation(position, rotation);
        }

        public bool TryStore(InteractionController actor)
        {
            // The slot is searched again rather than read from preview, so placement uses current
            // checks; if placing fails the preview stays.
            if (!isServer || !item.IsHeldBy(actor)) return false;
            ItemSocket slot = PirateersPlankBox.FindSlot(actor, item);
            if (!slot || !slot.ServerPlace(item)) return false;
            preview.value = null;
            Restore();
            return true;
        }

        public void ServerDetach()
        {
            if (isServer) preview.value = null;
            Restore();
        }

        void Restore()
        {
            if (!applied) return;
            applied = false;
            InteractionController holder = item ? item.PrimaryHolder : null;
            // When the preview ends with the plank still held, it moves to the holder's carry pose
            // only if the way from its current spot is clear and that pose is collision-free;
            // otherwise it stays put.
            if (lastBox && holder && item.IsHeldBy(holder))
            {
                PirateersBoardingPlank plank = GetComponent<PirateersBoardingPlank>();
                Vector3 position = plank.CarryPosition(holder.transform, holder.LookDirection);
                Quaternion rotation = plank.CarryRotation(holder.CarryRotation);
                if (lastBox.ClearRoute(transform.position, position, item, holder) &&
                    CarryCollision.Clear(transform, item.GetComponentsInChildren<Collider>(),
                        position, rotation, holder))
                {
                    body.position = position;
                    body.rotation = rotation;
                    transform.SetPositionAndRotation(position, rotation);
                }
            }
            lastBox = null;
            if (networkBody)
            {
                networkBody.enabled = restoreBody;
                // On the server, only a free item is left non-kinematic.
                if (isServer) networkBody.isKinematic = item.State != PhysicalItemState.Free;
            }
            if (networkTransform) networkTransform.enabled = restoreTransform;
        }

        protected override void OnDespawned()
        {
            // Sync state is restored before the base despawn runs.
            Restore();
            base.OnDespawned();
        }
    }
}
