// Part of the headless stand-in for Unity's engine (not Unity): particle systems (state only, particles are counted, not simulated).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemCullingMode { Automatic, PauseAndCatchup, Pause, AlwaysSimulate }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10 }
    public enum ParticleSystemCollisionType { Planes, World }
    public enum ParticleSystemCollisionMode { Collision3D, Collision2D }
    public enum ParticleSystemCollisionQuality { High, Medium, Low }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = .5f;
        public Material trailMaterial { get; set; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode; public float constantMin, constantMax, curveMultiplier; public AnimationCurve curve;
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; }
            public float constant { get => constantMax; set => constantMin = constantMax = value; }
            public static implicit operator MinMaxCurve(float v) => new MinMaxCurve(v);
        }
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode; public Color colorMin, colorMax; public Gradient gradient;
            public MinMaxGradient(Color c) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = c; }
            public MinMaxGradient(Gradient g) : this() { mode = ParticleSystemGradientMode.Gradient; gradient = g; }
            public Color color { get => colorMax; set => colorMin = colorMax = value; }
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient(c);
            public static implicit operator MinMaxGradient(Gradient g) => new MinMaxGradient(g);
        }
        public struct EmitParams
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color startColor { get; set; }
        }

        // Module state lives in plain fields here; the module structs are views onto it.
        internal bool loop = true, playOnAwake = true; internal float duration = 5f; internal int maxParticles = 1000;
        internal ParticleSystemSimulationSpace simulationSpace; internal ParticleSystemCullingMode cullingMode;
        internal MinMaxCurve gravityModifier = 0f, startLifetime = 5f, startSpeed = 5f, startSize = 1f;
        internal MinMaxGradient startColor = Color.white;
        internal bool emissionEnabled = true; internal MinMaxCurve rateOverTime = 10f;
        internal bool shapeEnabled = true; internal ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone; internal Vector3 shapeScale = Vector3.one;
        internal bool colorEnabled; internal MinMaxGradient colorGradient = Color.white;
        internal bool sizeEnabled; internal MinMaxCurve sizeCurve = 1f;
        internal bool collisionEnabled; internal ParticleSystemCollisionType collisionType; internal ParticleSystemCollisionMode collisionMode;
        internal ParticleSystemCollisionQuality collisionQuality; internal bool enableDynamicColliders = true; internal int maxCollisionShapes = 256;
        internal MinMaxCurve bounce = 1f, dampen = 0f, lifetimeLoss = 0f;
        internal bool trailsEnabled, dieWithParticles = true; internal float trailRatio = 1f, minVertexDistance = .2f;
        internal MinMaxCurve trailLifetime = 1f, widthOverTrail = 1f;
        internal bool noiseEnabled; internal MinMaxCurve noiseStrength = 1f, scrollSpeed = 0f; internal float noiseFrequency = .5f;
        bool playing; int count;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public TrailModule trails => new TrailModule(this);
        public NoiseModule noise => new NoiseModule(this);

        public bool isPlaying => playing;
        public int particleCount => count;

        protected internal override void OnAddedByEngine()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
            // OnAddedByEngine only sets the flag. Duration and loop are stored but never read, so
            // isPlaying stays true until Stop. In Unity, a system that does not loop stops playing
            // once its duration has run out.
            if (playOnAwake) playing = true;
        }
        IEnumerable<ParticleSystem> Systems(bool withChildren) => withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        /// <summary>
        /// Play only sets the flag. Nothing is emitted over time, so particleCount does not change
        /// while the system plays, unlike Unity, where rateOverTime spawns particles every frame.
        /// </summary>
        public void Play(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.playing = true; }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // With StopEmitting the count stays where it was, because particles here never age. In
            // Unity the live particles go on and die at the end of their lifetime.
            foreach (var s in Systems(withChildren)) { s.playing = false; if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) s.count = 0; }
        }
        public void Clear(bool withChildren = true) { foreach (var s in Systems(withChildren)) s.count = 0; }
        /// <summary>
        /// Emit only adds to a counter capped at maxParticles, and negative counts add nothing. For
        /// example, with 990 particles Emit(50) gives 1000. In Unity each emitted particle is
        /// simulated and dies when its lifetime ends, so the count falls again; here only Stop with
        /// StopEmittingAndClear, or Clear, lowers it.
        /// </summary>
        public void Emit(int n) => count = Math.Min(maxParticles, count + Math.Max(0, n));
        /// <summary>
        /// emitParams is ignored and only the count grows. Unity applies the given position,
        /// velocity, lifetime, size and colour to the emitted particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int n) => Emit(n);

        public struct MainModule
        {
            readonly ParticleSystem s; internal MainModule(ParticleSystem s) => this.s = s;
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public float duration { get => s.duration; set => s.duration = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s; internal EmissionModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.emissionEnabled; set => s.emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s; internal ShapeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.shapeEnabled; set => s.shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public Vector3 scale { get => s.shapeScale; set => s.shapeScale = value; }
        }
        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem s; internal ColorOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.colorEnabled; set => s.colorEnabled = value; }
            public MinMaxGradient color { get => s.colorGradient; set => s.colorGradient = value; }
        }
        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem s; internal SizeOverLifetimeModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.sizeEnabled; set => s.sizeEnabled = value; }
            public MinMaxCurve size { get => s.sizeCurve; set => s.sizeCurve = value; }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem s; internal CollisionModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.collisionEnabled; set => s.collisionEnabled = value; }
            public ParticleSystemCollisionType type { get => s.collisionType; set => s.collisionType = value; }
            public ParticleSystemCollisionMode mode { get => s.collisionMode; set => s.collisionMode = value; }
            public ParticleSystemCollisionQuality quality { get => s.collisionQuality; set => s.collisionQuality = value; }
            public bool enableDynamicColliders { get => s.enableDynamicColliders; set => s.enableDynamicColliders = value; }
            public int maxCollisionShapes { get => s.maxCollisionShapes; set => s.maxCollisionShapes = value; }
            public MinMaxCurve bounce { get => s.bounce; set => s.bounce = value; }
            public MinMaxCurve dampen { get => s.dampen; set => s.dampen = value; }
            public MinMaxCurve lifetimeLoss { get => s.lifetimeLoss; set => s.lifetimeLoss = value; }
        }
        public struct TrailModule
        {
            readonly ParticleSystem s; internal TrailModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.trailsEnabled; set => s.trailsEnabled = value; }
            public float ratio { get => s.trailRatio; set => s.trailRatio = value; }
            public MinMaxCurve lifetime { get => s.trailLifetime; set => s.trailLifetime = value; }
            public float minVertexDistance { get => s.minVertexDistance; set => s.minVertexDistance = value; }
            public bool dieWithParticles { get => s.dieWithParticles; set => s.dieWithParticles = value; }
            public MinMaxCurve widthOverTrail { get => s.widthOverTrail; set => s.widthOverTrail = value; }
        }
        public struct NoiseModule
        {
            readonly ParticleSystem s; internal NoiseModule(ParticleSystem s) => this.s = s;
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public MinMaxCurve scrollSpeed { get => s.scrollSpeed; set => s.scrollSpeed = value; }
        }
    }
}
