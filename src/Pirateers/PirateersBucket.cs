/*
 * Models a one-handed bucket as synced litres plus a server-side set of airborne water packets.
 * Filling picks the nearest reachable source: a hull fluid cell, a hull collider holding fluid, or
 * open sea, and requires a clear line of sight. Splashing records a start time that drives the
 * pose, the prompt and a delayed release. FixedUpdate turns the container's acceleration into a
 * slosh tilt on every peer. On the server it then steps the packets, refills the bucket when the
 * rim is under the sea, releases the splash and spills any excess. MovePackets delivers packet
 * litres to other buckets or hulls, or counts them as escaped. LateUpdate redraws the water
 * surface and stream on each peer from the synced values.
 */
using System.Collections.Generic;
using Interaction;
using PurrNet;
using Physical;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

namespace Pirateers
{
    /// <summary>A carried bucket. While carried, one hand scoops water with LMB and splashes it
    /// with RMB; water above what the tilted bucket can hold spills from the lip.</summary>
    [Preserve]
    public sealed class PirateersBucket : HeldItemInteraction, IPhysicalCarryPosePolicy
    {
        public override InteractionChannel Channel => InteractionChannel.Main;
        public override InteractionMode Mode => InteractionMode.Instant;
        public override int RequiredHands => 1;
        public override string Prompt => "Use bucket";
        /// <summary>
        /// Registry filled in OnSpawned and emptied in OnDespawned.
        /// </summary>
        public static readonly HashSet<PirateersBucket> Live = new HashSet<PirateersBucket>();

        [Min(0.1f)] public float capacity = 15f;
        /// <summary>
        /// An assigned fluid config's bucketCapacity overrides the inspector value.
        /// </summary>
        public float Capacity => fluidConfig ? fluidConfig.bucketCapacity : capacity;
        [Min(0.1f)] public float reach = 3f;
        public PirateersFluidConfig fluidConfig;
        /// <summary>
        /// These describe the container cylinder in container-local space, with the floor at y =
        /// bottom and the rim at bottom + height. They are shared by the rim test, the lip, the
        /// surface mesh and the receive test.
        /// </summary>
        public float radius = 0.165f, bottom = -0.17f, height = 0.34f;
        public Transform waterVisual, container;

        public readonly SyncVar<float> water = new SyncVar<float>();
        /// <summary>
        /// The -1000 default puts the pour far in the past, so Pouring starts false. All times here
        /// are PirateersWater.Seconds.
        /// </summary>
        public readonly SyncVar<double> pourStarted = new SyncVar<double>(-1000.0);
        public readonly SyncVar<double> streamUntil = new SyncVar<double>(-1000.0);
        public readonly SyncVar<Vector3> streamEnd = new SyncVar<Vector3>(), splashOrigin = new SyncVar<Vector3>(), splashVelocity = new SyncVar<Vector3>();
        public readonly SyncVar<double> splashStarted = new SyncVar<double>(-1000.0);

        /// <summary>
        /// A single hit buffer reused by ResolveFill, ClearRay and MovePackets. Each query
        /// overwrites it.
        /// </summary>
        readonly RaycastHit[] blockers = new RaycastHit[24];

        /// <summary>
        /// Litres lost from packets: expired ones, ones that reached the sea, and any portion a
        /// receiver did not keep. It is only added to on the server and is reset on spawn.
        /// </summary>
        public float EscapedLitres { get; private set; }

        public float InFlightLitres
        {
            get
            {
                float total = 0f;
                // Free slots hold zero litres, so summing every slot is correct.
                for (int i = 0; i < packets.Length; i++) total += packets[i].litres;
                return total;
            }
        }

        /// <summary>
        /// Clamps to [0, capacity] and turns non-finite input into 0. For example, (20, 15) gives
        /// 15 and (-2, 15) gives 0. ServerReceive passes the remaining room as capacity.
        /// </summary>
        public static float ScoopAmount(float flooding, float capacity)
        {
            return float.IsFinite(flooding) && float.IsFinite(capacity)
                ? Mathf.Max(0f, Mathf.Min(flooding, capacity)) : 0f;
        }

        /// <summary>
        /// Compares only x and z, so heights above or below the box still count as inside.
        /// </summary>
        public static bool InsideFootprint(Bounds b, Vector3 p)
        {
            return p.x >= b.min.x && p.x <= b.max.x && p.z >= b.min.z && p.z <= b.max.z;
        }

        public Quaternion CarryRotation(Quaternion requested)
        {
            var forward = Vector3.ProjectOnPlane(requested * Vector3.forward, Vector3.up);
            if (forward.sqrMagnitude < 1e-3f) forward = Vector3.forward;
            // Tips the bucket along the pour timeline, and stays level when no config is assigned.
            float angle = fluidConfig
                ? PirateersFluidMath.SplashAngle((float)(PirateersWater.Seconds - pourStarted.value), fluidConfig.pourDuration, fluidConfig.splashWindup)
                : 0f;
            return Quaternion.LookRotation(forward, Vector3.up) * Quaternion.Euler(angle, 0f, 0f);
        }

        /// <summary>
        /// True during [pourStarted, pourStarted + pourDuration).
        /// </summary>
        public bool Pouring => fluidConfig && PirateersWater.Seconds - pourStarted.value >= 0.0 && PirateersWater.Seconds - pourStarted.value < fluidConfig.pourDuration;
        public Vector3 SplashMotion
        {
            get
            {
                if (!Pouring) return Vector3.zero;
                float t = (float)(PirateersWater.Seconds - pourStarted.value);
                float w = fluidConfig.splashWindup;
                // u ramps from 0 to 1 over the windup, then back to 0 over the rest of the pour.
                // For example, with windup 0.3 and duration 1, t = 0.15 gives u = 0.5, y = 0.06
                // and z = -0.11. t = 0.65 gives u = 0.5 and z = 0.28.
                float u = t < w ? t / Mathf.Max(0.01f, w) : 1f - ((t - w) / Mathf.Max(0.01f, fluidConfig.pourDuration - w));
                return new Vector3(0f, 0.06f * Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI), t < w ? -0.22f * Mathf.Clamp01(u) : 0.28f * Mathf.Sin(Mathf.Clamp01(u) * Mathf.PI));
            }
        }

        /// <summary>
        /// Finds the closest source within reach. Hull fluid surfaces come first, with each hit
        /// shrinking distance so that only a nearer hull replaces the current one. If none is
        /// found, physics hits on hull colliders holding more than 0.005 L are tried. The sea then
        /// wins if it is closer and not shielded, and it is reported as hull null and cell -1.
        /// </summary>
        bool ResolveFill(InteractionController player, Ray ray, out PirateersHull hull, out int cell)
        {
            hull = null;
            cell = -1;
            // A full bucket, or one mid-pour, cannot fill.
            if (!player || water.value >= Capacity || Pouring) return false;
            var gameState = PirateersSessionState.Current;
            if (gameState && gameState.IsTransitioning) return false;
            float distance = reach;
            bool found = false;
            foreach (var h in PirateersHull.Live)
            {
                if (!h || !h.FluidHit(ray, distance, out var point, out int fluidCell)) continue;
                distance = Vector3.Distance(ray.origin, point);
                hull = h;
                cell = fluidCell;
                found = true;
            }
            if (!found)
            {
                int hitCount = gameObject.scene.GetPhysicsScene().Raycast(ray.origin, ray.direction, blockers, reach,
                    ~0, QueryTriggerInteraction.Ignore);
                for (int i = 0; i < hitCount; i++)
                {
                    var hit = blockers[i];
                    var h = hit.collider ? hit.collider.GetComponentInParent<PirateersHull>() : null;
                    if (!h || hit.distance > distance || h.FluidLitres <= 0.005f) continue;
                    int fluidCell = h.FluidCell(hit.point);
                    if (fluidCell < 0) continue;
                    distance = hit.distance;
                    hull = h;
                    cell = fluidCell;
                    found = true;
                }
            }
            var sea = PirateersWater.Current;
            if (sea && sea.TrySurfaceHit(ray, distance, out var surface) && !PirateersHull.IsOceanShielded(surface))
            {
                distance = Vector3.Distance(ray.origin, surface);
                hull = null;
                cell = -1;
                found = true;
            }
            // Stopping 1 cm short keeps the source surface itself from counting as a blocker.
            return found && ClearRay(player, ray, Mathf.Max(0f, distance - 0.01f));
        }

        bool ClearRay(InteractionController player, Ray ray, float distance)
        {
            int n = gameObject.scene.GetPhysicsScene().Raycast(ray.origin, ray.direction, blockers, distance,
                ~0, QueryTriggerInteraction.Ignore);
            // A full buffer means some hits went unchecked, so the ray is treated as blocked.
            if (n == blockers.Length) return false;
            for (int i = 0; i < n; i++)
            {
                var hitTransform = blockers[i].collider.transform;
                // Only the player's own colliders and the bucket's own colliders are allowed in
                // the way.
                if (hitTransform && !hitTransform.IsChildOf(player.transform) && !hitTransform.IsChildOf(transform)) return false;
            }
            return true;
        }

        public string Controls(InteractionController player)
        {
            if (Pouring) return "Splashing water";
            var fill = ResolveFill(player, player.AimRay, out _, out _) ? "LMB: fill bucket" : string.Empty;
            // For example, with 7.5 L out of 15 L and a fill target in view, this gives "LMB: fill
            // bucket · RMB: splash · 7.5/15 L".
            return fill + (water.value > 0f ? (fill.Length > 0 ? " · " : string.Empty) + $"RMB: splash · {water.value:0.#}/{Capacity:0.#} L" : string.Empty);
        }

        protected override bool CanInteractWith(InteractionController player, out string reason)
        {
            if (!base.CanInteractWith(player, out reason)) return false;
            // Water in the bucket is enough to allow a splash, even with no fill target.
            if (water.value > 0f || ResolveFill(player, player.AimRay, out _, out _)) return true;
            reason = "Aim at nearby water to fill the bucket.";
            return false;
        }

        /// <summary>
        /// Server-authoritative use. A fill adds litres taken from the chosen hull cell, or the
        /// full remaining room when the source is the sea. A splash only records the start time and
        /// direction, and FixedUpdate later releases the water.
        /// </summary>
        public void ServerUse(InteractionController player, bool fill, Ray aim)
        {
            if (!isServer || !base.CanInteractWith(player, out _) || Pouring) return;
            var gameState = PirateersSessionState.Current;
            if (gameState && gameState.IsTransitioning) return;
            if (fill)
            {
                if (!ResolveFill(player, aim, out var sourceHull, out int sourceCell)) return;
                // The hull is asked for the remaining room, and only what it returns is added.
                water.value += sourceHull
                    ? sourceHull.ScoopFluid(sourceCell, Capacity - water.value)
                    : ScoopAmount(Capacity - water.value, Capacity);
                return;
            }
            if (water.value > 0f)
            {
                pourStarted.value = PirateersWater.Seconds;
                splashForward = Vector3.ProjectOnPlane(aim.direction, Vector3.up);
                // A near-vertical aim has no level component, so the player's facing is used
                // instead.
                if (splashForward.sqrMagnitude < 1e-3f) splashForward = player.transform.forward;
                // Cleared here and set once the splash packet launches, so each pour releases at
                // most one splash.
                splashSent = false;
            }
        }

        /// <summary>
        /// Accepts up to the remaining room and returns the amount kept, so the sender can count
        /// the rest as escaped. Clients and a pouring bucket accept nothing.
        /// </summary>
        public float ServerReceive(float litres)
        {
            if (!isServer || Pouring) return 0f;
            float kept = ScoopAmount(litres, Capacity - water.value);
            water.value += kept;
            return kept;
        }

        protected override void OnSpawned()
        {
            base.OnSpawned();
            Live.Add(this);
            physical = GetComponent<PhysicalItem>();
            hadPosition = false;
            tick = 0f;
            motion = Vector3.zero;
            EscapedLitres = 0f;
            System.Array.Clear(packets, 0, packets.Length);
            // When no container is set, the water visual's parent is used, falling back to the
            // bucket itself.
            if (!container) container = waterVisual ? waterVisual.parent : transform;
            BuildSurface();
        }

        public bool RimSubmerged(PirateersWater sea)
        {
            if (!sea || !container) return false;
            // Samples four rim points 90° apart. Every one must be below the sea height and
            // unshielded.
            for (int i = 0; i < 4; i++)
            {
                float angle = i * Mathf.PI * 0.5f;
                var p = container.TransformPoint(new Vector3(Mathf.Cos(angle) * radius, bottom + height, Mathf.Sin(angle) * radius));
                if (p.y > sea.Height(p) || PirateersHull.IsOceanShielded(p)) return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a 33-vertex fan: vertex 0 is the centre and 1–32 form the rim ring. Triangle i is
        /// (0, next, current), so i = 31 gives (0, 1, 32). LateUpdate moves the vertices each
        /// frame.
        /// </summary>
        void BuildSurface()
        {
            if (!waterVisual || !fluidConfig) return;
            waterMesh = new Mesh { name = "Bucket free surface" };
            waterMesh.MarkDynamic();
            var triangles = new int[32 * 3];
            for (int i = 0; i < 33; i++) normals[i] = Vector3.up;
            for (int i = 0; i < 32; i++)
            {
                triangles[i * 3] = 0;
                triangles[i * 3 + 1] = 1 + (i + 1) % 32;
                triangles[i * 3 + 2] = i + 1;
            }
            waterMesh.vertices = vertices;
            waterMesh.normals = normals;
            waterMesh.triangles = triangles;
            var filter = waterVisual.GetComponent<MeshFilter>();
            if (filter) filter.sharedMesh = waterMesh;
            var renderer = waterVisual.GetComponent<MeshRenderer>();
            if (renderer) renderer.sharedMaterial = fluidConfig.waterMaterial;
            // A 9-point world-space stream, matching the streamPoints buffer.
            var streamObject = new GameObject("Bucket water stream");
            streamObject.transform.SetParent(transform, false);
            stream = streamObject.AddComponent<LineRenderer>();
            stream.sharedMaterial = fluidConfig.waterMaterial;
            stream.enabled = false;
            stream.useWorldSpace = true;
            stream.positionCount = 9;
            stream.widthMultiplier = fluidConfig.streamWidth;
            stream.numCapVertices = 3;
            stream.shadowCastingMode = ShadowCastingMode.Off;
        }

        /// <summary>
        /// World up tilted by slosh. The horizontal part is capped at tan(maxSloshDegrees), so a
        /// 20° cap allows about 0.364 and at most a 20° tilt.
        /// </summary>
        Vector3 EffectiveUp => Vector3.up + Vector3.ClampMagnitude(motion, Mathf.Tan((fluidConfig ? fluidConfig.maxSloshDegrees : 0f) * Mathf.Deg2Rad));

        Vector3 Lip()
        {
            // Points toward the side of the rim that the apparent gravity tips down. An upright,
            // still bucket has no such side, so forward is used.
            var tip = Vector3.ProjectOnPlane(-EffectiveUp, container.up);
            if (tip.sqrMagnitude < 1e-4f) tip = container.forward;
            return container.TransformPoint(new Vector3(0f, bottom + height, 0f)) + tip.normalized * radius;
        }

        void FixedUpdate()
        {
            if (!isSpawned || !fluidConfig || !container) return;
            float dt = Time.fixedDeltaTime;
            var velocity = hadPosition ? (container.position - previousPosition) / Mathf.Max(1e-3f, dt) : Vector3.zero;
            // A jump of 2 m or more in one step reads as a teleport and gives no acceleration.
            // Otherwise the acceleration is capped at 20.
            var acceleration = hadPosition && Vector3.Distance(container.position, previousPosition) < 2f
                ? Vector3.ClampMagnitude((velocity - previousVelocity) / dt, 20f) : Vector3.zero;
            // Eases toward the level acceleration scaled by accelerationInfluence/g. For example,
            // with dt 0.02 and sloshRecovery 0.2, each step blends about 9.5%.
            motion = Vector3.Lerp(motion, Vector3.ProjectOnPlane(acceleration, Vector3.up) * (fluidConfig.accelerationInfluence / 9.81f),
                1f - Mathf.Exp(-dt / Mathf.Max(0.01f, fluidConfig.sloshRecovery)));
            previousPosition = container.position;
            previousVelocity = velocity;
            hadPosition = true;
            if (!isServer) return;
            var gameState = PirateersSessionState.Current;
            if (gameState && gameState.IsTransitioning)
            {
                // Dropping the history stops the first frame after the transition from producing a
                // huge velocity.
                hadPosition = false;
                return;
            }
            MovePackets(dt);
            tick += dt;
            if (tick < fluidConfig.stepSeconds) return;
            // Caps the step at 0.2 s so a long gap cannot spill a large amount at once.
            dt = Mathf.Min(tick, 0.2f);
            tick = 0f;
            if (!Pouring && RimSubmerged(PirateersWater.Current))
            {
                water.value = Capacity;
                return;
            }
            if (water.value <= 0f) return;
            // A pour only releases while the bucket is held. Either way, no spilling happens
            // during the pour.
            if (Pouring && physical && physical.PrimaryHolder)
            {
                // Release comes a quarter of the way past the windup. For example, windup 0.3 and
                // duration 1 give 0.475 s.
                float release = fluidConfig.splashWindup + (fluidConfig.pourDuration - fluidConfig.splashWindup) * 0.25f;
                if (!splashSent && PirateersWater.Seconds - pourStarted.value >= release)
                {
                    var origin = Lip();
                    var launch = PirateersFluidMath.SplashVelocity(splashForward, fluidConfig.splashDistance, 0.9f, fluidConfig.splashFlightSeconds);
                    // The whole contents go into the first free slot. If every slot is busy,
                    // splashSent stays false and the next step retries.
                    for (int c = 0; c < packets.Length; c++)
                    {
                        if (packets[c].litres > 0f) continue;
                        packets[c] = new Packet { position = origin, velocity = launch, litres = water.value };
                        water.value = 0f;
                        splashSent = true;
                        splashOrigin.value = origin;
                        splashVelocity.value = launch;
                        splashStarted.value = PirateersWater.Seconds;
                        streamUntil.value = splashStarted.value + fluidConfig.splashFlightSeconds;
                        return;
                    }
                }
                return;
            }
            // Capacity is scaled up by 1/(1 - freeboardFraction), a factor capped at 2, then by
            // the fraction the current tilt retains. The spill is the excess, limited by rate ×
            // dt. For example, 15 L against an equilibrium of 12 L at 10 L/s with dt 0.1 spills 1
            // L.
            float equilibrium = Capacity / Mathf.Max(0.5f, 1f - fluidConfig.freeboardFraction)
                * PirateersFluidMath.RetainedFraction(Vector3.Angle(container.up, EffectiveUp), radius, height);
            float spill = Mathf.Min(Mathf.Max(0f, water.value - equilibrium), Mathf.Max(0f, fluidConfig.spillLitresPerSecond) * dt);
            if (spill <= 0.0001f) return;
            // At most one spill packet is made per step, and none when all 32 slots are taken.
            for (int i = 0; i < packets.Length; i++)
            {
                if (packets[i].litres > 0f) continue;
                var origin = Lip();
                var tip = Vector3.ProjectOnPlane(-EffectiveUp, container.up).normalized;
                packets[i] = new Packet { position = origin, velocity = velocity + tip * fluidConfig.streamSpeed, litres = spill };
                water.value -= spill;
                streamUntil.value = PirateersWater.Seconds + 0.3;
                // The ballistic position 0.4 s after release, where 0.08 = 0.5 × 0.4².
                streamEnd.value = origin + packets[i].velocity * 0.4f + Physics.gravity * 0.08f;
                return;
            }
        }

        /// <summary>
        /// Advances each live packet along one ballistic step. A 1.5 cm sphere cast finds the
        /// nearest hit, ignoring this bucket and its holder. Another bucket's open top receives the
        /// water, steep hull faces deflect the packet, and flatter hull faces take the fluid. Any
        /// litres not kept are counted as escaped.
        /// </summary>
        void MovePackets(float dt)
        {
            for (int i = 0; i < packets.Length; i++)
            {
                var packet = packets[i];
                if (packet.litres <= 0f) continue;
                packet.age += dt;
                if (packet.age >= fluidConfig.packetLifetime)
                {
                    EscapedLitres += packet.litres;
                    packet.litres = 0f;
                    packets[i] = packet;
                    continue;
                }
                var next = packet.position + packet.velocity * dt + Physics.gravity * (dt * dt * 0.5f);
                var move = next - packet.position;
                int n = move.sqrMagnitude > 0f ? gameObject.scene.GetPhysicsScene().SphereCast(packet.position,
                    0.015f, move.normalized, blockers, move.magnitude, ~0, QueryTriggerInteraction.Ignore) : 0;
                float best = float.PositiveInfinity;
                var hit = new RaycastHit();
                for (int j = 0; j < n; j++)
                {
                    var c = blockers[j].collider;
                    if (!c || c.transform.IsChildOf(transform)) continue;
                    if (physical && physical.PrimaryHolder && c.transform.IsChildOf(physical.PrimaryHolder.transform)) continue;
                    if (blockers[j].distance >= best) continue;
                    best = blockers[j].distance;
                    hit = blockers[j];
                }
                if (hit.collider)
                {
                    var bucket = hit.collider.GetComponentInParent<PirateersBucket>();
                    var hull = hit.collider.GetComponentInParent<PirateersHull>();
                    float kept = 0f;
                    if (bucket && bucket != this && bucket.container)
                    {
                        var local = bucket.container.InverseTransformPoint(hit.point);
                        // The water is only caught within 2 cm of the receiver's rim height and
                        // inside its radius. Elsewhere nothing is kept.
                        if (local.y >= bucket.bottom + bucket.height - 0.02f && new Vector2(local.x, local.z).sqrMagnitude <= bucket.radius * bucket.radius)
                            kept = bucket.ServerReceive(packet.litres);
                    }
                    else if (hull)
                    {
                        // On faces whose normal has y ≤ 0.4, the packet slides along the surface,
                        // keeping its litres.
                        if (hit.normal.y <= 0.4f)
                        {
                            packet.position = hit.point + hit.normal * 0.02f;
                            packet.velocity = Vector3.ProjectOnPlane(packet.velocity, hit.normal) + Physics.gravity * dt;
                            packets[i] = packet;
                            continue;
                        }
                        kept = hull.AddFluid(hit.point, packet.litres);
                    }
                    EscapedLitres += packet.litres - kept;
                    streamEnd.value = hit.point;
                    packet.litres = 0f;
                }
                else
                {
                    var sea = PirateersWater.Current;
                    if (sea && next.y <= sea.Height(next))
                    {
                        EscapedLitres += packet.litres;
                        packet.litres = 0f;
                    }
                }
                // A packet that has just been emptied still moves, but its slot counts as free
                // from now on.
                packet.position = next;
                packet.velocity += Physics.gravity * dt;
                packets[i] = packet;
            }
        }

        /// <summary>
        /// Slots with zero litres are free. That makes 32 packets the most that can be in the air
        /// at once.
        /// </summary>
        readonly Packet[] packets = new Packet[32];
        readonly Vector3[] vertices = new Vector3[33], normals = new Vector3[33], streamPoints = new Vector3[9];
        PhysicalItem physical;
        Mesh waterMesh;
        LineRenderer stream;
        float tick;
        Vector3 splashForward;
        bool splashSent, hadPosition;
        Vector3 previousPosition, previousVelocity, motion;

        void LateUpdate()
        {
            if (!isSpawned || !waterVisual || !fluidConfig || !container || !waterMesh) return;
            waterVisual.gameObject.SetActive(water.value > 0.005f);
            waterVisual.localPosition = Vector3.zero;
            waterVisual.localRotation = Quaternion.identity;
            waterVisual.localScale = Vector3.one;
            var tip = container.InverseTransformDirection(EffectiveUp.normalized);
            // The floor of 0.02 keeps the slope finite when the bucket lies on its side.
            float vertical = Mathf.Max(0.02f, tip.y);
            float horizontal = new Vector2(tip.x, tip.z).magnitude / vertical;
            // The fill fraction is scaled by (1 - freeboardFraction), matching the larger capacity
            // used by the spill equilibrium.
            float centre = PirateersFluidMath.SurfaceCentre(Mathf.Clamp01(water.value / Capacity * (1f - fluidConfig.freeboardFraction)), horizontal, radius, height);
            vertices[0] = new Vector3(0f, bottom + Mathf.Clamp(centre, 0f, height), 0f);
            for (int i = 0; i < 32; i++)
            {
                float angle = i * Mathf.PI / 16f;
                float x = Mathf.Cos(angle) * radius, z = Mathf.Sin(angle) * radius;
                // A plane perpendicular to the apparent up, clamped between the floor and the rim.
                // For example, with tip (0.1, 0.995, 0) the vertex at x = 0.165 sits about 1.7 cm
                // below the centre.
                vertices[i + 1] = new Vector3(x, bottom + Mathf.Clamp(centre - (tip.x * x + tip.z * z) / vertical, 0f, height), z);
            }
            waterMesh.SetVertices(vertices);
            waterMesh.RecalculateNormals();
            waterMesh.RecalculateBounds();
            if (stream)
            {
                stream.enabled = PirateersWater.Seconds < streamUntil.value;
                float age = (float)(PirateersWater.Seconds - splashStarted.value);
                // During splash flight the stream draws the last 0.18 s of the synced ballistic
                // arc. Otherwise it draws a lip-to-streamEnd line bowed up by 6 cm.
                if (age >= 0f && age < fluidConfig.splashFlightSeconds)
                {
                    stream.widthMultiplier = 0.32f;
                    for (int i = 0; i < streamPoints.Length; i++)
                    {
                        float t = Mathf.Lerp(Mathf.Max(0f, age - 0.18f), age, i / (float)(streamPoints.Length - 1));
                        streamPoints[i] = splashOrigin.value + splashVelocity.value * t + Physics.gravity * (t * t * 0.5f);
                    }
                }
                else
                {
                    stream.widthMultiplier = fluidConfig.streamWidth;
                    var origin = Lip();
                    for (int i = 0; i < streamPoints.Length; i++)
                    {
                        float v = i / (float)(streamPoints.Length - 1);
                        streamPoints[i] = Vector3.Lerp(origin, streamEnd.value, v) + Vector3.up * Mathf.Sin(v * Mathf.PI) * 0.06f;
                    }
                }
                stream.SetPositions(streamPoints);
            }
        }

        /// <summary>
        /// Destroys the mesh and stream object that BuildSurface created, after leaving the
        /// registry.
        /// </summary>
        protected override void OnDespawned()
        {
            Live.Remove(this);
            if (waterMesh) UnityProxy.Destroy(waterMesh);
            waterMesh = null;
            if (stream) UnityProxy.Destroy(stream.gameObject);
            stream = null;
            base.OnDespawned();
        }

        /// <summary>
        /// A packet with zero litres marks an empty slot, and age counts toward packetLifetime.
        /// </summary>
        public struct Packet
        {
            public Vector3 position, velocity;
            public float litres, age;
        }
    }
}
