using Interaction;
using Player;
using PurrNet;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// The body's ragdoll: its rigidbodies stay kinematic in their pose until the body is knocked
    /// down or dies, then fall freely. A living body gets up after a while, unless its recovery
    /// policy keeps it down, and is recovering for a moment after.
    /// </summary>
    public class NetworkRagdoll : NetworkBehaviour
    {
        public SyncVar<bool> ragdolled = new();
        public SyncVar<bool> recovering = new();
        [SerializeField] Transform pelvis;
        [Tooltip("Damage from one hit that knocks the body down.")]
        [Min(0)] public float knockdownDamage = 50f;
        [Tooltip("Velocity given to the ragdoll for each point of damage of a knockdown, in m/s.")]
        [Min(0)] public float knockbackPerDamage = .08f;
        [Tooltip("Seconds a living body lies down before it gets up.")]
        [Min(0)] public float downSeconds = 3f;
        [Tooltip("Seconds it takes to get up.")]
        [Min(0)] public float recoverySeconds = 1f;
        Rigidbody[] bodies = System.Array.Empty<Rigidbody>();
        Vector3[] restPositions = System.Array.Empty<Vector3>();
        Quaternion[] restRotations = System.Array.Empty<Quaternion>();
        readonly RaycastHit[] groundHits = new RaycastHit[16];
        bool applied, thrown;
        float downUntil, recoveredAt;

        public bool IsRagdolled => ragdolled.value;
        /// <summary>Getting up after a knockdown.</summary>
        public bool IsRecovering => recovering.value;
        public Transform Pelvis => pelvis;
        /// <summary>The rigidbodies of the rig, kinematic unless ragdolled.</summary>
        public Rigidbody[] Bodies => bodies;

        protected override void OnSpawned()
        {
            base.OnSpawned();
            bodies = (pelvis ? pelvis : transform).GetComponentsInChildren<Rigidbody>(true);
            restPositions = new Vector3[bodies.Length];
            restRotations = new Quaternion[bodies.Length];
            Collider capsule = GetComponent<Collider>();
            for (int i = 0; i < bodies.Length; i++)
            {
                bodies[i].isKinematic = !ragdolled.value;
                restPositions[i] = bodies[i].transform.localPosition;
                restRotations[i] = bodies[i].transform.localRotation;
                if (!bodies[i].TryGetComponent(out BodyContact contact)) contact = bodies[i].gameObject.AddComponent<BodyContact>();
                contact.ragdoll = this;
                // The limbs lie inside the body's capsule; they never push against it.
                if (capsule)
                    foreach (Collider limb in bodies[i].GetComponentsInChildren<Collider>(true))
                        if (limb.attachedRigidbody == bodies[i]) Physics.IgnoreCollision(capsule, limb);
            }
            applied = ragdolled.value;
            ragdolled.onChanged += Apply;
        }

        protected override void OnDespawned()
        {
            ragdolled.onChanged -= Apply;
            base.OnDespawned();
        }

        /// <summary>Server: lets the body fall into its ragdoll, or stands it up where the pelvis lies.</summary>
        public void SetRagdolled(bool ragdolled)
        {
            if (!isServer) return;
            recovering.value = false;
            if (ragdolled) downUntil = Time.time + downSeconds;
            else thrown = false;
            this.ragdolled.value = ragdolled;
        }

        /// <summary>
        /// A hit hard enough knocks the body back along the hit, unless the body's knockdown policy
        /// handles it.
        /// </summary>
        internal void ServerTakeHit(DamageHit hit)
        {
            if (!isServer || hit.amount < knockdownDamage) return;
            Vector3 impulse = hit.direction.normalized * (hit.amount * knockbackPerDamage);
            if (GetComponent<IPlayerKnockdownPolicy>() is IPlayerKnockdownPolicy policy && policy.TryHandleKnockdown(impulse)) return;
            if (!IsRagdolled) ServerDropBelongings(gameObject);
            SetRagdolled(true);
            foreach (Rigidbody body in bodies) if (body) body.AddForce(impulse, ForceMode.VelocityChange);
            thrown = true;
        }

        /// <summary>
        /// A player going down lets go of its interaction, station, dragged and held items, and of its
        /// pocketed items unless its rescue policy keeps them.
        /// </summary>
        internal static void ServerDropBelongings(GameObject owner)
        {
            InteractionController controller = owner.GetComponent<InteractionController>();
            if (!controller) return;
            controller.ServerCancelActiveInteraction();
            controller.CurrentStation?.ServerExit(controller);
            controller.DraggedItem?.ServerDrop(controller);
            controller.ServerDropHeldItems();
            if (owner.GetComponent<IPlayerRescueInventoryPolicy>() is not { PreservePocketItems: true }) controller.ServerDropAllSlots();
        }

        void Update()
        {
            if (!isServer || !isSpawned) return;
            if (IsRagdolled && Time.time >= downUntil && !(GetComponent<NetworkHealth>() is NetworkHealth health && health && health.IsDead) &&
                GetComponent<IPlayerRecoveryPolicy>() is not { AllowsRecovery: false })
            {
                SetRagdolled(false);
                recovering.value = true;
                recoveredAt = Time.time + recoverySeconds;
            }
            else if (IsRecovering && Time.time >= recoveredAt) recovering.value = false;
        }

        void Apply(bool ragdoll)
        {
            if (applied == ragdoll) return;
            applied = ragdoll;
            if (!ragdoll && pelvis) StandAtPelvis();
            Vector3 carried = GetComponent<PlayerMotor>() is PlayerMotor motor && motor ? motor.Velocity : Vector3.zero;
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody body = bodies[i];
                if (!body) continue;
                if (!ragdoll)
                {
                    body.isKinematic = true;
                    body.transform.SetLocalPositionAndRotation(restPositions[i], restRotations[i]);
                    continue;
                }
                body.isKinematic = false;
                body.linearVelocity = carried;
                body.angularVelocity = Vector3.zero;
            }
        }

        /// <summary>Puts the root on the ground under the fallen pelvis, keeping its heading.</summary>
        void StandAtPelvis()
        {
            Vector3 at = pelvis.position;
            int count = Physics.RaycastNonAlloc(at + Vector3.up * .5f, Vector3.down, groundHits, 3f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                if (!groundHits[i].collider || groundHits[i].collider.transform.IsChildOf(transform)) continue;
                at.y = groundHits[i].point.y;
                break;
            }
            CharacterController capsule = GetComponent<CharacterController>();
            bool wasEnabled = capsule && capsule.enabled;
            if (wasEnabled) capsule.enabled = false;
            transform.position = at;
            if (wasEnabled) capsule.enabled = true;
            if (GetComponent<PlayerMotor>() is PlayerMotor motor && motor) motor.ResetMovingSurfaceTracking();
        }

        /// <summary>
        /// A thrown body lands on the first thing it meets that stands still; another body counts
        /// only when the thrown-impact policy accepts it as the landing. The time down counts from
        /// the landing.
        /// </summary>
        void Collided(Collision collision)
        {
            if (!isServer || !thrown || !collision.collider || collision.collider.transform.IsChildOf(transform)) return;
            bool landed = !collision.rigidbody || collision.rigidbody.isKinematic ||
                GetComponent<IPhysicalThrownImpactPolicy>() is IPhysicalThrownImpactPolicy policy && policy.ResolveThrownImpact(collision);
            if (!landed) return;
            thrown = false;
            downUntil = Time.time + downSeconds;
        }

        /// <summary>Passes the collisions of a limb to its ragdoll.</summary>
        sealed class BodyContact : MonoBehaviour
        {
            internal NetworkRagdoll ragdoll;

            void OnCollisionEnter(Collision collision)
            {
                if (ragdoll) ragdoll.Collided(collision);
            }
        }
    }
}
