// Stand-in for Unity's ParticleSystem (Unity can't be had here): module settings stored on the system, a play/stop
// state machine and a particle count simulated from emission rate, bursts and start lifetimes.
using System;

namespace UnityEngine
{
    /// <summary>
    /// These enums carry only some of Unity's members, at Unity's numbers. For example,
    /// ParticleSystemScalingMode's Hierarchy (0) and most shape types are missing.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Local = 1, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4 }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemStopAction { None, Disable, Destroy }
    public enum ParticleSystemRenderMode { Billboard, Stretch, Mesh = 4 }
    public enum ParticleSystemRenderSpace { View, World }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants = 3 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment = ParticleSystemRenderSpace.View;
        public Mesh mesh;
        public float velocityScale, lengthScale = 2f;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        /// <summary>
        /// Only the constant, two-constant and single-curve modes exist here, and constantMax is
        /// the only exposed setting. Unity's MinMaxCurve also has TwoCurves and properties such as
        /// mode and curve.
        /// </summary>
        public struct MinMaxCurve
        {
            ParticleSystemCurveMode m_Mode;
            float m_Multiplier, m_Min, m_Max;
            AnimationCurve m_CurveMax;
            public MinMaxCurve(float constant) : this() { m_Max = constant; m_Multiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { m_Mode = ParticleSystemCurveMode.TwoConstants; m_Min = min; m_Max = max; m_Multiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { m_Mode = ParticleSystemCurveMode.Curve; m_Multiplier = multiplier; m_CurveMax = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float constantMax { get => m_Max; set => m_Max = value; }
            public float Evaluate(float time, float lerpFactor)
            {
                switch (m_Mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(m_Min, m_Max, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return m_CurveMax != null ? m_CurveMax.Evaluate(time) * m_Multiplier : 0f;
                    default: return m_Max;
                }
            }
        }

        public struct Burst
        {
            public float time, repeatInterval, probability;
            public int cycleCount;
            public MinMaxCurve count;
            public Burst(float _time, MinMaxCurve _count) : this() { time = _time; count = _count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float _time, short _count) : this(_time, new MinMaxCurve(_count)) { }
            public Burst(float _time, short _minCount, short _maxCount) : this(_time, new MinMaxCurve(_minCount, _maxCount)) { }
            public Burst(float _time, short _minCount, short _maxCount, int _cycleCount, float _repeatInterval) : this(_time, _minCount, _maxCount) { cycleCount = _cycleCount; repeatInterval = _repeatInterval; }
        }

        // ---- settings (main) ----
        internal float m_Duration = 5f;
        internal bool m_Loop = true, m_PlayOnAwake = true, m_Size3D, m_Rot3D;
        /// <summary>
        /// Only some settings affect the simulation here: duration, loop, playOnAwake,
        /// startLifetime, maxParticles and stopAction, plus emission's enabled, rate and bursts.
        /// The rest are only stored and returned, while Unity uses them to move, size and rotate
        /// each particle.
        /// </summary>
        internal MinMaxCurve m_Lifetime = 5f, m_Speed = 5f, m_Size = 1f, m_SizeX = 1f, m_SizeY = 1f, m_SizeZ = 1f, m_RotX, m_RotY, m_RotZ, m_Gravity;
        internal ParticleSystemSimulationSpace m_Space;
        internal ParticleSystemScalingMode m_Scaling = ParticleSystemScalingMode.Local;
        internal ParticleSystemStopAction m_StopAction;
        internal int m_MaxParticles = 1000;
        // ---- other modules ----
        internal bool m_EmissionOn = true, m_ShapeOn = true, m_SizeOn, m_CollisionOn, m_RotationOn, m_RotationSeparate, m_LimitOn, m_DragBySize = true, m_DragByVelocity, m_NoiseOn;
        internal MinMaxCurve m_Rate = 10f, m_SizeCurve = 1f, m_Bounce = 1f, m_LifetimeLoss, m_Dampen, m_RotOverX, m_RotOverY, m_RotOverZ = 0.7853982f, m_Drag, m_NoiseStrength = 1f, m_NoiseScroll;
        internal Burst[] m_Bursts = new Burst[0];
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal float m_Angle = 25f, m_Radius = 1f, m_NoiseFrequency = 0.5f;
        internal Vector3 m_ShapeRotation;
        internal ParticleSystemCollisionType m_CollisionType;
        internal ParticleSystemCollisionQuality m_CollisionQuality;
        // ---- state ----
        bool m_Playing, m_Emitting;
        float m_Time, m_Clock, m_RateCarry;
        float[] m_Deaths = new float[0];   // death time (on m_Clock) of each live particle
        int m_Count;
        /// <summary>
        /// One generator with a fixed seed serves every system, so runs repeat exactly. In Unity,
        /// each system picks a new random seed by default.
        /// </summary>
        static readonly System.Random rng = new System.Random(1234);

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime => new LimitVelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public bool isPlaying => m_Playing;

        ParticleSystem[] Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem s in Systems(withChildren))
            {
                if (s.m_Playing && s.m_Emitting) continue;
                s.m_Playing = s.m_Emitting = true;
                s.m_Time = 0f; s.m_RateCarry = 0f;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (ParticleSystem s in Systems(withChildren))
            {
                s.m_Playing = s.m_Emitting = false;
                s.m_Time = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.m_Count = 0;
            }
        }

        /// <summary>
        /// Only a death time is kept for each particle, with no position or velocity, unlike Unity,
        /// where emitted particles are simulated in full.
        /// </summary>
        public void Emit(int count)
        {
            if (m_Deaths.Length != m_MaxParticles) Array.Resize(ref m_Deaths, Mathf.Max(0, m_MaxParticles));
            for (int i = 0; i < count && m_Count < m_Deaths.Length; i++)
                m_Deaths[m_Count++] = m_Clock + Mathf.Max(0f, m_Lifetime.Evaluate(m_Time / m_Duration, (float)rng.NextDouble()));
        }

        // Like Unity, a system with playOnAwake starts afresh whenever its object wakes or is enabled.
        internal override void EngineOnEnable() { if (m_PlayOnAwake) { m_Playing = false; m_Count = 0; Play(false); } }
        internal override void EngineOnDisable() => Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);

        internal override void EngineTick(float dt)
        {
            if (!m_Playing && m_Count == 0) return;
            m_Clock += dt;
            int live = 0;
            for (int i = 0; i < m_Count; i++) if (m_Deaths[i] > m_Clock) m_Deaths[live++] = m_Deaths[i];
            m_Count = live;
            if (m_Emitting)
            {
                float t0 = m_Time, t1 = t0 + dt;
                EmitSpan(t0, Mathf.Min(t1, m_Duration), dt);
                if (t1 >= m_Duration)
                {
                    if (m_Loop) { m_Time = t1 - m_Duration; EmitSpan(0f, m_Time, 0f); }
                    else { m_Time = m_Duration; m_Emitting = false; }
                }
                else m_Time = t1;
            }
            if (m_Playing && !m_Emitting && m_Count == 0)
            {
                m_Playing = false;
                if (m_StopAction == ParticleSystemStopAction.Destroy) Object.Destroy(gameObject);
                else if (m_StopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
            }
        }

        // Emission from the rate over [t0, t1) of the loop and from the bursts falling in it.
        void EmitSpan(float t0, float t1, float dt)
        {
            if (!m_EmissionOn) return;
            m_RateCarry += Mathf.Max(0f, m_Rate.Evaluate(t0 / m_Duration, (float)rng.NextDouble())) * dt;
            int n = (int)m_RateCarry;
            m_RateCarry -= n;
            foreach (Burst b in m_Bursts)
            {
                int cycles = b.cycleCount > 0 ? b.cycleCount : int.MaxValue;
                for (int k = 0; k < cycles; k++)
                {
                    float bt = b.time + k * Mathf.Max(0.0001f, b.repeatInterval);
                    if (bt >= t1 || bt >= m_Duration) break;
                    if (bt >= t0 && rng.NextDouble() < b.probability)
                        n += Mathf.RoundToInt(b.count.Evaluate(bt / m_Duration, (float)rng.NextDouble()));
                }
            }
            Emit(n);
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            // Like Unity, the duration can't change while the system plays.
            public float duration { get => s.m_Duration; set { if (s.isPlaying) Debug.LogWarning("Setting the duration while the particle system is still playing is not supported."); else s.m_Duration = Mathf.Max(0.05f, value); } }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.m_Lifetime; set => s.m_Lifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_Speed; set => s.m_Speed = value; }
            public bool startSize3D { get => s.m_Size3D; set => s.m_Size3D = value; }
            public MinMaxCurve startSize { get => s.m_Size; set => s.m_Size = value; }
            public MinMaxCurve startSizeX { get => s.m_SizeX; set => s.m_SizeX = value; }
            public MinMaxCurve startSizeY { get => s.m_SizeY; set => s.m_SizeY = value; }
            public MinMaxCurve startSizeZ { get => s.m_SizeZ; set => s.m_SizeZ = value; }
            public bool startRotation3D { get => s.m_Rot3D; set => s.m_Rot3D = value; }
            public MinMaxCurve startRotationX { get => s.m_RotX; set => s.m_RotX = value; }
            public MinMaxCurve startRotationY { get => s.m_RotY; set => s.m_RotY = value; }
            public MinMaxCurve startRotationZ { get => s.m_RotZ; set => s.m_RotZ = value; }
            public MinMaxCurve gravityModifier { get => s.m_Gravity; set => s.m_Gravity = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_Space; set => s.m_Space = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_Scaling; set => s.m_Scaling = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = Mathf.Max(0, value); }
            public ParticleSystemStopAction stopAction { get => s.m_StopAction; set => s.m_StopAction = value; }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_EmissionOn; set => s.m_EmissionOn = value; }
            public MinMaxCurve rateOverTime { get => s.m_Rate; set => s.m_Rate = value; }
            public void SetBursts(Burst[] bursts) => s.m_Bursts = (Burst[])(bursts ?? new Burst[0]).Clone();
        }

        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_ShapeOn; set => s.m_ShapeOn = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float angle { get => s.m_Angle; set => s.m_Angle = value; }
            public float radius { get => s.m_Radius; set => s.m_Radius = value; }
            public Vector3 rotation { get => s.m_ShapeRotation; set => s.m_ShapeRotation = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal SizeOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_SizeOn; set => s.m_SizeOn = value; }
            public MinMaxCurve size { get => s.m_SizeCurve; set => s.m_SizeCurve = value; }
        }

        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_CollisionOn; set => s.m_CollisionOn = value; }
            public ParticleSystemCollisionType type { get => s.m_CollisionType; set => s.m_CollisionType = value; }
            public ParticleSystemCollisionQuality quality { get => s.m_CollisionQuality; set => s.m_CollisionQuality = value; }
            public MinMaxCurve bounce { get => s.m_Bounce; set => s.m_Bounce = value; }
            public MinMaxCurve dampen { get => s.m_Dampen; set => s.m_Dampen = value; }
            public MinMaxCurve lifetimeLoss { get => s.m_LifetimeLoss; set => s.m_LifetimeLoss = value; }
        }

        public struct RotationOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal RotationOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_RotationOn; set => s.m_RotationOn = value; }
            public bool separateAxes { get => s.m_RotationSeparate; set => s.m_RotationSeparate = value; }
            public MinMaxCurve x { get => s.m_RotOverX; set => s.m_RotOverX = value; }
            public MinMaxCurve y { get => s.m_RotOverY; set => s.m_RotOverY = value; }
            public MinMaxCurve z { get => s.m_RotOverZ; set => s.m_RotOverZ = value; }
        }

        public struct LimitVelocityOverLifetimeModule
        {
            readonly ParticleSystem s;
            internal LimitVelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_LimitOn; set => s.m_LimitOn = value; }
            public MinMaxCurve drag { get => s.m_Drag; set => s.m_Drag = value; }
            public bool multiplyDragByParticleSize { get => s.m_DragBySize; set => s.m_DragBySize = value; }
            public bool multiplyDragByParticleVelocity { get => s.m_DragByVelocity; set => s.m_DragByVelocity = value; }
        }

        public struct NoiseModule
        {
            readonly ParticleSystem s;
            internal NoiseModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_NoiseOn; set => s.m_NoiseOn = value; }
            public MinMaxCurve strength { get => s.m_NoiseStrength; set => s.m_NoiseStrength = value; }
            public float frequency { get => s.m_NoiseFrequency; set => s.m_NoiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.m_NoiseScroll; set => s.m_NoiseScroll = value; }
        }
    }
}
