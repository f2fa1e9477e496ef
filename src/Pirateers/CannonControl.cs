/*
 * Sets up and drives ship cannons: a tuning asset, a locally drawn aiming arc, muzzle smoke, fuse
 * sparks and sounds, the muzzle and fuse interaction points, and a server-side spawner that stocks
 * deck racks. Interaction ports check the player or a free cannonball against the cannon's state
 * and then call its server methods to load, insert or light. The feedback component reads the
 * cannon's networked fuseEnds and loadStage every frame and plays effects when they change. The
 * trajectory helper samples the cannon's aim, muzzle and shot velocity at a throttled rate and
 * rebuilds a LineRenderer from them. The supply spawner fills racks one frame after the server
 * spawns it and destroys those items when it despawns.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Interaction;
using Mosaic.Audios.Runtime;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;
using Physical;
using PurrNet;
using PurrNet.Packing;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

namespace Pirateers
{
    [CreateAssetMenu(menuName = "Project S/Pirateers/Cannon work")]
    public sealed class PirateersCannonConfig : ScriptableObject
    {
        [Header("Local aiming ribbon")] public Material trajectoryMaterial;
        [Tooltip("Legacy compatibility for hulls without gunports. Leave disabled for the current ship.")]
        public bool barrelPassesShipWalls;

        [Min(0.2f)] public float pullBackDistance = 1.25f;
        [Min(0.1f)] public float rollSpeed = 1.25f, pushAcceleration = 3, parkingBrake = 4;
        public float minimumPitch = -5, maximumPitch = 45;
        [Min(0.005f)] public float mousePitchSensitivity = 0.045f;
        public Vector3 cameraOffset = new(0.5f, 0.4f, -0.75f);
        /// <summary>
        /// Tick clamps this again to 12..64, and the ribbon holds one more point than this count.
        /// </summary>
        [Range(12, 64)] public int trajectorySegments = 48;
        [Range(0.05f, 0.25f)] public float trajectoryStep = 0.14f;
        /// <summary>
        /// Seconds of unscaled time between ribbon rebuilds, so the arc keeps updating when
        /// Time.timeScale is zero.
        /// </summary>
        [Range(0.05f, 0.5f)] public float trajectoryRefresh = 0.125f;
        /// <summary>
        /// Start width of the ribbon; it narrows to 35% of this at the far end.
        /// </summary>
        [Range(0.02f, 0.3f)] public float trajectoryWidth = 0.1f;
        [Min(1)] public float stickAimSpeed = 25;
        [Min(0.1f)] public float fuseDuration = 0.7f;
        [Min(1)] public float projectileSpeed = 38;
        [Min(0)] public float recoilDistance = 0.8f;
        [Min(0.02f)] public float recoilDuration = 0.18f;
    }

    /// <summary>
    /// Owns one lazily created LineRenderer child per cannon and a reused raycast buffer; Tick must
    /// be called every frame for the show and hide logic to work.
    /// </summary>
    public sealed class PirateersCannonTrajectory : IPurrEquatable<PirateersCannonTrajectory>
    {
        private readonly PirateersCannon cannon;
        private LineRenderer ribbon;
        private float nextRefresh;
        /// <summary>
        /// Non-allocating buffer for the sphere casts; hits beyond its 48 slots are not reported.
        /// </summary>
        private readonly RaycastHit[] hits;

        public PirateersCannonTrajectory(PirateersCannon cannon) { this.cannon = cannon; hits = new RaycastHit[48]; }
        /// <summary>
        /// Matches the position a body reaches under fixed-step semi-implicit Euler integration
        /// rather than the exact parabola. Example: with t = 0.14, dt = 0.02 and g = -9.81, the
        /// drop is 9.81 × 0.14 × 0.16 / 2 ≈ 0.110 m, against 0.096 m analytically.
        /// </summary>
        public static Vector3 Position(Vector3 origin, Vector3 velocity, Vector3 gravity, float seconds, float fixedStep)
        {
            return origin + velocity * seconds + gravity * (seconds * (seconds + fixedStep) * .5f);
        }

        public void Tick(Transform actor)
        {
            var configured = cannon.workConfig;
            // If any of these is missing, an existing ribbon is hidden every frame even while the
            // refresh timer is still waiting.
            bool visible = actor && cannon.isSpawned && cannon.muzzle && configured && configured.trajectoryMaterial;
            if (ribbon) ribbon.enabled = visible;
            if (!visible || Time.unscaledTime < nextRefresh) return;
            nextRefresh = Time.unscaledTime + configured.trajectoryRefresh;
            // Material and widths are copied only when the ribbon is created, so later config
            // edits do not reach an existing ribbon.
            if (!ribbon)
            {
                var child = new GameObject("Cannon aiming ribbon");
                child.transform.SetParent(cannon.transform, false);
                ribbon = child.AddComponent<LineRenderer>();
                ribbon.useWorldSpace = true;
                ribbon.sharedMaterial = configured.trajectoryMaterial;
                ribbon.alignment = LineAlignment.View;
                ribbon.shadowCastingMode = ShadowCastingMode.Off;
                ribbon.receiveShadows = false;
                ribbon.startWidth = configured.trajectoryWidth;
                ribbon.endWidth = configured.trajectoryWidth * .35f;
            }

            // The ship under the cannon feeds the launch velocity and is also excluded from
            // collision tests below, so the arc is not cut by its own deck.
            var ship = PirateersShip.SurfaceAt(cannon.transform.position);
            var aim = cannon.AimRotation * Vector3.forward;
            // Starts slightly ahead of the muzzle along the aim so the first cast does not begin
            // inside the barrel.
            var origin = cannon.MuzzlePosition + aim * .15f;
            var launch = cannon.ShotVelocity(ship);
            int count = Mathf.Clamp(configured.trajectorySegments, 12, 64);
            ribbon.positionCount = count + 1;
            ribbon.SetPosition(0, origin);
            var previous = origin;
            var water = PirateersWater.Current;
            for (int i = 1; i <= count; i++)
            {
                // Flight time is capped at 8 seconds. With step 0.14 and 48 segments the arc
                // reaches only 6.72 s, but step 0.25 with 64 segments would hit the cap at i = 32.
                float t = Mathf.Min(8, i * configured.trajectoryStep);
                var point = Position(origin, launch, Physics.gravity, t, Time.fixedDeltaTime);
                var delta = point - previous;
                float distance = delta.magnitude;
                bool stop = false;
                // Sweeps a 0.08 m sphere from the last point along this segment against all
                // layers, ignoring triggers.
                int hitCount = cannon.gameObject.scene.GetPhysicsScene().SphereCast(previous, .08f, delta.normalized, hits, distance, -1, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hitCount; h++)
                {
                    var hit = hits[h];
                    // Skips the cannon, the aiming actor and the ship, and keeps only the nearest
                    // remaining hit, because the buffer is not sorted by distance.
                    if (!hit.collider || hit.transform.IsChildOf(cannon.transform) || hit.transform.IsChildOf(actor) || ship && hit.transform.IsChildOf(ship.transform) || hit.distance >= distance) continue;
                    distance = hit.distance;
                    stop = true;
                }
                // Shortens the segment to the nearest hit; with no hit, the point stays where it
                // was.
                point = previous + delta.normalized * distance;
                // Bisects the segment six times to find the surface crossing. "below" keeps the
                // end still above the water and "above" the end at or under it, so a 0.5 m segment
                // is narrowed to about 8 mm.
                if (water && point.y <= water.Height(point))
                {
                    var below = previous;
                    var above = point;
                    for (int search = 0; search < 6; search++)
                    {
                        var mid = (below + above) * .5f;
                        if (mid.y > water.Height(mid)) below = mid;
                        else above = mid;
                    }

                    point = above;
                    stop = true;
                }
                ribbon.SetPosition(i, point);
                previous = point;
                // Trims the ribbon to the points set so far, so no stale positions from a longer
                // earlier arc remain.
                if (stop || t >= 8) { ribbon.positionCount = i + 1; return; }
            }
        }
    }

    /// <summary>
    /// Expects a PirateersCannon on the same object and only mirrors its networked state; stage -1
    /// means no stage has been seen yet, so the first value read plays no sound.
    /// </summary>
    public sealed class PirateersCannonFeedback : MonoBehaviour
    {
        public Transform barrel;
        public Material smokeMaterial;
        public AudioClip shotClip, loadClip;
        private PirateersCannon cannon; private ParticleSystem smoke, fuseSparks; private int stage = -1;
        public int ShotCount { get; private set; }

        private void Awake() { cannon = GetComponent<PirateersCannon>(); }

        private void LateUpdate()
        {
            if (!cannon || !cannon.isSpawned) return;
            UpdateFuse(cannon.fuseEnds.value > 0);
            if (stage != cannon.loadStage.value)
            {
                // The load sound plays only when the stage rises from a known value; drops and the
                // first reading are silent.
                if (stage >= 0 && cannon.loadStage.value > stage) Play(loadClip, "CannonLoad", -22, 20, transform.position);
                stage = cannon.loadStage.value;
            }
        }

        /// <summary>
        /// Sparks attach to the first child port flagged as a fuse; if there is none, nothing is
        /// created and the search repeats every frame while burning.
        /// </summary>
        private void UpdateFuse(bool burning)
        {
            if (burning && !fuseSparks)
            {
                Transform source = null;
                foreach (var port in cannon.GetComponentsInChildren<PirateersCannonPort>()) if (port.fuse) { source = port.transform; break; }
                if (!source) return;
                var child = new GameObject("Burning cannon fuse");
                child.transform.SetParent(source, false);
                fuseSparks = child.AddComponent<ParticleSystem>();
                fuseSparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = fuseSparks.main;
                main.playOnAwake = false; main.loop = true; main.maxParticles = 16;
                main.startLifetime = .2f; main.startSpeed = .3f; main.startSize = .035f; main.startColor = new Color(1, .55f, .1f);
                var emission = fuseSparks.emission; emission.rateOverTime = 18;
                var renderer = child.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = smokeMaterial; renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            if (!fuseSparks) return;
            if (burning && !fuseSparks.isPlaying) fuseSparks.Play();
            else if (!burning && fuseSparks.isPlaying) fuseSparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Counts the shot, plays its sound and fires an 18-particle smoke burst at the given
        /// origin facing the given direction.
        /// </summary>
        public void Shot(Vector3 origin, Vector3 direction)
        {
            ShotCount++;
            Play(shotClip, "CannonShot", -12, 140, origin);
            if (!smoke)
            {
                var child = new GameObject("Cannon muzzle smoke");
                child.transform.SetParent(transform, false);
                smoke = child.AddComponent<ParticleSystem>();
                // Stopped before configuring, because Unity rejects changing duration on a playing
                // system.
                smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                var main = smoke.main;
                main.playOnAwake = false; main.loop = false; main.duration = .3f; main.maxParticles = 48;
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.startLifetime = new ParticleSystem.MinMaxCurve(.3f, .65f); main.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 3); main.startSize = new ParticleSystem.MinMaxCurve(.12f, .3f);
                // A rate of zero means smoke only appears through the Emit call below.
                var emission = smoke.emission; emission.rateOverTime = 0;
                var shape = smoke.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = 18; shape.radius = .08f;
                var colors = smoke.colorOverLifetime; colors.enabled = true;
                var gradient = new Gradient();
                gradient.SetKeys(
                    new[]
                    {
                        new GradientColorKey(new Color(1, .76f, .37f), 0), new GradientColorKey(new Color(.64f, .67f, .68f), .2f)
                    },
                    new[] { new GradientAlphaKey(.65f, 0), new GradientAlphaKey(0, 1) });
                colors.color = gradient;
                var sizes = smoke.sizeOverLifetime; sizes.enabled = true; sizes.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, .4f, 1, 2));
                var renderer = child.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial = smokeMaterial; renderer.shadowCastingMode = ShadowCastingMode.Off;
            }
            smoke.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));
            if (!smoke.isPlaying) smoke.Play();
            smoke.Emit(18);
        }

        /// <summary>
        /// Converts decibels to linear gain: -12 dB gives 10^(-0.6) ≈ 0.25 and -22 dB about 0.079.
        /// Pitch varies randomly by ±4%.
        /// </summary>
        private static void Play(AudioClip clip, string key, float db, float distance, Vector3 position)
        {
            if (!clip || AudioSystem.Service == null) return;
            AudioSystem.Service.Play(new AudioRequest
            {
                Key = "Pirateers/" + key,
                ChannelKey = "SFX",
                Clip = clip,
                SourceData = new AudioSourceData
                {
                    Position = position, SpatialBlend = 1, MinDistance = 3, MaxDistance = distance, DopplerLevel = 0,
                    Pitch = Random.Range(.96f, 1.04f), BaseVolume = Mathf.Pow(10, db / 20)
                }
            });
        }

        /// <summary>
        /// Resetting stage keeps a re-enabled component from playing the load sound for a stage it
        /// missed.
        /// </summary>
        private void OnDisable() { stage = -1; if (smoke) smoke.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); if (fuseSparks) fuseSparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); }
    }

    /// <summary>
    /// One component serves two roles chosen by the fuse flag: muzzle loading, or lighting the fuse
    /// with a torch.
    /// </summary>
    [Preserve]
    public sealed class PirateersCannonPort : NetworkInteraction
    {
        public PirateersCannon cannon;
        public bool fuse;
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Instant;
        public override bool AcceptsTriggerHits => true;

        public override string Prompt => fuse
            ? "Light cannon fuse with torch"
            : cannon && cannon.loadStage.value == 1
                ? "Insert cannonball at muzzle"
                : cannon && cannon.loadStage.value == 2 ? "Insert powder at muzzle" : "Insert cannonball or powder at muzzle";

        /// <summary>
        /// Blocked while someone occupies the cannon, while the fuse burns or during recoil; the
        /// muzzle accepts loads only below stage 3.
        /// </summary>
        public override bool IsActionable => cannon && cannon.WorkAvailable && !cannon.IsOccupied && cannon.fuseEnds.value <= 0 && !cannon.Recoiling
                                             && (fuse ? cannon.ReadyToLight : cannon.loadStage.value < 3);

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            reason = "Cannon unavailable.";
            if (!cannon || !player) return false;
            // The barrel direction flattened onto the horizontal; for a muzzle port, a player more
            // than 0.05 m behind the port along it is refused.
            var barrelPlane = Vector3.ProjectOnPlane(cannon.AimRotation * Vector3.forward, Vector3.up).normalized;
            if (!fuse && Vector3.Dot(player.transform.position - transform.position, barrelPlane) < -.05f)
            {
                reason = "Load from the front of the barrel.";
                return false;
            }
            return fuse ? cannon.CanLight(player, out reason) : cannon.CanLoad(player, out reason);
        }

        /// <summary>
        /// The cannon's own colliders never count as blocking the line of sight to the port.
        /// </summary>
        protected override bool IgnoreInteractionOccluder(Transform hit) =>
            base.IgnoreInteractionOccluder(hit) || cannon && hit.IsChildOf(cannon.transform);

        protected override void OnInteractionCompleted(InteractionController player)
        {
            // Clients only run the interaction; the cannon's state changes only on the server.
            if (!isServer || !cannon) return;
            if (fuse) cannon.ServerLight(player);
            else cannon.ServerLoad(player);
        }

        /// <summary>
        /// Lets a free cannonball rolled or dropped into the muzzle load without a player action.
        /// Its velocity is measured relative to the moving deck, so a ship's motion alone does not
        /// block the catch.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            if (!isServer || fuse || !IsActionable || !other) return;
            var item = other.GetComponentInParent<PirateersItem>();
            if (!item || !item.definition || item.definition.kind != PirateersItemKind.Cannonball || !item.Physical ||
                item.Physical.State != PhysicalItemState.Free) return;
            var body = item.GetComponent<Rigidbody>();
            if (!body) return;
            var aim = cannon.AimRotation * Vector3.forward;
            var surface = cannon.ship ? cannon.ship : PirateersShip.SurfaceAt(cannon.transform.position);
            var velocity = body.linearVelocity - (surface ? surface.PointVelocity(body.position) : Vector3.zero);
            if (CatchesBall(body.worldCenterOfMass - transform.position, aim, velocity)) cannon.ServerInsert(item);
        }

        /// <summary>
        /// The ball must sit between 0.1 m behind and 0.45 m ahead of the port along the barrel,
        /// within 0.27 m of its axis (0.0729 = 0.27²), and must not move outward faster than 0.2
        /// m/s. Example: offset (0, 0.2, 0.3) with forward +Z gives along 0.3 and radial 0.04, so
        /// it is caught.
        /// </summary>
        public static bool CatchesBall(Vector3 offset, Vector3 forward, Vector3 velocity)
        {
            float along = Vector3.Dot(offset, forward);
            return along >= -.1f && along <= .45f && Vector3.ProjectOnPlane(offset, forward).sqrMagnitude <= .0729f &&
                   Vector3.Dot(velocity, forward) <= .2f;
        }

        public override bool TryCreateInteractionHit(RaycastHit hit, out ushort id, out Vector3 localPoint)
        {
            // Only one hit id exists; the point is stored in port-local space so it survives the
            // port moving.
            id = 1; localPoint = transform.InverseTransformPoint(hit.point);
            return hit.collider && hit.collider.transform.IsChildOf(transform);
        }

        /// <summary>
        /// The requested point is not used. The stored point must be finite and lie within 0.03 m
        /// of the port's enabled collider (9e-4 = 0.03²).
        /// </summary>
        public override bool TryResolveInteractionHit(ushort id, Vector3 localPoint, Vector3 requested, out Vector3 worldPoint, out Rigidbody body)
        {
            worldPoint = transform.TransformPoint(localPoint); body = null;
            if (id != 1 || !float.IsFinite(localPoint.x) || !float.IsFinite(localPoint.y) || !float.IsFinite(localPoint.z)) return false;
            var collider = GetComponent<Collider>();
            if (!collider || !collider.enabled || (collider.ClosestPoint(worldPoint) - worldPoint).sqrMagnitude > 9e-4f) return false;
            body = collider.attachedRigidbody;
            return true;
        }
    }

    [Preserve]
    public sealed class PirateersCannonSupplies : NetworkBehaviour
    {
        /// <summary>
        /// Paired with racks by index; the two arrays must have the same length or nothing is
        /// spawned.
        /// </summary>
        public GameObject[] prefabs;
        public ItemSocket[] racks;
        private readonly List<PirateersItem> spawned = new();

        protected override void OnSpawned()
        {
            if (isServer) Supply().Forget();
        }

        private async UniTaskVoid Supply()
        {
            // Waits a frame, then checks again that this object still exists and is still
            // server-spawned.
            await UniTask.Yield();
            if (this == null || !isSpawned || !isServer || prefabs == null || racks == null || prefabs.Length != racks.Length) return;
            for (int i = 0; i < prefabs.Length; i++)
            {
                // A bad entry stops the loop, but items already spawned for earlier entries stay.
                if (!prefabs[i] || !racks[i]) { Debug.LogError("Missing deck supply rack", this); return; }
                var child = UnityProxy.Instantiate(prefabs[i], racks[i].transform.position, racks[i].transform.rotation);
                UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(child, gameObject.scene);
                var item = child.GetComponent<PirateersItem>();
                if (!item) { UnityProxy.Destroy(child); Debug.LogError("Missing deck supply identity", this); return; }
                // Marked purchased before spawning; after Spawn the physical item is also marked
                // as bought from the shop.
                item.purchased.value = true;
                networkManager.Spawn(child);
                item.Physical.ServerMarkShopPurchased();
                // Tracked even when the rack refuses it, so despawning still removes the item.
                spawned.Add(item);
                if (!racks[i].ServerPlace(item.Physical))
                    Debug.LogError("Deck supply " + prefabs[i].name + " does not fit rack " + racks[i].name + " accepts=" + racks[i].Accepts(item.Physical) + " occupied=" + racks[i].Occupant + " socketServer=" + racks[i].isServer, this);
            }
        }

        protected override void OnDespawned()
        {
            // Only the server destroys the items, but every peer clears its list.
            if (isServer) foreach (var item in spawned) if (item && item.isSpawned) item.DestroyItem();
            spawned.Clear();
            base.OnDespawned();
        }
    }
}
