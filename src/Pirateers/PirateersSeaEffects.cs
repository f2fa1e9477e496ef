/*
 * Presents sea effects for the local viewer: a single world-space particle system for spray, a
 * ring of 48 pooled foam patch meshes, per-ship wake tracking and cargo splash detection. Start
 * builds the spray pool, after which Splash, CrestSpray and the ship wake loop all feed FoamAt,
 * which claims the next patch in the ring. Each LateUpdate ages every created patch and reshapes
 * its grid to the current water heights. A PirateersWater on the same GameObject is required;
 * without it Splash and LateUpdate return at once.
 */
using PurrNet;
using System.Collections.Generic;
using UnityEngine;
using Player;
using Rendering = UnityEngine.Rendering;
using URP = UnityEngine.Rendering.Universal;

namespace Pirateers
{
  /// <summary>Simple observer presentation of foam lines and sprayed salt water.</summary>
  public sealed class PirateersSeaEffects : MonoBehaviour
  {
    private PirateersWater water;
    private ParticleSystem spray;
    /// <summary>
    /// Last known submerged state per cargo, so a splash fires only on the frame a cargo goes from
    /// above to below the surface; a cargo's first sighting only records its state.
    /// </summary>
    private readonly Dictionary<PirateersCargo, bool> wetCargo = new Dictionary<PirateersCargo, bool>();
    /// <summary>
    /// Scratch list so destroyed keys can be removed after enumerating the dictionary rather than
    /// during it.
    /// </summary>
    private readonly List<PirateersCargo> removedCargo = new List<PirateersCargo>();
    /// <summary>
    /// Ring buffer of foam patches; once all 48 are in use the oldest one is overwritten.
    /// </summary>
    private readonly Foam[] wakes = new Foam[48];
    private readonly Dictionary<PirateersShip, ShipWake> shipWakes = new Dictionary<PirateersShip, ShipWake>();
    private readonly List<PirateersShip> removedShips = new List<PirateersShip>();
    /// <summary>
    /// Next slot in wakes to claim; wraps to zero after the last slot.
    /// </summary>
    private int cursor;
    /// <summary>
    /// Remembers which camera already had its URP data set, so that work runs once per camera
    /// change.
    /// </summary>
    private Camera configuredCamera;
    /// <summary>
    /// Time gate that limits crest spray attempts to one every 0.2 seconds.
    /// </summary>
    private float nextCrest;
    public Material foamMaterial, sprayMaterial;

    public int SplashCount { get; private set; }
    public int SprayCount => spray ? spray.particleCount : 0;

    private void Start()
    {
      water = GetComponent<PirateersWater>();
      var pool = new GameObject("Sea spray pool");
      pool.transform.SetParent(transform, false);
      spray = pool.AddComponent<ParticleSystem>();
      // Stopped and cleared, with emission disabled below, so particles only come from explicit
      // Emit calls.
      spray.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
      var main = spray.main;
      main.loop = false; main.playOnAwake = false; main.maxParticles = 384;
      // World space keeps emitted particles where they were spawned even if the pool's parent
      // moves.
      main.simulationSpace = ParticleSystemSimulationSpace.World;
      main.startLifetime = new ParticleSystem.MinMaxCurve(.45f, .9f);
      main.startSize = new ParticleSystem.MinMaxCurve(.035f, .1f);
      main.gravityModifier = 1f;
      var emission = spray.emission; emission.enabled = false;
      var fade = spray.colorOverLifetime; fade.enabled = true;
      var gradient = new Gradient();
      // Particles start pale blue at 0.8 alpha and fade to transparent white over their lifetime.
      gradient.SetKeys(
        new[] { new GradientColorKey(new Color(.75f, .92f, .96f), 0), new GradientColorKey(Color.white, 1) },
        new[] { new GradientAlphaKey(.8f, 0), new GradientAlphaKey(0, 1) });
      fade.color = gradient;
      var renderer = pool.GetComponent<ParticleSystemRenderer>();
      renderer.sharedMaterial = sprayMaterial; renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
    }

    /// <summary>Place and emit a splash for a collision that has already happened in simulation.</summary>
    public void Splash(Vector3 point, float strength = 1f, bool impactAudio = false)
    {
      // Only splashes near the local viewer are presented.
      if (!spray || !water || !NetworkPlayer.LocalViewCamera ||
        Vector3.Distance(point, NetworkPlayer.LocalViewCamera.transform.position) > 80) return;
      // Counts only splashes that passed the distance gate above.
      SplashCount++;
      point.y = water.Height(point) + .03f;
      var session = PirateersSessionState.Current;
      if (impactAudio && session)
      {
        var presentation = session.GetComponent<PirateersPresentation>();
        if (presentation) presentation.PlayWaterImpact(point, strength);
      }
      // Particle count scales with strength: 1 gives 24, 0.2 gives 5 raised to 8, 3 gives 72 cut
      // to 60.
      var count = Mathf.Clamp(Mathf.RoundToInt(strength * 24), 8, 60);
      for (var i = 0; i < count; i++)
      {
        // A random point in the unit circle gives both a horizontal offset of up to 0.2 m and the
        // outward direction; upward speed is 1.3 to 3, all scaled by strength clamped to 0.5–2.
        var direction = Random.insideUnitCircle;
        spray.Emit(new ParticleSystem.EmitParams
        {
          position = point + new Vector3(direction.x, 0, direction.y) * .2f,
          velocity = new Vector3(direction.x, Random.Range(1.3f, 3f), direction.y) * Mathf.Clamp(strength, .5f, 2f),
        }, 1);
      }
      FoamAt(point, 1.5f, .65f);
    }

    private void FoamAt(Vector3 point, float size, float strength)
    {
      // Pool the patch meshes. Each patch follows the wave heightfield, so
      // foam rides the sea and fades without instantiating geometry on every
      // impact.
      var wake = wakes[cursor];
      // Patches are created lazily the first time their slot is claimed.
      if (wake == null)
      {
        var instance = new GameObject("Sea wake foam");
        instance.transform.SetParent(transform, false);
        wake = new Foam
        {
          mesh = new Mesh { name = "Wave-following foam patch" },
          renderer = instance.AddComponent<MeshRenderer>(),
        };
        instance.AddComponent<MeshFilter>().sharedMesh = wake.mesh;
        wake.mesh.MarkDynamic();
        // A 5 by 5 vertex grid forms 4 by 4 quads, two triangles each, so 32 triangles and 96
        // indices.
        var uvs = new Vector2[25];
        var triangles = new int[96];
        var offset = 0;
        for (var z = 0; z < 5; z++)
          for (var x = 0; x < 5; x++) uvs[z * 5 + x] = new Vector2(x / 4f, z / 4f);
        for (var z = 0; z < 4; z++)
          for (var x = 0; x < 4; x++)
          {
            var index = z * 5 + x;
            triangles[offset++] = index; triangles[offset++] = index + 5; triangles[offset++] = index + 1;
            triangles[offset++] = index + 1; triangles[offset++] = index + 5; triangles[offset++] = index + 6;
          }
        // Vertices are assigned before triangles because Unity rejects triangle indices beyond the
        // current vertex count; the positions are all zero until LateUpdate fills them.
        wake.mesh.vertices = wake.vertices;
        wake.mesh.uv = uvs;
        wake.mesh.triangles = triangles;
        wake.renderer.sharedMaterial = foamMaterial;
        wake.renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
        wake.renderer.receiveShadows = false;
        wakes[cursor] = wake;
      }
      // Resetting age to zero restarts the fade, and the random yaw varies how reused patches
      // look.
      wake.center = point; wake.age = 0; wake.size = size; wake.strength = strength;
      wake.rotation = Random.Range(0, 360);
      cursor = (cursor + 1) % wakes.Length;
    }

    private void LateUpdate()
    {
      if (!water) return;
      var camera = NetworkPlayer.LocalViewCamera;
      // When the view camera changes, asks URP to produce depth and colour textures for it.
      if (camera && camera != configuredCamera)
      {
        configuredCamera = camera;
        var data = camera.GetComponent<URP.UniversalAdditionalCameraData>();
        if (data) { data.requiresDepthTexture = true; data.requiresColorTexture = true; }
      }
      var session = PirateersSessionState.Current;
      // Effects spawn only with an active ship outside a transition; otherwise every wake is
      // marked untracked so speed is not later measured against a stale position.
      if (session && session.ship && !session.IsTransitioning)
      {
        // Crest spray appears in the player's field of view, while foam comes
        // from moving ships and impacts.
        CrestSpray(camera);
        foreach (var ship in PirateersShip.Live)
        {
          if (!ship || ship.SinkDepth > 1) continue;
          // A new ShipWake starts untracked, so its first frame reports speed zero.
          if (!shipWakes.TryGetValue(ship, out var wake)) shipWakes.Add(ship, wake = new ShipWake());
          var position = ship.transform.position;
          var delta = position - wake.position; delta.y = 0;
          // Horizontal speed from frame displacement: 0.1 m moved in 0.02 s gives 5 m/s.
          var speed = wake.tracked ? delta.magnitude / Mathf.Max(.001f, Time.deltaTime) : 0;
          wake.position = position; wake.tracked = true;
          // Wake foam needs a speed above 0.5 and below 15, at least 0.16 s since the ship's last
          // wake, and a camera within 80 m.
          if (speed <= .5f || speed >= 15 || Time.time < wake.next ||
            camera == null || Vector3.Distance(camera.transform.position, position) > 80) continue;
          wake.next = Time.time + .16f;
          // Stern foam 4.8 m behind the ship; its strength is speed/4 clamped to 1 times 0.65, so
          // 2 m/s gives 0.325 and 4 m/s or more gives 0.65.
          FoamAt(position - ship.transform.forward * 4.8f, 3f, Mathf.Clamp01(speed / 4) * .65f);
          // Above 2 m/s the bow also throws foam 2 m to each side and, within 70 m of the camera,
          // eight spray particles.
          if (speed > 2)
          {
            var bow = position + ship.transform.forward * 4.5f;
            FoamAt(bow + ship.transform.right * 2, 1.6f, .5f);
            FoamAt(bow - ship.transform.right * 2, 1.6f, .5f);
            if (camera && Vector3.Distance(camera.transform.position, bow) < 70)
            {
              var origin = bow + ship.transform.right * Random.Range(-2f, 2f);
              origin.y = water.Height(origin);
              spray.Emit(new ParticleSystem.EmitParams
              {
                position = origin,
                velocity = ship.transform.right * Random.Range(-1.5f, 1.5f) + Vector3.up * 1.4f,
              }, 8);
            }
          }
        }
        // Unity objects that were destroyed compare equal to null, so those keys are collected and
        // dropped.
        removedShips.Clear();
        foreach (var ship in shipWakes.Keys)
          if (!ship) removedShips.Add(ship);
        foreach (var ship in removedShips) shipWakes.Remove(ship);
        foreach (var cargo in session.Cargo)
        {
          if (!cargo) continue;
          var submerged = cargo.transform.position.y < water.Height(cargo.transform.position) + .1f;
          // Strength follows impact speed: 3 m/s times 0.4 gives 1.2, kept within 0.5–2.
          if (wetCargo.TryGetValue(cargo, out var wasSubmerged) && submerged && !wasSubmerged)
            Splash(cargo.transform.position,
              Mathf.Clamp(cargo.GetComponent<Rigidbody>().linearVelocity.magnitude * .4f, .5f, 2f), true);
          wetCargo[cargo] = submerged;
        }
        removedCargo.Clear();
        foreach (var cargo in wetCargo.Keys) if (!cargo) removedCargo.Add(cargo);
        foreach (var cargo in removedCargo) wetCargo.Remove(cargo);
      }
      else foreach (var wake in shipWakes.Values) wake.tracked = false;

      // Patches keep ageing and fading even when no new effects are spawned.
      foreach (var wake in wakes)
      {
        if (wake == null) continue;
        wake.age += Time.deltaTime;
        // Each patch lives 6 seconds and is hidden after that until reused.
        wake.renderer.enabled = wake.age < 6;
        if (!wake.renderer.enabled) continue;
        // The patch spreads 18% of its size per second: size 1.5 at 5 s gives radius 2.85.
        var radius = wake.size * (1 + wake.age * .18f);
        var rotation = Quaternion.Euler(0, wake.rotation, 0);
        for (var z = 0; z < 5; z++)
          for (var x = 0; x < 5; x++)
          {
            // Grid spans −0.5 to 0.5 of the radius on each axis, turned by the patch's yaw.
            var point = wake.center + rotation * new Vector3((x / 4f - .5f) * radius, 0, (z / 4f - .5f) * radius);
            point.y = water.Height(point) + .035f;
            // Stored in this transform's local space because the patch objects are its children.
            wake.vertices[z * 5 + x] = transform.InverseTransformPoint(point);
          }
        wake.mesh.vertices = wake.vertices; wake.mesh.RecalculateBounds();
        // Alpha falls linearly from strength to zero: strength 0.65 at 3 s gives 0.325.
        wake.properties.SetColor("_BaseColor", new Color(.8f, .95f, .98f, wake.strength * (1 - wake.age / 6)));
        wake.renderer.SetPropertyBlock(wake.properties);
      }
    }

    private void CrestSpray(Camera camera)
    {
      if (!camera || Time.time < nextCrest) return;
      nextCrest = Time.time + .2f;
      // Camera forward flattened onto the horizontal plane so samples lie ahead on the sea, not up
      // or down.
      var forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
      var right = Vector3.Cross(Vector3.up, forward);
      var windDirection = new Vector3(PirateersWater.WaveA.x, 0, PirateersWater.WaveA.y).normalized;
      for (var attempt = 0; attempt < 6; attempt++)
      {
        // Up to six random samples in a field 6–38 m ahead and 22 m to each side; the first sample
        // that passes both checks emits and returns, and if none pass nothing spawns until the
        // next 0.2 s tick.
        var point = camera.transform.position + forward * Random.Range(6, 38) +
          right * Random.Range(-22, 22);
        var amplitude = water.Amplitude(point);
        // A whitecap belongs to a crest, not merely a wave one metre away.
        if (amplitude < .55f) continue;
        point.y = water.Height(point);
        // The surface height must reach at least 98% of the local amplitude.
        if (point.y < amplitude * .98f) continue;
        // Only emit where the sampled point sits at the top of the crest.
        spray.Emit(new ParticleSystem.EmitParams
        {
          position = point + Vector3.up * .06f,
          velocity = windDirection * Random.Range(.6f, 1.1f) + Vector3.up * Random.Range(.6f, 1.2f),
          startSize = Random.Range(.05f, .12f),
        }, 5);
        FoamAt(point, Random.Range(1.2f, 2.3f), .3f);
        return;
      }
    }

    /// <summary>
    /// Per-ship wake state: last position, next allowed wake time, and whether position is valid
    /// for measuring speed.
    /// </summary>
    sealed class ShipWake
    {
      public Vector3 position;
      public float next;
      public bool tracked;
    }

    /// <summary>
    /// One pooled foam patch with its mesh, renderer, vertex buffer and per-patch fade state.
    /// </summary>
    sealed class Foam
    {
      public Mesh mesh;
      public MeshRenderer renderer;
      public Vector3 center;
      public Vector3[] vertices = new Vector3[25];
      public float size, strength;
      public float age = 20;
      public float rotation;
      public MaterialPropertyBlock properties = new MaterialPropertyBlock();
    }

    /// <summary>
    /// The patch GameObjects are children and go away with this object, but the meshes are separate
    /// objects and are destroyed here.
    /// </summary>
    private void OnDestroy()
    {
      // Release the foam meshes created above.
      foreach (var wake in wakes)
        if (wake != null && wake.mesh) global::PurrNet.UnityProxy.Destroy(wake.mesh);
    }
  }
}
