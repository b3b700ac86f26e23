// Stand-in for the Unity engine: ParticleSystem and its modules as holders (settings kept, play state tracked, no particles simulated).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemTrailMode { PerParticle = 0, Ribbon = 1 }
    public enum ParticleSystemTrailTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }

    [Serializable]
    public struct ParticleCollisionEvent
    {
        public Vector3 intersection { get; internal set; }
        public Vector3 normal { get; internal set; }
        public Vector3 velocity { get; internal set; }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public Vector3 pivot { get; set; }
        public ParticleSystemSortMode sortMode { get; set; }
        public Vector3 flip { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        internal sealed class Settings
        {
            public readonly Dictionary<string, object> Values = new Dictionary<string, object>();

            public T Get<T>(string key, T fallback) => Values.TryGetValue(key, out object v) && v is T t ? t : fallback;

            public void Set(string key, object value) => Values[key] = value;
        }

        internal readonly Settings m_Settings = new Settings();
        private readonly List<Burst> m_Bursts = new List<Burst>();
        private bool m_Playing;
        private bool m_Paused;
        private bool m_Emitting;
        private float m_Time;

        public bool isPlaying => m_Playing && !m_Paused;
        public bool isPaused => m_Paused;
        public int particleCount => 0;
        public float time { get => m_Time; set => m_Time = value; }
        public uint randomSeed { get; set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public TrailModule trails => new TrailModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);

        private IEnumerable<ParticleSystem> Tree(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play() => Play(true);
        public void Play(bool withChildren) { foreach (ParticleSystem p in Tree(withChildren)) { p.m_Playing = true; p.m_Paused = false; p.m_Emitting = true; } }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (ParticleSystem p in Tree(withChildren)) p.m_Paused = true; }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) { foreach (ParticleSystem p in Tree(withChildren)) { p.m_Playing = false; p.m_Emitting = false; } }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { }
        public void Simulate(float t) => Simulate(t, true, true, true);
        public void Simulate(float t, bool withChildren) => Simulate(t, withChildren, true, true);
        public void Simulate(float t, bool withChildren, bool restart) => Simulate(t, withChildren, restart, true);
        public void Simulate(float t, bool withChildren, bool restart, bool fixedTimeStep) { foreach (ParticleSystem p in Tree(withChildren)) p.m_Time = restart ? t : p.m_Time + t; }
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) { foreach (ParticleSystem p in Tree(withChildren)) if (p.m_Playing) return true; return false; }
        public void Emit(int count) { }
        public void Emit(EmitParams emitParams, int count) { }
        public int GetParticles(Particle[] particles) => 0;
        public int GetParticles(Particle[] particles, int size) => 0;
        public void SetParticles(Particle[] particles) { }
        public void SetParticles(Particle[] particles, int size) { }
        public int GetCollisionEvents(GameObject go, List<ParticleCollisionEvent> collisionEvents) { collisionEvents.Clear(); return 0; }

        internal List<Burst> Bursts => m_Bursts;

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public Color32 startColor { get; set; }
            public float startSize { get; set; }
            public float rotation { get; set; }
        }

        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Vector3 startSize3D { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public bool applyShapeToPosition { get; set; }
            public uint randomSeed { get; set; }
        }

        [Serializable]
        public struct Burst
        {
            public Burst(float time, short count) : this(time, new MinMaxCurve(count)) { }
            public Burst(float time, short minCount, short maxCount) : this(time, new MinMaxCurve(minCount, maxCount)) { }
            public Burst(float time, MinMaxCurve count)
            {
                this.time = time;
                this.count = count;
                cycleCount = 1;
                repeatInterval = 0.01f;
                probability = 1f;
            }

            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public short minCount { get => (short)count.constantMin; set { } }
            public short maxCount { get => (short)count.constantMax; set { } }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) : this() { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; }

            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set => constantMax = value; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }

            public float Evaluate(float time) => Evaluate(time, 1f);

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default: return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }

            public Color Evaluate(float time) => Evaluate(time, 1f);

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients: return Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                    default: return gradientMax?.Evaluate(time) ?? Color.white;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct MainModule
        {
            private readonly ParticleSystem m_Owner;
            internal MainModule(ParticleSystem owner) { m_Owner = owner; }
            private T Get<T>(string k, T d) => m_Owner.m_Settings.Get("main." + k, d);
            private void Set(string k, object v) => m_Owner.m_Settings.Set("main." + k, v);

            public float duration { get => Get("duration", 5f); set => Set("duration", value); }
            public bool loop { get => Get("loop", true); set => Set("loop", value); }
            public bool prewarm { get => Get("prewarm", false); set => Set("prewarm", value); }
            public MinMaxCurve startDelay { get => Get("startDelay", new MinMaxCurve(0f)); set => Set("startDelay", value); }
            public MinMaxCurve startLifetime { get => Get("startLifetime", new MinMaxCurve(5f)); set => Set("startLifetime", value); }
            public MinMaxCurve startSpeed { get => Get("startSpeed", new MinMaxCurve(5f)); set => Set("startSpeed", value); }
            public float startSpeedMultiplier { get => Get("startSpeedMultiplier", 1f); set => Set("startSpeedMultiplier", value); }
            public MinMaxCurve startSize { get => Get("startSize", new MinMaxCurve(1f)); set => Set("startSize", value); }
            public float startSizeMultiplier { get => Get("startSizeMultiplier", 1f); set => Set("startSizeMultiplier", value); }
            public bool startSize3D { get => Get("startSize3D", false); set => Set("startSize3D", value); }
            public MinMaxCurve startRotation { get => Get("startRotation", new MinMaxCurve(0f)); set => Set("startRotation", value); }
            public MinMaxGradient startColor { get => Get("startColor", new MinMaxGradient(Color.white)); set => Set("startColor", value); }
            public MinMaxCurve gravityModifier { get => Get("gravityModifier", new MinMaxCurve(0f)); set => Set("gravityModifier", value); }
            public float gravityModifierMultiplier { get => Get("gravityModifierMultiplier", 1f); set => Set("gravityModifierMultiplier", value); }
            public ParticleSystemSimulationSpace simulationSpace { get => Get("simulationSpace", ParticleSystemSimulationSpace.Local); set => Set("simulationSpace", value); }
            public float simulationSpeed { get => Get("simulationSpeed", 1f); set => Set("simulationSpeed", value); }
            public bool useUnscaledTime { get => Get("useUnscaledTime", false); set => Set("useUnscaledTime", value); }
            public ParticleSystemScalingMode scalingMode { get => Get("scalingMode", ParticleSystemScalingMode.Local); set => Set("scalingMode", value); }
            public bool playOnAwake { get => Get("playOnAwake", true); set => Set("playOnAwake", value); }
            public int maxParticles { get => Get("maxParticles", 1000); set => Set("maxParticles", value); }
            public ParticleSystemCullingMode cullingMode { get => Get("cullingMode", ParticleSystemCullingMode.Automatic); set => Set("cullingMode", value); }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem m_Owner;
            internal EmissionModule(ParticleSystem owner) { m_Owner = owner; }
            private T Get<T>(string k, T d) => m_Owner.m_Settings.Get("emission." + k, d);
            private void Set(string k, object v) => m_Owner.m_Settings.Set("emission." + k, v);

            public bool enabled { get => Get("enabled", true); set => Set("enabled", value); }
            public MinMaxCurve rateOverTime { get => Get("rateOverTime", new MinMaxCurve(10f)); set => Set("rateOverTime", value); }
            public MinMaxCurve rateOverDistance { get => Get("rateOverDistance", new MinMaxCurve(0f)); set => Set("rateOverDistance", value); }
            public float rateOverDistanceMultiplier { get => Get("rateOverDistanceMultiplier", 1f); set => Set("rateOverDistanceMultiplier", value); }
            public int burstCount { get => m_Owner.Bursts.Count; set { while (m_Owner.Bursts.Count < value) m_Owner.Bursts.Add(default); while (m_Owner.Bursts.Count > value) m_Owner.Bursts.RemoveAt(m_Owner.Bursts.Count - 1); } }
            public void SetBursts(Burst[] bursts) { m_Owner.Bursts.Clear(); m_Owner.Bursts.AddRange(bursts); }
            public void SetBursts(Burst[] bursts, int size) { m_Owner.Bursts.Clear(); for (int i = 0; i < size; i++) m_Owner.Bursts.Add(bursts[i]); }
            public void SetBurst(int index, Burst burst) { burstCount = Math.Max(burstCount, index + 1); m_Owner.Bursts[index] = burst; }
            public Burst GetBurst(int index) => m_Owner.Bursts[index];
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem m_Owner;
            internal ShapeModule(ParticleSystem owner) { m_Owner = owner; }
            private T Get<T>(string k, T d) => m_Owner.m_Settings.Get("shape." + k, d);
            private void Set(string k, object v) => m_Owner.m_Settings.Set("shape." + k, v);

            public bool enabled { get => Get("enabled", true); set => Set("enabled", value); }
            public float radius { get => Get("radius", 1f); set => Set("radius", value); }
            public float angle { get => Get("angle", 25f); set => Set("angle", value); }
            public float arc { get => Get("arc", 360f); set => Set("arc", value); }
            public Vector3 position { get => Get("position", Vector3.zero); set => Set("position", value); }
            public Vector3 rotation { get => Get("rotation", Vector3.zero); set => Set("rotation", value); }
            public Vector3 scale { get => Get("scale", Vector3.one); set => Set("scale", value); }
            public Mesh mesh { get => Get<Mesh>("mesh", null); set => Set("mesh", value); }
        }

        public struct TrailModule
        {
            private readonly ParticleSystem m_Owner;
            internal TrailModule(ParticleSystem owner) { m_Owner = owner; }
            private T Get<T>(string k, T d) => m_Owner.m_Settings.Get("trails." + k, d);
            private void Set(string k, object v) => m_Owner.m_Settings.Set("trails." + k, v);

            public bool enabled { get => Get("enabled", false); set => Set("enabled", value); }
            public ParticleSystemTrailMode mode { get => Get("mode", ParticleSystemTrailMode.PerParticle); set => Set("mode", value); }
            public float ratio { get => Get("ratio", 1f); set => Set("ratio", value); }
            public MinMaxCurve lifetime { get => Get("lifetime", new MinMaxCurve(1f)); set => Set("lifetime", value); }
            public float minVertexDistance { get => Get("minVertexDistance", 0.2f); set => Set("minVertexDistance", value); }
            public ParticleSystemTrailTextureMode textureMode { get => Get("textureMode", ParticleSystemTrailTextureMode.Stretch); set => Set("textureMode", value); }
            public Vector2 textureScale { get => Get("textureScale", Vector2.one); set => Set("textureScale", value); }
            public bool dieWithParticles { get => Get("dieWithParticles", true); set => Set("dieWithParticles", value); }
            public MinMaxGradient colorOverLifetime { get => Get("colorOverLifetime", new MinMaxGradient(Color.white)); set => Set("colorOverLifetime", value); }
            public bool generateLightingData { get => Get("generateLightingData", false); set => Set("generateLightingData", value); }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem m_Owner;
            internal CollisionModule(ParticleSystem owner) { m_Owner = owner; }
            public bool enabled { get => m_Owner.m_Settings.Get("collision.enabled", false); set => m_Owner.m_Settings.Set("collision.enabled", value); }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem m_Owner;
            internal ColorOverLifetimeModule(ParticleSystem owner) { m_Owner = owner; }
            public bool enabled { get => m_Owner.m_Settings.Get("col.enabled", false); set => m_Owner.m_Settings.Set("col.enabled", value); }
            public MinMaxGradient color { get => m_Owner.m_Settings.Get("col.color", new MinMaxGradient(Color.white)); set => m_Owner.m_Settings.Set("col.color", value); }
        }

        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem m_Owner;
            internal ForceOverLifetimeModule(ParticleSystem owner) { m_Owner = owner; }
            public bool enabled { get => m_Owner.m_Settings.Get("fol.enabled", false); set => m_Owner.m_Settings.Set("fol.enabled", value); }
            public MinMaxCurve x { get => m_Owner.m_Settings.Get("fol.x", new MinMaxCurve(0f)); set => m_Owner.m_Settings.Set("fol.x", value); }
            public MinMaxCurve y { get => m_Owner.m_Settings.Get("fol.y", new MinMaxCurve(0f)); set => m_Owner.m_Settings.Set("fol.y", value); }
            public MinMaxCurve z { get => m_Owner.m_Settings.Get("fol.z", new MinMaxCurve(0f)); set => m_Owner.m_Settings.Set("fol.z", value); }
            public ParticleSystemSimulationSpace space { get => m_Owner.m_Settings.Get("fol.space", ParticleSystemSimulationSpace.Local); set => m_Owner.m_Settings.Set("fol.space", value); }
        }

        public struct NoiseModule
        {
            private readonly ParticleSystem m_Owner;
            internal NoiseModule(ParticleSystem owner) { m_Owner = owner; }
            public bool enabled { get => m_Owner.m_Settings.Get("noise.enabled", false); set => m_Owner.m_Settings.Set("noise.enabled", value); }
            public MinMaxCurve strength { get => m_Owner.m_Settings.Get("noise.strength", new MinMaxCurve(1f)); set => m_Owner.m_Settings.Set("noise.strength", value); }
            public float frequency { get => m_Owner.m_Settings.Get("noise.frequency", 0.5f); set => m_Owner.m_Settings.Set("noise.frequency", value); }
        }
    }
}
