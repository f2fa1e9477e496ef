/*
 * Static stroke maths turn a stroke's age into a hand target and a blade rotation in the sword arm
 * parent's space. Evaluate splits the windup into a raise to guard (first quarter), a hold (to
 * three quarters) and a strike to the hold point, then blends back to rest over the recovery.
 * EvaluateGuard reuses Evaluate from its strike phase, CuttingRotation builds the sweeping blade
 * orientation, and SolveArm turns a hand target into elbow and hand positions. The same file holds
 * PirateersEnemyShip, a server-side behaviour that steers, loads and fires a cannon, sinks and
 * clears the ship, and PirateersEquipmentSocket, one serialized entry of an equipment rig.
 */
using System.Linq;
using PurrNet;
using UnityEngine;

namespace Pirateers
{
    // Client-side trajectory of an enemy's cutlass stroke, in the local space of the sword
    // arm's parent. Centre keeps a fixed vertical blade; Left and Right sweep across.
    public static class PirateersEnemySwordMotion
    {
        // A guard replays the strike and recovery part of a stroke, scaled to the guard duration.
        public static void EvaluateGuard(PirateersStrikeDirection direction, float age, float duration,
                                         Vector3 rest, out Vector3 hand, out Quaternion blade)
        {
            // Ages outside [0, duration) return rest. Example: duration 0.5 gives crossDuration
            // 0.7, so the replay starts at 0.525 s, exactly three quarters into a 0.7 s windup;
            // the strike takes 0.175 s and the 0.325 s recovery ends at 0.5 s, matching the guard
            // duration.
            duration = Mathf.Max(0.01f, duration);
            if (age < 0f || age >= duration) { hand = rest; blade = Quaternion.identity; return; }
            var crossDuration = duration * 1.4f;
            Evaluate(direction, crossDuration * 0.75f + age, crossDuration, duration * 0.65f,
                     rest, out hand, out blade);
        }

        public static Quaternion CuttingRotation(PirateersStrikeDirection direction, float progress)
        {
            // Left sweeps with sign -1; any other direction uses +1.
            var sign = direction == PirateersStrikeDirection.Left ? -1f : 1f;
            var p = Mathf.Clamp01(progress);
            // The blade angle runs from 80° to -12° in the horizontal plane as progress goes 0 to
            // 1, mirrored by sign; the up vector gets a small fixed 0.12 vertical tilt.
            var vertical = sign * Mathf.Lerp(80f, -12f, p) * Mathf.Deg2Rad;
            var normal = new Vector3(Mathf.Sin(vertical), 0.12f, Mathf.Cos(vertical)).normalized;
            // The forward vector is perpendicular in XZ to the up vector's horizontal part, and a
            // twist about Y fades from 10° to 0°. Example, Right at progress 0: forward ≈ (-0.17,
            // 0, 0.98).
            return Quaternion.LookRotation(new Vector3(-sign * Mathf.Cos(vertical), 0f,
                                                       sign * Mathf.Sin(vertical)), normal)
                   * Quaternion.AngleAxis(sign * Mathf.Lerp(10f, 0f, p), Vector3.up);
        }

        // Two-bone solve: the hand reaches the target, clamped to the arm's reach, and the elbow
        // bends towards a fixed hint point.
        public static void SolveArm(Vector3 shoulder, Vector3 restElbow, Vector3 wrist, Vector3 target,
                                    out Vector3 elbow, out Vector3 hand)
        {
            // Bone lengths come from the rest points; with the presentation's defaults, upper ≈
            // 0.232 and lower ≈ 0.219, a reach of about 0.45.
            float upper = (restElbow - shoulder).magnitude;
            float lower = (wrist - restElbow).magnitude;
            var direction = target - shoulder;
            var forward = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
            // Clamping strictly inside (|upper − lower|, upper + lower) keeps the triangle
            // solvable, so a target out of reach leaves the hand short of it along the same
            // direction.
            float distance = Mathf.Clamp(direction.magnitude,
                                         Mathf.Abs(upper - lower) + 0.001f, upper + lower - 0.001f);
            hand = shoulder + forward * distance;
            // Law of cosines: along is the elbow's distance from the shoulder measured along the
            // shoulder-to-hand line, and the square-root term gives its offset sideways.
            float along = (upper * upper - lower * lower + distance * distance) / (2f * distance);
            // The bend direction points from the shoulder towards the fixed hint point, projected
            // off the reach line; if the hint lies on that line, a horizontal perpendicular is
            // used.
            var bend = Vector3.ProjectOnPlane(new Vector3(0.5f, 1f, -0.25f) - shoulder, forward).normalized;
            if (bend.sqrMagnitude < 0.001f) bend = Vector3.Cross(forward, Vector3.up).normalized;
            elbow = shoulder + forward * along + bend * Mathf.Sqrt(Mathf.Max(0f, upper * upper - along * along));
        }

        public static void Evaluate(PirateersStrikeDirection direction, float age, float windup,
                                    float recovery, Vector3 rest, out Vector3 hand, out Quaternion blade)
        {
            bool centre = direction == PirateersStrikeDirection.Centre;
            var side = direction == PirateersStrikeDirection.Left ? -1f : 1f;
            var guard = centre ? new Vector3(0f, 1.18f, 0.02f) : new Vector3(side < 0f ? -0.14f : 0.48f, 1.22f, 0.02f);
            var hold = centre ? new Vector3(0f, 1.18f, 0.21f) : new Vector3(0.12f, 1.2f, 0.22f);
            var guardRotation = centre ? Quaternion.Euler(90f, 0f, 0f) : CuttingRotation(direction, 0f);
            var strikeRotation = centre ? guardRotation : CuttingRotation(direction, 1f);
            // Phase is measured as a fraction of windup. Example, windup 1 s: age 0.1 gives a 0.4
            // ratio, smoothed to 0.352 of the way from rest to guard. Negative ages clamp to rest.
            var a = age / Mathf.Max(0.01f, windup);
            if (a < 0.25f)
            {
                var ratio = Mathf.SmoothStep(0f, 1f, a / 0.25f);
                hand = Vector3.Lerp(rest, guard, ratio);
                blade = Quaternion.Slerp(Quaternion.identity, guardRotation, ratio);
            }
            else if (a < 0.75f) { hand = guard; blade = guardRotation; }
            else if (a < 1f)
            {
                var ratio = Mathf.SmoothStep(0f, 1f, (a - 0.75f) / 0.25f);
                hand = Vector3.Lerp(guard, hold, ratio);
                // Centre holds its vertical blade through the strike; Left and Right sweep with
                // CuttingRotation.
                blade = centre ? guardRotation : CuttingRotation(direction, ratio);
            }
            else
            {
                // Recovery is timed from the end of windup, blending hand and blade linearly back
                // to rest and identity.
                var ratio = Mathf.Clamp01((age - windup) / Mathf.Max(0.01f, recovery));
                hand = Vector3.Lerp(hold, rest, ratio);
                blade = Quaternion.Slerp(strikeRotation, Quaternion.identity, ratio);
            }
        }
    }

    /// <summary>
    /// Server-side ship AI: Update sails, steers and works one cannon; Sink and Clear remove the
    /// ship's loose items, crew and equipment.
    /// </summary>
    public sealed class PirateersEnemyShip : NetworkBehaviour
    {
        public SyncVar<PirateersEnemyFaction> faction = new();
        public SyncVar<bool> hostile = new(true), sunk = new();
        public SyncVar<bool> crewControlled = new();
        public readonly System.Collections.Generic.List<PirateersEnemyActor> crew = new();
        public readonly System.Collections.Generic.List<PirateersItem> merchandise = new();
        public GameObject cannonballPrefab;
        public PirateersEncounterProfile[] profiles;
        PirateersShip ship;
        PirateersHull hull;
        PirateersStation[] stations;
        /// <summary>
        /// Timestamps in PirateersWater.Seconds that throttle decisions, shots and loading steps.
        /// </summary>
        double nextDecision, nextFire, nextLoad;
        Vector3 patrol;
        bool initialized;
        public void ClaimHelm() { if (isServer) crewControlled.value = true; }
        /// <summary>
        /// First profile matching the current faction, or null, in which case sail 0.6 and a 9 s
        /// cannon interval are used.
        /// </summary>
        PirateersEncounterProfile Profile => profiles?.FirstOrDefault(p => p && p.faction == faction.value);
        void Awake() { ship = GetComponent<PirateersShip>(); hull = GetComponent<PirateersHull>(); stations = GetComponentsInChildren<PirateersStation>(); }
        /// <summary>
        /// The patrol centre is the spawn position; the Sank subscription is removed again in
        /// OnDespawned.
        /// </summary>
        protected override void OnSpawned() { if (isServer) { patrol = transform.position; hull.Sank += Sink; initialized = true; } }
        public void Provoke() { if (isServer) hostile.value = true; }
        /// <summary>
        /// Also allowed before spawning; Merchant ships start non-hostile and every other faction
        /// hostile.
        /// </summary>
        public void SetFaction(PirateersEnemyFaction kind) { if (isServer || !isSpawned) { faction.value = kind; hostile.value = kind != PirateersEnemyFaction.Merchant; } }

        void Update()
        {
            var state = PirateersSessionState.Current;
            if (!isServer || !isSpawned || !initialized || !hull.Initialized || !state) return;
            if (state.IsTransitioning ||
                state.phase.value is not (PirateersPhase.Sailing or PirateersPhase.Delivering))
            {
                // Outside active play the session owns the ship.
                ship.Frozen = true; return;
            }
            ship.Frozen = false;
            // A sunk ship stays anchored with no sail and is cleared once SinkDepth reaches 12.
            if (sunk.value)
            {
                ship.anchor.value = true; ship.sail.value = 0f;
                if (ship.SinkDepth >= 12f) Clear();
                return;
            }
            // A merchant turns hostile once any hull section value drops below 100; the log fires
            // only on the first such frame.
            if (faction.value == PirateersEnemyFaction.Merchant && hull.sections.Any(v => v < 100f))
            {
                if (!hostile.value) Debug.Log("PIRATEERS MERCHANT HULL PROVOKED sections=" + string.Join(",", hull.sections));
                Provoke();
            }
            // Decisions run at most four times a second.
            if (PirateersWater.Seconds < nextDecision) return; nextDecision = PirateersWater.Seconds + .25;
            // manned is true when a player or claim controls the helm or any
            // station is occupied. In that case the AI neither steers nor fires.
            var manned = crewControlled.value || stations.Any(s => s && s.IsOccupied);
            // Armed means at least one crew member is alive; without crew and without anyone
            // manning, the ship stops.
            var armed = crew.Any(c => c && !c.GetComponent<Physical.NetworkHealth>().IsDead);
            if (!armed && !manned) { ship.sail.value = 0f; ship.Steering = 0f; return; }
            var target = state.ship.transform.position; var distance = Vector3.Distance(target, transform.position);
            if (!manned)
            {
                ship.anchor.value = false; ship.sail.value = Profile ? Profile.sailDeployment : .6f;
                // Hostile ships within 170 units head for the player's ship; otherwise they circle
                // the patrol centre at radius 35, one lap about every 251 s.
                var desired = hostile.value && distance < 170f ? target :
                              patrol + new Vector3(Mathf.Sin((float)PirateersWater.Seconds * .025f) * 35f, 0f, Mathf.Cos((float)PirateersWater.Seconds * .025f) * 35f);
                // Within 105 units the goal becomes a point 45 units beside the target,
                // perpendicular to the line between the ships, instead of the target itself.
                if (hostile.value && distance < 105f) { var away = transform.position - target; away.y = 0; desired = target + Vector3.Cross(Vector3.up, away.normalized) * 45f; }
                var bearing = PirateersNavigationRules.Bearing(transform.position, desired);
                // Steering is proportional to heading error and saturates at 35°; a 17.5° error
                // gives 0.5.
                ship.Steering = Mathf.Clamp(Mathf.DeltaAngle(transform.eulerAngles.y, bearing) / 35f, -1f, 1f);
                if (distance < 22f && hostile.value) ship.sail.value = .15f;
            }
            // Firing needs a hostile, unmanned, armed ship between 12 and 145 units away with its
            // cooldown elapsed.
            if (!hostile.value || manned || distance > 145f || distance < 12f || PirateersWater.Seconds < nextFire || !armed) return;
            var rig = GetComponent<PirateersEquipmentRig>(); PirateersItem gun = null;
            // Picks the first occupied cannon socket whose side faces the target: even socket
            // indices count as the left side, odd as the right, and the dot product above 0.25
            // keeps the target within about 75° of that side.
            if (rig && rig.sockets != null)
                foreach (var entry in rig.sockets)
                    if (entry.kind == PirateersItemKind.Cannon && entry.socket && entry.socket.Occupant)
                        if (entry.socket.Occupant.GetComponent<PirateersItem>() is { } item && item &&
                            Vector3.Dot(transform.right * (item.socket.value % 2 == 0 ? -1 : 1), (target - transform.position).normalized) > .25f) { gun = item; break; }
            if (!gun) return;
            var cannon = gun.GetComponent<PirateersCannon>();
            if (!cannon || cannon.IsOccupied || cannon.ActiveUsers > 0) return;
            // Loading stages advance one step per 0.9 s: 0 takes a powder charge, 1 takes a
            // cannonball, 2 rams until Ram reports completion, 3 is loaded. Each supply item gives
            // one unit and is destroyed when empty.
            if (cannon.loadStage.value < 3)
            {
                if (PirateersWater.Seconds < nextLoad) return; nextLoad = PirateersWater.Seconds + .9;
                if (cannon.loadStage.value < 2)
                {
                    var needed = cannon.loadStage.value == 0 ? PirateersItemKind.PowderCharge : PirateersItemKind.Cannonball;
                    var item = Supply(needed); if (!item || !item.Consume(1)) return; if (item.units.value == 0) item.DestroyItem();
                }
                if (cannon.loadStage.value == 2)
                {
                    var depth = cannon.ramDepth.value; var retract = cannon.retracting.value;
                    if (PirateersBallistics.Ram(ref retract, ref depth, retract ? -.2f : .2f)) cannon.loadStage.value = 3;
                    cannon.ramDepth.value = depth; cannon.retracting.value = retract;
                }
                else cannon.loadStage.value++;
                return;
            }
            // Aim is compared in the horizontal plane only, and shots need the target within 65
            // units, though loading goes on up to 145.
            var toTarget = target - cannon.MuzzlePosition; toTarget.y = 0;
            var aim = cannon.AimRotation * Vector3.forward; aim.y = 0;
            if (distance > 65f || !PirateersBallistics.Aligned(aim, toTarget)) return;
            // Enemy shots go through the same cannon firing path as the crew's.
            if (cannon.Fire(false)) nextFire = PirateersWater.Seconds + (Profile ? Profile.cannonInterval : 9f);
        }
        /// <summary>
        /// Supply draws only loose, paid stock with units left that lies within this ship's bounds.
        /// </summary>
        PirateersItem Supply(PirateersItemKind kind) => PirateersItem.Live.FirstOrDefault(i => i && i.definition.kind == kind && !i.Unpaid && i.units.value > 0 && i.Physical.HolderCount == 0 && ship.Contains(i.transform.position));
        /// <summary>
        /// Runs once, guarded by sunk: loose items and player cargo aboard this ship but not also
        /// within the player's ship are destroyed, then mounted equipment, then every living crew
        /// member is killed.
        /// </summary>
        void Sink()
        {
            if (!isServer || sunk.value) return;
            sunk.value = true;
            var state = PirateersSessionState.Current;
            foreach (var item in PirateersItem.Live.Where(i => i && !i.IsInstalled && i.Physical.HolderCount == 0 &&
                                                              ship.Contains(i.transform.position) &&
                                                              (!state || !state.ship ||
                                                               !state.ship.Contains(i.transform.position))).ToArray()) item.DestroyItem();
            // Loose cargo still aboard the sinking vessel goes down with it.
            if (state && state.ship)
                foreach (var load in state.Cargo.Where(c => c && c.GetComponent<Physical.PhysicalItem>().HolderCount == 0 &&
                     ship.Contains(c.transform.position) && !state.ship.Contains(c.transform.position)).ToArray())
                    state.DestroyCargo(load);
            DestroyMountedEquipment();
            foreach (var member in crew) if (member && !member.GetComponent<Physical.NetworkHealth>().IsDead) member.GetComponent<Physical.NetworkHealth>().ServerKill();
        }
        /// <summary>
        /// Destroys loose, uninstalled merchandise that is not on the player's ship (after sinking,
        /// only what is still within this ship's bounds), despawns crew and equipment, then the
        /// ship itself.
        /// </summary>
        public void Clear()
        {
            if (!isServer || !isSpawned) return;
            var state = PirateersSessionState.Current;
            foreach (var item in merchandise.ToArray())
                if (item && item.Physical.HolderCount == 0 && !item.IsInstalled)
                    if (!state || !state.ship || !state.ship.Contains(item.transform.position))
                        if (!sunk.value || ship.Contains(item.transform.position))
                            item.DestroyItem();
            merchandise.Clear();
            foreach (var member in crew.ToArray()) if (member && member.isSpawned) member.Despawn();
            crew.Clear();
            DestroyMountedEquipment();
            Despawn();
        }
        /// <summary>
        /// Removes the anchor rope's load and every item in the rig's sockets.
        /// </summary>
        void DestroyMountedEquipment()
        {
            var anchor = GetComponentInChildren<PirateersAnchorRope>();
            if (anchor && anchor.load.value) anchor.load.value.GetComponent<PirateersItem>().DestroyItem();
            var rig = GetComponent<PirateersEquipmentRig>();
            if (rig && rig.sockets != null)
                foreach (var entry in rig.sockets)
                    if (entry.socket && entry.socket.Occupant)
                        if (entry.socket.Occupant.GetComponent<PirateersItem>() is { } item)
                            item.DestroyItem();
        }
        protected override void OnDespawned() { if (hull) hull.Sank -= Sink; base.OnDespawned(); }
    }

    /// <summary>
    /// One rig socket entry pairing an item socket with the item kind it accepts; the ship AI looks
    /// for entries of kind Cannon.
    /// </summary>
    [System.Serializable]
    public sealed class PirateersEquipmentSocket
    {
        public Physical.ItemSocket socket;
        public PirateersItemKind kind;
        // Cargo mount index; -1 when unused.
        public int cargoMount = -1;
    }
}
