/*
 * Renders an ocean as a flat square grid whose material receives wave, clock and weather
 * parameters, and computes the same two-wave surface on the CPU for heights and ray hits. Start
 * builds the grid once. Each LateUpdate recentres the grid under the player ship, pushes time,
 * wave vectors and weather inputs to an instanced material, and uploads masks for nearby hulls and
 * buckets. Height combines the shared clock Seconds, the weather-driven Amplitude and Wave, which
 * first finds the undisplaced point whose horizontal drift lands on the query point. Current
 * exposes the latest awakened instance to other code.
 */
using PurrNet;
using UnityEngine;
using UnityEngine.Rendering;

namespace Pirateers
{
    // The water mesh is displaced on the GPU by a deterministic Gerstner field.
    // The CPU evaluates the same closed-form wave for buoyancy by inverting the
    // horizontal excursion.
    public sealed class PirateersWater : MonoBehaviour
    {
        public PirateersConfig config;
        [Range(32, 500)] public int meshResolution = 500;
        public bool physicsTest;
        /// <summary>
        /// Each wave packs a vector in x and y that is dotted with position, so its length sets
        /// spatial frequency, a rate in z that is multiplied by time, and a height weight in w.
        /// LateUpdate sends these same vectors to the material.
        /// </summary>
        public static readonly Vector4 WaveA = new(.12f, .08f, Mathf.Sqrt(1.4147983f), 1f);
        public static readonly Vector4 WaveB = new(-.20f, .14f, Mathf.Sqrt(2.3949153f), .35f);
        Mesh mesh; Vector3[] vertices; Material presentationMaterial;
        const int HullMasks = 4, BucketMasks = 8;
        readonly Matrix4x4[] hullMatrices = new Matrix4x4[HullMasks], bucketMatrices = new Matrix4x4[BucketMasks];
        readonly Vector4[] hullWindows = new Vector4[HullMasks], hullRanges = new Vector4[HullMasks], hullRows = new Vector4[HullMasks * 3];
        readonly Vector4[] bucketDimensions = new Vector4[BucketMasks], bucketRanges = new Vector4[BucketMasks];
        Vector4 hullBottoms;
        float nextMaskSelection;
        readonly PirateersHull[] maskedHulls = new PirateersHull[HullMasks];
        readonly PirateersBucket[] maskedBuckets = new PirateersBucket[BucketMasks];
        Camera maskCamera;
        public static PirateersWater Current { get; private set; }
        /// <summary>
        /// Shared clock for waves and weather. When a network manager with a tick module exists, it
        /// is the synced tick times the tick length; otherwise it is local Unity time. Peers on the
        /// same tick therefore evaluate identical waves.
        /// </summary>
        public static double Seconds => NetworkManager.main && NetworkManager.main.tickModule != null ? NetworkManager.main.tickModule.syncedPreciseTick * NetworkManager.main.tickModule.tickDeltaDouble : Time.timeAsDouble;
        /// <summary>
        /// Gives the horizontal drift radius for each wave. It grows at 2.8 times the height and is
        /// capped so that drift times wave-vector length is at most .45 for A and .18 for B.
        /// Together the caps keep the Newton Jacobian in Wave at least .37 from singular, so its
        /// determinant never reaches zero. With amplitude .18, A gives min(.504, about 3.12) = .504
        /// and B gives min(.176, about .737) = .176.
        /// </summary>
        public static Vector2 HorizontalExcursion(float amplitude) => new(Mathf.Min(amplitude * 2.8f, .45f / new Vector2(WaveA.x, WaveA.y).magnitude), Mathf.Min(amplitude * WaveB.w * 2.8f, .18f / new Vector2(WaveB.x, WaveB.y).magnitude));
        /// <summary>
        /// Returns the surface height at the horizontal point p; p.y is ignored. After the source
        /// point is located, height is the amplitude times the weighted sum of the two sines there.
        /// </summary>
        public static float Wave(Vector3 p, double seconds, float amplitude)
        {
            var start = new Vector2(p.x, p.z); var position = start;
            var excursion = HorizontalExcursion(amplitude);
            var directionA = new Vector2(WaveA.x, WaveA.y); var directionB = new Vector2(WaveB.x, WaveB.y);
            var normalA = directionA.normalized; var normalB = directionB.normalized;
            float time = (float)seconds;
            // Newton iterations invert the horizontal Gerstner displacement.
            for (int i = 0; i < 4; i++)
            {
                // Each phase advances with time at the rate in the wave's z component. The sine
                // terms are pre-scaled by excursion because they form the derivative of the cosine
                // drift.
                float phaseA = Vector2.Dot(position, directionA) - time * WaveA.z;
                float phaseB = Vector2.Dot(position, directionB) - time * WaveB.z;
                float sineA = Mathf.Sin(phaseA) * excursion.x;
                float sineB = Mathf.Sin(phaseB) * excursion.y;
                // The residual is the displaced position minus the sample point; Newton drives it to
                // zero so the returned height belongs to the surface point above p.
                var residual = position + normalA * (Mathf.Cos(phaseA) * excursion.x) + normalB * (Mathf.Cos(phaseB) * excursion.y) - start;
                // Jacobian of the residual: the identity minus, for each wave, the outer product
                // of unit direction and wave vector scaled by sine and excursion.
                float dxx = 1 - normalA.x * directionA.x * sineA - normalB.x * directionB.x * sineB;
                float dxz = -normalA.x * directionA.y * sineA - normalB.x * directionB.y * sineB;
                float dzx = -normalA.y * directionA.x * sineA - normalB.y * directionB.x * sineB;
                float dzz = 1 - normalA.y * directionA.y * sineA - normalB.y * directionB.y * sineB;
                // Applies the closed-form 2x2 inverse, swapping the diagonal and negating the
                // off-diagonal, for one Newton step. The loop always runs four steps, with no
                // convergence check.
                float determinant = dxx * dzz - dxz * dzx; position -= new Vector2(dzz * residual.x - dxz * residual.y, -dzx * residual.x + dxx * residual.y) / determinant;
            }
            // Height is evaluated at the converged source point, not at p itself, so a sampled
            // object sits under the displaced surface rather than over its undisplaced origin.
            float phase0 = Vector2.Dot(position, directionA) - time * WaveA.z, phase1 = Vector2.Dot(position, directionB) - time * WaveB.z;
            return amplitude * (Mathf.Sin(phase0) * WaveA.w + Mathf.Sin(phase1) * WaveB.w);
        }
        /// <summary>
        /// Sets the local wave height scale from config and weather. A shelter value of 0 gives
        /// calmAmplitude and 1 gives roughAmplitude times the weather gain. For example, with calm
        /// .2, rough 1, gain 1 and shelter .65, the result is .2 + .65 × .8 = .72.
        /// </summary>
        public float Amplitude(Vector3 p)
        {
            // Without a config a fixed .18 is used; LateUpdate sends the same fallback as
            // _CalmAmplitude.
            if (!config) return .18f;
            var weather = PirateersWeather.Current;
            // physicsTest pins the blend at .65, regardless of position or session phase.
            float weatherShelter = physicsTest ? .65f : PirateersWeather.Shelter(p);
            // Gain is the weather's current waves value plus 1.5 times the hurricane weight at p,
            // or 1 when no weather is present.
            float weatherGain = weather ? weather.State.waves + weather.HurricaneWeight(p) * 1.5f : 1;
            return Mathf.Lerp(config.calmAmplitude, config.roughAmplitude * weatherGain, weatherShelter);
        }
        /// <summary>
        /// Unit horizontal direction of the two unit wave directions summed with their w weights,
        /// so wave A, with weight 1 against .35, dominates.
        /// </summary>
        public static Vector3 DriftDirection { get { Vector2 a = new Vector2(WaveA.x, WaveA.y).normalized, b = new Vector2(WaveB.x, WaveB.y).normalized; Vector2 d = (a * WaveA.w + b * WaveB.w).normalized; return new Vector3(d.x, 0, d.y); } }
        /// <summary>
        /// Amplitude is sampled at p itself, so height varies with weather and shelter across the
        /// sea.
        /// </summary>
        public float Height(Vector3 p) => Wave(p, Seconds, Amplitude(p));
        // Fixed-point iteration towards the intersection of the ray with the wave surface.
        public bool TrySurfaceHit(Ray ray, float reach, out Vector3 point)
        {
            point = default;
            // Rejects a non-finite or non-positive reach. Also rejects rays that are level, rising
            // or descending by less than .01 in y, because t divides by direction.y.
            if (!float.IsFinite(reach) || reach <= 0 || ray.direction.y >= -.01f) return false;
            // First guess is where the ray reaches the height found under its origin. Each loop
            // pass re-solves for the height under the previous estimate and exits early once t
            // falls behind the origin or beyond reach.
            float t = (Height(ray.origin) - ray.origin.y) / ray.direction.y;
            for (int i = 0; i < 8; i++)
            {
                if (t < 0 || t > reach) return false;
                var estimate = ray.GetPoint(t);
                t = (Height(estimate) - ray.origin.y) / ray.direction.y;
            }
            if (t < 0 || t > reach) return false;
            point = ray.GetPoint(t);
            // Accepts the point only when, after eight passes, it lies within .025 of the surface
            // and inside the 500-unit square the mesh covers around this transform.
            return Mathf.Abs(point.y - Height(point)) < .025f && Mathf.Abs(point.x - transform.position.x) <= 250 && Mathf.Abs(point.z - transform.position.z) <= 250;
        }
        /// <summary>
        /// The most recently awakened instance becomes Current; OnDestroy clears it only if it
        /// still points here.
        /// </summary>
        void Awake() => Current = this;

        void Start()
        {
            // Clamped again because Range only limits the inspector. Resolution r gives (r+1)²
            // vertices spaced 500/r apart from -250 to 250; for example, 500 gives 251,001
            // vertices one unit apart.
            int resolution = Mathf.Clamp(meshResolution, 32, 500);
            vertices = new Vector3[(resolution + 1) * (resolution + 1)];
            var uvs = new Vector2[vertices.Length]; var triangles = new int[resolution * resolution * 6];
            for (int row = 0; row <= resolution; row++)
                for (int column = 0; column <= resolution; column++)
                {
                    int i = row * (resolution + 1) + column;
                    vertices[i] = new Vector3(column * (500f / resolution) - 250, 0, row * (500f / resolution) - 250);
                    // UVs follow local position, with one texture repeat every 32 units.
                    uvs[i] = new Vector2(vertices[i].x, vertices[i].z) / 32f;
                }
            int index = 0;
            for (int row = 0; row < resolution; row++)
                for (int column = 0; column < resolution; column++)
                {
                    // Each cell gets two triangles sharing the diagonal from the next row's vertex
                    // to the next column's vertex; r = 500 fills 1,500,000 indices.
                    int corner = row * (resolution + 1) + column;
                    triangles[index++] = corner;
                    triangles[index++] = corner + resolution + 1;
                    triangles[index++] = corner + 1;
                    triangles[index++] = corner + 1;
                    triangles[index++] = corner + resolution + 1;
                    triangles[index++] = corner + resolution + 2;
                }
            // At the default resolution the vertex count far exceeds the 16-bit index range, so
            // 32-bit indices are set.
            mesh = new Mesh { name = "Pirateers GPU sampled ocean", indexFormat = IndexFormat.UInt32 };
            mesh.vertices = vertices;
            mesh.triangles = triangles;
            mesh.uv = uvs;
            // Every vertex sits at height zero, so bounds are set by hand, reaching 10 units above
            // and below to cover the displaced surface for culling.
            mesh.bounds = new Bounds(Vector3.zero, new Vector3(500, 20, 500));
            GetComponent<MeshFilter>().sharedMesh = mesh;
            // Renderer.material returns a per-renderer instance, which OnDestroy destroys along
            // with the mesh.
            presentationMaterial = GetComponent<MeshRenderer>().material;
        }

        void LateUpdate()
        {
            if (!mesh) return;
            var session = PirateersSessionState.Current;
            if (session && session.ship)
            {
                var shipPosition = session.ship.transform.position;
                // Recentres the grid under the ship, snapped down to a multiple of 5, so x 12.3
                // becomes 10. With the default one-unit spacing, every snap lands the vertices on
                // the same world points. Height stays at 0.
                transform.position = new Vector3(Mathf.Floor(shipPosition.x / 5) * 5, 0, Mathf.Floor(shipPosition.z / 5) * 5);
            }
            presentationMaterial.SetFloat("_SeaTime", (float)Seconds);
            // Roughness uses the amplitude at the ship, or at the world origin when there is no
            // ship.
            presentationMaterial.SetFloat("_Roughness", Amplitude(session && session.ship ? session.ship.transform.position : Vector3.zero));
            presentationMaterial.SetVector("_WaveA", WaveA);
            presentationMaterial.SetVector("_WaveB", WaveB);
            presentationMaterial.SetVector("_ShelterBounds", PirateersWeather.ShelterBounds);
            presentationMaterial.SetVector("_HurricaneArea", PirateersWeather.HurricaneArea);
            presentationMaterial.SetFloat("_WeatherPresent", PirateersWeather.Current ? 1 : 0);
            presentationMaterial.SetFloat("_CalmAmplitude", config ? config.calmAmplitude : .18f);
            presentationMaterial.SetFloat("_RoughAmplitude", config ? config.roughAmplitude : .65f);
            presentationMaterial.SetFloat("_WeatherWaves", PirateersWeather.Current ? PirateersWeather.Current.State.waves : 1);
            presentationMaterial.SetFloat("_PhysicsTest", physicsTest ? 1 : 0);
            // Marks a mission as active in exactly the phases where Shelter is not forced to zero.
            presentationMaterial.SetFloat("_MissionActive", session && session.phase.value != PirateersPhase.AtNassau && session.phase.value != PirateersPhase.Offline && session.phase.value != PirateersPhase.Returning ? 1 : 0);
            UpdateInteriorMasks();
        }
        void OnDestroy() { if (Current == this) Current = null; if (mesh) UnityProxy.Destroy(mesh); if (presentationMaterial) UnityProxy.Destroy(presentationMaterial); }

        /// <summary>
        /// Point-in-cylinder test in a bucket's local space. It passes when y is from bottom
        /// inclusive to bottom+height exclusive and the horizontal distance is below radius. These
        /// are the same bounds UpdateInteriorMasks uploads as _BucketMaskDimensions.
        /// </summary>
        public static bool InsideBucket(Vector3 local, float radius, float bottom, float height) =>
            local.y >= bottom && local.y < bottom + height && local.x * local.x + local.z * local.z < radius * radius;

        /// <summary>
        /// Uploads up to four hull masks and eight bucket masks around the camera. Selection runs
        /// at most four times a second, while packing runs every frame so moving hulls keep current
        /// matrices.
        /// </summary>
        void UpdateInteriorMasks()
        {
            // Falls back to Camera.main when the cached camera is gone or disabled. With no
            // camera, both counts are set to zero so that no stale masks apply.
            if (!maskCamera || !maskCamera.isActiveAndEnabled) maskCamera = Camera.main;
            if (!maskCamera) { presentationMaterial.SetInt("_HullMaskCount", 0); presentationMaterial.SetInt("_BucketMaskCount", 0); return; }

            var lens = maskCamera.transform.position;
            if (Time.unscaledTime >= nextMaskSelection)
            {
                nextMaskSelection = Time.unscaledTime + .25f;
                // Both lists are rebuilt from empty, keeping hulls within 100 units and buckets
                // within 30 units of the camera, each sorted nearest first.
                System.Array.Clear(maskedHulls, 0, HullMasks); System.Array.Clear(maskedBuckets, 0, BucketMasks);
                foreach (var hull in PirateersHull.Live)
                {
                    if (!hull || (hull.transform.position - lens).sqrMagnitude >= 10000) continue;
                    for (int i = 0; i < HullMasks; i++)
                    {
                        // Insertion into a sorted array: occupied slots that are at least as close
                        // are skipped. The rest shift down one slot, dropping the farthest, and
                        // the hull takes the freed slot.
                        if (maskedHulls[i] && (hull.transform.position - lens).sqrMagnitude >= (maskedHulls[i].transform.position - lens).sqrMagnitude)
                            continue;
                        for (int j = HullMasks - 1; j > i; j--) maskedHulls[j] = maskedHulls[j - 1];
                        maskedHulls[i] = hull; break;
                    }
                }
                foreach (var bucket in PirateersBucket.Live)
                {
                    if (!bucket || !bucket.container || (bucket.container.position - lens).sqrMagnitude >= 900) continue;
                    for (int i = 0; i < BucketMasks; i++)
                    {
                        if (maskedBuckets[i] && (bucket.container.position - lens).sqrMagnitude >= (maskedBuckets[i].container.position - lens).sqrMagnitude)
                            continue;
                        for (int j = BucketMasks - 1; j > i; j--) maskedBuckets[j] = maskedBuckets[j - 1];
                        maskedBuckets[i] = bucket; break;
                    }
                }
            }

            // Each row vector holds the same row for up to four hulls in x to w. Rows are cleared
            // so that skipped slots keep no bits from a hull packed earlier.
            int count = 0; System.Array.Clear(hullRows, 0, hullRows.Length);
            foreach (var hull in maskedHulls)
            {
                // Between selections a cached hull may be destroyed, sinking or without a finite
                // rim, so it is skipped, and the remaining hulls are packed densely from slot 0.
                if (!hull || hull.sinking.value || !float.IsFinite(hull.RimHeight)) continue;
                var bounds = hull.waterBounds;
                hullMatrices[count] = hull.transform.worldToLocalMatrix;
                // The window holds the local water bounds' minimum x and z and their size. The
                // range holds the world centre, the squared length of the scaled half-extents and
                // the rim height.
                hullWindows[count] = new Vector4(bounds.min.x, bounds.min.z, bounds.size.x, bounds.size.z);
                var center = hull.transform.TransformPoint(bounds.center);
                var corner = Vector3.Scale(bounds.extents, hull.transform.lossyScale);
                float radius = corner.magnitude;
                hullRanges[count] = new Vector4(center.x, center.z, radius * radius, hull.RimHeight);
                hullBottoms[count] = bounds.min.y;
                // waterMask is read as 12 rows of 6 cells at index z*6+x. Each row becomes a 6-bit
                // integer with bit x set, stored in this hull's component.
                for (int z = 0; z < 12; z++)
                {
                    int bits = 0;
                    for (int x = 0; x < 6; x++) if (hull.waterMask[z * 6 + x]) bits |= 1 << x;
                    hullRows[z][count] = bits;
                }
                count++;
            }
            presentationMaterial.SetInt("_HullMaskCount", count); presentationMaterial.SetVector("_HullMaskBottoms", hullBottoms);
            presentationMaterial.SetMatrixArray("_HullMaskMatrices", hullMatrices); presentationMaterial.SetVectorArray("_HullMaskWindows", hullWindows);
            presentationMaterial.SetVectorArray("_HullMaskRanges", hullRanges); presentationMaterial.SetVectorArray("_HullMaskRows", hullRows);
            count = 0;
            foreach (var bucket in maskedBuckets)
            {
                if (!bucket || !bucket.container) continue;
                bucketMatrices[count] = bucket.container.worldToLocalMatrix;
                // Dimensions are the local squared radius, bottom and top, matching InsideBucket.
                // The world reach is radius plus height, scaled by the length of the container's
                // lossy scale, then squared.
                bucketDimensions[count] = new Vector4(bucket.radius * bucket.radius, bucket.bottom, bucket.bottom + bucket.height, 0);
                var center = bucket.container.position;
                float radius = (bucket.radius + bucket.height) * bucket.container.lossyScale.magnitude;
                bucketRanges[count] = new Vector4(center.x, center.z, radius * radius, 0);
                count++;
            }
            presentationMaterial.SetInt("_BucketMaskCount", count);
            presentationMaterial.SetMatrixArray("_BucketMaskMatrices", bucketMatrices); presentationMaterial.SetVectorArray("_BucketMaskDimensions", bucketDimensions);
            presentationMaterial.SetVectorArray("_BucketMaskRanges", bucketRanges);
        }
    }
}
