using Interaction;
using Physical;
using Player;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Transports;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    [PreserveAttribute]
    public sealed class PirateersAnchorLoad : NetworkBehaviour, IPhysicalItemHitPolicy
    {
        public SyncVar<NetworkIdentity> mechanism = new SyncVar<NetworkIdentity>(null);

        /// <summary>
        /// Null when no mechanism is set or the mechanism has no rope component.
        /// </summary>
        public PirateersAnchorRope Rope => mechanism.value && mechanism.value.TryGetComponent(out PirateersAnchorRope rope) ? rope : null;
        /// <summary>
        /// Bound needs the rope to point back at this anchor, so a leftover mechanism reference
        /// alone does not count.
        /// </summary>
        public bool Bound => Rope && Rope.load.value == this;

        // Whether this anchor was submerged on the last physics step. The first submerged step sends one splash message.
        private bool wet;

        // Earliest time of the next observer impact sound. Stops repeat impacts
        // landing in the same few frames while leaving normal separate drops audible.
        private float nextImpact;

        private void FixedUpdate()
        {
            // While this returns early, wet keeps its last value, so a splash on resuming fires
            // only if the anchor was dry beforehand.
            if (!isServer || !Bound || !PirateersWater.Current || !PirateersSessionState.Current || PirateersSessionState.Current.IsTransitioning) return;

            bool submerged = transform.position.y < PirateersWater.Current.Height(transform.position);
            if (submerged && !wet) WaterEntryObserversRpc(transform.position);

            wet = submerged;
        }

        [ObserversRpc(bufferLast: false)]
        private void WaterEntryObserversRpc(Vector3 point)
        {
            var session = PirateersSessionState.Current;
            if (!session) return;

            session.GetComponent<PirateersPresentation>()?.PlayWaterImpact(point, 2f);
            if (PirateersWater.Current) PirateersWater.Current.GetComponent<PirateersSeaEffects>()?.Splash(point, 1f, false);
        }

        private void OnCollisionEnter(Collision collision)
        {
            // Needs at least 1 m/s of relative speed. Unscaled time keeps the 0.4 s gap the same
            // when the time scale changes.
            if (!isServer || !Bound || Time.unscaledTime < nextImpact || collision.relativeVelocity.magnitude < 1f) return;

            nextImpact = Time.unscaledTime + 0.4f;
            ImpactObserversRpc();
        }

        [ObserversRpc(bufferLast: false)]
        private void ImpactObserversRpc() => PirateersMechanismAudio.Emit(transform.position, "Anchor");

        // Hits are stored in local space and resolved only inside the slightly enlarged box collider.
        public bool CreateHit(RaycastHit hit, out ushort id, out Vector3 point)
        {
            // The id is always 1. The point is stored in local space so it stays on the anchor as
            // the anchor moves.
            id = 1; point = transform.InverseTransformPoint(hit.point);
            return hit.collider && hit.collider.transform.IsChildOf(transform);
        }
        public bool ResolveHit(ushort id, Vector3 point, out Vector3 world, out Rigidbody body)
        {
            world = default; body = null;
            var box = GetComponent<BoxCollider>();
            // Rejects non-finite points and any point outside the collider box grown by 0.1
            // overall, which is 0.05 per face.
            if (id != 1 || !box || !float.IsFinite(point.x) || !float.IsFinite(point.y) || !float.IsFinite(point.z) || !new Bounds(box.center, box.size + Vector3.one * 0.1f).Contains(point)) return false;
            world = transform.TransformPoint(point); body = GetComponent<Rigidbody>(); return true;
        }
    }
}
