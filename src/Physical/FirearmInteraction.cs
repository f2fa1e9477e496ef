/*
 * Server-side firing and magazine logic for a held gun. A completed use spends a round and, when
 * it can, rewinds actor hitboxes to the holder's view tick. It then casts along the validated aim
 * and damages the health above the nearest collider that is neither the holder nor the gun. The
 * hitboxes are restored afterwards. An empty magazine starts a reload, which Update finishes once
 * reloadSeconds have passed.
 */
using Actors;
using Interaction;
using Player;
using PurrNet;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// A held gun: each use fires one round along the holder's validated aim and damages the health
    /// behind the first collider it hits. An empty magazine refuses to fire and reloads.
    /// </summary>
    public class FirearmInteraction : HeldItemInteraction
    {
        public int magazineSize = 6;
        public float reloadSeconds = 2f;
        public float damage = 35f;
        public float range = 60f;
        public SyncVar<int> rounds = new();
        public SyncVar<bool> reloading = new();
        readonly RaycastHit[] hits = new RaycastHit[32];
        float reloadDoneAt;

        public override InteractionMode Mode => InteractionMode.Instant;
        public bool IsReloading => reloading.value;

        protected override void OnSpawned()
        {
            base.OnSpawned();
            // Only the server fills the magazine at spawn; clients receive the count through the
            // sync var.
            if (isServer) rounds.value = magazineSize;
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            // An empty reason means the gun can fire; reloading and an empty magazine each block
            // the use with their own prompt.
            reason = reloading.value ? "Reloading." : rounds.value <= 0 ? "Reload." : string.Empty;
            return reason.Length == 0;
        }

        /// <summary>Starts a reload unless the magazine is full or one already runs; the rounds refill when it ends.</summary>
        public void ServerReload()
        {
            if (!isServer || reloading.value || rounds.value >= magazineSize) return;
            reloading.value = true;
            // The refill happens in Update once this time passes.
            reloadDoneAt = Time.time + reloadSeconds;
        }

        protected override void OnInteractionCompleted(InteractionController player)
        {
            base.OnInteractionCompleted(player);
            // With no rounds left, completing the use fires nothing.
            if (!isServer || !player || rounds.value <= 0) return;
            rounds.value--;
            Vector3 origin = player.ActionOrigin, direction = player.ActionDirection.normalized;
            double viewTick = player.ServerActionViewTick;
            // The rewind applies only for a non-negative view tick where RewindTo succeeds, and
            // only then is it undone.
            bool rewound = viewTick >= 0 && ActorHitbox.RewindTo(viewTick);
            RaycastHit best = default;
            try
            {
                int count = Physics.RaycastNonAlloc(origin, direction, hits, range, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = hits[i];
                    // Raycast results come back unordered, so the loop keeps the nearest hit and
                    // skips the holder's and the gun's own colliders.
                    if (!hit.collider || hit.collider.transform.IsChildOf(player.transform) || hit.collider.transform.IsChildOf(transform) || best.collider && hit.distance >= best.distance) continue;
                    best = hit;
                }
            }
            finally { if (rewound) ActorHitbox.RestoreRewind(); }
            NetworkHealth health = best.collider ? best.collider.transform.GetComponentInParent<NetworkHealth>() : null;
            // A hit confirm goes to the shooter only when damage was actually applied and the
            // target is a player.
            if (health && health.ServerApplyDamage(new DamageHit(damage, best.point, direction, NetworkHealth.ResolveRegion(best.collider.transform, best.collider.attachedRigidbody, health))) > 0f &&
                NetworkHealth.IsPlayerTarget(health.transform)) player.GetComponent<NetworkPlayer>()?.ServerHitConfirm();
            // Firing the last round starts the reload automatically.
            if (rounds.value <= 0) ServerReload();
        }

        void Update()
        {
            // Finishes a running reload on the server once its time is up.
            if (!isServer || !reloading.value || Time.time < reloadDoneAt) return;
            rounds.value = magazineSize;
            reloading.value = false;
        }
    }
}
