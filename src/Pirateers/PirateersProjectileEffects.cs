/*
 * Spawns one-shot particle effects with no pooling. Each call builds a fresh GameObject holding a
 * world-space, non-looping particle system, emits every particle by hand at once, and destroys the
 * object after one second. Impact uses the session presentation's splash material for wet hits
 * when there is one, and SmokeMaterial otherwise; callers must set SmokeMaterial first.
 */
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace Pirateers
{
    /// <summary>
    /// Short self-destroying particle bursts of shots and hits. The smoke material comes from the
    /// first cannon that has one.
    /// </summary>
    public static class PirateersProjectileEffects
    {
        public static Material SmokeMaterial { get; set; }

        /// <summary>Spray off water or splinters and dust off anything else, thrown out along the normal.</summary>
        public static void Impact(Vector3 point, Vector3 normal, bool wet, float scale = 1)
        {
            // The scale is floored at 0.1, which keeps sizes and speeds above zero.
            scale = Mathf.Max(.1f, scale);
            // A zero normal falls back to straight up.
            normal = normal.sqrMagnitude > 1e-6f ? normal.normalized : Vector3.up;
            var presentation = PirateersSessionState.Current ? PirateersSessionState.Current.GetComponent<PirateersPresentation>() : null;
            Material material = wet && presentation && presentation.splashMaterial ? presentation.splashMaterial : SmokeMaterial;
            var particles = Create(wet ? "Water impact spray" : "Impact debris", point, material,
                wet ? new Color(.8f, .93f, .98f, .9f) : new Color(.42f, .33f, .24f, 1), .04f * scale, .12f * scale, 1f);
            // A cannonball (scale 1) throws 30 particles, a pistol bullet (0.35) 10; never fewer than 6.
            int count = Mathf.Clamp(Mathf.RoundToInt(30 * scale), 6, 60);
            for (int i = 0; i < count; i++)
                particles.Emit(new ParticleSystem.EmitParams
                {
                    position = point + normal * .05f,
                    velocity = (normal + Spread(.6f)).normalized * (Random.Range(2f, 5f) * Mathf.Sqrt(scale) * (wet ? 1.2f : 1f)),
                }, 1);
            PurrNet.UnityProxy.Destroy(particles.gameObject, 1f);
        }

        /// <summary>A muzzle burst: a flash and a puff of smoke in the given colour blown along the direction.</summary>
        public static void Burst(Vector3 origin, Vector3 direction, float scale, Color color)
        {
            scale = Mathf.Max(.1f, scale);
            direction = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.forward;
            // A slightly negative gravity makes the smoke drift upward.
            var particles = Create("Muzzle smoke", origin, SmokeMaterial, color, .15f * scale, .4f * scale, -.05f);
            // 40 particles at scale 1; at scale 0.1 the rounded 4 is raised to the minimum of 6.
            int count = Mathf.Clamp(Mathf.RoundToInt(40 * scale), 6, 60);
            for (int i = 0; i < count; i++)
                particles.Emit(new ParticleSystem.EmitParams
                {
                    position = origin + direction * Random.Range(0f, .3f * scale),
                    velocity = (direction + Spread(.35f)).normalized * Random.Range(.5f, 4f),
                }, 1);
            // The flash light sits on the same object as the smoke.
            var flash = particles.gameObject.AddComponent<Light>();
            flash.type = LightType.Point; flash.color = new Color(1, .75f, .4f); flash.intensity = 4 * scale;
            // The flash lasts three frames at 60 fps; the smoke drifts for a second.
            PurrNet.UnityProxy.Destroy(flash, .05f);
            PurrNet.UnityProxy.Destroy(particles.gameObject, 1f);
        }

        static ParticleSystem Create(string name, Vector3 position, Material material, Color color, float minimumSize, float maximumSize, float gravity)
        {
            var holder = new GameObject(name);
            holder.transform.position = position;
            var particles = holder.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before setup, so nothing plays automatically.
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            // The 64-particle cap covers the largest count of 60 that either effect emits.
            main.loop = false; main.playOnAwake = false; main.maxParticles = 64;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Particles live at most 1 s, which matches the destroy delay.
            main.startLifetime = new ParticleSystem.MinMaxCurve(.4f, 1f);
            main.startSize = new ParticleSystem.MinMaxCurve(minimumSize, maximumSize);
            main.startColor = color;
            main.gravityModifier = gravity;
            // Emission is turned off, so only the explicit Emit calls make particles.
            var emission = particles.emission; emission.enabled = false;
            var fade = particles.colorOverLifetime; fade.enabled = true;
            var gradient = new Gradient();
            // The colour stays white while the alpha fades from 1 to 0 over each particle's life.
            gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0, 1) });
            fade.color = gradient;
            var renderer = holder.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = material; renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            return particles;
        }

        /// <summary>
        /// Each axis is drawn independently from a cube, not from a sphere; callers normalise after
        /// adding it to a direction.
        /// </summary>
        static Vector3 Spread(float amount) => new Vector3(Random.Range(-amount, amount), Random.Range(-amount, amount), Random.Range(-amount, amount));
    }
}
