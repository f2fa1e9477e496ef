using Actors;
using Interaction;
using Player;
using UnityEngine;

namespace Physical
{
    /// <summary>
    /// A held weapon that swings: each use winds up, sweeps the blade along the holder's validated
    /// aim within reach and strikes the first health it meets, then recovers before the next swing.
    /// The owner streams its aim during the windup, so the strike lands where the holder looks.
    /// </summary>
    public class MeleeInteraction : HeldItemInteraction
    {
        public float damage = 25f;
        public float reach = 2f;
        public float bladeRadius = .2f;
        [Tooltip("Seconds from the start of a swing to the strike.")]
        public float windup = .15f;
        [Tooltip("Seconds after the strike before the next swing.")]
        public float recovery = .45f;
        /// <summary>The server forgives this much of the recovery, so a client that timed its next swing by its own clock is not refused for latency jitter.</summary>
        const float RecoveryGrace = .1f;
        const float AimSendInterval = .05f;
        readonly RaycastHit[] hits = new RaycastHit[32];
        uint localActionId;
        float localStrikeAt, localReadyAt = -1000f, nextAimSendAt;
        uint preparedActionId, swingActionId;
        InteractionController swingHolder;
        Vector3 swingOrigin, swingDirection;
        double swingViewLag = -1;
        float strikeAt, readyAt = -1000f;

        public override InteractionMode Mode => InteractionMode.Instant;
        /// <summary>True for the local holder from the start of its own swing until the swing has recovered.</summary>
        public bool IsLocallyRecovering => HeldLocally && Time.time < localReadyAt;
        bool HeldLocally => Item && Item.PrimaryHolder is InteractionController holder && holder.IsLocalOwner;
        bool ServerRecovering => Time.time < readyAt - RecoveryGrace;

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            if (!ServerRecovering) return true;
            reason = "Recovering.";
            return false;
        }

        /// <summary>A strike driven by the domain's own combat: the holder has the weapon in hand and it has recovered.</summary>
        public bool CanMountedStrike(InteractionController controller) => controller && Item && controller.IsActiveSlotItem(Item) && !ServerRecovering;

        /// <summary>A mounted strike landed: the weapon recovers before it strikes again.</summary>
        public void ServerConsumeMountedHit(InteractionController controller)
        {
            if (!isServer || !controller || !Item || !controller.IsActiveSlotItem(Item)) return;
            readyAt = Time.time + recovery;
        }

        /// <summary>Takes the holder's latest validated aim for the swing of that action while it winds up.</summary>
        public void ServerSteerAim(InteractionController controller, uint actionId, Vector3 origin, Vector3 direction, double viewTick)
        {
            if (!isServer || !swingHolder || controller != swingHolder || actionId != swingActionId || Time.time >= strikeAt) return;
            swingOrigin = origin;
            swingDirection = direction;
            swingViewLag = viewTick >= 0 ? PresentTick - viewTick : -1;
        }

        /// <summary>The owner starts its swing: the recovery clock runs and its aim streams until the strike.</summary>
        public void BeginLocalSwing(uint actionId)
        {
            localActionId = actionId;
            localStrikeAt = Time.time + windup;
            localReadyAt = localStrikeAt + recovery;
            nextAimSendAt = 0f;
        }

        /// <summary>Names the action whose swing the next use begins, so aim updates for it are matched.</summary>
        public void ServerPrepareAim(uint actionId) => preparedActionId = actionId;

        protected override void OnInteractionCompleted(InteractionController player)
        {
            base.OnInteractionCompleted(player);
            if (!isServer || !player) return;
            swingHolder = player;
            swingActionId = preparedActionId;
            swingOrigin = player.ActionOrigin;
            swingDirection = player.ActionDirection;
            double viewTick = player.ServerActionViewTick;
            swingViewLag = viewTick >= 0 ? PresentTick - viewTick : -1;
            strikeAt = Time.time + windup;
            readyAt = strikeAt + recovery;
            if (windup <= 0f) Strike();
        }

        void Update()
        {
            if (localActionId != 0 && Time.time < localStrikeAt && Time.time >= nextAimSendAt && HeldLocally)
            {
                nextAimSendAt = Time.time + AimSendInterval;
                Item.PrimaryHolder.StreamMeleeAim(this, localActionId);
            }
            if (isServer && swingHolder && Time.time >= strikeAt) Strike();
        }

        void Strike()
        {
            InteractionController holder = swingHolder;
            swingHolder = null;
            // The strike lands only while the holder still has the weapon in hand and can act.
            if (!holder || !Item || !holder.IsActiveSlotItem(Item) || !holder.CanStartInteraction || swingDirection.sqrMagnitude < 1e-6f) return;
            Vector3 direction = swingDirection.normalized, origin = swingOrigin;
            foreach (IHeldMeleePosePolicy pose in holder.GetComponents<IHeldMeleePosePolicy>())
                if (pose.TryGetStroke(holder, out Pose stroke)) { origin += Quaternion.LookRotation(direction) * stroke.position; break; }
            // The holder saw the world as it was this many ticks ago when it aimed; the hitboxes go back as far.
            bool rewound = swingViewLag >= 0 && ActorHitbox.RewindTo(PresentTick - swingViewLag);
            NetworkHealth target = null;
            RaycastHit best = default;
            try
            {
                NetworkHealth own = holder.GetComponentInParent<NetworkHealth>();
                int count = Physics.SphereCastNonAlloc(origin, bladeRadius, direction, hits, reach, ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < count; i++)
                {
                    RaycastHit hit = hits[i];
                    if (!hit.collider || hit.collider.transform.IsChildOf(holder.transform) || hit.collider.transform.IsChildOf(transform) || target && hit.distance >= best.distance) continue;
                    NetworkHealth health = hit.collider.transform.GetComponentInParent<NetworkHealth>();
                    if (!health || health == own || health.IsDead) continue;
                    target = health;
                    best = hit;
                }
            }
            finally { if (rewound) ActorHitbox.RestoreRewind(); }
            if (!target) return;
            foreach (IMeleeDamagePolicy policy in holder.GetComponents<IMeleeDamagePolicy>())
                if (!policy.AllowsDamage(target.transform)) return;
            float dealt = target.ServerApplyDamage(new DamageHit(damage, best.point, direction, NetworkHealth.ResolveRegion(best.collider.transform, best.collider.attachedRigidbody, target)));
            if (dealt > 0f && NetworkHealth.IsPlayerTarget(target.transform)) holder.GetComponent<NetworkPlayer>()?.ServerHitConfirm();
        }

        double PresentTick => networkManager?.tickModule?.syncedPreciseTick ?? 0d;
    }
}
