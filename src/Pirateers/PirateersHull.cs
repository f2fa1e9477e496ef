/*
 * Models a ship hull's damage, flooding and sinking on the server, and draws its trapped water on
 * every peer. Four quarter sections lose health from hits or nearby explosions; a section that
 * drops below 80 becomes a leak. When fluid data is configured, a 72-cell water grid receives leak
 * and rim water, flows under the tilt and acceleration the ship feels, and drives the ship's sink
 * depth. Otherwise a plain flooding percentage rises by leak count. Server state is published
 * through synced fields, and LateUpdate turns the synced cell volumes into a surface mesh.
 */
using System;
using System.Collections.Generic;
using PurrNet;
using UnityEngine;

namespace Pirateers {
    /// <summary>
    /// Section index is (local x &gt; 0 ? 1 : 0) + (local z &gt; 0 ? 2 : 0), so even sections lie
    /// on negative x and sections 0 and 1 lie on negative z.
    /// </summary>
    public sealed class PirateersHull : NetworkBehaviour {
        /// <summary>
        /// Registry of spawned hulls, added in OnSpawned and removed in OnDespawned, which
        /// IsOceanShielded scans.
        /// </summary>
        public static readonly HashSet<PirateersHull> Live = new();
        /// <summary>
        /// Health per section, 0 to 100; any value below 80 counts as a leak.
        /// </summary>
        public SyncArray<float> sections = new(4);
        public SyncArray<Vector3> leakPoints = new(4);
        public SyncArray<Vector3> leakNormals = new(4);
        public SyncVar<float> flooding = new(0f);
        public SyncVar<bool> sinking = new(false);
        PirateersHazards hazards;
        public PirateersFluidConfig fluidConfig;
        public Vector3[] waterRimPoints = Array.Empty<Vector3>();
        public Bounds waterBounds;
        public float mainDeckHeight;
        /// <summary>
        /// Per-cell floor heights and open flags for the 6 by 12 grid; PrepareFluid refuses any
        /// length other than 72.
        /// </summary>
        public float[] waterFloors = new float[72];
        public bool[] waterMask = new bool[72];
        public MeshFilter fluidSurface;
        /// <summary>
        /// Replicated copy of the grid litres, so clients can compute FluidLitres and the surface
        /// mesh without the grid's internal state.
        /// </summary>
        public SyncArray<float> cellLitres = new(72);
        PirateersWaterGrid grid;
        float fluidClock;
        Vector3 previousFluidVelocity;
        bool hadFluidVelocity;
        PirateersShip fluidShip;
        Mesh fluidMesh;
        MeshRenderer fluidRenderer;
        Vector3[] fluidVertices;
        float smoothVolume;
        float surfaceScale;
        float submergedClock;
        public bool Initialized { get; private set; }
        public event System.Action Sank;
        public int Leaks { get { var n = 0; for (var i = 0; i < sections.Length; i++) if (sections[i] < 80f) n++; return n; } }
        /// <summary>
        /// Fallback flooding gains 0.7 percent per leak per second; for example, 50 with 2 leaks
        /// over 1 second gives 51.4, clamped to 0 to 100.
        /// </summary>
        public static float FloodAfter(float current, int leaks, float seconds) => Mathf.Clamp(current + Mathf.Max(0,leaks) * Mathf.Max(0f,seconds) * 0.7f, 0f, 100f);
        protected override void OnSpawned() { Live.Add(this); PrepareFluid(); if (isServer) Restore();
            Initialized = true;
            if (GetComponent<PirateersEnemyShip>()) Debug.Log($"PIRATEERS ENEMY HULL SPAWN server={isServer} sections={string.Join(",", sections)}"); }
        public void Restore() {
            if (!isServer) return;
            for (var i = 0; i < sections.Length; i++) sections[i] = 100f;
            SetFloodingPercentage(0f);
            sinking.value = false; submergedClock = 0f;
            if (fluidShip) fluidShip.SinkDepth = 0f;
        }
        void Update() {
            var session=PirateersSessionState.Current;
            // Simulation runs only on the initialized server, and only while a session or an
            // island encounter exists.
            if (!isServer || !isSpawned || !Initialized || (!session && !PirateersIslandEncounter.Current)) return;
            // The explosion handler is attached lazily once hazards are found and detached in
            // OnDespawned.
            if(!hazards && session){hazards=session.GetComponent<PirateersHazards>();if(hazards)hazards.Explosion+=Blast;}
            // During transitions the velocity history and step clock are cleared, so no stale
            // acceleration spike reaches the fluid when simulation resumes.
            if (session && session.IsTransitioning) { hadFluidVelocity = false; fluidClock = 0; return; }
            // Once sinking, the hull only keeps lowering the ship, capped at 12 units, and stops
            // simulating water.
            if (sinking) { if (fluidShip && fluidConfig) fluidShip.SinkDepth = Mathf.Min(12f, fluidShip.SinkDepth + fluidConfig.terminalSinkSpeed * Time.deltaTime);
                return; }
            var voyagePhase = session && session.phase.value is PirateersPhase.Sailing or PirateersPhase.Delivering;
            if (PrepareFluid()) TickFluid(Time.deltaTime, true);
            else flooding.value = FloodAfter(flooding.value, Leaks, Time.deltaTime);
            // The grid path sinks when the rim has stayed underwater long enough; the percentage
            // path sinks only at 100 percent during Sailing or Delivering. The session's own ship
            // fails the voyage, and any other hull raises Sank.
            if (grid != null ? TickFloodPose(Time.deltaTime) : voyagePhase && flooding.value >= 100f)
            { sinking.value = true; if (session && session.ship && session.ship.GetComponent<PirateersHull>()==this) session.FailVoyage(false); else Sank?.Invoke(); }
        }
        void Blast(Vector3 point, float radius, float damage) { var local = transform.InverseTransformPoint(point);
            // Explosions reach the hull only within a local box of half extents 2.5, 3 and 5 grown
            // by the blast radius, and they deal 45 percent damage.
            if (Mathf.Abs(local.x) > 2.5f+radius || Mathf.Abs(local.z) > 5f+radius || Mathf.Abs(local.y) > 3f+radius) return;
            Damage(point, damage * 0.45f); }
        public void Damage(Vector3 point, float amount) {
            var session=PirateersSessionState.Current;
            if (!isServer || (session && session.IsTransitioning) || !float.IsFinite(amount) || amount <= 0f) return;
            var local = transform.InverseTransformPoint(point);
            var section = (local.x > 0f ? 1 : 0) + (local.z > 0f ? 2 : 0); var before = sections[section];
            sections[section] = Mathf.Max(0f, sections[section] - amount);
            // A leak is placed only on the hit that crosses below 80, so further damage to an
            // already leaking section keeps its first leak position.
            if (before >= 80f && sections[section] < 80f) PlaceLeak(section, local);
        }
        readonly RaycastHit[] leakHits=new RaycastHit[24];
        /// <summary>
        /// Finds where a leak sits on the hull side for the section, casting outward from the
        /// centre line toward that section's side.
        /// </summary>
        void PlaceLeak(int section, Vector3 local) {
            var side = section % 2 == 0 ? -1 : 1;
            // Keeps the leak between just above the main deck and just below the lowest rim point,
            // with at least 0.05 between those bounds.
            var height = Mathf.Clamp(local.y, mainDeckHeight + 0.25f, Mathf.Max(mainDeckHeight + 0.3f, RimHeight - 0.15f));
            var along = Mathf.Clamp(local.z, waterBounds.min.z + 0.4f, waterBounds.max.z - 0.4f);
            var ray = new Ray(transform.TransformPoint(new(0, height, along)), transform.right * side);
            // If nothing suitable is hit, the leak sits just past the water bounds on that side,
            // with a normal pointing back toward the centre line.
            var point = new Vector3(side * (waterBounds.extents.x + 0.05f), height, along); var normal = Vector3.left * side; var nearest = Mathf.Infinity;
            // Uses a fixed 24-entry buffer, so hits beyond that count are not considered.
            var count=gameObject.scene.GetPhysicsScene().Raycast(ray.origin,ray.direction,leakHits,12f,-1,QueryTriggerInteraction.Ignore);
            // Keeps the nearest hit on this hull whose normal points mostly sideways, then nudges
            // the point 0.025 toward the centre line.
            for(var i=0;i<count;i++){if(leakHits[i].collider&&leakHits[i].collider.GetComponentInParent<PirateersHull>()==this&&leakHits[i].distance<nearest&&Mathf.Abs(Vector3.Dot(leakHits[i].normal,transform.right))>0.5f){nearest=leakHits[i].distance;point=transform.InverseTransformPoint(leakHits[i].point)+Vector3.left*side*0.025f;normal=transform.InverseTransformDirection(leakHits[i].normal);}}
            leakPoints[section] = point; leakNormals[section] = normal;
        }
        /// <summary>
        /// Sealing works only on a leaking section and restores it straight to 100.
        /// </summary>
        public bool Seal(int section) { if (!isServer || section < 0 || section >= sections.Length || sections[section] >= 80f) return false; sections[section] = 100f; return true; }
        /// <summary>
        /// Repair adds 25 per call; for example, 70 becomes 95 and then 100.
        /// </summary>
        public bool Repair(int section) { if (!isServer || section < 0 || section >= sections.Length || sections[section] >= 100f) return false; sections[section] = Mathf.Min(100f, sections[section] + 25f); return true; }
        /// <summary>
        /// The grid path drains cells in index order until the capacity is met, then republishes
        /// the totals.
        /// </summary>
        public float Scoop(float capacity) { if (!isServer || sinking) return 0; if (PrepareFluid()) { var taken = 0f; for (var i = 0; i < 72; i++) taken += grid.Take(i, capacity - taken); PublishFluid(); return taken; }
            var litres=PirateersBucket.ScoopAmount(flooding.value,capacity);flooding.value-=litres;return litres; }
        /// <summary>
        /// Without the grid, the amount is added straight to the flooding percentage; with it, the
        /// amount enters the cell under the water bounds centre.
        /// </summary>
        public void Pour(float amount) { if (isServer && float.IsFinite(amount) && amount > 0)
            { if (PrepareFluid()) AddFluid(transform.TransformPoint(waterBounds.center), amount); else flooding.value = Mathf.Clamp(flooding.value + amount, 0f, 100f); } }
        protected override void OnDespawned() { Live.Remove(this); ReleaseFluid(); if(hazards)hazards.Explosion-=Blast;hazards=null; base.OnDespawned(); }
        /// <summary>
        /// Infinity when there are no rim points, which turns off the rim-based sizing and sinking
        /// checks.
        /// </summary>
        public float RimHeight { get { var height = Mathf.Infinity; foreach (var point in waterRimPoints) height = Mathf.Min(height, point.y); return height; } }
        /// <summary>
        /// Half the height between the deck and the rim, at least 0.1; a rim at 1.2 and a deck at
        /// 0.2 give 0.5.
        /// </summary>
        public float DangerDepth => Mathf.Max(0.1f, (RimHeight - mainDeckHeight) * 0.5f);
        /// <summary>
        /// True when the point is inside the hull's water volume, so the ocean should not be drawn
        /// or applied there.
        /// </summary>
        public bool ShieldsOcean(Vector3 world) { if (sinking || !PrepareFluid()) return false; var local = transform.InverseTransformPoint(world);
            return local.y < RimHeight && local.y > waterBounds.min.y && grid.Cell(local) >= 0; }
        public static bool IsOceanShielded(Vector3 world) { foreach (var hull in Live) if (hull && hull.ShieldsOcean(world)) return true; return false; }
        /// <summary>
        /// Scales litres into grid volume, then adds the configured minimum visible depth.
        /// </summary>
        public float SurfaceLevel(float litres, Vector3 up) => grid.Level(litres * surfaceScale, up) + fluidConfig.minVisibleDepth;
        /// <summary>
        /// The server reads the grid directly; clients sum the replicated cells.
        /// </summary>
        public float FluidLitres { get { if (isServer && grid != null) return grid.Total; var total = 0f; for (var i = 0; i < cellLitres.Length; i++) total += cellLitres[i]; return total; } }
        public int FluidCell(Vector3 point) { return PrepareFluid() ? grid.Cell(transform.InverseTransformPoint(point)) : -1; }
        /// <summary>
        /// Builds the grid lazily on first use, returning false while the fluid data is incomplete,
        /// so callers fall back to the percentage model.
        /// </summary>
        public bool PrepareFluid() {
            if (grid != null) return true;
            if (!fluidConfig || waterFloors == null || waterMask == null || waterFloors.Length != 72 || waterMask.Length != 72
                || waterBounds.size.x <= 0f || waterBounds.size.z <= 0f) return false;
            grid = new(waterFloors, waterMask, waterBounds); fluidShip = GetComponent<PirateersShip>();
            // The scale makes the configured critical volume fill the grid to deck height plus
            // DangerDepth; without rim points the configured scale is used instead.
            surfaceScale = float.IsFinite(RimHeight) ? grid.VolumeAtLevel(mainDeckHeight + DangerDepth) / Mathf.Max(1f, fluidConfig.hullCriticalVolume) : fluidConfig.hullSurfaceVolumeScale;
            return true;
        }
        public void SetFloodingPercentage(float percentage) {
            if (!isServer || !float.IsFinite(percentage)) return;
            if (PrepareFluid()) { grid.SetTotal(Mathf.Clamp01(percentage / 100f) * fluidConfig.hullCriticalVolume); PublishFluid(); }
            else flooding.value = Mathf.Clamp(percentage, 0f, 100f);
        }
        /// <summary>
        /// The percentage mirrors the grid total as a share of the critical volume.
        /// </summary>
        void PublishFluid() { flooding.value = Mathf.Clamp01(grid.Total/Mathf.Max(1f,fluidConfig.hullCriticalVolume)) * 100f;
            // Cells are resent only when they change by more than 0.005 or become empty, which
            // limits sync traffic while still clearing emptied cells.
            for(var i=0;i<72;i++) if(Mathf.Abs(cellLitres[i]-grid.litres[i])>0.005f||(grid.litres[i]==0f&&cellLitres[i]!=0f)) cellLitres[i]=grid.litres[i]; }
        void TickFluid(float dt, bool leaks) {
            fluidClock += dt;
            // The fluid advances in fixed steps clamped to 0.02 to 0.2 seconds; a long frame is
            // capped at 0.2 so the flow solver never takes an oversized step.
            var step = Mathf.Clamp(fluidConfig.stepSeconds, 0.02f, 0.2f);
            if (fluidClock < step) return;
            dt = Mathf.Min(fluidClock, 0.2f); fluidClock = 0;
            var velocity = fluidShip ? fluidShip.PointVelocity(transform.position) : Vector3.zero;
            // Acceleration comes from the velocity change between steps, clamped to 20, and is
            // zero on the first step after a reset.
            var acceleration = hadFluidVelocity ? Vector3.ClampMagnitude((velocity - previousFluidVelocity) / Mathf.Max(0.02f, dt), 20f) : Vector3.zero;
            previousFluidVelocity = velocity; hadFluidVelocity = true;
            if (leaks) for (var s = 0; s < sections.Length; s++) if (sections[s] < 80f) {
                // Cell index is row times 6 plus column: row 3 or 9 by section half, and column 1
                // or 4 by side; section 3 gives 9 * 6 + 4 = 58.
                var center = (s < 2 ? 3 : 9) * 6 + (s % 2 == 0 ? 1 : 4);
                if (waterMask[center]) grid.Add(center, fluidConfig.leakLitresPerSecond * dt);
                else for (var i = 0; i < 72; i++) if (waterMask[i]) { grid.Add(i, fluidConfig.leakLitresPerSecond * dt); break; }
            }
            var water=PirateersWater.Current;
            // Every rim point under the ocean surface adds water in proportion to its depth into
            // the cell just inside it at deck height.
            if(water)foreach(var local in waterRimPoints){var world=transform.TransformPoint(local);var over=water.Height(world)-world.y;if(over<=0)continue;var cell=grid.Cell(new(local.x*0.9f,mainDeckHeight,local.z));grid.Add(cell,over*fluidConfig.rimIngressLitresPerMetreSecond*dt);}
            // Flow follows local up combined with the ship's acceleration, so water sloshes when
            // the ship turns or brakes.
            grid.Step(dt, fluidConfig.flowConductivity, transform.InverseTransformDirection(Vector3.up + acceleration * (fluidConfig.accelerationInfluence / 9.81f)));
            PublishFluid();
        }
        /// <summary>
        /// Allows a tiny tolerance below the danger level, at least 0.001 litres, so rounding does
        /// not hide a full hull.
        /// </summary>
        static bool AtFloodDanger(float litres, float danger) => litres >= danger - Mathf.Max(0.001f, danger * 0.00001f);
        public static float RecoveryDepth(float depth, float litres, float danger, float dt, float sinkSpeed, float riseSpeed)
        {
            if (!AtFloodDanger(litres, danger)) return Mathf.MoveTowards(depth, 0, riseSpeed * dt);
            // At or above danger, sinking speeds up with overfill, up to three times; for example,
            // danger 100, litres 200, speed 0.5 and dt 0.1 sink it by 0.1.
            return depth + sinkSpeed * dt * Mathf.Clamp(litres / Mathf.Max(1f, danger), 1f, 3f);
        }
        bool TickFloodPose(float dt)
        {
            if (!fluidShip || !float.IsFinite(RimHeight)) return false;
            fluidShip.SinkDepth = RecoveryDepth(fluidShip.SinkDepth, FluidLitres, fluidConfig.hullCriticalVolume,
                dt, fluidConfig.floodSinkSpeed, fluidConfig.floodRecoverySpeed);
            var submerged = false;
            var water = PirateersWater.Current;
            // The rim counts as submerged only when the hull is at danger, the ship has already
            // sunk past 0.05, and any rim point is at or below the ocean.
            if (water && AtFloodDanger(FluidLitres, fluidConfig.hullCriticalVolume) && fluidShip.SinkDepth > 0.05f)
                foreach (var local in waterRimPoints)
                {
                    var point = transform.TransformPoint(local);
                    if (point.y <= water.Height(point)) { submerged = true; break; }
                }
            // Any step with the rim above water resets the timer, so only continuous submersion
            // sinks the ship.
            submergedClock = submerged ? submergedClock + dt : 0f;
            return submergedClock >= fluidConfig.submergedRimSeconds;
        }
        public float AddFluid(Vector3 point, float litres) {
            var session=PirateersSessionState.Current;
            if(!isServer||!PrepareFluid()||sinking||(session&&session.IsTransitioning))return 0f;
            // Returns the litres the grid actually accepted.
            var cell=grid.Cell(transform.InverseTransformPoint(point));var added=grid.Add(cell,litres);PublishFluid();return added;
        }
        public float ScoopFluid(int cell,float litres) {
            var session=PirateersSessionState.Current;
            if(!isServer||!PrepareFluid()||sinking||(session&&session.IsTransitioning))return 0f;
            var taken=grid.TakePool(cell,litres);PublishFluid();return taken;
        }
        public bool FluidHit(Ray ray, float reach, out Vector3 point, out int cell) {
            point = default; cell = -1; if (!PrepareFluid() || sinking) return false; if (FluidLitres<=0.005f) return false;
            var origin = transform.InverseTransformPoint(ray.origin);
            var direction = transform.InverseTransformVector(ray.direction);
            var upLocal = transform.InverseTransformDirection(Vector3.up);
            var denominator = Vector3.Dot(upLocal, direction);
            if (Mathf.Abs(denominator) < 0.0001f) return false;
            var level = SurfaceLevel(FluidLitres, upLocal);
            // Intersects the ray with the tilted surface plane dot(up, p) = level * up.y, the same
            // plane the surface mesh draws.
            var t = (level * upLocal.y - Vector3.Dot(upLocal, origin)) / denominator;
            if (t < 0 || t > reach) return false;
            var local = origin + direction * t; cell = grid.Cell(local);
            // Hits outside the grid or below the cell floor are rejected.
            if (cell < 0 || local.y < waterFloors[cell]) { cell = -1; return false; }
            point = ray.GetPoint(t); return true;
        }
        void LateUpdate() {
            if (!isSpawned || !fluidSurface || !PrepareFluid()) return;
            if (!fluidMesh) {
                // Built once: a quad of 4 vertices and 6 indices per cell, 432 indices in all.
                fluidMesh = new Mesh { name = "Ship shallow water" }; fluidMesh.MarkDynamic(); fluidSurface.sharedMesh = fluidMesh;
                fluidRenderer = fluidSurface.GetComponent<MeshRenderer>(); fluidVertices = new Vector3[72 * 4];
                if (fluidRenderer && fluidConfig.hullWaterMaterial) fluidRenderer.sharedMaterial = fluidConfig.hullWaterMaterial;
                var triangles = new int[432]; var normals = new Vector3[fluidVertices.Length]; var uvs = new Vector2[fluidVertices.Length];
                for (var i = 0; i < 72; i++) { var v = i * 4; var t = i * 6; triangles[t]=v; triangles[t+1]=v+2; triangles[t+2]=v+1; triangles[t+3]=v; triangles[t+4]=v+3; triangles[t+5]=v+2;
                    for (var k = 0; k < 4; k++) normals[v + k] = Vector3.up;
                    uvs[v+1]=Vector2.up;uvs[v+2]=Vector2.one;uvs[v+3]=Vector2.right;}
                fluidMesh.vertices = fluidVertices; fluidMesh.normals = normals; fluidMesh.uv = uvs; fluidMesh.triangles = triangles;
            }
            // Eases the drawn volume toward the synced one with a frame-rate independent rate of
            // 14 per second.
            smoothVolume = Mathf.Lerp(smoothVolume, FluidLitres, 1f - Mathf.Exp(-14f * Time.deltaTime));
            var upLocal = transform.InverseTransformDirection(Vector3.up);
            // The vertical component is clamped to 0.2 so a steep tilt cannot divide the slope by
            // nearly zero.
            var ny = Mathf.Max(0.2f, upLocal.y);
            var level = SurfaceLevel(smoothVolume, upLocal);
            Vector3 Surface(Vector3 r) { r.y = level - (upLocal.x*r.x+upLocal.z*r.z)/ny; return r; }
            var any = false;
            // Half the size of one cell, from 6 columns across x and 12 rows along z.
            float hx = waterBounds.size.x/6f*0.5f, hz = waterBounds.size.z/12f*0.5f;
            for (var i = 0; i < 72; i++) {
                var c = grid.Centre(i); var v = i * 4;
                // Hidden cells collapse their quad onto the cell centre instead of being removed,
                // so the index buffer never changes.
                if (!waterMask[i] || smoothVolume < 0.005f || Surface(c).y < c.y) { for (var k = 0; k < 4; k++) fluidVertices[v+k] = c; continue; }
                any = true;
                fluidVertices[v]=Surface(c+new Vector3(-hx,0,-hz));fluidVertices[v+1]=Surface(c+new Vector3(-hx,0,hz));
                fluidVertices[v+2]=Surface(c+new Vector3(hx,0,hz));fluidVertices[v+3]=Surface(c+new Vector3(hx,0,-hz));
            }
            fluidMesh.SetVertices(fluidVertices); fluidMesh.RecalculateBounds(); if (fluidRenderer) fluidRenderer.enabled = any;
        }
        /// <summary>
        /// The grid is dropped, so a later PrepareFluid rebuilds it.
        /// </summary>
        void ReleaseFluid() { if (fluidMesh) Destroy(fluidMesh); fluidMesh = null; grid = null; hadFluidVelocity = false; }
    }

    /// <summary>
    /// Registry of enabled wall sets that raises Changed on every enable and disable.
    /// </summary>
    public sealed class PirateersHullWalls:MonoBehaviour{
        public static readonly HashSet<PirateersHullWalls> Live=new();public Collider[] walls=Array.Empty<Collider>();
        public static event System.Action Changed;
        void OnEnable(){Live.Add(this);Changed?.Invoke();}void OnDisable(){Live.Remove(this);Changed?.Invoke();}
    }
    public sealed class PirateersHullWork : Interaction.NetworkInteraction {
        public PirateersHull hull;public int section;
        public override Interaction.InteractionChannel Channel=>Interaction.InteractionChannel.Main;
        public override Interaction.InteractionMode Mode=>Interaction.InteractionMode.Hold;
        /// <summary>
        /// A five-second hold, longer in the cold; a cold value of 1 gives 6.25 seconds.
        /// </summary>
        public override float Duration=>5f*(1f+0.25f*(PirateersWeather.Current?PirateersWeather.Current.State.cold:0f));
        public override int RequiredHands=>1;
        public override string Prompt=>hull?$"Repair hull {section+1} · {hull.sections[section]:0}% · one wood":"Repair hull";
        public override bool IsActionable=>hull&&section>=0&&section<hull.sections.Length&&hull.sections[section]<100f;
        protected override bool CanInteractWith(Interaction.InteractionController player,out string reason){
            reason="";var session=PirateersSessionState.Current;
            if(!IsActionable||!session||session.IsTransitioning){reason="No work available.";return false;}
            if(!PirateersSupplies.Valid(player.HeldItem?player.HeldItem.GetComponent<PirateersItem>():null,PirateersItemKind.Hammer)){reason="Hold a paid hammer.";return false;}
            if(!PirateersSupplies.Find(player,PirateersItemKind.Wood)){reason="Stow a wood bundle.";return false;}
            return true;}
        protected override void OnInteractionCompleted(Interaction.InteractionController player){
            // Checks are repeated at completion because the hammer, wood or section may have
            // changed during the hold.
            if(!isServer||!CanInteractWith(player,out _))return;
            if(PirateersSupplies.Consume(player,PirateersItemKind.Wood))hull.Repair(section);}
    }
}
