/*
 * Server-side behaviour for a hostile pirate that picks the nearest eligible live player, moves
 * toward it, and attacks with either a timed pistol shot or a three-strike directional combo.
 * Update drives everything on the server: it handles a fall from a tower, parks the pirate when it
 * is incapacitated, walks it by NavMeshAgent on land or by hand-stepped deck-local moves on a
 * ship, then starts or advances attacks. Progress is published through SyncVars: attack codes and
 * start times, gait, and combo phase. The arm-angle properties turn these into poses on every
 * peer. Strike results arrive through DirectionalStrikeResolved, and damage arrives through the
 * health component's Damaged event.
 */
using Physical;
using Player;
using PurrNet;
using Enumerable = System.Linq.Enumerable;
using UnityEngine;
using UnityEngine.AI;
using Mosaic.Audios.Runtime;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;
using Actors;

namespace Pirateers
{
    /// <summary>
    /// Implements the locomotion and action presentation interfaces by exposing gait and arm angles
    /// derived from synced state, so clients need no AI logic.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    public sealed class PirateersEnemyActor : NetworkBehaviour, IActorLocomotionPresentation, IActorActionPresentation
    {
        /// <summary>
        /// Ship to board at spawn; when set, the pirate is parented to it and moves in its local
        /// space instead of using navigation.
        /// </summary>
        public PirateersShip SpawnVessel;
        public PirateersIslandConfig islandConfig;
        /// <summary>
        /// While true, Update only drops the pirate toward landingPoint under gravity before it
        /// starts normal behaviour.
        /// </summary>
        public bool fallingFromTower;
        public Vector3 landingPoint;
        private float fallSpeed;
        private NetworkPlayer attackTarget;
        private Vector3 aimedPoint;
        public AudioClip[] shotClips;
        /// <summary>
        /// Synced identity of the ship the pirate stands on; Update resolves the deck from this,
        /// not from SpawnVessel.
        /// </summary>
        public SyncVar<NetworkIdentity> vessel = new SyncVar<NetworkIdentity>();
        public SyncVar<float> gait = new SyncVar<float>();
        /// <summary>
        /// Current attack code: 1 or 2 is a sword or pistol windup, and 3 or 4 is the matching
        /// recovery (windup code plus two).
        /// </summary>
        public SyncVar<byte> attack = new SyncVar<byte>();
        /// <summary>The attack codes that presentation reads: sword windup, pistol windup, pistol recovery.</summary>
        public enum AttackState : byte { Windup = 1, Firing = 2, FiringCombo = 4 }
        /// <summary>
        /// One shared timer, in PirateersWater.Seconds, restarted at each windup, recovery or combo
        /// strike; both blend properties measure from it.
        /// </summary>
        public SyncVar<double> attackStarted = new SyncVar<double>();
        NetworkHealth health;
        PirateersDirectionalCombat directional;
        /// <summary>
        /// comboId increases with each combo so late strike reports from an older combo can be
        /// rejected; comboHit counts strikes already issued, from 0 to 3.
        /// </summary>
        int comboId, comboHit;
        bool comboActive;
        /// <summary>
        /// Earliest time the next combo strike may be issued, first after the preview and then
        /// after each strike's spacing.
        /// </summary>
        double comboNextAt;
        public SyncVar<byte> combatPhase = new SyncVar<byte>();
        public SyncVar<byte> comboPlan = new SyncVar<byte>();
        public SyncVar<double> comboPreviewStarted = new SyncVar<double>();
        public SyncVar<bool> previewingCombo = new SyncVar<bool>();
        /// <summary>
        /// Server-only combat rhythm; its phase is copied into combatPhase whenever it changes.
        /// </summary>
        readonly PirateersEnemyCombatCycle cycle = new PirateersEnemyCombatCycle();
        readonly PirateersComboDefense comboDefense = new PirateersComboDefense();
        /// <summary>
        /// False while dead, ragdolled or getting up, so both arm poses fall back to rest.
        /// </summary>
        bool CanPresentAttack
        {
            get
            {
                return health && !health.IsDead && (!ragdoll || (!ragdoll.IsRagdolled && !ragdoll.IsRecovering));
            }
        }

        /// <summary>
        /// Raises the pistol arm up to 75 degrees over the windup, then lowers it over the
        /// recovery.
        /// </summary>
        public Vector3 LeftArmEuler
        {
            get
            {
                if (!CanPresentAttack) return Vector3.zero;
                switch (attack.value)
                {
                    case 2:
                        // Pistol windup eases in over 0.3 s; halfway, at 0.15 s, the smoothstep
                        // gives 0.5, so the arm is at 37.5 degrees.
                        return Vector3.left * (75f * AttackBlend);

                    case 4:
                        // Pistol recovery returns linearly to rest over 0.25 s.
                        return Vector3.left * (75f * (1f - RecoveryBlend));

                    default:
                        return Vector3.zero;
                }
            }
        }

        public Vector3 RightArmEuler
        {
            get
            {
                if (!CanPresentAttack) return Vector3.zero;
                // During directional combat the directional component poses the sword arm itself,
                // so this pose stays neutral.
                if (directional && directional.Active) return Vector3.zero;
                switch (attack.value)
                {
                    case 1:
                        // Pull back before the cutlass sweep; do not point at the player during windup.
                        return new Vector3(-70f, 0f, 20f) * AttackBlend;

                    // Sword recovery: the first half sweeps from the pulled-back pose to the
                    // follow-through, the second half returns to rest. At RecoveryBlend 0.25
                    // (0.0625 s) the lerp factor is 0.5, giving (-15, 0, 2.5).
                    case 3:
                        {
                            float recovery = RecoveryBlend;
                            if (recovery < 0.5f)
                                return Vector3.Lerp(new Vector3(-70f, 0f, 20f), new Vector3(40f, 0f, -15f), recovery * 2f);

                            return Vector3.Lerp(new Vector3(40f, 0f, -15f), Vector3.zero, (recovery - .5f) * 2f);
                        }

                    default:
                        return Vector3.zero;
                }
            }
        }
        float AttackBlend
        {
            // Eased 0-to-1 ramp over the first 0.3 s after attackStarted, clamped afterward.
            get { return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((float)(PirateersWater.Seconds - attackStarted.value) / .30f)); }
        }
        float RecoveryBlend
        {
            // Linear 0-to-1 ramp over 0.25 s. Update also uses reaching 1 to end a recovery.
            get { return Mathf.Clamp01((float)(PirateersWater.Seconds - attackStarted.value) / .25f); }
        }
        /// <summary>
        /// Counts strikes that were actually resolved: pistol or sword hits that dealt damage, plus
        /// every reported combo strike.
        /// </summary>
        public int ResolvedAttackCount { get; private set; }
        public NetworkPlayer WarnedTarget { get { return attackTarget; } }
        public bool ComboInProgress { get { return comboActive; } }
        public int ComboHitsStarted { get { return comboHit; } }
        public float PresentationSpeed { get { return gait.value; } }
        /// <summary>
        /// True while a combo runs or any windup or recovery code is set; it blocks the guard
        /// interrupt.
        /// </summary>
        public bool AttackCommitted { get { return comboActive || attack.value != 0; } }

        void Awake()
        {
            health = GetComponent<NetworkHealth>();
            ragdoll = GetComponent<NetworkRagdoll>();
            agent = GetComponent<NavMeshAgent>();
            directional = GetComponent<PirateersDirectionalCombat>();
            // Keeps the authored stopping distance so Update can restore it when directional
            // combat is not active.
            if (agent) authoredStoppingDistance = agent.stoppingDistance;
        }

        protected override void OnSpawned()
        {
            // All AI state is server-owned; clients only read the SyncVars.
            if (!isServer) return;
            attack.value = 0; attackTarget = null; gait.value = 0f;
            ResolvedAttackCount = 0;
            previewingCombo.value = false;
            cycle.Reset();
            combatPhase.value = 0;
            // Gives a half-second grace before the first melee or shot.
            nextAttack = nextShot = PirateersWater.Seconds + 0.5;
            vessel.value = SpawnVessel; home = transform.position;
            health.Damaged += Attacked;
            if (islandConfig) health.ServerConfigureMaximumHealth(islandConfig.enemyHealth);
            // A random offset of up to 0.25 s staggers the first target search so that pirates
            // spawned together do not all decide on the same frame.
            nextDecision = PirateersWater.Seconds + UnityEngine.Random.value * .25;
            if (fallingFromTower)
            {
                // A falling pirate enables its agent only after landing, in Update. Its home
                // becomes the landing spot.
                agent.enabled = false; home = landingPoint; initialized = true; return;
            }

            if (SpawnVessel)
            {
                agent.enabled = false;
                // Keeps the world pose while parenting, so later movement is expressed in
                // ship-local coordinates.
                transform.SetParent(SpawnVessel.transform, true);
            }
            else
            {
                NavMeshHit nav;
                // Snaps home onto the navmesh within 3 m. Without a surface the agent stays
                // disabled, though Update may still reseat it within 2 m.
                if (NavMesh.SamplePosition(home, out nav, 3f, -1)) { transform.position = nav.position; agent.enabled = true; home = nav.position; }
                else { agent.enabled = false; Debug.LogError("Pirateers guard has no authored navigation surface at " + home, this); }
            }
            initialized = true;
        }
        /// <summary>
        /// Outside a directional window, any damage cancels the pending attack or combo and delays
        /// the next attack by at least 0.5 s. Inside the window, the directional system handles
        /// interruptions.
        /// </summary>
        void Attacked(float amount, DamageHit hit)
        {
            if (isServer && (!directional || !directional.Active))
            {
                attack.value = 0;
                attackTarget = null;
                comboActive = false;
                previewingCombo.value = false;
                if (directional) directional.ServerCancel();
                nextAttack = System.Math.Max(nextAttack, PirateersWater.Seconds + .5f);
            }

            // Not limited to the server: a hit on a pirate aboard an enemy ship provokes that
            // ship.
            if (vessel.value && vessel.value.GetComponent<PirateersEnemyShip>() is PirateersEnemyShip enemyShip) enemyShip.Provoke();
        }

        /// <summary>
        /// Cancels an idle directional sequence when the player guards. It is refused while stunned
        /// or while an attack is committed, and it pushes the next attack back by the guard
        /// duration.
        /// </summary>
        public void ServerInterruptForGuard()
        {
            if (!isServer || !directional || !directional.Active || directional.IsStunned || AttackCommitted) return;
            EndSequence();
            nextAttack = System.Math.Max(nextAttack, PirateersWater.Seconds + directional.config.enemyGuardDuration);
            if (agent && agent.enabled && agent.isOnNavMesh) agent.isStopped = false;
        }
        /// <summary>
        /// Closes a directional sequence: the cycle enters its post-attack pause and nextAttack
        /// waits for it to end. Requires directional to be set, because it reads its config.
        /// </summary>
        void EndSequence()
        {
            cycle.Finish(PirateersWater.Seconds,directional.config.enemyAttackPause);
            combatPhase.value = (byte)cycle.Phase;
            comboActive = false;
            previewingCombo.value = false;
            attack.value = 0;
            attackTarget = null;
            nextAttack = cycle.EndsAt;
        }
        void Update()
        {
            PirateersSessionState state = PirateersSessionState.Current;
            // The earlier guard ensures that a session state exists whenever islandConfig is
            // missing, which the phase check below depends on.
            if (!isServer || !isSpawned || !initialized || (!state && !islandConfig)) return;
            if (fallingFromTower)
            {
                // A pirate killed mid-fall stops falling where it is.
                if (health.IsDead) { fallingFromTower = false; return; }
                // Speed grows by 9.81 m/s each second, so after 0.5 s the pirate moves about 4.9
                // m/s toward the landing point.
                fallSpeed += 9.81f * Time.deltaTime;
                transform.position = Vector3.MoveTowards(transform.position, landingPoint, fallSpeed * Time.deltaTime);
                // Within about 3 cm of landingPoint the fall ends, and the agent is enabled only
                // if navmesh lies within 1 m.
                if ((transform.position - landingPoint).sqrMagnitude < .001f)
                {
                    fallingFromTower = false;
                    NavMeshHit nav;
                    if (NavMesh.SamplePosition(landingPoint, out nav, 1f, -1))
                    {
                        transform.position = nav.position;
                        agent.enabled = true;
                    }
                }
                return;
            }
            // Any incapacitation, a session transition, or (without an island config) a phase
            // other than Sailing or Delivering clears every attack state and parks the agent.
            if (health.IsDead || (ragdoll && (ragdoll.IsRagdolled || ragdoll.IsRecovering)) || (state && state.IsTransitioning) || (!islandConfig && state.phase.value != PirateersPhase.Sailing
                && state.phase.value != PirateersPhase.Delivering))
            {
                attack.value = 0; attackTarget = null; comboActive = false; previewingCombo.value = false;
                if (directional) directional.ServerCancel();
                gait.value = 0f;
                if (agent.enabled) agent.enabled = false;
                return;
            }

            PirateersShip deck = vessel.value ? vessel.value.GetComponent<PirateersShip>() : null;
            // directionalWindow means the directional combat component is present and active; most
            // branches below split on it.
            bool directionalWindow = directional && directional.Active;
            if (directionalWindow)
            {
                cycle.Tick(PirateersWater.Seconds);
                combatPhase.value = (byte)cycle.Phase;
            }
            // Inside the window the agent stops at the combat stand-off distance; otherwise it
            // stops at the authored value.
            float standOff = directionalWindow ? directional.config.EnemyStandOff : authoredStoppingDistance;
            if (agent && !Mathf.Approximately(agent.stoppingDistance, standOff))
                agent.stoppingDistance = standOff;
            // A stunned pirate stands still with no attack shown until the directional system
            // clears the stun.
            if (directionalWindow && directional.IsStunned)
            {
                gait.value = 0f;
                if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
                attack.value = 0; comboActive = false; previewingCombo.value = false;
                return;
            }

            // Outside the window, a pistol or sword attack freezes movement until its windup
            // resolves and its 0.25 s recovery ends.
            if (!directionalWindow && attack.value != 0)
            {
                gait.value = 0f;
                if (agent.enabled && agent.isOnNavMesh) agent.isStopped = true;
                if (attack.value >= 3)
                {
                    if (RecoveryBlend >= 1f) attack.value = 0;
                }
                else ResolveWindup();
                return;
            }

            // A land pirate whose agent was disabled, for example by incapacitation, is placed
            // back on navmesh within 2 m.
            if (!deck && !agent.enabled && NavMesh.SamplePosition(transform.position, out NavMeshHit reseated, 2f, -1))
            {
                transform.position = reseated.position;
                agent.enabled = true;
            }
            if (directionalWindow && agent.enabled && agent.isOnNavMesh) agent.isStopped = false;

            // Target choice and land pathing run only at the decision interval, at least 0.1 s
            // with an island config and 0.25 s without; movement and attacks still run every
            // frame.
            if (PirateersWater.Seconds >= nextDecision)
            {
                nextDecision = PirateersWater.Seconds + (islandConfig ? Mathf.Max(.1f, islandConfig.decisionInterval) : .25f);
                // A running combo keeps its committed target instead of searching again.
                if (directionalWindow && comboActive) target = attackTarget;
                else
                {
                    target = null;
                    // Search radius is the island's detection radius, otherwise 45 m on a deck or
                    // 35 m on land; the loop shrinks it to the nearest distance found.
                    float nearest = islandConfig ? islandConfig.detectionRadius : (deck ? 45 : 35);
                    // On a ship, players are sought only if the ship is a hostile enemy ship; on
                    // any other ship the pirate chooses no target.
                    if (!deck || (deck.GetComponent<PirateersEnemyShip>() is var ship && ship != null && ship.hostile.value))
                        foreach (var player in Enumerable.Where(NetworkPlayer.LivePlayers,player=>player && !player.IsDead&&(!player.GetComponent<PirateersSwimmer>()||!player.GetComponent<PirateersSwimmer>().Incapacitated)))
                        {
                            float distance = Vector3.Distance(transform.position, player.transform.position);
                            if (distance < nearest) { target = player; nearest = distance; }
                        }
                }

                // Land pirates walk to the target, or back home when none was found; deck pirates
                // never use the agent.
                if (!deck && agent.enabled && agent.isOnNavMesh)
                {
                    agent.isStopped = false;
                    agent.SetDestination(target ? target.transform.position : home);
                }
            }

            // Saved before moving so gait can be measured from this frame's planar displacement.
            Vector3 oldLocal = deck ? transform.localPosition : transform.position;
            if (deck)
            {
                // Deck pirates chase only while the target stands within the ship's bounds. All
                // arithmetic is in ship-local space so the ship's motion does not count as
                // walking.
                if (target && deck.Contains(target.transform.position))
                {
                    Vector3 targetLocal = deck.transform.InverseTransformPoint(target.transform.position);
                    targetLocal.y = transform.localPosition.y;
                    Vector3 current = transform.localPosition;
                    float planarGap = Vector2.Distance(new Vector2(current.x, current.z), new Vector2(targetLocal.x, targetLocal.z));
                    if (planarGap > standOff)
                    {
                        // Two metres per second remains the distinguishable normal chase.
                        // During aggression, never cross the stand-off gap in one frame.
                        Vector3 step = Vector3.ClampMagnitude(targetLocal - current, directionalWindow ? Mathf.Min(Time.deltaTime * 2f, planarGap - standOff) : Time.deltaTime * 2f);
                        // Never author a combat chase through the structural collision layer. If the common approach is
                        // occupied, use a short walkable edge route instead of climbing/clipping through planks or rails.
                        if (!DeckBlocked(deck, current, step)) current += step;
                        else
                        {
                            // Perpendicular step of the same length, tried on the left and then on
                            // the right; if both are blocked the pirate stays put this frame.
                            Vector3 side = new Vector3(-step.z, 0f, step.x);
                            if (!DeckBlocked(deck, current, side)) current += side;
                            else if (!DeckBlocked(deck, current, -side)) current -= side;
                        }
                    }
                    // Clamps to the walkable lane: 1.45 m either side of the centre line, and
                    // along the length to the larger of 3.5 m and the loading bounds' half-length
                    // minus 1.5 m (for example 4.5 m when the extent is 6).
                    current.x = Mathf.Clamp(current.x, -1.45f, 1.45f);
                    float raceLength = Mathf.Max(3.5f, deck.loadingBounds.extents.z - 1.5f);
                    current.z = Mathf.Clamp(current.z, -raceLength, raceLength);
                    transform.localPosition = current;
                }

                Vector3 walked = transform.localPosition;
                // Deck height is sampled again only after a new deck or a planar move of more than
                // 1 cm, avoiding a query every frame while standing.
                if (deck!=sampledDeck || (new Vector2(walked.x, walked.z) - sampledDeckPoint).sqrMagnitude > .0001f)
                {
                    sampledDeck = deck; sampledDeckPoint = new Vector2(walked.x, walked.z);
                    // Stands 7.5 cm above the sampled surface. Ships without an authored deck use
                    // a fixed local height of 0.9 m, and an authored deck with no hit keeps the
                    // current height.
                    if (deck.TryDeckHeight(walked, out float surface)) walked.y = surface + .075f;
                    else if (!deck.HasAuthoredDeck) walked.y = .9f;
                    transform.localPosition = walked;
                }
                // Planar local distance divided by frame time: 0.04 m in a 0.02 s frame gives a
                // gait of 2.
                gait.value = Vector2.Distance(new Vector2(oldLocal.x, oldLocal.z), new Vector2(walked.x, walked.z)) / Mathf.Max(.001f, Time.deltaTime);
            }
            else gait.value = agent.enabled && agent.isOnNavMesh ? agent.velocity.magnitude : 0f;

            // Inside the window a pistol attack resolves here, after movement, so the pirate keeps
            // closing in while it shoots.
            if (directionalWindow && (attack.value == 2 || attack.value == 4))
            {
                if (attack.value == 4)
                {
                    if (RecoveryBlend >= 1f) attack.value = 0;
                }
                else ResolveWindup();
                return;
            }

            if (directionalWindow && comboActive) { TickCombo(); return; }
            if (!target) return;

            Vector3 look = target.transform.position - transform.position; look.y = 0;
            // Turns gradually toward the target around the deck's up axis when on a ship; combos
            // instead snap the facing in TickCombo.
            if (look.sqrMagnitude > .01f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(look, deck?deck.transform.up:Vector3.up), Time.deltaTime * 10);
            float targetDistance = Vector3.Distance(transform.position, target.transform.position);
            float attackRange = directionalWindow ? directional.config.EnemyAttackRange : 1.8f;
            // Only a directional window with a clear line within reach starts melee here;
            // otherwise being in range just spends the cooldown when an island config exists.
            if (targetDistance < attackRange && PirateersWater.Seconds >= nextAttack)
            {
                if (islandConfig) nextAttack = PirateersWater.Seconds + Mathf.Max(.1f, islandConfig.decisionInterval);
                if (directionalWindow && Visible(target, directional.config.reach)) BeginCombo();
            }
            else if (!directionalWindow || targetDistance >= attackRange)
            {
                if (targetDistance < 30f && PirateersWater.Seconds >= nextShot)
                {
                    if (islandConfig) nextShot = PirateersWater.Seconds + Mathf.Max(.1f, islandConfig.decisionInterval);
                    // A visible target within 32 m gets a windup, after which shots wait 5 s.
                    if (Visible(target, 32f))
                    {
                        nextShot = PirateersWater.Seconds + 5;
                        BeginWindup(2);
                    }
                }
            }
        }
        void BeginCombo()
        {
            cycle.Attack();
            combatPhase.value = (byte)cycle.Phase;
            // Picks one of 27 plans, which PirateersDirectionalRules maps to a direction for each
            // of the three hits, and readies the defense tracker for three strikes.
            attackTarget = target; comboId++; comboPlan.value = (byte)Random.Range(0, 27); comboHit = 0; comboDefense.Reset(3);
            comboActive = true;
            comboPreviewStarted.value = PirateersWater.Seconds;
            previewingCombo.value = true;
            // The first strike waits until the plan preview ends; the immediate TickCombo also
            // turns to face the target.
            comboNextAt = comboPreviewStarted.value + directional.config.PreviewDuration;
            TickCombo();
        }
        void TickCombo()
        {
            double now = PirateersWater.Seconds;
            // A lost, dead or incapacitated target cancels the directional exchange and ends the
            // sequence with its normal pause.
            if (!attackTarget || attackTarget.IsDead || attackTarget.GetComponent<PirateersSwimmer>()?.Incapacitated == true)
            {
                directional.ServerCancel(); EndSequence(); return;
            }
            Vector3 look = attackTarget.transform.position - transform.position; look.y = 0;
            if (look.sqrMagnitude > .001f) transform.rotation = Quaternion.LookRotation(look);

            // While the preview runs, no attack code is shown, so presentation can display the
            // plan instead.
            if (previewingCombo.value)
            {
                if (now < comboPreviewStarted.value + directional.config.PreviewDuration)
                {
                    attack.value = 0;
                    return;
                }
                previewingCombo.value = false;
            }

            // Reuses the sword codes to pose the body: windup while the directional component
            // telegraphs, recovery otherwise.
            attack.value = directional.Telegraphing ? (byte)1 : (byte)3;
            if (directional.Guarding) return;

            if (comboHit < 3 && now >= comboNextAt)
            {

                PirateersStrikeDirection plannedDirection = PirateersDirectionalRules.ComboDirection(comboPlan.value, comboHit);
                // When the directional component refuses the strike, the same hit is tried again
                // next frame.
                if (!directional.ServerEnemyAttack(plannedDirection, attackTarget, comboId, comboHit)) return;
                attackStarted.value = now;
                comboHit++;
                comboNextAt = now + directional.config.EnemySpacing;
            }
            // The sequence ends only after all three strikes are issued and every one is recorded
            // as resolved.
            if (comboHit == 3 && comboDefense.Complete)
                EndSequence();
        }
        public void DirectionalStrikeResolved(int id, int hit, bool parried)
        {
            // Ignores reports for an older combo or an out-of-range hit index.
            if (!isServer || !comboActive || id != comboId || hit < 0 || hit > 2) return;
            // The defense tracker decides from the parry pattern whether the pirate becomes
            // stunned; a stun cuts the combo short and delays the next attack until the stun ends.
            bool stunned = comboDefense.Record(hit, parried);
            ResolvedAttackCount++;
            if (stunned)
            {
                directional.ServerStun();
                comboActive = false;
                previewingCombo.value = false;
                attack.value = 0;
                attackTarget = null;
                cycle.Stun(PirateersWater.Seconds,directional.config.stunDuration);
                combatPhase.value = (byte)cycle.Phase;
                nextAttack = cycle.EndsAt;
            }
        }
        void BeginWindup(byte kind)
        {
            attackTarget = target;
            // Aims at chest height where the target stood when the windup began; ResolveWindup
            // compares against this point.
            aimedPoint = target.transform.position + Vector3.up * .8f;
            attackStarted.value = PirateersWater.Seconds;
            attack.value = kind;
            Debug.Log($"PIRATEERS AI windup={kind} target={target.Username} seconds={attackStarted.value:0.000}");
        }
        void ResolveWindup()
        {
            NetworkPlayer victim = attackTarget;
            // If the target disappears, dies or is incapacitated during the windup, the attack is
            // dropped with no recovery.
            if (!victim||victim.IsDead || victim.GetComponent<PirateersSwimmer>()?.Incapacitated == true) { attack.value = 0; attackTarget = null; return; }
            byte kind = attack.value;
            // Sword windups last 0.65 s and pistol windups 1.1 s before they resolve.
            if (PirateersWater.Seconds - attackStarted.value < (kind == 1 ? .65 : 1.1)) return;
            Debug.Log($"PIRATEERS AI resolve={kind} elapsed={PirateersWater.Seconds-attackStarted.value:0.000} target={victim.Username}");
            // Switches to the matching recovery code and restarts the timer, so the pose blends
            // back out.
            attack.value = (byte)(kind + 2);
            attackStarted.value = PirateersWater.Seconds;
            attackTarget = null;
            // Range is 2.2 m for the sword and 32 m for the pistol; the victim must also be the
            // first thing the line of sight hits.
            float range = kind == 1 ? 2.2f : 32f;
            if (Vector3.Distance(transform.position, victim.transform.position) <= range && Visible(victim, range))
            {
                Vector3 point = victim.transform.position + Vector3.up * .8f;
                if (kind == 2)
                {
                    // A pistol shot always scares nearby turkeys and shows a tracer to the aimed
                    // point, even when it misses.
                    PirateersTurkey.FrightenNearby(transform.position + Vector3.up * 1.2f, 25, .35f);
                    ShotObserversRpc(transform.position + Vector3.up * 1.2f, aimedPoint);
                    // Misses if the victim's chest moved more than 1.1 m from the aimed point
                    // during the windup, so moving away dodges the shot.
                    if (Vector3.Distance(point, aimedPoint) > 1.1f)
                        return;
                }
                NetworkHealth victimHealth = victim.GetComponent<NetworkHealth>(); if (!victimHealth) return;
                // Deals 8 damage for the sword and 12 for the pistol, pushed along the line from
                // pirate to victim.
                victimHealth.ServerApplyDamage(new DamageHit(kind == 1 ? 8 : 12, victim.transform.position, (victim.transform.position - transform.position).normalized, DismembermentRegion.None));
                ResolvedAttackCount++;
            }
        }
        bool DeckBlocked(PirateersShip ship,Vector3 local,Vector3 step)
        {
            // On an authored deck, a step whose end point has no deck surface counts as blocked,
            // which keeps the pirate on the planks.
            if (ship.HasAuthoredDeck && !ship.TryDeckHeight(local + step, out _)) return true;
            Vector3 start = ship.transform.TransformPoint(local), direction = ship.transform.TransformVector(step);
            if (direction.sqrMagnitude < .000001f) return false;
            // Sweeps a 0.26 m capsule from 0.35 m to 1.45 m above the feet along the step, plus 3
            // cm, into the shared hit buffer of 32 entries.
            int count = Physics.CapsuleCastNonAlloc(start + ship.transform.up*.35f, start + ship.transform.up*1.45f, .26f, direction.normalized,hits,direction.magnitude + .03f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
                if (hits[i].collider && !hits[i].transform.IsChildOf(transform) && Vector3.Dot(hits[i].normal,ship.transform.up) < .65f) return true;
            return false;
        }
        /// <summary>
        /// True only when the nearest non-self hit on the ray from eye height (1.2 m) to the
        /// victim's chest belongs to that victim, so any obstacle in between blocks the attack.
        /// </summary>
        bool Visible(NetworkPlayer victim, float range)
        {
            Vector3 origin = transform.position + transform.up * 1.2f;
            Vector3 delta = victim.transform.position + Vector3.up * .8f - origin;
            // The ray is cut at the smaller of range and the chest distance plus 0.2 m, so a
            // victim beyond range is reported not visible.
            int count = Physics.RaycastNonAlloc(origin, delta.normalized,hits,Mathf.Min(range, delta.magnitude + .2f), ~0, QueryTriggerInteraction.Ignore);
            float nearest = float.PositiveInfinity; Collider blocker = null;
            for (int i = 0; i < count; i++)
            {
                RaycastHit hit = hits[i];
                if (!hit.collider || hit.transform.IsChildOf(transform) || hit.distance >= nearest) continue;
                nearest = hit.distance; blocker = hit.collider;
            }
            return blocker && blocker.GetComponentInParent<NetworkPlayer>() == victim;
        }
        [ObserversRpc]
        void ShotObserversRpc(Vector3 origin, Vector3 endpoint)
        {
            var tracer = new GameObject("Enemy pistol tracer");
            var line = tracer.AddComponent<LineRenderer>();
            line.sharedMaterial = PirateersPresentation.RopeMaterial; line.positionCount = 2;
            line.SetPosition(0, origin);
            line.SetPosition(1, endpoint);
            line.widthMultiplier = 0.025f;
            var color = new Color(1f, 0.7f, .3f); line.endColor = color; line.startColor = color;
            PurrNet.UnityProxy.Destroy(tracer, 0.1f);
            if (shotClips != null && shotClips.Length > 0 && AudioSystem.Service != null)
                AudioSystem.Service.Play(new AudioRequest { Key = "Pirateers/EnemyPistol", ChannelKey = "SFX",Clip = shotClips[Random.Range(0, shotClips.Length)], SourceData = new AudioSourceData { Position = origin, SpatialBlend=1f,BaseVolume=.35f,MinDistance=3,MaxDistance=100 } });
        }
        protected override void OnDespawned()
        {
            // Unsubscribes from damage so a respawn in OnSpawned does not add a second handler.
            initialized=false; attackTarget=null; target=null;
            if(health) health.Damaged -= Attacked;
            base.OnDespawned();
        }

        private NetworkRagdoll ragdoll;
        private NavMeshAgent agent;
        private float authoredStoppingDistance;
        private Vector3 home;

        double nextDecision, nextAttack, nextShot;
        NetworkPlayer target;
        bool initialized;
        /// <summary>
        /// Reusable hit buffer shared by DeckBlocked and Visible; hits beyond 32 are dropped.
        /// </summary>
        readonly RaycastHit[] hits = new RaycastHit[32];
        /// <summary>
        /// Deck and planar point from the last height sample, used to skip repeated deck-height
        /// queries.
        /// </summary>
        PirateersShip sampledDeck;

        Vector2 sampledDeckPoint;
    }
}
