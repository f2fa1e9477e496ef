using System.Collections.Generic;
using Physical;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    /// <summary>
    /// Gunpowder cargo. Fire or ruin lights its fuse, and it goes off when the fuse burns down or
    /// at once on a hard enough knock: it hurts whatever is within the radius, less the farther
    /// away, and is gone.
    /// </summary>
    public sealed class PirateersExplosiveCargo : NetworkBehaviour
    {
        /// <summary>Water-clock time at which the lit fuse reaches the powder; 0 while unlit.</summary>
        public SyncVar<double> fuseEnds = new();
        public float fuseSeconds = 5f, detonationSpeed = 8f, radius = 4f, damage = 80f;
        readonly Collider[] hits = new Collider[128];
        readonly HashSet<NetworkHealth> actors = new();
        readonly HashSet<PirateersCargo> loads = new();
        bool exploded;

        /// <summary>Lights the fuse; a fuse already burning keeps its time.</summary>
        public void Arm()
        {
            if (!isServer || exploded || fuseEnds.value > 0) return;
            fuseEnds.value = PirateersWater.Seconds + fuseSeconds;
        }

        public void ServerImpact(float normalSpeed)
        {
            if (isServer && normalSpeed >= detonationSpeed) Explode();
        }

        void Update()
        {
            var session = PirateersSessionState.Current;
            if (!isServer || !isSpawned || fuseEnds.value <= 0 || session && session.IsTransitioning || PirateersWater.Seconds < fuseEnds.value) return;
            Explode();
        }

        void Explode()
        {
            var session = PirateersSessionState.Current;
            if (exploded || !isSpawned || !session || session.IsTransitioning) return;
            exploded = true;
            var point = transform.position;
            var cargo = GetComponent<PirateersCargo>();
            var count = Physics.OverlapSphereNonAlloc(point, radius, hits, ~0, QueryTriggerInteraction.Ignore);
            actors.Clear(); loads.Clear();
            for (var i = 0; i < count; i++)
            {
                if (!hits[i]) continue;
                var actor = hits[i].GetComponentInParent<NetworkHealth>(); if (actor) actors.Add(actor);
                var load = hits[i].GetComponentInParent<PirateersCargo>(); if (load && load != cargo) loads.Add(load);
            }
            // Damage falls off with distance to nothing at the radius. Other loads take it as
            // fire, so gunpowder nearby is lit in turn.
            foreach (var actor in actors)
            {
                var offset = actor.transform.position - point;
                actor.ServerApplyDamage(new DamageHit(Falloff(offset), actor.transform.position, offset.normalized, DismembermentRegion.Torso));
            }
            foreach (var load in loads) load.Damage(Falloff(load.transform.position - point), true);
            session.GetComponent<PirateersHazards>()?.ServerExplode(point, radius, damage);
            session.DestroyCargo(cargo);
        }

        float Falloff(Vector3 offset) => damage * Mathf.Clamp01(1f - offset.magnitude / Mathf.Max(.01f, radius));
    }
}
