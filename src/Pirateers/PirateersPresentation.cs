using TMPro;
using UnityEngine;
using Rendering = UnityEngine.Rendering;

namespace Pirateers
{
    /// <summary>Shared look of the session: fonts, materials, the water impact splash and the session's notice on screen.</summary>
    public sealed class PirateersPresentation : MonoBehaviour
    {
        public TMP_FontAsset fontAsset;
        public Material splashMaterial;
        public Material ropeMaterial;
        [Tooltip("The HUD line that shows the session's notice; the session suppresses the shared run HUD for this one.")]
        public TMP_Text noticeText;

        static PirateersPresentation current;

        /// <summary>The rope material of the live session, shared by every line drawn in code.</summary>
        public static Material RopeMaterial => current ? current.ropeMaterial : null;

        void Awake() => current = this;

        void Update()
        {
            PirateersSessionState session = PirateersSessionState.Current;
            if (noticeText && session) noticeText.text = session.notice.value;
        }

        /// <summary>
        /// A short burst of spray thrown up where something hit the water. Strength is clamped to
        /// 0.5..2 and 1 throws 24 drops.
        /// </summary>
        public void PlayWaterImpact(Vector3 point, float strength)
        {
            strength = Mathf.Clamp(strength, .5f, 2f);
            var splash = new GameObject("Water impact splash");
            splash.transform.position = point;
            var particles = splash.AddComponent<ParticleSystem>();
            particles.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = particles.main;
            main.loop = false; main.playOnAwake = false; main.maxParticles = 96;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(.5f, 1f);
            main.startSize = new ParticleSystem.MinMaxCurve(.05f * strength, .14f * strength);
            main.startColor = new Color(.8f, .94f, .98f, .9f);
            main.gravityModifier = 1f;
            var emission = particles.emission; emission.enabled = false;
            var renderer = splash.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = splashMaterial; renderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
            int count = Mathf.RoundToInt(24 * strength);
            for (int i = 0; i < count; i++)
            {
                var direction = Random.insideUnitCircle;
                particles.Emit(new ParticleSystem.EmitParams
                {
                    position = point + new Vector3(direction.x, 0, direction.y) * (.25f * strength),
                    velocity = new Vector3(direction.x * 1.2f, Random.Range(2.5f, 4.5f), direction.y * 1.2f) * strength,
                }, 1);
            }
            // The longest drop lives 1 s, so the splash is gone once every drop has fallen.
            PurrNet.UnityProxy.Destroy(splash, 1f);
        }
    }
}
