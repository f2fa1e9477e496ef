/*
 * Gives a loot item server-side integrity that drops from water contact and from hard impacts. The
 * item is destroyed when integrity reaches zero. FixedUpdate also floats free pieces at the
 * surface and records the velocity that the collision handler uses to measure impact speed.
 */
namespace Pirateers
{
    using Physical;
    using PurrNet;
    using UnityEngine;
    using UnityEngine.Scripting;

    [Preserve, RequireComponent(typeof(PirateersItem))]
    public sealed class PirateersLoot : NetworkBehaviour
    {
        public SyncVar<int> value = new(20);
        public SyncVar<float> integrity = new(100f);
        public SyncVar<bool> enemyMerchandise = new(false);

        private Rigidbody body;
        private PirateersItem item;
        private float ignoreImpactsUntil;
        private Vector3 preSimulationVelocity;

        // A freshly spawned object's spawn impulse is not impact damage.
        public void SuppressImpacts(float seconds)
        {
            // Seconds are clamped at zero, so a negative value cannot move the window into the
            // past.
            if (isServer) ignoreImpactsUntil = Time.time + Mathf.Max(0, seconds);
        }

        private void Awake()
        {
            body = GetComponent<Rigidbody>(); item = GetComponent<PirateersItem>();
        }

        protected override void OnSpawned() { if (isServer) SuppressImpacts(.75f); }

        public void Damage(float amount)
        {
            // Damage is ignored off the server, before spawn, during session transitions and for
            // non-finite or non-positive amounts.
            PirateersSessionState session = PirateersSessionState.Current; if (!isServer || !isSpawned || !session || session.IsTransitioning || !float.IsFinite(amount) || amount <= 0) return;
            integrity.value = Mathf.Max(0, integrity.value - amount);
            // Integrity is clamped at zero, so destruction happens once it reaches zero.
            if (integrity.value <= 0) item.DestroyItem();
        }

        private void FixedUpdate()
        {
            // The velocity is stored before the early return on every peer, so collision handling
            // sees it from before the solver changed it.
            if (body) preSimulationVelocity = body.linearVelocity;
            PirateersSessionState session = PirateersSessionState.Current; PirateersWater water = PirateersWater.Current;
            if (!isServer || !isSpawned || !session || session.IsTransitioning || !body || !water) return;
            if (body.position.y < water.Height(body.position) + .1f)
            {
                // Free, non-kinematic pieces float with a clamped lift and horizontal drag.
                if (!body.isKinematic && item.Physical.HolderCount == 0)
                {
                    // Submersion is depth below the surface plus 0.25, measured from the centre of
                    // mass and capped at 1.5. At a depth of 0.75 the lift is 22 m/s², less 4 times
                    // the vertical speed.
                    float submerged = Mathf.Clamp(water.Height(body.position) - body.worldCenterOfMass.y + .25f, 0f, 1.5f);
                    body.AddForce(Vector3.up * (submerged * 22f - body.linearVelocity.y * 4f) -
                        Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up) * .7f, ForceMode.Acceleration);
                }
                // Every physics step spent in the water costs integrity, even while the item is
                // held or kinematic.
                Damage(Time.fixedDeltaTime * session.config.waterDamagePerSecond);
            }
        }

        private void OnCollisionEnter(Collision c)
        {
            if (!isServer || Time.time < ignoreImpactsUntil || !item) return;
            if (!PirateersImpactContact.TryNormalSpeed(c, item.Physical, preSimulationVelocity, out float normalSpeed))
                return;
            // Impacts below 4 m/s do no damage, and at 6 m/s the item loses 20.
            Damage(Mathf.Max(0, normalSpeed - 4f) * 10f);
            // The 0.15 s window keeps several contacts from one hit from each counting.
            ignoreImpactsUntil = Time.time + .15f;
        }
    }
}
