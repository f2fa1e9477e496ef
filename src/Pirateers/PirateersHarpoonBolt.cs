using System.Collections.Generic;
using Physical;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    /// <summary>
    /// Harpoon ammunition. The server flies it, sticks it where it hits and keeps it posed while it
    /// belongs to a gun; its transform origin is the tip, where the line ends.
    /// </summary>
    public sealed class PirateersHarpoonBolt : NetworkBehaviour
    {
        public PirateersHarpoonAmmoConfig config;
        public SyncVar<PirateersHarpoon> gun = new();
        public SyncVar<bool> spent = new(), embedded = new(), flying = new();
        /// <summary>Rotation of the bolt in the space of what it sticks in.</summary>
        public SyncVar<Quaternion> facing = new();
        /// <summary>Point of the tip in the local space of what it sticks in.</summary>
        public SyncVar<Vector3> contact = new();
        const float Radius = .06f, MaximumFlight = 10f;
        readonly RaycastHit[] hits = new RaycastHit[32];
        readonly List<Collider> ignoring = new();
        Vector3 velocity;
        Transform ship, stuck;
        float flightTime;
        double embeddedAt;

        public Vector3 LineEnd => transform.position;
        /// <summary>Sitting loaded in a gun, not fired.</summary>
        public bool ProtectedLoaded => gun.value && gun.value.loaded.value && gun.value.activeBolt.value != this;

        Rigidbody Body => GetComponent<Rigidbody>();

        /// <summary>Loaded into the gun: held still in the barrel, clear of the gun's colliders.</summary>
        internal void Hold(PirateersHarpoon harpoon)
        {
            gun.value = harpoon; flying.value = embedded.value = false; stuck = null;
            if (Body) Body.isKinematic = true;
            Ignore(harpoon.transform);
        }

        internal void Launch(Vector3 origin, Vector3 launchVelocity, Transform vessel)
        {
            transform.SetPositionAndRotation(origin, Quaternion.LookRotation(launchVelocity));
            velocity = launchVelocity; ship = vessel; flightTime = 0;
            embedded.value = false; stuck = null; flying.value = true;
            if (Body) Body.isKinematic = true;
        }

        /// <summary>Comes out of what it stuck in; with no gun left it falls free.</summary>
        internal void Loosen()
        {
            embedded.value = false; stuck = null; Ignore(null);
            if (!gun.value) Free();
        }

        /// <summary>No longer the gun's: an ordinary item again.</summary>
        internal void Free()
        {
            gun.value = null; flying.value = embedded.value = false; stuck = null; Ignore(null);
            if (Body) Body.isKinematic = false;
        }

        void Ignore(Transform other)
        {
            Collider[] own = GetComponentsInChildren<Collider>();
            foreach (var c in ignoring) if (c) foreach (var mine in own) Physics.IgnoreCollision(mine, c, false);
            ignoring.Clear();
            if (!other) return;
            foreach (var c in other.GetComponentsInChildren<Collider>())
            {
                if (c.transform.IsChildOf(transform)) continue;
                ignoring.Add(c);
                foreach (var mine in own) Physics.IgnoreCollision(mine, c, true);
            }
        }

        void FixedUpdate()
        {
            if (!isServer || !isSpawned || !flying.value) return;
            PirateersHarpoon harpoon = gun.value;
            if (!harpoon) { Free(); return; }
            float dt = Time.fixedDeltaTime;
            flightTime += dt;
            velocity += Physics.gravity * dt;
            Vector3 from = transform.position, to = from + velocity * dt;
            if (harpoon.lineFitted.value)
            {
                // At full length the line holds the bolt: it loses its outward speed and swings on
                // the line.
                Vector3 span = to - harpoon.LineOrigin;
                if (span.magnitude > harpoon.lineLength)
                {
                    to = harpoon.LineOrigin + span.normalized * harpoon.lineLength;
                    velocity = Vector3.ProjectOnPlane(velocity, span.normalized);
                }
            }
            if (PirateersBallistics.Sweep(from, to, Radius, hits, transform, ship, out RaycastHit hit, harpoon.transform))
            {
                // A cast that starts inside a collider reports no point; the bolt then sticks where
                // it was.
                Embed(harpoon, hit.collider, hit.distance > 0 ? hit.point : from, hit.normal);
                return;
            }
            PirateersWater water = PirateersWater.Current;
            if (water && to.y <= water.Height(to))
            {
                to.y = water.Height(to);
                transform.position = to;
                flying.value = false;
                SplashObserversRpc(to);
                harpoon.Stopped(this, true);
                return;
            }
            transform.SetPositionAndRotation(to,
                velocity.sqrMagnitude > .0001f ? Quaternion.LookRotation(velocity) : transform.rotation);
            if (flightTime < MaximumFlight) return;
            flying.value = false;
            harpoon.Stopped(this, false);
        }

        void Embed(PirateersHarpoon harpoon, Collider hit, Vector3 point, Vector3 normal)
        {
            Vector3 direction = velocity.normalized;
            Quaternion rotation = velocity.sqrMagnitude > .0001f ? Quaternion.LookRotation(velocity) : transform.rotation;
            float damage = config ? config.impactDamage : 0;
            var health = hit.GetComponentInParent<NetworkHealth>();
            // Like a pistol shot, the bolt does not hurt players.
            if (health && damage > 0 && !NetworkHealth.IsPlayerTarget(health.transform))
                health.ServerApplyDamage(new DamageHit(damage, point, direction,
                    NetworkHealth.ResolveRegion(hit.transform, hit.attachedRigidbody, health)));
            stuck = harpoon.Strike(hit);
            contact.value = stuck.InverseTransformPoint(point);
            facing.value = Quaternion.Inverse(stuck.rotation) * rotation;
            transform.SetPositionAndRotation(point, rotation);
            Ignore(stuck);
            // A bolt that bites into something is broken; one that hooks a swimmer is not.
            if (!stuck.GetComponent<PirateersSwimmer>()) spent.value = true;
            embedded.value = true; embeddedAt = PirateersWater.Seconds; flying.value = false;
            ImpactObserversRpc(point, normal);
            harpoon.Stopped(this, false);
        }

        void LateUpdate()
        {
            if (!isServer || !isSpawned || flying.value) return;
            PirateersHarpoon harpoon = gun.value;
            if (ProtectedLoaded) { transform.SetPositionAndRotation(harpoon.LineOrigin, harpoon.AimRotation); return; }
            if (harpoon && harpoon.caught.value && harpoon.activeBolt.value == this)
            {
                transform.SetPositionAndRotation(harpoon.ReturnContact, harpoon.ReturnAnchor.rotation);
                return;
            }
            if (embedded.value)
            {
                var item = GetComponent<PhysicalItem>();
                float hold = config ? config.attachmentSeconds : 60f;
                // The hold gives way when what it stuck in is gone, when someone takes the bolt, or
                // after the ammunition's attachment time.
                if (!stuck || item && item.State != PhysicalItemState.Free || PirateersWater.Seconds - embeddedAt > hold)
                {
                    Loosen();
                    return;
                }
                transform.SetPositionAndRotation(stuck.TransformPoint(contact.value), stuck.rotation * facing.value);
                return;
            }
            // A bolt loose on the line floats on the water it lies in.
            PirateersWater water = PirateersWater.Current;
            if (harpoon && water && transform.position.y < water.Height(transform.position))
            {
                Vector3 p = transform.position; p.y = water.Height(p);
                transform.position = p;
            }
        }

        [ObserversRpc(runLocally: true)]
        void SplashObserversRpc(Vector3 point)
        {
            if (PirateersWater.Current) PirateersWater.Current.GetComponent<PirateersSeaEffects>()?.Splash(point, .6f, true);
        }

        [ObserversRpc(runLocally: true)]
        void ImpactObserversRpc(Vector3 point, Vector3 normal) => PirateersProjectileEffects.Impact(point, normal, false, .5f);
    }
}
