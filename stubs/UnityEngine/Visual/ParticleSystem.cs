// Part of the plain Unity stand-in, written from the game's calls: no particle is simulated or drawn.
// A system holds its settings and whether it plays; its module structs write through to the system,
// as the engine's do.
namespace UnityEngine
{
    public enum ParticleSystemRenderMode { Billboard = 0 }
    public enum ParticleSystemScalingMode { Hierarchy = 0 }
    public enum ParticleSystemShapeType { Sphere = 0, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemSimulationSpace { Local = 0, World = 1 }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear = 0, StopEmitting = 1 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        private bool _playing;

        private float _duration = 5f;
        private bool _loop = true, _playOnAwake = true;
        private int _maxParticles = 1000;
        private MinMaxCurve _startLifetime = 5f, _startSpeed = 5f, _startSize = 1f, _startRotation, _gravityModifier;
        private MinMaxGradient _startColor = Color.white;
        private ParticleSystemSimulationSpace _simulationSpace;
        private ParticleSystemScalingMode _scalingMode;

        private MinMaxCurve _rateOverTime = 10f;

        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        private float _angle = 25f, _radius = 1f;
        private Vector3 _shapeScale = Vector3.one;

        private bool _colorEnabled;
        private MinMaxGradient _color = Color.white;

        private bool _velocityEnabled;
        private MinMaxCurve _vx, _vy, _vz;
        private ParticleSystemSimulationSpace _velocitySpace;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);

        public bool isPlaying => _playing;

        public void Play() => Play(true);
        public void Play(bool withChildren) => SetPlaying(withChildren, true);
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        /// <summary>
        /// stopBehavior is ignored, so StopEmittingAndClear acts as StopEmitting; in Unity it also
        /// removes the live particles.
        /// </summary>
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => SetPlaying(withChildren, false);
        public void Clear(bool withChildren) { }
        /// <summary>
        /// Emit creates no particles here, where Unity spawns count particles immediately.
        /// </summary>
        public void Emit(int count) { }

        private void SetPlaying(bool withChildren, bool playing)
        {
            if (!withChildren) { _playing = playing; return; }
            foreach (var ps in GetComponentsInChildren<ParticleSystem>(true)) ps._playing = playing;
        }

        public struct MinMaxCurve
        {
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; }

            public float constantMin { readonly get; set; }
            public float constantMax { readonly get; set; }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(0f, constant);
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Gradient gradient) { this.gradient = gradient; color = default; }

            public Color color { readonly get; set; }
            public Gradient gradient { readonly get; set; }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient { color = color };
        }

        public struct MainModule
        {
            private readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }

            /// <summary>
            /// duration is read-only here; Unity's main module also lets it be set while the system
            /// is stopped.
            /// </summary>
            public readonly float duration => s._duration;
            public bool loop { readonly get => s._loop; set => s._loop = value; }
            public bool playOnAwake { readonly get => s._playOnAwake; set => s._playOnAwake = value; }
            public int maxParticles { readonly get => s._maxParticles; set => s._maxParticles = value; }
            public MinMaxCurve startLifetime { readonly get => s._startLifetime; set => s._startLifetime = value; }
            public MinMaxCurve startSpeed { readonly get => s._startSpeed; set => s._startSpeed = value; }
            public MinMaxCurve startSize { readonly get => s._startSize; set => s._startSize = value; }
            public MinMaxCurve startRotation { readonly get => s._startRotation; set => s._startRotation = value; }
            public MinMaxCurve gravityModifier { readonly get => s._gravityModifier; set => s._gravityModifier = value; }
            public MinMaxGradient startColor { readonly get => s._startColor; set => s._startColor = value; }
            public ParticleSystemSimulationSpace simulationSpace { readonly get => s._simulationSpace; set => s._simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { readonly get => s._scalingMode; set => s._scalingMode = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }

            public MinMaxCurve rateOverTime { readonly get => s._rateOverTime; set => s._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }

            public ParticleSystemShapeType shapeType { readonly get => s._shapeType; set => s._shapeType = value; }
            public float angle { readonly get => s._angle; set => s._angle = value; }
            public float radius { readonly get => s._radius; set => s._radius = value; }
            public Vector3 scale { readonly get => s._shapeScale; set => s._shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal ColorOverLifetimeModule(ParticleSystem s) { this.s = s; }

            public bool enabled { readonly get => s._colorEnabled; set => s._colorEnabled = value; }
            public MinMaxGradient color { readonly get => s._color; set => s._color = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem s;
            internal VelocityOverLifetimeModule(ParticleSystem s) { this.s = s; }

            public bool enabled { readonly get => s._velocityEnabled; set => s._velocityEnabled = value; }
            public MinMaxCurve x { readonly get => s._vx; set => s._vx = value; }
            public MinMaxCurve y { readonly get => s._vy; set => s._vy = value; }
            public MinMaxCurve z { readonly get => s._vz; set => s._vz = value; }
            public ParticleSystemSimulationSpace space { readonly get => s._velocitySpace; set => s._velocitySpace = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float sortingFudge { get; set; }
    }
}
