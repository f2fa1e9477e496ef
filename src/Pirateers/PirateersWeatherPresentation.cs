/*
 * Each frame, once the local view camera is known, this moves four local particle emitters over
 * the viewer and sets their emission rates and sideways drift from the replicated weather state,
 * the hurricane weight, the shelter factor and the wind at the viewer. It then drives linear fog,
 * the sun and ambient light, a copied skybox material with matching global shader values, and the
 * volume of a looping rain sound. Start must run first, because it captures the scene's skybox and
 * ambient light and creates the emitters and the audio handle that LateUpdate and OnDestroy use.
 * OnDestroy stops the sound and puts the old skybox back only if the copy is still in place.
 */
using System;
using System.Linq;
using PurrNet;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using Mosaic.Audios.Runtime;
using Mosaic.Audios.Runtime.Core.Handles.Abstractions;
using Mosaic.Audios.Runtime.Core.Requests.Abstractions;

namespace Pirateers
{
    /// <summary>
    /// Visual and audio surface for <see cref="PirateersWeather"/>. Every player gets a local
    /// emitter graph following their current camera; no weather particle or sound is replicated.
    /// </summary>
    public sealed class PirateersWeatherPresentation : MonoBehaviour
    {
        /// <summary>
        /// particleMaterial is shared by every emitter; skyMaterial is only a template, copied in
        /// Start so per-frame colour writes never touch the asset.
        /// </summary>
        public Material particleMaterial, skyMaterial;
        public AudioClip rainClip;
        /// <summary>
        /// runtimeSky is the per-instance copy written every frame; previousSky is whatever skybox
        /// was active at Start and is restored on destroy.
        /// </summary>
        Material runtimeSky, previousSky;
        ParticleSystem rain, snow, mist, hurricane;
        Light sun;
        /// <summary>
        /// Baseline sun and ambient values that the storm blend darkens from; they are re-captured
        /// whenever a different sun is found.
        /// </summary>
        float clearIntensity;
        Color clearColor, clearAmbient;
        IAudioHandle weatherAudio;
        PirateersWeather weather;
        /// <summary>
        /// Last seen session environment; the directional light search reruns only when this value
        /// changes.
        /// </summary>
        string lightingEnvironment;
        void Start()
        {
            weather = GetComponent<PirateersWeather>();
            previousSky = RenderSettings.skybox;
            clearAmbient = RenderSettings.ambientLight;
            if (skyMaterial) runtimeSky = new Material(skyMaterial);

            // Arguments after the label are particle cap, size, colour, lifetime, vertical speed
            // and half-width of the spawn box. Rain falls at 18 m/s for 1.3 s, about 23 m, from a
            // box 10 m above the viewer.
            rain = Emitter("Rain", 1100, 0.018f, new Color(0.70f, 0.85f, 0.92f, 0.45f), 1.3f, -18f, 12f);
            snow = Emitter("Snow", 450, 0.08f, new Color(0.95f, 0.97f, 1f, 0.8f), 5f, -2f, 14f);
            // Mist drifts slightly upward and uses large, nearly transparent particles, so many
            // overlapping ones read as haze.
            mist = Emitter("Sea mist", 80, 5f, new Color(0.7f, 0.8f, 0.85f, 0.035f), 7f, 0.03f, 22f);
            hurricane = Emitter("Hurricane spray", 500, 0.12f, new Color(0.8f, 0.9f, 0.95f, 0.5f), 2f, -4f, 15f);

            // The loop starts at zero volume and is non-positional (spatial blend 0); LateUpdate
            // raises the volume from the rain amount.
            if (rainClip && AudioSystem.Service != null)
                weatherAudio = AudioSystem.Service.Play(new AudioRequest
                {
                    Key = "Pirateers/WeatherRain",
                    ChannelKey = "SFX",
                    Clip = rainClip,
                    SourceData = new AudioSourceData { Loop = true, SpatialBlend = 0f, BaseVolume = 0f }
                });
        }

        ParticleSystem Emitter(string label, int maximum, float size, Color color, float lifetime, float fall, float radius)
        {
            var g = new GameObject(label + " local emitter");
            g.transform.SetParent(transform, false);
            var p = g.AddComponent<ParticleSystem>();
            // Stopped and cleared so the system is configured from an idle state, then started by
            // the Play at the end.
            p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = p.main; main.maxParticles = maximum; main.loop = true;
            main.startLifetime = lifetime; main.startSpeed = 0f; main.startSize = size; main.startColor = color;
            // World simulation keeps spawned particles in place while the emitter follows the
            // camera, so moving the viewer does not drag falling drops with it.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            // Spawn box is radius*2 wide on X and Z and 2 m tall, centred on the emitter.
            var shape = p.shape; shape.shapeType = ParticleSystemShapeType.Box; shape.scale = new Vector3(radius * 2f, 2f, radius * 2f);
            var vel = p.velocityOverLifetime; vel.enabled = true; vel.space = ParticleSystemSimulationSpace.World; vel.y = fall;
            // Emission starts at zero; Set supplies the real rate every frame.
            var emit = p.emission; emit.rateOverTime = 0f;
            var r = g.GetComponent<ParticleSystemRenderer>(); r.sharedMaterial = particleMaterial;
            r.shadowCastingMode = ShadowCastingMode.Off;
            // Only the emitter labelled exactly "Rain" is stretched along its velocity into
            // streaks.
            if (label == "Rain") { r.renderMode = ParticleSystemRenderMode.Stretch; r.lengthScale = 2f; r.velocityScale = 0.03f; }
            p.Play();
            return p;
        }

        void LateUpdate()
        {
            var viewer = NetworkPlayer.LocalViewCamera;
            // Until the weather object is spawned and a local camera exists, fog, lighting and sky
            // are left as they are.
            if (!weather || !weather.isSpawned || !viewer) return;
            var state = weather.State;
            float eyeStorm = weather.HurricaneWeight(viewer.transform.position);
            // shelter scales rain, snow, fog, lighting, sky and audio; mist and hurricane spray
            // are not scaled by it.
            float shelter = PirateersWeather.Shelter(viewer.transform.position);
            var wind = weather.WindAt(viewer.transform.position);

            // At full rain 600 drops/s with a 1.3 s life keeps about 780 alive, under the 1100
            // cap; full snow gives 75/s for 5 s, about 375 of 450.
            Set(rain, viewer.transform.position + Vector3.up * 10f, state.rain * 600f * shelter, wind);
            Set(snow, viewer.transform.position + Vector3.up * 6f, state.snow * 75f * shelter, wind * .3f);
            Set(mist, viewer.transform.position, state.mist * 8f + eyeStorm * 5f, wind * .08f);
            Set(hurricane, viewer.transform.position + Vector3.up * 3f, eyeStorm * 180f, wind);

            RenderSettings.fog = true; RenderSettings.fogMode = FogMode.Linear;
            // In the hurricane eye visibility is capped at 90 m: visibility 200 with eyeStorm 0.5
            // gives 145.
            float gameplayLimit = Mathf.Lerp(state.visibility, Mathf.Min(state.visibility, 90f), eyeStorm);
            // Fog end never exceeds 225 m; with shelter 0 it stays at 225, with shelter 1 it
            // reaches the gameplay limit.
            RenderSettings.fogEndDistance = Mathf.Min(225f, Mathf.Lerp(225f, gameplayLimit, shelter));
            // Fog start slides from 80 m toward a quarter of the end as the end shrinks: end 225
            // gives 80, end 145 gives about 55, end 85 or less gives end/4.
            RenderSettings.fogStartDistance = Mathf.Lerp(80f, RenderSettings.fogEndDistance * .25f, Mathf.Clamp01((225f - RenderSettings.fogEndDistance) / 140f));
            RenderSettings.fogColor = Color.Lerp(new Color(.45f, .65f, .73f), state.sky, shelter);
            // Far clip sits just past the 225 m maximum fog end.
            viewer.farClipPlane = 240f;

            if (PirateersSessionState.Current && lightingEnvironment != PirateersSessionState.Current.environment.value)
            {
                lightingEnvironment = PirateersSessionState.Current.environment.value;
                // Prefer a directional light in this component's own scene, otherwise one in a
                // scene named after the environment.
                var active = UnityEngine.Object.FindObjectsByType<Light>().FirstOrDefault(l => l.type == LightType.Directional && l.gameObject.scene == gameObject.scene);
                if (!active) active = UnityEngine.Object.FindObjectsByType<Light>().FirstOrDefault(l => l.type == LightType.Directional && l.gameObject.scene.name == lightingEnvironment);
                if (active != sun)
                {
                    sun = active;
                    if (sun) { clearIntensity = sun.intensity; clearColor = sun.color; clearAmbient = RenderSettings.ambientLight; }
                }
            }
            // Rain 1 alone under open sky gives storm 0.6, so the sun drops to 64% of its clear
            // intensity.
            float storm = Mathf.Clamp01(state.rain * .6f + state.snow * .35f + eyeStorm * .8f) * shelter;
            if (sun)
            {
                sun.intensity = clearIntensity * Mathf.Lerp(1f, .4f, storm);
                sun.color = Color.Lerp(clearColor, new Color(.65f, .72f, .8f), storm);
            }
            // Ambient light is blended even with no sun, so clearAmbient keeps the ambient captured
            // at Start until a sun has been found.
            RenderSettings.ambientLight = Color.Lerp(clearAmbient, new Color(.28f, .36f, .42f), storm);
            // Camera clear colour matches the fog so uncovered background blends into it.
            viewer.backgroundColor = RenderSettings.fogColor;

            // Sky, shader globals and skybox replacement happen only when a skyMaterial was
            // assigned.
            if (runtimeSky)
            {
                Color horizon = Color.Lerp(new Color(.64f, .8f, .87f), state.sky, Mathf.Clamp01(storm + state.mist * .6f));
                Color zenith = Color.Lerp(new Color(.13f, .32f, .53f), state.sky * .7f, storm);
                runtimeSky.SetColor("_Horizon", horizon); runtimeSky.SetColor("_Zenith", zenith);
                runtimeSky.SetFloat("_Cloud", Mathf.Lerp(.22f, .9f, storm));
                runtimeSky.SetFloat("_SkyTime", (float)PirateersWater.Seconds);
                runtimeSky.SetFloat("_Storm", Mathf.Clamp01(state.rain * .7f + eyeStorm) * shelter);
                runtimeSky.SetFloat("_Mist", state.mist * shelter); runtimeSky.SetFloat("_Snow", state.snow * shelter);
                if (sun) runtimeSky.SetVector("_SunDirection", -sun.transform.forward);
                RenderSettings.skybox = runtimeSky;
                Shader.SetGlobalColor("_PirateersSkyHorizon", horizon); Shader.SetGlobalColor("_PirateersSkyZenith", zenith);
                Shader.SetGlobalFloat("_PirateersCloud", Mathf.Lerp(.22f, .9f, storm));
                // Without a sun the global sun direction falls back to straight up.
                Shader.SetGlobalVector("_PirateersSunDirection", sun ? -sun.transform.forward : Vector3.up);
            }
            if (weatherAudio != null && weatherAudio.IsActive)
            {
                // Full rain under open sky gives a base volume of 0.12.
                weatherAudio.Request.SourceData.BaseVolume = state.rain * shelter * .12f;
                weatherAudio.UpdateVolume();
            }
        }

        /// <summary>
        /// Only X and Z velocity are replaced with wind; the vertical fall set in Emitter is kept.
        /// </summary>
        static void Set(ParticleSystem p, Vector3 position, float rate, Vector3 wind)
        {
            p.transform.position = position;
            var emission = p.emission; emission.rateOverTime = rate;
            var velocity = p.velocityOverLifetime; velocity.x = wind.x; velocity.z = wind.z;
        }

        void OnDestroy()
        {
            if (weatherAudio != null && weatherAudio.IsActive) weatherAudio.Stop();
            // Only the runtime copy is destroyed, and the skybox is restored only if it is still
            // that copy, so a skybox set elsewhere is left alone.
            if (!runtimeSky) return;
            if (RenderSettings.skybox == runtimeSky) RenderSettings.skybox = previousSky;
            UnityProxy.Destroy(runtimeSky);
        }
    }
}
