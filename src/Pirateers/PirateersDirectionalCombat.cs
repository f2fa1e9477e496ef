/*
 * Directional sword combat.
 *
 * The server owns the contact instant and victim. The owner predicts only its
 * own strike and reconciles through the target acknowledgement RPC. Player hits
 * rewind the actor hitboxes to the attacker's validated view tick.
 */
using System;
using Mosaic.Audios.Runtime;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;
using Actors;
using Interaction;
using Physical;
using Player;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    /// <summary>
    /// Runs one actor's directional sword duel: an input chord picks a strike direction, the owner
    /// predicts the stroke locally, and the server schedules it, finds the victim and resolves it.
    /// On the owner, HandleSwordInput buffers a direction, starts a predicted stroke once the local
    /// cooldown allows, and sends the aim, tick and a rising sequence number to AttackServerRpc.
    /// The server validates the request, records the strike in an eight-slot ring through Begin,
    /// and answers through AttackResultTargetRpc. Enemy strikes enter through ServerEnemyAttack
    /// instead. Each server Update samples contact, tries clashes and enemy guards, then applies
    /// damage at resolveAt, while SyncVars carry the timing that drives the visual properties on
    /// every peer.
    /// </summary>
    [Preserve]
    public sealed class PirateersDirectionalCombat : NetworkBehaviour
    {
        /// <summary>
        /// When this is null, Active is false and every input, RPC and update path does nothing.
        /// </summary>
        public PirateersDirectionalCombatConfig config;

        public SyncVar<byte> direction = new();
        /// <summary>
        /// The -100.0 default, which ServerCancel also writes, puts the stroke window far in the
        /// past, so Telegraphing and ShowingStroke read false.
        /// </summary>
        public SyncVar<double> started = new(-100.0);
        /// <summary>
        /// End time of the clash flash; TryEnemyGuard stretches it to the guard duration on the
        /// guarding enemy.
        /// </summary>
        public SyncVar<double> clashUntil = new();
        public SyncVar<double> stunnedUntil = new();
        public SyncVar<double> guardStarted = new(-100.0);
        public SyncVar<byte> guardDirection = new();
        /// <summary>
        /// This buffer is reused by every sphere cast, so a cast reports at most 32 colliders.
        /// </summary>
        private readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// Ring of reused strike records indexed by cursor; Begin refuses a new strike while the
        /// slot it would reuse is still live and unresolved.
        /// </summary>
        private readonly Attack[] history = new Attack[8];
        private InteractionController controller;
        private NetworkHealth health;
        private NetworkRagdoll ragdoll;
        private PirateersEnemyActor enemy;
        private int cursor;
        /// <summary>
        /// Owner-side request counter, pre-incremented per request, so the first request is 1 and
        /// beats the server's initial receivedSequence of 0.
        /// </summary>
        private uint localSequence;
        private uint receivedSequence;
        /// <summary>
        /// Server-side earliest time Begin accepts the next strike.
        /// </summary>
        private double readyAt;
        /// <summary>
        /// Owner-side predicted start time; -100.0 means there is no prediction.
        /// </summary>
        private double predictedStart = -100.0;
        private double localReadyAt;
        private PirateersStrikeDirection predictedDirection;
        private double bufferedUntil;
        private PirateersStrikeDirection buffered;
        private bool hasBuffer;
        private readonly PirateersDirectionalInput chord = new();

        public bool Active => PirateersCombatMode.Directional && config != null;
        public bool IsStunned => Active && PirateersWater.Seconds < stunnedUntil.value;
        /// <summary>
        /// The owner shows its prediction only while it is newer than the synced start. Once
        /// AttackResultTargetRpc copies the server time into predictedStart, the two are equal and
        /// the synced value wins.
        /// </summary>
        public double VisualStart => isOwner && predictedStart > started.value
            ? predictedStart
            : started.value;
        public PirateersStrikeDirection VisualDirection => isOwner && predictedStart > started.value
            ? predictedDirection
            : (PirateersStrikeDirection)direction.value;
        public float Windup => enemy != null ? config.enemyTelegraph : config.playerWindup;
        /// <summary>
        /// Enemy recovery is capped so that windup plus recovery fits in EnemySpacing. For example,
        /// telegraph 0.6, spacing 1.5 and enemyRecovery 1.2 give min(1.2, 0.9) = 0.9.
        /// </summary>
        public float Recovery => enemy != null
            ? Mathf.Min(config.enemyRecovery, config.EnemySpacing - Windup)
            : config.playerRecovery;
        public bool Telegraphing =>
            Active
            && PirateersWater.Seconds >= VisualStart
            && PirateersWater.Seconds < VisualStart + Windup
            && !IsStunned;
        public bool ShowingStroke =>
            Active
            && PirateersWater.Seconds >= VisualStart
            && PirateersWater.Seconds < VisualStart + Windup + Recovery
            && !IsStunned;
        public bool Clashing => Active && PirateersWater.Seconds < clashUntil.value;
        /// <summary>
        /// Only enemies guard, and only for enemyGuardDuration seconds after guardStarted.
        /// </summary>
        public bool Guarding =>
            enemy != null && Active && !IsStunned
            && PirateersWater.Seconds >= guardStarted.value
            && PirateersWater.Seconds < guardStarted.value + config.enemyGuardDuration;

        /// <summary>
        /// Looked up on every access; it is null when no melee item is held.
        /// </summary>
        private PhysicalItem Sword => PirateersHands.FindHeld<MeleeInteraction>(controller)?.GetComponent<PhysicalItem>();

        private void Awake()
        {
            controller = GetComponent<InteractionController>();
            health = GetComponent<NetworkHealth>();
            enemy = GetComponent<PirateersEnemyActor>();
            ragdoll = GetComponent<NetworkRagdoll>();
            // The slots are created once here and overwritten in place by Begin.
            for (int i = 0; i < history.Length; i++) history[i] = new();
        }

        /// <summary>
        /// Requires a live health component. A missing ragdoll or controller skips its checks, but
        /// a ragdolled or recovering actor, or a blocked controller, cannot fight.
        /// </summary>
        private bool CanFight => health
            && !health.IsDead
            && (ragdoll == null || (!ragdoll.IsRagdolled && !ragdoll.IsRecovering))
            && (controller == null || (controller.CanStartInteraction && !controller.InputBlocked));

        public void CancelInput()
        {
            chord.Clear();
            hasBuffer = false;
        }

        /// <summary>
        /// Returns false only when directional combat is off or no melee item is held. Otherwise it
        /// returns true, even when the input is dropped because the actor cannot fight.
        /// </summary>
        public bool HandleSwordInput(bool left, bool right)
        {
            if (!Active || Sword == null) { CancelInput(); return false; }
            if (!CanFight) { CancelInput(); return true; }
            double now = PirateersWater.Seconds;
            // Feed yields a direction only once the chord is complete within chordWindow.
            if (chord.Feed(now, left, right, config.chordWindow) is PirateersStrikeDirection chosen) Queue(chosen, now);
            // With inputBuffer 0.2, a chord chosen at 5.0 lasts until 5.2. If localReadyAt is 5.1,
            // it fires on the first call at or after 5.1; if it is still blocked after 5.2, it is
            // dropped.
            if (hasBuffer)
            {
                if (now > bufferedUntil) hasBuffer = false;
                else if (now >= localReadyAt && !IsStunned)
                {
                    var held = buffered;
                    hasBuffer = false;
                    // The stroke is shown and the cooldown taken before the server replies; a
                    // rejection rolls both back.
                    predictedStart = now;
                    predictedDirection = held;
                    localReadyAt = now + config.PlayerCooldown;
                    var aim = controller.AimRay;
                    // The tick is 0 when no tick module exists.
                    AttackServerRpc((byte)held, aim.origin, aim.direction,
                        networkManager?.tickModule?.syncedPreciseTick ?? 0,
                        ++localSequence);
                }
            }
            return true;
        }

        /// <summary>
        /// A newer chord overwrites any buffered one. A negative inputBuffer is clamped to zero, so
        /// the chord can fire only in the same call.
        /// </summary>
        private void Queue(PirateersStrikeDirection chosen, double now)
        {
            buffered = chosen;
            bufferedUntil = now + Mathf.Max(0f, config.inputBuffer);
            hasBuffer = true;
        }

        [ServerRpc]
        private void AttackServerRpc(byte chosen, Vector3 origin, Vector3 forward, double tick, uint sequence, RPCInfo info = default)
        {
            // Drops requests from anyone but the owner, as well as repeated or out-of-order
            // sequences. The sequence is recorded even when the strike itself is later refused.
            if (!owner.HasValue || info.sender != owner.Value || sequence <= receivedSequence) return;
            receivedSequence = sequence;
            bool accepted = false;
            double now = PirateersWater.Seconds;
            PhysicalItem weapon = Sword;
            // Accepts only direction bytes 0 to 2.
            if (chosen <= 2 && Active && CanFight && !IsStunned && weapon)
            {
                var hands = GetComponent<PirateersHands>();
                // A missing hands component yields null, not false, so the strike is refused.
                if (hands?.ReleasePending(weapon) == false)
                {
                    var melee = weapon.GetComponent<MeleeInteraction>();
                    if (melee != null && melee.CanMountedStrike(controller)
                        && controller.TryValidateTimedAction(new Ray(origin, forward), tick,
                               config.maximumLatencyCompensation, out Ray aim, out double latency, out double viewTick))
                    {
                        // The start is backdated by the validated latency. For example, now 20.0
                        // and latency 0.08 start the stroke at 19.92, with contact at 19.92 plus
                        // Windup.
                        now -= latency;
                        accepted = Begin((PirateersStrikeDirection)chosen, now, aim, viewTick, weapon,
                            config.playerDamage, 0, -1);
                    }
                }
            }
            // A reply is sent for every request that passed the sequence check, whether or not the
            // strike was accepted.
            if (owner.HasValue) AttackResultTargetRpc(owner.Value, sequence, accepted, now);
        }

        [TargetRpc]
        private void AttackResultTargetRpc(PlayerID player, uint sequence, bool accepted, double time)
        {
            // Replies to older requests are ignored; only the latest request's outcome is applied.
            if (!isOwner || sequence != localSequence) return;
            // A refusal clears the predicted stroke and frees the local cooldown at once.
            if (!accepted) { predictedStart = -100.0; localReadyAt = PirateersWater.Seconds; return; }
            predictedStart = time;
            localReadyAt = time + config.PlayerCooldown;
        }

        /// <summary>
        /// Enemy strikes aim from 1.2 above this actor toward 0.8 above the victim. A viewTick of
        /// -1 disables rewind, and a null weapon skips the held-weapon checks, the early clash
        /// check, guard rolls and the mounted-hit bookkeeping.
        /// </summary>
        public bool ServerEnemyAttack(PirateersStrikeDirection chosen, Player.NetworkPlayer victim, int combo, int hit)
        {
            if (!isServer || !Active || !CanFight || IsStunned || victim == null) return false;
            var source = transform.position + Vector3.up * 1.2f;
            return Begin(chosen, PirateersWater.Seconds, new Ray(source, victim.transform.position + Vector3.up * 0.8f - source),
                -1.0, null, config.enemyDamage, combo, hit, victim);
        }

        private bool Begin(PirateersStrikeDirection chosen, double time, Ray aim, double viewTick,
            PhysicalItem weapon, float damage, int combo, int comboHit, Player.NetworkPlayer trackedTarget = null)
        {
            // The 1e-6 tolerance lets a time that equals readyAt after rounding pass.
            if (time + 0.000001 < readyAt) return false;
            var attack = history[cursor];
            // At most eight unresolved strikes can be pending at once.
            if (attack.live && !attack.resolved) return false;
            cursor = (cursor + 1) % history.Length;
            attack.live = true; attack.sampled = attack.resolved = attack.parried = false;
            attack.guardRoll.Reset();
            attack.direction = chosen; attack.start = time;
            attack.contact = time + Windup;
            // For example, contact 10.5, parryWindow 0.2 and maximumLatencyCompensation 0.25 give
            // 10.85. This keeps damage waiting long enough for a late-arriving, backdated opposing
            // strike inside the parry window to be matched by TryClash.
            attack.resolveAt = attack.contact + config.parryWindow * 0.5f + config.maximumLatencyCompensation;
            attack.aim = aim; attack.viewTick = viewTick; attack.weapon = weapon;
            attack.damage = damage;
            attack.position = transform.position; attack.forward = aim.direction;
            attack.victim = null; attack.enemyTarget = trackedTarget; attack.combo = combo; attack.comboHit = comboHit;
            // Enemies wait the shorter of spacing and a full stroke; players wait PlayerCooldown.
            readyAt = time + (enemy ? Mathf.Min(config.EnemySpacing, Windup + Recovery) : config.PlayerCooldown);
            // These SyncVars drive VisualStart and VisualDirection on every peer.
            direction.value = (byte)chosen; started.value = time;
            return true;
        }

        private void Update()
        {
            if (!isServer || !isSpawned) return;
            // Losing the ability to fight resolves every pending strike with no damage.
            if (!Active || !CanFight || IsStunned) { ServerCancel(); return; }
            double now = PirateersWater.Seconds;
            for (int i = 0; i < history.Length; i++)
            {
                var attack = history[i];
                if (!attack.live || attack.resolved) continue;
                // A strike is dropped silently when its weapon is no longer held by this
                // controller.
                if (attack.weapon && (!controller || !attack.weapon.IsHeldBy(controller)))
                {
                    attack.resolved = true;
                    continue;
                }
                // Contact is sampled once, at the first update at or after the contact time.
                if (!attack.sampled && now >= attack.contact) SampleContact(attack);
                // Between contact and resolveAt, weapon strikes that hit a living victim are
                // checked every update, so a clash or guard can end them before any damage is
                // applied.
                if (attack.weapon && attack.sampled && !attack.resolved && attack.victim && !attack.victim.IsDead)
                {
                    var other = attack.victim.GetComponent<PirateersDirectionalCombat>();
                    if (other && (TryClash(attack, other) || TryEnemyGuard(attack, other))) attack.resolved = true;
                }
                if (now < attack.resolveAt || attack.resolved) continue;
                // The clash and guard checks run once more at resolveAt. Damage is applied only if
                // both fail, and the mounted-hit bookkeeping and hit confirm follow only when the
                // damage dealt is positive on a weapon strike.
                if (attack.victim && !attack.victim.IsDead)
                {
                    var other = attack.victim.GetComponent<PirateersDirectionalCombat>();
                    if ((other == null || (!TryClash(attack, other) && !TryEnemyGuard(attack, other)))
                        && attack.victim.ServerApplyDamage(new DamageHit(attack.damage, attack.hitPoint, attack.aim.direction, DismembermentRegion.None)) > 0f
                        && attack.weapon)
                    {
                        attack.weapon.GetComponent<MeleeInteraction>()?.ServerConsumeMountedHit(controller);
                        GetComponent<Player.NetworkPlayer>()?.ServerHitConfirm();
                    }
                }
                attack.resolved = true;
                // Enemies are told about every strike that reaches resolution, including ones that
                // missed; a strike that clashed above was told of in TryClash.
                if (enemy && !attack.parried) enemy.DirectionalStrikeResolved(attack.combo, attack.comboHit, attack.parried);
            }
        }

        private void SampleContact(Attack strike)
        {
            strike.sampled = true;
            if (enemy)
            {
                // An enemy strike whose tracked target is gone or dead stays sampled with no
                // victim, so it misses.
                if (!strike.enemyTarget || strike.enemyTarget.IsDead) return;
                strike.aim = PirateersDirectionalRules.EnemyContactRay(transform.position, strike.enemyTarget.transform.position);
                strike.position = transform.position;
                strike.forward = strike.aim.direction;
            }
            // Rewind happens only for player strikes with a validated view tick; the finally block
            // restores it even if the cast throws.
            bool rewound = strike.viewTick >= 0.0 && ActorHitbox.RewindTo(strike.viewTick);
            try
            {
                int count = Physics.SphereCastNonAlloc(strike.aim.origin, config.bladeRadius, strike.aim.direction,
                    hits, config.reach, ~0, QueryTriggerInteraction.Ignore);
                float best = float.PositiveInfinity;
                for (int i = 0; i < count; i++)
                {
                    var hit = hits[i];
                    // The cast skips this actor's own hierarchy, pose-driven items and the
                    // strike's own weapon. The nearest remaining collider wins even without a
                    // NetworkHealth parent, in which case victim becomes null and the strike
                    // misses.
                    if (!hit.collider || hit.transform.IsChildOf(transform)) continue;
                    var item = hit.transform.GetComponentInParent<PhysicalItem>();
                    if (item && (item.IsPoseDriven || item == strike.weapon)) continue;
                    // The cast results are not ordered, so the loop tracks the smallest distance
                    // itself.
                    if (hit.distance >= best) continue;
                    best = hit.distance;
                    strike.victim = hit.transform.GetComponentInParent<NetworkHealth>();
                    strike.hitPoint = hit.point;
                }
            }
            finally { if (rewound) ActorHitbox.RestoreRewind(); }
        }

        /// <summary>
        /// Searches the opponent's ring for a live strike that meets this one under CanParry and
        /// whose own contact lands on this actor. The first match resolves both strikes as parried.
        /// </summary>
        private bool TryClash(Attack strike, PirateersDirectionalCombat other)
        {
            if (!other.Active || !other.CanFight || other.IsStunned) return false;
            for (int i = 0; i < other.history.Length; i++)
            {
                var attack = other.history[i];
                if (!attack.live || attack.resolved || attack.parried || strike.parried
                    || (attack.weapon && (!other.controller || !attack.weapon.IsHeldBy(other.controller)))) continue;
                ParryPose(strike, out var position, out var forward);
                other.ParryPose(attack, out var otherPosition, out var otherForward);
                bool valid = PirateersDirectionalRules.CanParry(
                        strike.direction, attack.direction, strike.contact, attack.contact, config.parryWindow,
                        position, forward, otherPosition, otherForward, config.reach,
                        config.facingTolerance)
                    && other.SampleParryContact(attack, health);
                if (!valid) continue;
                strike.parried = attack.parried = strike.resolved = attack.resolved = true;
                double until = PirateersWater.Seconds + config.clashFlashDuration;
                clashUntil.value = other.clashUntil.value = until;
                ClashObserversRpc(strike.hitPoint);
                if (enemy) enemy.DirectionalStrikeResolved(strike.combo, strike.comboHit, true);
                if (other.enemy) other.enemy.DirectionalStrikeResolved(attack.combo, attack.comboHit, true);
                return true;
            }
            return false;
        }

        /// <summary>
        /// May sample an opposing strike before its contact time. When that sample misses the
        /// expected victim, every field SampleContact touched is restored, so the real sample at
        /// contact time starts fresh.
        /// </summary>
        private bool SampleParryContact(Attack attack, NetworkHealth expectedVictim)
        {
            if (attack.sampled) return attack.victim == expectedVictim;
            var aim = attack.aim;
            var position = attack.position;
            var forward = attack.forward;
            SampleContact(attack);
            if (attack.victim == expectedVictim && expectedVictim) return true;
            attack.sampled = false;
            attack.victim = null;
            attack.hitPoint = default;
            attack.aim = aim;
            attack.position = position;
            attack.forward = forward;
            return false;
        }

        /// <summary>
        /// An unsampled enemy strike still holds the pose recorded in Begin, so its current
        /// position and a ray toward its tracked target are used instead.
        /// </summary>
        private void ParryPose(Attack attack, out Vector3 position, out Vector3 forward)
        {
            position = attack.position;
            forward = attack.forward;
            if (enemy && !attack.sampled && attack.enemyTarget && !attack.enemyTarget.IsDead)
            {
                position = transform.position;
                forward = PirateersDirectionalRules.EnemyContactRay(position, attack.enemyTarget.transform.position).direction;
            }
        }

        private bool TryEnemyGuard(Attack strike, PirateersDirectionalCombat other)
        {
            // Only player weapon strikes against a fighting enemy can be guarded. Once guardRoll
            // reports Checked, the guard is not retried for this strike; Begin resets it for each
            // new strike.
            if (strike.guardRoll.Checked || strike.weapon == null || other.enemy == null || !other.Active || !other.CanFight) return false;
            // A false result lets the strike continue toward damage.
            if (!strike.guardRoll.Try(other.IsStunned || other.enemy.AttackCommitted,
                    other.config.enemyDefenseChance, UnityEngine.Random.value)) return false;
            // Only parried is set here; the calling Update marks the strike resolved.
            strike.parried = true;
            // The guard cancels every pending strike of the enemy and interrupts its behaviour,
            // then shows the guard facing the incoming direction.
            other.ServerCancel(); other.enemy.ServerInterruptForGuard();
            other.guardDirection.value = (byte)strike.direction;
            other.guardStarted.value = PirateersWater.Seconds;
            other.clashUntil.value = PirateersWater.Seconds + other.config.enemyGuardDuration;
            clashUntil.value = PirateersWater.Seconds + config.clashFlashDuration;
            ClashObserversRpc(strike.hitPoint);
            return true;
        }

        /// <summary>
        /// With runLocally, the server plays the clash sound as well.
        /// </summary>
        [ObserversRpc(runLocally: true)]
        private void ClashObserversRpc(Vector3 point)
        {
            // A missing config, clip or audio service makes the clash silent.
            if (config == null || config.swordClashClip == null || AudioSystem.Service == null) return;
            AudioSystem.Service.Play(new AudioRequest
            {
                Key = "Pirateers/SwordClash",
                ChannelKey = "SFX",
                Clip = config.swordClashClip,
                SourceData = new AudioSourceData
                {
                    Position = point,
                    SpatialBlend = 1f,
                    BaseVolume = Mathf.Clamp01(config.swordClashVolume),
                    MinDistance = 2f,
                    MaxDistance = 18f,
                },
            });
        }

        public void ServerStun()
        {
            if (!isServer || !Active) return;
            // ServerCancel below also clears the current stroke and guard display.
            stunnedUntil.value = PirateersWater.Seconds + config.stunDuration;
            ServerCancel();
        }

        /// <summary>
        /// Marks every slot resolved and hides the stroke and guard, but leaves readyAt as it is,
        /// so the next strike still waits out the cooldown.
        /// </summary>
        public void ServerCancel()
        {
            if (!isServer) return;
            for (int i = 0; i < history.Length; i++) if (history[i] != null) history[i].resolved = true;
            started.value = -100.0;
            guardStarted.value = -100.0;
        }

        protected override void OnDespawned()
        {
            ServerCancel();
            CancelInput();
            base.OnDespawned();
        }

        /// <summary>
        /// One reusable strike record; times are in PirateersWater.Seconds, and a negative viewTick
        /// means no hitbox rewind.
        /// </summary>
        public sealed class Attack
        {
            /// <summary>
            /// live marks a slot that Begin has used, sampled marks a contact test already done,
            /// resolved marks a finished strike, and parried marks one stopped by a clash or guard.
            /// </summary>
            public bool live, sampled, resolved, parried;
            public PirateersStrikeDirection direction;
            public double start, contact, resolveAt, viewTick;
            public Ray aim;
            public Vector3 position, forward;
            public PhysicalItem weapon;
            public NetworkHealth victim;
            public Player.NetworkPlayer enemyTarget;
            public Vector3 hitPoint;
            public float damage;
            public int combo, comboHit;
            public readonly PirateersEnemyGuardRoll guardRoll = new();
        }
    }
}
