// Stand-in of the Unity engine (UnityEngine, ParticleSystem module): ParticleSystem with Main/Shape/Emission
// modules (value-type views onto the system, as in Unity) and a small CPU simulation (emission over time,
// shape-based spawn positions, lifetime), ParticleSystemRenderer.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public struct MinMaxCurve
    {
        public ParticleSystemCurveMode mode { get; set; }
        public float constant { get => constantMax; set { constantMax = value; constantMin = value; mode = ParticleSystemCurveMode.Constant; } }
        public float constantMin { get; set; }
        public float constantMax { get; set; }
        public float curveMultiplier { get; set; }
        public AnimationCurve curve { get; set; }
        public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curve = null; }
        public float Evaluate(float time) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(time) * curveMultiplier : constantMax;
        public float Evaluate(float time, float lerpFactor) => mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, lerpFactor) : Evaluate(time);
        public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
    }
    public struct MinMaxGradient
    {
        public Color color { get; set; }
        public Color colorMin { get; set; }
        public Color colorMax { get; set; }
        public MinMaxGradient(Color color) { this.color = color; colorMin = colorMax = color; }
        public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
    }

    public sealed class ParticleSystem : Component
    {
        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public uint randomSeed { get; set; }
        }

        // module state (copied by Instantiate)
        internal float m_Duration = 5f, m_GravityModifier, m_SimulationSpeed = 1f;
        internal bool m_Loop = true, m_PlayOnAwake = true, m_EmissionEnabled = true;
        internal MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_RateOverTime = 10f;
        internal MinMaxGradient m_StartColor = Color.white;
        internal int m_MaxParticles = 1000;
        internal ParticleSystemSimulationSpace m_SimulationSpace;
        internal ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal float m_Radius = 1f, m_RadiusThickness = 1f, m_Angle = 25f, m_Arc = 360f;
        internal Vector3 m_ShapePosition, m_ShapeRotation, m_ShapeScale = Vector3.one;
        [NonSerialized] readonly List<Particle> m_Particles = new();
        [NonSerialized] float m_Time, m_EmitAccumulator;
        [NonSerialized] bool m_Playing, m_Emitting;
        [NonSerialized] readonly System.Random m_Random = new();

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_ScalingMode; set => s.m_ScalingMode = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float radius { get => s.m_Radius; set => s.m_Radius = value; }
            public float radiusThickness { get => s.m_RadiusThickness; set => s.m_RadiusThickness = Mathf.Clamp01(value); }
            public Vector3 rotation { get => s.m_ShapeRotation; set => s.m_ShapeRotation = value; }
        }

        public MainModule main => new MainModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public int particleCount => m_Particles.Count;
        public bool isPlaying => m_Playing;

        IEnumerable<ParticleSystem> WithChildren(bool withChildren) =>
            withChildren ? gameObject.GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren) { foreach (var p in WithChildren(withChildren)) { p.m_Playing = true; p.m_Emitting = true; } }
        public int GetParticles(Particle[] particles)
        {
            if (particles == null) return 0;
            int n = Math.Min(particles.Length, m_Particles.Count);
            for (int i = 0; i < n; i++) particles[i] = m_Particles[i];
            return n;
        }

        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep)
        {
            foreach (var p in WithChildren(withChildren))
            {
                if (restart) { p.m_Particles.Clear(); p.m_Time = 0f; p.m_EmitAccumulator = 0f; }
                p.m_Emitting = true;
                // The fixedTimeStep argument is ignored in this stub. It always advances in fixed
                // 0.02-second steps, with a shorter final step: t = 0.05 runs as 0.02, 0.02 and
                // 0.01. Unity uses Time.fixedDeltaTime steps when fixedTimeStep is true and a
                // single variable step when it is false.
                float step = 0.02f;
                for (float done = 0f; done < t; done += step) p.Advance(Math.Min(step, t - done));
                p.m_Playing = false;
            }
        }

        internal void Advance(float dt)
        {
            dt *= m_SimulationSpeed;
            m_Time += dt;
            if (!m_Loop && m_Time > m_Duration) m_Emitting = false;
            if (m_Emitting && m_EmissionEnabled)
            {
                m_EmitAccumulator += m_RateOverTime.Evaluate(m_Time / Math.Max(1e-5f, m_Duration)) * dt;
                while (m_EmitAccumulator >= 1f) { m_EmitAccumulator -= 1f; if (m_Particles.Count < m_MaxParticles) m_Particles.Add(Spawn()); }
            }
            Vector3 g = Physics.gravity * m_GravityModifier;
            for (int i = m_Particles.Count - 1; i >= 0; i--)
            {
                Particle p = m_Particles[i];
                p.remainingLifetime -= dt;
                if (p.remainingLifetime <= 0f) { m_Particles.RemoveAt(i); continue; }
                p.velocity += g * dt;
                p.position += p.velocity * dt;
                m_Particles[i] = p;
            }
        }

        Particle Spawn()
        {
            float r01() => (float)m_Random.NextDouble();
            float radius = m_Radius * (1f - m_RadiusThickness * r01());
            Vector3 local, dir;
            switch (m_ShapeType)
            {
                case ParticleSystemShapeType.Sphere:
                case ParticleSystemShapeType.Hemisphere:
                    dir = Random.onUnitSphere;
                    if (m_ShapeType == ParticleSystemShapeType.Hemisphere && dir.z < 0f) dir.z = -dir.z;
                    local = dir * radius;
                    break;
                case ParticleSystemShapeType.Circle:
                    float a = r01() * m_Arc * Mathf.Deg2Rad;
                    dir = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0f);
                    local = dir * radius;
                    break;
                case ParticleSystemShapeType.Box:
                    local = new Vector3(r01() - 0.5f, r01() - 0.5f, r01() - 0.5f);
                    dir = Vector3.forward;
                    break;
                // Every shape other than sphere, hemisphere, circle and box, including Mesh,
                // Donut, Rectangle and the sprite shapes, spawns here as a cone on a radius-sized
                // ring. Unity emits each of those from its own geometry.
                default:
                    float b = r01() * Mathf.PI * 2f;
                    local = new Vector3(Mathf.Cos(b), Mathf.Sin(b), 0f) * radius;
                    dir = (Quaternion.Euler(0f, 0f, b * Mathf.Rad2Deg) * Quaternion.Euler(0f, m_Angle * r01(), 0f) * Vector3.forward).normalized;
                    break;
            }
            Quaternion sr = Quaternion.Euler(m_ShapeRotation);
            local = sr * Vector3.Scale(local, m_ShapeScale) + m_ShapePosition;
            // Shape scaling: the transform's scale moves where particles start (local space keeps it).
            if (m_ScalingMode == ParticleSystemScalingMode.Shape && m_SimulationSpace != ParticleSystemSimulationSpace.World) local = Vector3.Scale(local, transform.lossyScale);
            dir = sr * dir;
            Vector3 pos = m_SimulationSpace == ParticleSystemSimulationSpace.World ? transform.TransformPoint(local) : local;
            Vector3 vel = (m_SimulationSpace == ParticleSystemSimulationSpace.World ? transform.TransformDirection(dir) : dir) * m_StartSpeed.Evaluate(0f, r01());
            float life = m_StartLifetime.Evaluate(0f, r01());
            // Only MinMaxGradient.color is used in this stub. colorMin and colorMax never pick a
            // random colour per particle.
            return new Particle { position = pos, velocity = vel, startLifetime = life, remainingLifetime = life, startSize = m_StartSize.Evaluate(0f, r01()), startColor = m_StartColor.color, randomSeed = (uint)m_Random.Next() };
        }

        internal static void UpdateAll(float dt)
        {
            foreach (Object o in Object.FindImpl(typeof(ParticleSystem), false))
            {
                var p = (ParticleSystem)o;
                if (p.m_Playing) p.Advance(dt);
            }
        }
    }

    /// <summary>
    /// This stub's renderer adds nothing beyond Renderer, unlike Unity's ParticleSystemRenderer,
    /// which has particle-specific settings such as renderMode.
    /// </summary>
    public sealed class ParticleSystemRenderer : Renderer
    {
    }
}
