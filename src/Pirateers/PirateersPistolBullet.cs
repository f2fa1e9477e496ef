/*
 * Simulates a pistol round on the server and mirrors it on clients. The server moves a
 * non-kinematic rigidbody and, each physics step, sweeps from the last position to the current
 * one, capping the total path at MaximumTravel and publishing the position through a SyncVar.
 * Clients hold a kinematic copy with its collider disabled and ease it toward the synced position.
 * Hits from the sweep or from OnCollisionEnter both go through Resolve, which damages what was
 * hit, lights fire along the path, broadcasts an impact and despawns. Reaching water, using up the
 * range or a session transition also ends the round. The static Active count is what the pistol
 * checks against its limit of 64.
 */
using System.Runtime.CompilerServices;
using Physical;
using Player;
using PurrNet;
using PurrNet.Packing;
using PurrNet.Modules;
using PurrNet.Transports;
using UnityEngine;
namespace Pirateers
{
    public sealed class PirateersPistolBullet : NetworkBehaviour
    {
        public const float Speed = 160f;
        public const float MaximumTravel = 80f;
        /// <summary>
        /// Incremented in OnSpawned and decremented in OnDespawned only for initialized bullets,
        /// clamped at zero.
        /// </summary>
        public static int Active;
        public SyncVar<Vector3> position = new SyncVar<Vector3>(default(Vector3), 0f, false);
        public Vector3 launchVelocity;
        public float damage = 40f;
        public NetworkPlayer shooter;
        public Transform sourceWeapon;
        /// <summary>
        /// Hit buffer reused for every sweep, so each step allocates no new array.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[48];
        private Rigidbody body;
        private Vector3 previous;
        private float travelled;
        /// <summary>
        /// Set by whichever path ends the round first (sweep, collision, water or range), so damage
        /// and despawn happen only once.
        /// </summary>
        private bool resolved;
        private bool initialized;

        private void Awake()
        {
            body = GetComponent<Rigidbody>();
        }

        protected override void OnSpawned()
        {
            Active++;
            resolved = false;
            travelled = 0f;
            previous = transform.position;
            if (isServer)
            {
                // launchVelocity must already be set before Spawn. The server owns the physics
                // body.
                body.isKinematic = false;
                body.linearVelocity = launchVelocity;
                position.value = previous;
                Collider ownCollider = GetComponent<Collider>();
                // Collisions with the shooter's and the weapon's colliders are ignored so the
                // round cannot strike its own firer at the muzzle.
                if (shooter)
                {
                    Collider[] shooterColliders = shooter.GetComponentsInChildren<Collider>();
                    foreach (Collider other in shooterColliders)
                    {
                        Physics.IgnoreCollision(ownCollider, other);
                    }
                }
                if (sourceWeapon)
                {
                    Collider[] weaponColliders = sourceWeapon.GetComponentsInChildren<Collider>();
                    foreach (Collider other in weaponColliders)
                    {
                        Physics.IgnoreCollision(ownCollider, other);
                    }
                }
            }
            else
            {
                // Clients never detect hits themselves. They only display the server's synced
                // position.
                body.isKinematic = true;
                GetComponent<Collider>().enabled = false;
            }
            initialized = true;
        }

        private void FixedUpdate()
        {
            if (!isSpawned || !initialized || resolved)
            {
                return;
            }
            if (!isServer)
            {
                // Exponential easing: at a fixed step of 0.02 s the factor is 1 - e^-0.7, about
                // 0.50, so about half the remaining gap closes each step.
                body.MovePosition(Vector3.Lerp(body.position, position.value, 1f - Mathf.Exp(-35f * Time.fixedDeltaTime)));
                return;
            }
            PirateersSessionState session = PirateersSessionState.Current;
            // Rounds are removed outright during a session transition, with no impact effect.
            if (session != null && session.IsTransitioning)
            {
                Despawn();
                return;
            }
            Vector3 next = body.position;
            float step = Vector3.Distance(previous, next);
            // Shortens the last segment to the remaining range. Example: with 78 travelled and a
            // 3.2 step, next moves only 2 units, travelled reaches 80 and the round despawns below
            // unless something is hit.
            if (step > MaximumTravel - travelled)
            {
                next = previous + (next - previous).normalized * (MaximumTravel - travelled);
                step = MaximumTravel - travelled;
            }
            travelled += step;
            // Sweeps with a 0.015 radius, excluding the round itself, the shooter and the weapon.
            if (PirateersBallistics.Sweep(previous, next, 0.015f, hits, transform, shooter ? shooter.transform : null, out var hit, sourceWeapon))
            {
                Resolve(hit.collider, hit.point, hit.normal);
                return;
            }
            // Skipped when the body did not move, which would otherwise divide by zero.
            if (step > 0f)
            {
                PirateersSessionState.Current?.GetComponent<PirateersFire>()?.IgniteRay(previous, (next - previous) / step, step);
            }
            PirateersWater water = PirateersWater.Current;
            // Water ends the round with a wet impact facing straight up and deals no damage.
            if (water && next.y <= water.Height(next))
            {
                ImpactObserversRpc(next, Vector3.up, wet: true);
                resolved = true;
                Despawn();
                return;
            }
            // previous advances only after a clean step, so the next sweep starts where this one
            // ended.
            previous = next;
            position.value = next;
            if (travelled >= MaximumTravel)
            {
                resolved = true;
                Despawn();
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (isServer && isSpawned && initialized && !resolved)
            {
                ContactPoint contact = collision.GetContact(0);
                // A contact beyond the remaining range despawns the round silently instead of
                // counting as a hit.
                if (travelled + Vector3.Distance(previous, contact.point) > MaximumTravel)
                {
                    resolved = true;
                    Despawn();
                }
                else
                {
                    Resolve(collision.collider, contact.point, contact.normal);
                }
            }
        }

        private void Resolve(Collider target, Vector3 point, Vector3 normal)
        {
            if (!resolved)
            {
                resolved = true;
                // Hit direction comes from the body's current velocity, not from the launch
                // direction.
                Vector3 direction = body.linearVelocity.normalized;
                NetworkHealth health = target.GetComponentInParent<NetworkHealth>();
                // Targets that IsPlayerTarget reports get no health damage here. Cargo, loot and
                // rum are checked independently, so one target can be affected by several of them.
                if (health && !NetworkHealth.IsPlayerTarget(health.transform))
                {
                    health.ServerApplyDamage(new DamageHit(damage, point, direction, NetworkHealth.ResolveRegion(target.transform, target.attachedRigidbody, health)));
                }
                PirateersCargo cargo = target.GetComponentInParent<PirateersCargo>();
                if (cargo)
                {
                    cargo.Damage(damage, fire: false);
                }
                PirateersLoot loot = target.GetComponentInParent<PirateersLoot>();
                if (loot)
                {
                    loot.Damage(damage);
                }
                PirateersRum rum = target.GetComponentInParent<PirateersRum>();
                if (rum)
                {
                    rum.Shot();
                }
                PirateersFire fire = PirateersSessionState.Current?.GetComponent<PirateersFire>();
                if (fire)
                {
                    // The extra 0.05 carries the fire ray just past the impact point.
                    fire.IgniteRay(previous, (point - previous).normalized, Vector3.Distance(previous, point) + 0.05f);
                }
                ImpactObserversRpc(point, normal, wet: false);
                Despawn();
            }
        }

        /// <summary>
        /// runLocally lets the server show the impact as well.
        /// </summary>
        [ObserversRpc(Channel.ReliableOrdered, runLocally: true)]
		public void ImpactObserversRpc(Vector3 point, Vector3 normal, bool wet)
        {
            PirateersProjectileEffects.Impact(point, normal, wet, 0.35f);
        }

        protected override void OnDespawned()
        {
            if (initialized)
            {
                // The initialized guard keeps a despawn without a prior OnSpawned from lowering
                // the count.
                Active = Mathf.Max(0, Active - 1);
            }
            initialized = false;
            base.OnDespawned();
        }
    }
}
