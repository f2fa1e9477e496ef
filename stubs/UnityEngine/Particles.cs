// Stand-in for the Unity engine: particle systems, their modules (views onto the system, as in Unity) and renderer; a system counts the particles Emit makes until their lifetime ends and draws nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, Donut = 17, Rectangle = 18 }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public class ParticleSystemRenderer : Renderer
    {
        ParticleSystemRenderMode mode;
        float length = 2, velocity;

        public ParticleSystemRenderMode renderMode { get => mode; set => mode = value; }
        public float lengthScale { get => length; set => length = value; }
        public float velocityScale { get => velocity; set => velocity = value; }
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        float duration = 5;
        bool loop = true, playOnAwake = true;
        int maxParticles = 1000;
        ParticleSystemSimulationSpace simulationSpace;
        MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, gravityModifier = 0;
        MinMaxGradient startColor = Color.white;
        bool emissionEnabled = true;
        MinMaxCurve rateOverTime = 10;
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
        float shapeRadius = 1, shapeAngle = 25;
        Vector3 shapeScale = Vector3.one;
        bool colorEnabled;
        MinMaxGradient colorOverLifetimeColor = Color.white;
        bool sizeEnabled;
        MinMaxCurve sizeOverLifetimeSize = 1;
        bool velocityEnabled;
        ParticleSystemSimulationSpace velocitySpace;
        MinMaxCurve velocityX, velocityY, velocityZ;

        [NonSerialized] bool playing;
        [NonSerialized] float playStart;
        [NonSerialized] readonly List<float> deaths = new();
        [NonSerialized] readonly System.Random random = new(0);

        /// <summary>False once stopped, and once a system that does not loop has run its duration and its particles are gone.</summary>
        public bool isPlaying
        {
            get
            {
                if (playing && !loop && Time.time >= playStart + duration && particleCount == 0) playing = false;
                return playing;
            }
        }
        public int particleCount
        {
            get
            {
                float now = Time.time;
                deaths.RemoveAll(d => d <= now);
                return deaths.Count;
            }
        }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        /// <summary>Plays this system and those below it; a system on an inactive object stays stopped.</summary>
        public void Play()
        {
            foreach (ParticleSystem p in GetComponentsInChildren<ParticleSystem>())
                if (!p.isPlaying) { p.playing = true; p.playStart = Time.time; }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this })
            {
                p.playing = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p.deaths.Clear();
            }
        }

        public void Emit(int count)
        {
            int room = maxParticles - particleCount;
            for (int i = 0; i < Mathf.Min(count, room); i++)
                deaths.Add(Time.time + startLifetime.Evaluate(Mathf.Repeat((Time.time - playStart) / duration, 1), (float)random.NextDouble()));
        }
        public void Emit(EmitParams emitParams, int count) => Emit(count);

        internal override void ActiveChanged(bool active)
        {
            if (active && playOnAwake && !playing) { playing = true; playStart = Time.time; }
            if (active) return;
            playing = false;
            deaths.Clear();
        }

        internal enum CurveMode { Constant, Curve, TwoConstants }

        public struct MinMaxCurve
        {
            internal CurveMode mode;
            internal float constant, constantMin, constantMax, multiplier;
            internal AnimationCurve curve;

            public MinMaxCurve(float min, float max) : this() { mode = CurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = CurveMode.Curve; this.multiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve { mode = CurveMode.Constant, constant = constant };

            internal float Evaluate(float time, float blend) => mode switch
            {
                CurveMode.TwoConstants => Mathf.Lerp(constantMin, constantMax, blend),
                CurveMode.Curve => curve == null ? 0 : curve.Evaluate(time) * multiplier,
                _ => constant,
            };
        }

        public struct MinMaxGradient
        {
            internal Color color;
            internal Gradient gradient;

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient { gradient = gradient, color = Color.white };
        }

        public struct EmitParams
        {
            Vector3 emitPosition, emitVelocity;

            public Vector3 position { get => emitPosition; set => emitPosition = value; }
            public Vector3 velocity { get => emitVelocity; set => emitVelocity = value; }
            public float startSize { get; set; }
        }

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;

            public float duration
            {
                get => system.duration;
                set
                {
                    if (system.isPlaying || system.particleCount > 0)
                    {
                        Debug.LogError("Setting the duration while system is still playing is not supported. Please wait until the system has stopped and all particles have expired or call Stop with ParticleSystemStopBehavior.StopEmittingAndClear to stop the system and remove all particles.");
                        return;
                    }
                    system.duration = Mathf.Max(.05f, value);
                }
            }
            public bool loop { get => system.loop; set => system.loop = value; }
            public bool playOnAwake { get => system.playOnAwake; set => system.playOnAwake = value; }
            public int maxParticles { get => system.maxParticles; set => system.maxParticles = Mathf.Max(0, value); }
            public ParticleSystemSimulationSpace simulationSpace { get => system.simulationSpace; set => system.simulationSpace = value; }
            public MinMaxCurve startLifetime { get => system.startLifetime; set => system.startLifetime = value; }
            public MinMaxCurve startSpeed { get => system.startSpeed; set => system.startSpeed = value; }
            public MinMaxCurve startSize { get => system.startSize; set => system.startSize = value; }
            public MinMaxGradient startColor { get => system.startColor; set => system.startColor = value; }
            public MinMaxCurve gravityModifier { get => system.gravityModifier; set => system.gravityModifier = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem system;
            internal EmissionModule(ParticleSystem system) => this.system = system;

            public bool enabled { get => system.emissionEnabled; set => system.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => system.rateOverTime; set => system.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem system;
            internal ShapeModule(ParticleSystem system) => this.system = system;

            public ParticleSystemShapeType shapeType { get => system.shapeType; set => system.shapeType = value; }
            public float radius { get => system.shapeRadius; set => system.shapeRadius = value; }
            public float angle { get => system.shapeAngle; set => system.shapeAngle = value; }
            public Vector3 scale { get => system.shapeScale; set => system.shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal ColorOverLifetimeModule(ParticleSystem system) => this.system = system;

            public bool enabled { get => system.colorEnabled; set => system.colorEnabled = value; }
            public MinMaxGradient color { get => system.colorOverLifetimeColor; set => system.colorOverLifetimeColor = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal SizeOverLifetimeModule(ParticleSystem system) => this.system = system;

            public bool enabled { get => system.sizeEnabled; set => system.sizeEnabled = value; }
            public MinMaxCurve size { get => system.sizeOverLifetimeSize; set => system.sizeOverLifetimeSize = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem system;
            internal VelocityOverLifetimeModule(ParticleSystem system) => this.system = system;

            public bool enabled { get => system.velocityEnabled; set => system.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { get => system.velocitySpace; set => system.velocitySpace = value; }
            public MinMaxCurve x { get => system.velocityX; set => system.velocityX = value; }
            public MinMaxCurve y { get => system.velocityY; set => system.velocityY = value; }
            public MinMaxCurve z { get => system.velocityZ; set => system.velocityZ = value; }
        }
    }
}
