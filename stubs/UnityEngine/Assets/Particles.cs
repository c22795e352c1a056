// Stand-in for Unity's ParticleSystem and ParticleSystemRenderer: modules keep their settings, the system
// keeps its play state and a count of live particles (each emitted particle lives its start lifetime);
// no particle is simulated or drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1, Custom = 2 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 8, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemRenderMode { Billboard = 0, Stretch = 1, HorizontalBillboard = 2, VerticalBillboard = 3, Mesh = 4, None = 5 }
    public enum ParticleSystemRenderSpace { View = 0, World = 1, Local = 2, Facing = 3, Velocity = 4 }
    public enum ParticleSystemSortMode { None = 0, Distance = 1, OldestInFront = 2, YoungestInFront = 3 }
    public enum ParticleSystemCullingMode { Automatic = 0, PauseAndCatchup = 1, Pause = 2, AlwaysSimulate = 3 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1, Shape = 2 }
    public enum ParticleSystemStopAction { None = 0, Disable = 1, Destroy = 2, Callback = 3 }
    public enum ParticleSystemCollisionType { Planes = 0, World = 1 }
    public enum ParticleSystemCollisionMode { Collision3D = 0, Collision2D = 1 }
    public enum ParticleSystemCollisionQuality { High = 0, Medium = 1, Low = 2 }
    public enum ParticleSystemCurveMode { Constant = 0, Curve = 1, TwoCurves = 2, TwoConstants = 3 }
    public enum ParticleSystemGradientMode { Color = 0, Gradient = 1, TwoColors = 2, TwoGradients = 3, RandomColor = 4 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public ParticleSystemRenderSpace alignment { get; set; } = ParticleSystemRenderSpace.View;
        public ParticleSystemSortMode sortMode { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float cameraVelocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float normalDirection { get; set; } = 1f;
        public float sortingFudge { get; set; }
        public Vector3 pivot { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        protected override bool HasGeometry => false;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; curveMin = curveMax = null; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; curveMin = curveMax = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; curveMin = null; constantMin = constantMax = 0f; }
            public MinMaxCurve(float multiplier, AnimationCurve min, AnimationCurve max) { mode = ParticleSystemCurveMode.TwoCurves; curveMultiplier = multiplier; curveMin = min; curveMax = max; constantMin = constantMax = 0f; }
            public float constant { get => constantMax; set => constantMax = value; }
            public AnimationCurve curve { get => curveMax; set => curveMax = value; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => Evaluate(time, 1f);
            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return constantMin + (constantMax - constantMin) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default:
                        float a = curveMin?.Evaluate(time) ?? 0f, b = curveMax?.Evaluate(time) ?? 0f;
                        return (a + (b - a) * lerpFactor) * curveMultiplier;
                }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;
            public MinMaxGradient(Color color) { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; gradientMin = gradientMax = null; }
            public MinMaxGradient(Color min, Color max) { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; gradientMin = gradientMax = null; }
            public MinMaxGradient(Gradient gradient) { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; gradientMin = null; colorMin = colorMax = Color.white; }
            public MinMaxGradient(Gradient min, Gradient max) { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; colorMin = colorMax = Color.white; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float time) => Evaluate(time, 1f);
            public Color Evaluate(float time, float lerpFactor)
            {
                static Color L(Color a, Color b, float f) => new Color(a.r + (b.r - a.r) * f, a.g + (b.g - a.g) * f, a.b + (b.b - a.b) * f, a.a + (b.a - a.a) * f);
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return L(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients: return L(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                    default: return gradientMax?.Evaluate(time) ?? Color.white;
                }
            }
        }

        public struct EmitParams
        {
            internal bool _pos, _vel, _size, _size3, _life, _color, _rot, _rot3, _ang;
            Vector3 _position, _velocity, _startSize3D, _rotation3D; float _startSize, _startLifetime, _rotation, _angularVelocity; Color32 _startColor;
            public Vector3 position { get => _position; set { _position = value; _pos = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; _vel = true; } }
            public float startSize { get => _startSize; set { _startSize = value; _size = true; } }
            public Vector3 startSize3D { get => _startSize3D; set { _startSize3D = value; _size3 = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; _life = true; } }
            public Color32 startColor { get => _startColor; set { _startColor = value; _color = true; } }
            public float rotation { get => _rotation; set { _rotation = value; _rot = true; } }
            public Vector3 rotation3D { get => _rotation3D; set { _rotation3D = value; _rot3 = true; } }
            public float angularVelocity { get => _angularVelocity; set { _angularVelocity = value; _ang = true; } }
            public bool applyShapeToPosition { get; set; }
            public uint randomSeed { get; set; }
            public void ResetPosition() => _pos = false;
            public void ResetVelocity() => _vel = false;
            public void ResetStartLifetime() => _life = false;
            public void ResetStartColor() => _color = false;
        }

        public sealed class MainModule
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool prewarm { get; set; }
            public MinMaxCurve startDelay { get; set; } = 0f;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public bool startSize3D { get; set; }
            public MinMaxCurve startSizeX { get; set; } = 1f;
            public MinMaxCurve startSizeY { get; set; } = 1f;
            public MinMaxCurve startSizeZ { get; set; } = 1f;
            public MinMaxCurve startRotation { get; set; } = 0f;
            public bool startRotation3D { get; set; }
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; } = 0f;
            public float gravityModifierMultiplier { get; set; } = 1f;
            public ParticleSystemSimulationSpace simulationSpace { get; set; } = ParticleSystemSimulationSpace.Local;
            public Transform customSimulationSpace { get; set; }
            public float simulationSpeed { get; set; } = 1f;
            public bool useUnscaledTime { get; set; }
            public ParticleSystemScalingMode scalingMode { get; set; } = ParticleSystemScalingMode.Local;
            public bool playOnAwake { get; set; } = true;
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemCullingMode cullingMode { get; set; } = ParticleSystemCullingMode.Automatic;
            public ParticleSystemStopAction stopAction { get; set; }
            public float startLifetimeMultiplier { get => startLifetime.constantMax; set => startLifetime = value; }
            public float startSpeedMultiplier { get => startSpeed.constantMax; set => startSpeed = value; }
            public float startSizeMultiplier { get => startSize.constantMax; set => startSize = value; }
        }
        public sealed class EmissionModule
        {
            public bool enabled { get; set; } = true;
            public MinMaxCurve rateOverTime { get; set; } = 10f;
            public MinMaxCurve rateOverDistance { get; set; } = 0f;
            public float rateOverTimeMultiplier { get => rateOverTime.constantMax; set => rateOverTime = value; }
            public float rateOverDistanceMultiplier { get => rateOverDistance.constantMax; set => rateOverDistance = value; }
        }
        public sealed class ShapeModule
        {
            public bool enabled { get; set; } = true;
            public ParticleSystemShapeType shapeType { get; set; } = ParticleSystemShapeType.Cone;
            public float radius { get; set; } = 1f;
            public float radiusThickness { get; set; } = 1f;
            public float angle { get; set; } = 25f;
            public float arc { get; set; } = 360f;
            public float length { get; set; } = 5f;
            public Vector3 position { get; set; }
            public Vector3 rotation { get; set; }
            public Vector3 scale { get; set; } = Vector3.one;
            public float randomDirectionAmount { get; set; }
            public float sphericalDirectionAmount { get; set; }
            public bool alignToDirection { get; set; }
            public Mesh mesh { get; set; }
        }
        public sealed class ColorOverLifetimeModule { public bool enabled { get; set; } public MinMaxGradient color { get; set; } = Color.white; }
        public sealed class SizeOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve size { get; set; } = 1f;
            public MinMaxCurve x { get => size; set => size = value; }
            public MinMaxCurve y { get; set; } = 1f;
            public MinMaxCurve z { get; set; } = 1f;
            public float sizeMultiplier { get => size.curveMultiplier; set { var s = size; s.curveMultiplier = value; size = s; } }
        }
        public sealed class RotationOverLifetimeModule
        {
            public bool enabled { get; set; }
            public bool separateAxes { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0.7853982f;
        }
        public sealed class VelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
            public MinMaxCurve speedModifier { get; set; } = 1f;
        }
        public sealed class LimitVelocityOverLifetimeModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve limit { get; set; } = 1f;
            public float dampen { get; set; }
            public MinMaxCurve drag { get; set; } = 0f;
            public bool separateAxes { get; set; }
        }
        public sealed class ForceOverLifetimeModule
        {
            public bool enabled { get; set; }
            public ParticleSystemSimulationSpace space { get; set; }
            public MinMaxCurve x { get; set; } = 0f;
            public MinMaxCurve y { get; set; } = 0f;
            public MinMaxCurve z { get; set; } = 0f;
        }
        public sealed class NoiseModule
        {
            public bool enabled { get; set; }
            public MinMaxCurve strength { get; set; } = 1f;
            public float frequency { get; set; } = 0.5f;
            public MinMaxCurve scrollSpeed { get; set; } = 0f;
            public bool damping { get; set; } = true;
            public int octaveCount { get; set; } = 1;
            public ParticleSystemNoiseQuality quality { get; set; } = ParticleSystemNoiseQuality.High;
        }
        public sealed class CollisionModule
        {
            public bool enabled { get; set; }
            public ParticleSystemCollisionType type { get; set; } = ParticleSystemCollisionType.Planes;
            public ParticleSystemCollisionMode mode { get; set; }
            public ParticleSystemCollisionQuality quality { get; set; }
            public MinMaxCurve dampen { get; set; } = 0f;
            public MinMaxCurve bounce { get; set; } = 1f;
            public MinMaxCurve lifetimeLoss { get; set; } = 0f;
            public float minKillSpeed { get; set; }
            public float maxKillSpeed { get; set; } = 10000f;
            public float radiusScale { get; set; } = 1f;
            public bool enableDynamicColliders { get; set; } = true;
            public bool sendCollisionMessages { get; set; }
            // Unity le type LayerMask; un int (masque de couches) reçoit LayerMask.GetMask sans dépendre de la physique.
            public int collidesWith { get; set; } = -1;
        }
        public sealed class TrailModule { public bool enabled { get; set; } public float ratio { get; set; } = 1f; public MinMaxCurve lifetime { get; set; } = 1f; }

        public MainModule main { get; } = new MainModule();
        public EmissionModule emission { get; } = new EmissionModule();
        public ShapeModule shape { get; } = new ShapeModule();
        public ColorOverLifetimeModule colorOverLifetime { get; } = new ColorOverLifetimeModule();
        public SizeOverLifetimeModule sizeOverLifetime { get; } = new SizeOverLifetimeModule();
        public RotationOverLifetimeModule rotationOverLifetime { get; } = new RotationOverLifetimeModule();
        public VelocityOverLifetimeModule velocityOverLifetime { get; } = new VelocityOverLifetimeModule();
        public LimitVelocityOverLifetimeModule limitVelocityOverLifetime { get; } = new LimitVelocityOverLifetimeModule();
        public ForceOverLifetimeModule forceOverLifetime { get; } = new ForceOverLifetimeModule();
        public NoiseModule noise { get; } = new NoiseModule();
        public CollisionModule collision { get; } = new CollisionModule();
        public TrailModule trails { get; } = new TrailModule();

        // Fin de vie de chaque particule vivante (en Time.time).
        readonly List<float> _deaths = new List<float>();
        readonly System.Random _rng = new System.Random();
        bool _playing = true, _paused, _emitting = true;
        float _playStart;

        public uint randomSeed { get; set; }
        public bool useAutoRandomSeed { get; set; } = true;
        public float time { get => _playing ? (Time.time - _playStart) % Math.Max(1e-6f, main.duration) : 0f; set => _playStart = Time.time - value; }

        public int particleCount { get { float now = Time.time; _deaths.RemoveAll(d => d <= now); return _deaths.Count; } }
        public bool isPlaying
        {
            get
            {
                if (!_playing || _paused) return false;
                if (!main.loop && Time.time - _playStart > main.duration && particleCount == 0) _playing = false;
                return _playing;
            }
        }
        public bool isEmitting => isPlaying && _emitting && (main.loop || Time.time - _playStart <= main.duration);
        public bool isStopped => !_playing && !_paused && particleCount == 0;
        public bool isPaused => _paused;
        public bool IsAlive() => IsAlive(true);
        public bool IsAlive(bool withChildren) => isPlaying || particleCount > 0;

        IEnumerable<ParticleSystem> Targets(bool withChildren)
        {
            if (!withChildren) { yield return this; yield break; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) yield return ps;
        }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            foreach (var ps in Targets(withChildren))
            {
                if (!ps._playing) ps._playStart = Time.time;
                ps._playing = true; ps._paused = false; ps._emitting = true;
            }
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (var ps in Targets(withChildren))
            {
                ps._playing = false; ps._paused = false; ps._emitting = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) ps._deaths.Clear();
            }
        }
        public void Pause() => Pause(true);
        public void Pause(bool withChildren) { foreach (var ps in Targets(withChildren)) ps._paused = true; }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { foreach (var ps in Targets(withChildren)) ps._deaths.Clear(); }
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { }

        public void Emit(int count)
        {
            for (int i = 0; i < count; i++) AddParticle(main.startLifetime.Evaluate(0f, (float)_rng.NextDouble()));
        }
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count; i++)
                AddParticle(emitParams._life ? emitParams.startLifetime : main.startLifetime.Evaluate(0f, (float)_rng.NextDouble()));
        }
        void AddParticle(float lifetime)
        {
            if (particleCount >= main.maxParticles || lifetime <= 0f) return;
            _deaths.Add(Time.time + lifetime);
        }
    }

    public enum ParticleSystemNoiseQuality { Low = 0, Medium = 1, High = 2 }
}
