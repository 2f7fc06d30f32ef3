// Часть заглушки движка Unity (stand-in for the Unity engine): система частиц. Частицы не рисуются,
// но по-настоящему вылетают, летят и гаснут; модули — окна в настройки системы, как в Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local, World }

    public enum ParticleSystemShapeType { Box }

    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }

    public sealed class ParticleSystem : Component
    {
        bool playOnAwake = true;
        MinMaxCurve startSpeed = 5f;
        MinMaxCurve startLifetime = 5f;
        int maxParticles = 1000;
        bool emissionEnabled = true;
        MinMaxCurve rateOverTime = 10f;
        bool shapeEnabled = true;
        /// <summary>
        /// The default emitter shape here is Box, and Box is the only shape this stub has, whereas
        /// a new particle system in Unity starts with a Cone shape.
        /// </summary>
        ParticleSystemShapeType shapeType = ParticleSystemShapeType.Box;
        Vector3 shapeScale = Vector3.one;
        bool velocityEnabled;
        ParticleSystemSimulationSpace velocitySpace;
        MinMaxCurve velocityX, velocityY, velocityZ;

        [NonSerialized] bool playing;
        [NonSerialized] bool playPending;
        [NonSerialized] float toEmit;
        [NonSerialized] readonly List<Particle> particles = new List<Particle>();
        /// <summary>
        /// Every system draws from this one shared generator with fixed seed 1, so runs repeat
        /// exactly, while Unity by default gives each system its own automatic random seed.
        /// </summary>
        static readonly System.Random random = new System.Random(1);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public bool isPlaying => playing;
        public int particleCount => particles.Count;

        public void Play(bool withChildren = true)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.playing = true;
                ps.playPending = false;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var ps in Family(withChildren))
            {
                ps.playing = false;
                ps.playPending = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                    ps.particles.Clear();
            }
        }

        IEnumerable<ParticleSystem> Family(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }

        public int GetParticles(Particle[] buffer)
        {
            var count = Math.Min(buffer.Length, particles.Count);
            particles.CopyTo(0, buffer, 0, count);
            return count;
        }

        public void SetParticles(Particle[] buffer, int size)
        {
            particles.Clear();
            for (var i = 0; i < size && i < maxParticles; i++)
                particles.Add(buffer[i]);
        }

        // Play On Awake срабатывает на первом шаге, если скрипты до того не остановили систему.
        internal override void OnEngineAwake() => playPending = playOnAwake;

        internal void Advance(float dt)
        {
            if (playPending)
                Play(false);

            // Only constantMax of each axis is used, so a curve with two different constants adds
            // a fixed velocity here, whereas Unity picks a random value between the two constants.
            var extra = velocityEnabled ? new Vector3(velocityX.constantMax, velocityY.constantMax, velocityZ.constantMax) : Vector3.zero;
            if (velocitySpace == ParticleSystemSimulationSpace.Local)
                extra = transform.rotation * extra;
            for (var i = particles.Count - 1; i >= 0; i--)
            {
                var p = particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f)
                {
                    particles.RemoveAt(i);
                    continue;
                }
                p.position += (p.velocity + extra) * dt;
                particles[i] = p;
            }

            if (!playing || !emissionEnabled)
                return;
            toEmit += rateOverTime.constantMax * dt;
            while (toEmit >= 1f)
            {
                toEmit -= 1f;
                if (particles.Count < maxParticles)
                    Emit();
            }
        }

        void Emit()
        {
            var local = shapeEnabled && shapeType == ParticleSystemShapeType.Box
                ? Vector3.Scale(shapeScale, new Vector3(Next() - 0.5f, Next() - 0.5f, Next() - 0.5f))
                : Vector3.zero;
            var lifetime = startLifetime.Evaluate(Next());
            particles.Add(new Particle
            {
                position = transform.TransformPoint(local),
                velocity = transform.rotation * Vector3.forward * startSpeed.Evaluate(Next()),
                remainingLifetime = lifetime,
            });
        }

        static float Next() => (float)random.NextDouble();

        public struct Particle
        {
            public Vector3 position;
            public Vector3 velocity;
            public float remainingLifetime;
        }

        public struct MinMaxCurve
        {
            public float constantMin;
            public float constantMax;

            public MinMaxCurve(float constant)
            {
                constantMin = constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);

            internal float Evaluate(float t) => Mathf.Lerp(constantMin, constantMax, t);
        }

        /// <summary>
        /// Most module properties here can only be set, not read, unlike Unity, where they also
        /// have getters; maxParticles is the one exception.
        /// </summary>
        public struct MainModule
        {
            readonly ParticleSystem ps;

            internal MainModule(ParticleSystem ps) => this.ps = ps;

            // Частицы всегда в мировых координатах, система всегда повторяется, размер, цвет и тяжесть
            // видны только при отрисовке: эти настройки заглушка не хранит.
            public bool loop { set { } }
            public ParticleSystemSimulationSpace simulationSpace { set { } }
            public MinMaxCurve startSize { set { } }
            public Color startColor { set { } }
            public float gravityModifier { set { } }
            public bool playOnAwake { set => ps.playOnAwake = value; }
            public MinMaxCurve startSpeed { set => ps.startSpeed = value; }
            public MinMaxCurve startLifetime { set => ps.startLifetime = value; }
            public int maxParticles { get => ps.maxParticles; set => ps.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;

            internal EmissionModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { set => ps.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => ps.rateOverTime; set => ps.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;

            internal ShapeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { set => ps.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { set => ps.shapeType = value; }
            public Vector3 scale { set => ps.shapeScale = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly ParticleSystem ps;

            internal VelocityOverLifetimeModule(ParticleSystem ps) => this.ps = ps;

            public bool enabled { set => ps.velocityEnabled = value; }
            public ParticleSystemSimulationSpace space { set => ps.velocitySpace = value; }
            public MinMaxCurve x { get => ps.velocityX; set => ps.velocityX = value; }
            public MinMaxCurve y { set => ps.velocityY = value; }
            public MinMaxCurve z { set => ps.velocityZ = value; }
        }
    }
}
