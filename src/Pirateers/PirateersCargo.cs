/*
 * Runs a networked cargo crate or turkey on a ship: who may pick it up, how it is tied to and
 * untied from deck cleats, and how it takes damage. The server owns all state changes. Tying
 * spends a rope from the shared session count, stores an anchor point and rest length, and then
 * each physics step pulls the cargo back toward its cleat until the rope breaks. The same step
 * adds wind, buoyancy and seawater damage, and collisions add impact damage. When integrity runs
 * out the cargo is destroyed, or an explosive is armed instead. Clients draw the rope and, through
 * a feedback component, turkey animation and fuse effects. A static helper checks which square of
 * a 3×3 grid a selected set of nodes can outline.
 */
using System;
using Interaction;
using Physical;
using PurrNet;
using UnityEngine;
using UnityEngine.Scripting;

namespace Pirateers
{
    /// <summary>
    /// Server-authoritative cargo that can be picked up, tied to a ship cleat, damaged and
    /// destroyed; turkeys and explosive cargo reuse it through optional sibling components.
    /// </summary>
    [RequireComponent(typeof(PhysicalItem), typeof(Rigidbody))]
    [Preserve] public sealed class PirateersCargo : NetworkInteraction, Player.IPhysicalItemPolicy, Player.IPhysicalItemHitPolicy
    {
        /// <summary>
        /// While true, pickup is refused and IsActionable is false.
        /// </summary>
        public SyncVar<bool> inspectionReserved = new();
        public SyncVar<int> offerIndex = new();
        public SyncVar<int> value = new(10);
        /// <summary>
        /// Reset to 1 on each tie. It scales rope break strength, which never falls below 10%, and
        /// a value of zero or less releases the rope on the next physics step.
        /// </summary>
        public SyncVar<float> ropeCondition = new(1f);
        public SyncVar<string> cargoId = new("");
        public PirateersConfig config;
        public bool wine;
        public PirateersCargoKind kind;
        /// <summary>
        /// Starts at 100. Reaching zero destroys the cargo, or arms it if it has an explosive
        /// component.
        /// </summary>
        public SyncVar<float> integrity = new(100);
        public SyncVar<bool> accepted = new();
        /// <summary>
        /// -1 means untied; any other value indexes the ship's cleats array.
        /// </summary>
        public SyncVar<int> cleat = new(-1);
        /// <summary>
        /// Rope anchor in cargo-local space, taken from the centre of mass when tying so the anchor
        /// turns with the box.
        /// </summary>
        public SyncVar<Vector3> tieOffset = new();
        public bool Delivered { get; private set; }
        /// <summary>
        /// Overwrites damageCooldown, so OnCollisionEnter ignores impacts until the given number of
        /// seconds has passed.
        /// </summary>
        public void SuppressImpacts(float seconds) { damageCooldown = Time.time + seconds; }
        public bool RecoverSupport => false;
        public override bool TryCreateInteractionHit(RaycastHit hit, out ushort subTargetId, out Vector3 localHitPoint) => CreateHit(hit, out subTargetId, out localHitPoint);
        public override bool TryResolveInteractionHit(ushort subTargetId, Vector3 localHitPoint, Vector3 requestedWorldPoint, out Vector3 worldPoint, out Rigidbody hitBody) => ResolveHit(subTargetId, localHitPoint, out worldPoint, out hitBody);
        /// <summary>
        /// Always reports sub-target 1 and stores the point in local space so it can be turned back
        /// into a world point after the cargo moves. IsChildOf also accepts the cargo's own
        /// transform.
        /// </summary>
        public bool CreateHit(RaycastHit hit, out ushort id, out Vector3 localPoint)
        {
            id = 1; localPoint = transform.InverseTransformPoint(hit.point);
            return hit.collider && hit.collider.transform.IsChildOf(transform);
        }
        public bool ResolveHit(ushort id, Vector3 localPoint, out Vector3 worldPoint, out Rigidbody hitBody)
        {
            worldPoint = default; hitBody = null;
            // Rejects any other sub-target and non-finite coordinates before they reach the bounds
            // test.
            if (id != 1 || !float.IsFinite(localPoint.x) || !float.IsFinite(localPoint.y) || !float.IsFinite(localPoint.z)) return false;
            var collider = GetComponent<BoxCollider>();
            // Needs a BoxCollider on this object; the box grows by 0.1 in total size, 0.05 per
            // side, so a 1-unit box accepts local points up to 0.55 from its centre.
            if (!collider || !new Bounds(collider.center, collider.size + Vector3.one * 0.1f).Contains(localPoint)) return false;
            worldPoint = transform.TransformPoint(localPoint); hitBody = GetComponent<Rigidbody>();
            return hitBody;
        }
        public bool CanPickup(out string reason)
        {
            // Checks run in order and the first failure supplies the message; an empty reason
            // means pickup is allowed.
            reason = inspectionReserved.value ? "Under inspection." : !accepted.value ? "Accept the shipment first." : cleat.value >= 0 ? "Untie the box first."
                : integrity.value <= 0 ? "Destroyed." : "";
            return reason.Length == 0;
        }
        /// <summary>
        /// Gives dropped cargo the velocity of the ship surface under it so it keeps moving with
        /// the deck, or zero away from any ship.
        /// </summary>
        public Vector3 ReleaseVelocity(Vector3 p)
        {
            var s = PirateersShip.SurfaceAt(p);
            return s ? s.PointVelocity(p) : Vector3.zero;
        }
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override string Prompt => cleat.value < 0 ? GetComponent<PirateersTurkey>() ? "Tie turkey rope to nearest nail" : "Secure box to nearest cleat" : "Untie rope";
        private PhysicalItem item; private Rigidbody body; private LineRenderer rope; private float restLength, damageCooldown;
        /// <summary>
        /// Needs the cargo to be held by nobody. Turkeys and tied boxes qualify, but an untied box
        /// qualifies only when the session ship has no cargo grid, so with a grid the interaction
        /// can only untie boxes.
        /// </summary>
        public override bool IsActionable => !inspectionReserved.value && accepted.value && integrity.value > 0f && item && item.HolderCount == 0 && (GetComponent<PirateersTurkey>() || cleat.value >= 0
            || (!PirateersSessionState.Current || !PirateersSessionState.Current.ship || !PirateersSessionState.Current.ship.GetComponentInChildren<PirateersCargoGrid>()));
        private void Awake() { item = GetComponent<PhysicalItem>(); body = GetComponent<Rigidbody>(); }
        protected override bool CanInteractWith(Interaction.InteractionController player, out string reason)
        {
            var s = PirateersSessionState.Current;
            // The first failing condition sets the message; rope stock matters only for untied
            // boxes.
            reason = !IsActionable ? "Put the box down first." : !s || s.IsTransitioning ? "Not available." : (cleat.value < 0 && s.ropes.value <= 0 && !GetComponent<PirateersTurkey>()) ? "No ropes remaining."
                : cleat.value < 0 && NearestCleat() < 0 ? "Move the box closer to a ship cleat." : "";
            return reason.Length == 0;
        }
        /// <summary>
        /// Returns the closest cleat that passes CanTieToCleat and lies strictly within 2.5 m, or
        /// -1. Turkeys are measured to a child mooring's rope position when one exists.
        /// </summary>
        int NearestCleat()
        {
            var ship = PirateersSessionState.Current ? PirateersSessionState.Current.ship : null;
            if (!ship || !ship.Contains(transform.position)) return -1;
            var best = -1; float distance = 2.5f;
            for (int i = 0; i < ship.cleats.Length; i++)
                if (CanTieToCleat(i))
                {
                    var mooring = GetComponent<PirateersTurkey>() ? ship.cleats[i].GetComponentInChildren<PirateersTurkeyMooring>() : null;
                    float d = Vector3.Distance(body.worldCenterOfMass, mooring ? mooring.RopePosition : ship.cleats[i].position);
                    if (d < distance) { distance = d; best = i; }
                }
            return best;
        }
        protected override void OnInteractionCompleted(Interaction.InteractionController player)
        {
            // Rechecks on the server because client-side checks may be stale; a tied cargo is
            // untied and an untied one is tied.
            if (!isServer || !CanInteractWith(player, out _)) return;
            if (cleat.value >= 0) ServerUntie(); else ServerTieToCleat(NearestCleat());
        }
        /// <summary>
        /// Checks whether the cargo may be tied to cleat index, with session, index, occupancy and
        /// range rules. ropeHolder matters only for a turkey held by that player.
        /// </summary>
        public bool CanTieToCleat(int index, Interaction.InteractionController ropeHolder = null)
        {
            var s = PirateersSessionState.Current;
            if (!s || s.IsTransitioning || !s.ship || !accepted.value || Delivered || integrity.value <= 0 || cleat.value >= 0 || index < 0 || index >= s.ship.cleats.Length || !s.ship.cleats[index]) return false;
            var animal = GetComponent<PirateersTurkey>();
            var equipment = s.ship.GetComponent<PirateersEquipmentRig>();
            // Turkeys must be on the ship; boxes need a spare rope and must be inside the ship.
            if (animal ? !animal.OnShip(s.ship) : s.ropes.value <= 0 || !s.ship.Contains(transform.position)) return false;
            // For boxes, an equipment rig can turn off individual cleat mounts.
            if (!animal && equipment && !equipment.MountActive(index)) return false;
            // A cleat holds at most one cargo.
            foreach (var other in s.Cargo) if (other && other != this && other.cleat.value == index) return false;
            var mooring = animal && s.ship.cleats[index] ? s.ship.cleats[index].GetComponentInChildren<PirateersTurkeyMooring>() : null;
            var point = animal && mooring ? mooring.RopePosition : s.ship.cleats[index].position;
            // A held turkey uses a rope-transfer test from the holder's drag anchor. Otherwise the
            // centre of mass must be within the leash length for turkeys or 2.5 m for boxes.
            return animal && ropeHolder && item.IsHeldBy(ropeHolder)
                ? PirateersTurkey.CanTransferRope(animal.RopeAttachment, ropeHolder.DragAnchorWorld(animal.DragAnchorLocal), point, animal.leashLength)
                : Vector3.Distance(body.worldCenterOfMass, point) <= (animal ? animal.leashLength : 2.5f);
        }
        public bool ServerTieToCleat(int index, Interaction.InteractionController ropeHolder = null)
        {
            if (!isServer || !CanTieToCleat(index, ropeHolder)) return false;
            // Only boxes spend a rope; the condition is restored to full.
            var s = PirateersSessionState.Current; if (!GetComponent<PirateersTurkey>()) s.ropes.value--; cleat.value = index; ropeCondition.value = 1f;
            tieOffset.value = transform.InverseTransformPoint(body.worldCenterOfMass);
            // Rest length is the distance at the moment of tying, so the rope starts with no
            // stretch. It is kept only on the server, where FixedUpdate reads it.
            restLength = Vector3.Distance(body.worldCenterOfMass, s.ship.cleats[index].position); return true;
        }
        public bool ServerUntie()
        {
            // Only this path returns a box's rope to the pool; a break in FixedUpdate clears cleat
            // without doing so.
            var s = PirateersSessionState.Current; if (!isServer || !s || s.IsTransitioning || cleat.value < 0) return false;
            cleat.value = -1; if (!GetComponent<PirateersTurkey>()) s.ropes.value++; return true;
        }
        private void FixedUpdate()
        {
            // Saved on every peer before the physics step so OnCollisionEnter can use the velocity
            // from before contact.
            if (body) preSimulationVelocity = body.linearVelocity;
            var s = PirateersSessionState.Current; if (!isServer || !isSpawned || !accepted.value || !config || !s || s.IsTransitioning || integrity.value <= 0 || Delivered) return;
            if (cleat.value >= 0 && !GetComponent<PirateersTurkey>())
            {
                var moored = s.ship.cleats[cleat.value].position;
                var cargoPoint = transform.TransformPoint(tieOffset.value);
                // Pulls only beyond the rest length. For example, rest 1 m and distance 1.3 m give
                // a stretch of 0.3, and with ropeSpring 200 that is 60 N toward the cleat.
                var delta = moored - cargoPoint; float stretch = Mathf.Max(0, delta.magnitude - restLength);
                // Damping acts on the velocity relative to the moving ship, so it applies even
                // while the rope is slack.
                var relative = body.GetPointVelocity(cargoPoint) - s.ship.PointVelocity(moored);
                var force = delta.normalized * stretch * config.ropeSpring - relative * config.ropeDamping;
                // Snaps the rope when it is worn out or when the rule reports failure under the
                // condition-scaled break force. Kinematic bodies are never pushed.
                if (ropeCondition.value <= 0 || PirateersRules.RopeBreaks(force.magnitude, stretch, config.ropeBreakForce * Mathf.Max(0.1f, ropeCondition.value), config.ropeExtension)) cleat.value = -1;
                else if (!body.isKinematic) body.AddForceAtPosition(force, cargoPoint);
            }
            var water = PirateersWater.Current; var weather = PirateersWeather.Current;
            // Free cargo drifts with 10% of the wind value as an acceleration.
            if (weather && !body.isKinematic && item.HolderCount == 0) body.AddForce(weather.WindAt(body.position) * 0.1f, ForceMode.Acceleration);
            // Treated as in water when the body's position is within 0.1 of the surface or below
            // it.
            if (water && body.position.y < water.Height(body.position) + 0.1f)
            {
                if (item.HolderCount == 0 && !body.isKinematic)
                {
                    // Depth below the surface plus 0.25, clamped to 0–1.5. With the centre 0.5
                    // below the surface, depth is 0.75 and lift is 16.5 m/s² minus 4 times the
                    // vertical speed, which beats gravity, so still cargo floats up.
                    float depth = Mathf.Clamp(water.Height(body.position) - body.worldCenterOfMass.y + 0.25f, 0, 1.5f);
                    body.AddForce(Vector3.up * (depth * 22f - body.linearVelocity.y * 4f), ForceMode.Acceleration); body.AddForce(-Vector3.ProjectOnPlane(body.linearVelocity, Vector3.up) * 0.7f, ForceMode.Acceleration);
                }
                // Seawater damage applies even while the cargo is held.
                integrity.value = PirateersRules.SeawaterIntegrity(integrity.value, Time.fixedDeltaTime, config.waterDamagePerSecond);
            }
            // Explosive cargo is armed rather than removed at once.
            if (integrity.value <= 0)
            {
                var explosive = GetComponent<PirateersExplosiveCargo>();
                if (explosive) explosive.Arm();
                else s.DestroyCargo(this);
            }
        }
        Vector3 preSimulationVelocity;
        private void OnCollisionEnter(Collision c)
        {
            // Impacts count only on the server for accepted, undelivered cargo outside the
            // cooldown.
            var s = PirateersSessionState.Current; if (!isServer || !s || s.IsTransitioning || !accepted.value || Delivered || Time.time < damageCooldown) return;
            if (!PirateersImpactContact.TryNormalSpeed(c, item, preSimulationVelocity, out float normalSpeed)) return;
            // The explosive sees every qualifying impact speed before integrity damage is applied.
            GetComponent<PirateersExplosiveCargo>()?.ServerImpact(normalSpeed);
            // Wine and other cargo use different speed thresholds from the config.
            float before = integrity.value; integrity.value = PirateersRules.ImpactIntegrity(integrity.value, normalSpeed, wine ? config.wineImpactThreshold : config.sugarImpactThreshold, config.impactDamage);
            if (integrity.value < before) Debug.Log($"PIRATEERS IMPACT cargo={cargoId.value} contact={c.collider.name} normalSpeed={normalSpeed:0.00} integrity={before:0.0}->{integrity.value:0.0}");
            // A 0.15 s cooldown follows every qualifying contact, even one that did no damage, so
            // one bump is not counted many times.
            damageCooldown = Time.time + .15f;
            if (integrity.value <= 0) { var explosive = GetComponent<PirateersExplosiveCargo>(); if (explosive) explosive.Arm(); else s.DestroyCargo(this); }
        }
        private void LateUpdate()
        {
            // Draws the rope on every peer from the synced cleat and offset; turkeys have no drawn
            // rope here.
            if (GetComponent<PirateersTurkey>()) { if (rope) rope.enabled = false; return; }
            var ship = PirateersSessionState.Current ? PirateersSessionState.Current.ship : null;
            if (cleat.value < 0 || !ship) { if (rope) rope.enabled = false; return; }
            if (!rope)
            {
                // The renderer is created once and parented to the cargo, then only switched on
                // and off.
                var visual = new GameObject("Tie-down rope"); visual.transform.SetParent(transform, false);
                rope = visual.AddComponent<LineRenderer>(); rope.positionCount = 3; rope.startWidth = rope.endWidth = .035f; rope.sharedMaterial = PirateersPresentation.RopeMaterial;
            }
            rope.enabled = true; var start = transform.TransformPoint(tieOffset.value); var end = ship.cleats[cleat.value].position;
            // Three points with the midpoint lowered 0.12 give a simple sag.
            rope.SetPosition(0, start); rope.SetPosition(1, (start + end) * .5f + Vector3.down * .12f); rope.SetPosition(2, end);
        }
        /// <summary>
        /// A plain local property, not a SyncVar. Once set, it stops simulation, tying, impacts and
        /// damage on this peer.
        /// </summary>
        public void MarkDelivered() { Delivered = true; }
        /// <summary>
        /// Fire arms explosive cargo even if integrity remains; explosive cargo is never destroyed
        /// directly here.
        /// </summary>
        public void Damage(float amount, bool fire = false)
        {
            var s=PirateersSessionState.Current; if(!isServer||!s||s.IsTransitioning||!accepted.value||Delivered||amount<=0)return;
            integrity.value=Mathf.Max(0,integrity.value-amount);
            var explosive=GetComponent<PirateersExplosiveCargo>(); if(explosive){if(fire||integrity.value<=0)explosive.Arm();return;}
            if(integrity.value<=0)s.DestroyCargo(this);
        }
    }

    /// <summary>
    /// Client-side effects for cargo: turkey walk and head animation, and fuse sparks and sound.
    /// They run only within 64 m of the local camera while the cargo is live.
    /// </summary>
    public sealed class PirateersCargoFeedback : MonoBehaviour
    {
        public Transform bodyVisual, headVisual, leftLeg, rightLeg;
        public Material sparkMaterial;
        public AudioClip fuseClip;
        PirateersCargo cargo; PirateersTurkey animal; PirateersExplosiveCargo explosive;
        /// <summary>
        /// Rest poses captured in Awake and restored in OnDisable.
        /// </summary>
        Vector3 bodyRest, previousPoint; Quaternion headRest, leftRest, rightRest;
        bool tracked; PirateersShip previousShip;
        float gait, walk;
        public bool BirdBindingsValid => bodyVisual && headVisual && leftLeg && rightLeg;
        public bool LeashVisible => animal && animal.LeashVisible;
        public bool FuseVisible => sparks && sparks.isPlaying;
        ParticleSystem sparks;
        Mosaic.Audios.Runtime.Core.Handles.Abstractions.IAudioHandle fuseAudio;
        /// <summary>
        /// Rest poses are captured only for the bindings that are assigned.
        /// </summary>
        void Awake() { cargo = GetComponent<PirateersCargo>(); animal = GetComponent<PirateersTurkey>(); explosive = GetComponent<PirateersExplosiveCargo>(); if (bodyVisual) bodyRest = bodyVisual.localPosition; if (headVisual) headRest = headVisual.localRotation; if (leftLeg) leftRest = leftLeg.localRotation; if (rightLeg) rightRest = rightLeg.localRotation; }
        void LateUpdate()
        {
            var s = PirateersSessionState.Current;
            bool visible = s && cargo && cargo.accepted.value && cargo.integrity.value > 0 && !cargo.Delivered && !s.IsTransitioning;
            var listener = Player.NetworkPlayer.LocalViewCamera;
            // 4096 is 64 squared, a 64 m radius compared without a square root.
            bool nearCamera = visible && listener && (listener.transform.position - transform.position).sqrMagnitude < 4096;
            if (animal) AnimateBird(nearCamera, s ? s.ship : null);
            if (explosive) UpdateFuse(nearCamera && explosive.fuseEnds.value > 0);
        }
        void AnimateBird(bool visible, PirateersShip ship)
        {
            if (!BirdBindingsValid) return;
            // Uses ship-local position while on the ship so the ship's own motion is not read as
            // walking.
            var local = ship && ship.Contains(transform.position) ? ship.transform.InverseTransformPoint(transform.position) : transform.position;
            var trackedShip = ship && ship.Contains(transform.position) ? ship : null;
            // Speed is zero on the first visible frame and whenever the tracked ship changes,
            // which avoids a one-frame jump.
            float speed = tracked && previousShip==trackedShip ? (local - previousPoint).magnitude / Mathf.Max(.001f, Time.deltaTime) : 0; previousPoint = local; previousShip = trackedShip; tracked = visible;
            // Walk blend reaches 1 at 1.5 m/s and changes at up to 5 per second.
            walk = Mathf.MoveTowards(walk, visible ? Mathf.Clamp01(speed / 1.5f) : 0, Time.deltaTime * 5);
            // Phase advances at 3 to 10 radians per second; legs swing up to ±28 degrees in
            // opposite directions.
            gait += Time.deltaTime * (3 + walk * 7); float stride = Mathf.Sin(gait) * walk * 28;
            leftLeg.localRotation = leftRest * Quaternion.Euler(stride, 0, 0); rightLeg.localRotation = rightRest * Quaternion.Euler(-stride, 0, 0);
            // The body bobs up to 0.035 at full walk.
            bodyVisual.localPosition = bodyRest + Vector3.up * (visible ? Mathf.Abs(Mathf.Sin(gait)) * .035f * walk : 0);
            // A tethered turkey nods its head up to 10 degrees, faster as agitation rises.
            float caught = visible && cargo.cleat.value >= 0 ? Mathf.Sin(Time.time * (5 + animal.agitation.value * 3)) * 10 : 0;
            headVisual.localRotation = headRest * Quaternion.Euler(caught, visible ? Mathf.Sin(Time.time * 1.7f) * animal.agitation.value * 14 : 0, 0);
        }
        void UpdateFuse(bool burning)
        {
            // Spark system is built once, on the first burning frame.
            if (burning && !sparks)
            {
                var visual = new GameObject("Gunpowder fuse sparks"); visual.transform.SetParent(transform, false);
                // Stopped and cleared at once so it shows nothing until Play.
                visual.transform.localPosition = new(0, .4f, 0); sparks = visual.AddComponent<ParticleSystem>(); sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = sparks.main; main.loop = true; main.playOnAwake = false; main.maxParticles = 32; main.startLifetime = .25f; main.startSpeed = .45f; main.startSize = .035f;
                main.startColor = new Color(1, .7f, .16f); main.gravityModifier = .5f; var emission = sparks.emission; emission.rateOverTime = 24;
                var renderer = visual.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = sparkMaterial; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            if (sparks)
            {
                if (burning && !sparks.isPlaying) sparks.Play();
                else if (!burning && sparks.isPlaying) sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            // Starts a looping 3D fuse sound when none is active; the base volume is 10^-1.2,
            // about 0.063.
            if (burning && (fuseAudio==null||!fuseAudio.IsActive) && fuseClip && Mosaic.Audios.Runtime.AudioSystem.Service != null)
                fuseAudio = Mosaic.Audios.Runtime.AudioSystem.Service.Play(new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioRequest
                {
                    Key="Pirateers/CargoFuse", ChannelKey="SFX", Clip=fuseClip,
                    SourceData=new Mosaic.Audios.Runtime.Core.Requests.Abstractions.AudioSourceData
                    {
                        Loop=true, Position=transform.position, SpatialBlend=1, MinDistance=1, MaxDistance=15, DopplerLevel=0, BaseVolume=Mathf.Pow(10,-1.2f)
                    }
                });
            if (fuseAudio!=null && fuseAudio.IsActive)
            {
                // Stops when the fuse goes out; otherwise the emitter follows the cargo.
                if (!burning) fuseAudio.Stop();
                else if (fuseAudio.Emitter?.AudioSource) fuseAudio.Emitter.AudioSource.transform.position=transform.position;
            }
        }
        void OnDisable()
        {
            // Stops effects and resets the pose so re-enabling starts clean.
            if (fuseAudio!=null&&fuseAudio.IsActive) fuseAudio.Stop();
            if (sparks) sparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            tracked=false;
            if(bodyVisual)bodyVisual.localPosition=bodyRest;
            if(headVisual)headVisual.localRotation=headRest;
            if(leftLeg)leftLeg.localRotation=leftRest;
            if(rightLeg)rightLeg.localRotation=rightRest;
        }
    }

    /// <summary>
    /// Nodes of a 3×3 grid are numbered 0–8 in row order and form four unit squares, 0–3.
    /// Selections and occupancy are bitmasks over nodes and squares.
    /// </summary>
    public static class PirateersLashingRules
    {
        /// <summary>
        /// Corner nodes of a square start at row×3+column. Square 0 gives nodes 0,1,3,4 (mask 27);
        /// square 3 gives nodes 4,5,7,8.
        /// </summary>
        public static int Corners(int square)=>(1<<square/2*3+square%2)|(1<<square/2*3+square%2+1)|(1<<square/2*3+square%2+3)|(1<<square/2*3+square%2+4);
        /// <summary>
        /// Marks each unoccupied square whose corners contain every selected node. With nodes 0 and
        /// 1 selected (mask 3), only square 0 remains.
        /// </summary>
        public static int Candidates(int selected,int occupied){
            int output=0; for(int square=0;square<4;square++)if((occupied&(1<<square))==0&&(selected&~Corners(square))==0)output|=1<<square; return output;
        }
        /// <summary>
        /// A node must be on the grid and unselected, orthogonally next to the last node (grid
        /// distance exactly 1), and still leave some square possible.
        /// </summary>
        public static bool CanChoose(int selected,int last,int node,int occupied){
            if(node<0||node>8||(selected&(1<<node))!=0)return false;
            if(last>=0&&Mathf.Abs(last%3-node%3)+Mathf.Abs(last/3-node/3)!=1)return false;
            return Candidates(selected|(1<<node),occupied)!=0;
        }
        /// <summary>
        /// Returns the square whose four corners equal the selection exactly, or -1.
        /// </summary>
        public static int Complete(int selected){
            for(int square=0;square<4;square++)if(selected==Corners(square))return square; return -1;
        }
    }
}
