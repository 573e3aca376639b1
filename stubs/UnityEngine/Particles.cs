// Stand-in for Unity's ParticleSystem, its modules, MinMaxCurve, MinMaxGradient and ParticleSystemRenderer:
// not Unity; only what the mod calls. The modules are views onto plain settings kept by the system, as in
// Unity (`var main = ps.main; main.loop = false;` changes the system). Play/Stop/Emit are recorded and the
// system counts its particles as frames tick (emission rate times dt, each living startLifetime); nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local = 0,
        World = 1,
        Custom = 2
    }

    public enum ParticleSystemScalingMode
    {
        Hierarchy = 0,
        Local = 1,
        Shape = 2
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Hemisphere = 2,
        Cone = 4,
        Box = 5,
        Mesh = 6,
        Circle = 10,
        Edge = 12,
        Rectangle = 18
    }

    public enum ParticleSystemMeshShapeType
    {
        Vertex = 0,
        Edge = 1,
        Triangle = 2
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public enum ParticleSystemGradientMode
    {
        Color = 0,
        Gradient = 1,
        TwoColors = 2,
        TwoGradients = 3,
        RandomColor = 4
    }

    public enum ParticleSystemCurveMode
    {
        Constant = 0,
        Curve = 1,
        TwoCurves = 2,
        TwoConstants = 3
    }

    public enum ParticleSystemRenderMode
    {
        Billboard = 0,
        Stretch = 1,
        HorizontalBillboard = 2,
        VerticalBillboard = 3,
        Mesh = 4,
        None = 5
    }

    public class ParticleSystem : Component
    {
        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin;
            public float constantMax;
            public float curveMultiplier;
            public AnimationCurve curveMin;
            public AnimationCurve curveMax;

            public MinMaxCurve(float constant)
            {
                mode = ParticleSystemCurveMode.Constant;
                constantMin = constantMax = constant;
                curveMultiplier = 1f;
                curveMin = curveMax = null;
            }

            public MinMaxCurve(float min, float max)
            {
                mode = ParticleSystemCurveMode.TwoConstants;
                constantMin = min;
                constantMax = max;
                curveMultiplier = 1f;
                curveMin = curveMax = null;
            }

            public MinMaxCurve(float multiplier, AnimationCurve curve)
            {
                mode = ParticleSystemCurveMode.Curve;
                constantMin = constantMax = 0f;
                curveMultiplier = multiplier;
                curveMin = null;
                curveMax = curve;
            }

            public float constant
            {
                get => constantMax;
                set { constantMax = value; constantMin = value; }
            }

            public AnimationCurve curve
            {
                get => curveMax;
                set => curveMax = value;
            }

            // the middle value for t (0..1 of the particle's or the system's time)
            public float Evaluate(float time) => Evaluate(time, 0.5f);

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.Constant: return constantMax;
                    case ParticleSystemCurveMode.TwoConstants: return Mathf.Lerp(constantMin, constantMax, lerpFactor);
                    case ParticleSystemCurveMode.Curve: return (curveMax?.Evaluate(time) ?? 0f) * curveMultiplier;
                    default:
                        return Mathf.Lerp(curveMin?.Evaluate(time) ?? 0f, curveMax?.Evaluate(time) ?? 0f, lerpFactor) * curveMultiplier;
                }
            }

            // Unity's multiplier: the constant (or curve scale) the curve is read with
            internal float Multiplier
            {
                get => mode == ParticleSystemCurveMode.Constant || mode == ParticleSystemCurveMode.TwoConstants ? constantMax : curveMultiplier;
                set
                {
                    if (mode == ParticleSystemCurveMode.Constant)
                        constantMin = constantMax = value;
                    else if (mode == ParticleSystemCurveMode.TwoConstants)
                    {
                        // both ends keep their ratio
                        float k = constantMax != 0f ? value / constantMax : 0f;
                        constantMin *= k;
                        constantMax = value;
                    }
                    else
                        curveMultiplier = value;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = colorMax = color;
                gradientMin = gradientMax = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradientMin = gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = colorMax = Color.white;
                gradientMin = null;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                colorMin = colorMax = Color.white;
                gradientMin = min;
                gradientMax = max;
            }

            public Color color
            {
                get => colorMax;
                set => colorMax = value;
            }

            public Gradient gradient
            {
                get => gradientMax;
                set => gradientMax = value;
            }

            public Color Evaluate(float time) => Evaluate(time, 0.5f);

            public Color Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.Color: return colorMax;
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, lerpFactor);
                    case ParticleSystemGradientMode.TwoGradients:
                        return Color.Lerp(gradientMin?.Evaluate(time) ?? Color.white, gradientMax?.Evaluate(time) ?? Color.white, lerpFactor);
                    default: return gradientMax?.Evaluate(time) ?? Color.white;
                }
            }

            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        // ---- the settings each module shows (deep-copied with the system by Instantiate) ----

        [Serializable]
        internal class MainData
        {
            public float duration = 5f;
            public bool loop = true;
            /// <summary>
            /// Step never reads prewarm or startDelay, so emission begins on the first frame after
            /// Play from zero particles; Unity holds emission back by startDelay and starts a
            /// prewarmed looping system as if one full cycle had already run.
            /// </summary>
            public bool prewarm;
            public MinMaxCurve startDelay = 0f;
            public MinMaxCurve startLifetime = 5f;
            public MinMaxCurve startSpeed = 5f;
            public MinMaxCurve startSize = 1f;
            public MinMaxCurve startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public MinMaxCurve gravityModifier = 0f;
            public ParticleSystemSimulationSpace simulationSpace = ParticleSystemSimulationSpace.Local;
            public float simulationSpeed = 1f;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool playOnAwake = true;
            public int maxParticles = 1000;
        }

        [Serializable]
        internal class EmissionData
        {
            public bool enabled = true;
            public MinMaxCurve rateOverTime = 10f;
            public MinMaxCurve rateOverDistance = 0f;
        }

        [Serializable]
        internal class ShapeData
        {
            public bool enabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public ParticleSystemMeshShapeType meshShapeType = ParticleSystemMeshShapeType.Vertex;
            public Mesh mesh;
            public float radius = 1f;
            public float angle = 25f;
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale = Vector3.one;
            public float normalOffset;
            public float randomDirectionAmount;
        }

        [Serializable]
        internal class VelocityData
        {
            public bool enabled;
            public MinMaxCurve x = 0f, y = 0f, z = 0f;
            public ParticleSystemSimulationSpace space = ParticleSystemSimulationSpace.Local;
        }

        [Serializable]
        internal class ColorOverLifetimeData
        {
            public bool enabled;
            public MinMaxGradient color = Color.white;
        }

        [Serializable]
        internal class SizeOverLifetimeData
        {
            public bool enabled;
            public MinMaxCurve size = 1f;
        }

        /// <summary>
        /// Only duration, loop, startLifetime, simulationSpeed, maxParticles and the emission
        /// settings change anything here, because each particle is just a remaining life with no
        /// position, speed, size or colour; the shape, velocity, colour and size settings are kept
        /// but never read, while Unity simulates and draws every particle from them.
        /// </summary>
        private MainData _main = new MainData();
        private EmissionData _emission = new EmissionData();
        private ShapeData _shape = new ShapeData();
        private VelocityData _velocity = new VelocityData();
        private ColorOverLifetimeData _colorOverLifetime = new ColorOverLifetimeData();
        private SizeOverLifetimeData _sizeOverLifetime = new SizeOverLifetimeData();

        public struct MainModule
        {
            private readonly MainData _d;
            internal MainModule(MainData d) { _d = d; }

            public float duration { get => _d.duration; set => _d.duration = value; }
            public bool loop { get => _d.loop; set => _d.loop = value; }
            public bool prewarm { get => _d.prewarm; set => _d.prewarm = value; }
            public MinMaxCurve startDelay { get => _d.startDelay; set => _d.startDelay = value; }
            public MinMaxCurve startLifetime { get => _d.startLifetime; set => _d.startLifetime = value; }
            public float startLifetimeMultiplier { get => _d.startLifetime.Multiplier; set => _d.startLifetime.Multiplier = value; }
            public MinMaxCurve startSpeed { get => _d.startSpeed; set => _d.startSpeed = value; }
            public float startSpeedMultiplier { get => _d.startSpeed.Multiplier; set => _d.startSpeed.Multiplier = value; }
            public MinMaxCurve startSize { get => _d.startSize; set => _d.startSize = value; }
            public float startSizeMultiplier { get => _d.startSize.Multiplier; set => _d.startSize.Multiplier = value; }
            public MinMaxCurve startRotation { get => _d.startRotation; set => _d.startRotation = value; }
            public MinMaxGradient startColor { get => _d.startColor; set => _d.startColor = value; }
            public MinMaxCurve gravityModifier { get => _d.gravityModifier; set => _d.gravityModifier = value; }
            public float gravityModifierMultiplier { get => _d.gravityModifier.Multiplier; set => _d.gravityModifier.Multiplier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _d.simulationSpace; set => _d.simulationSpace = value; }
            public float simulationSpeed { get => _d.simulationSpeed; set => _d.simulationSpeed = value; }
            public ParticleSystemScalingMode scalingMode { get => _d.scalingMode; set => _d.scalingMode = value; }
            /// <summary>
            /// Kept only: nothing in this class plays a system when it is created, while Unity
            /// starts a system with playOnAwake set as soon as it wakes.
            /// </summary>
            public bool playOnAwake { get => _d.playOnAwake; set => _d.playOnAwake = value; }
            public int maxParticles { get => _d.maxParticles; set => _d.maxParticles = value; }
        }

        public struct EmissionModule
        {
            private readonly EmissionData _d;
            internal EmissionModule(EmissionData d) { _d = d; }

            public bool enabled { get => _d.enabled; set => _d.enabled = value; }
            public MinMaxCurve rateOverTime { get => _d.rateOverTime; set => _d.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => _d.rateOverTime.Multiplier; set => _d.rateOverTime.Multiplier = value; }
            /// <summary>
            /// Kept only: moving the system never emits here, while Unity emits rateOverDistance
            /// particles for each unit the system travels.
            /// </summary>
            public MinMaxCurve rateOverDistance { get => _d.rateOverDistance; set => _d.rateOverDistance = value; }
            public float rateOverDistanceMultiplier { get => _d.rateOverDistance.Multiplier; set => _d.rateOverDistance.Multiplier = value; }
        }

        public struct ShapeModule
        {
            private readonly ShapeData _d;
            internal ShapeModule(ShapeData d) { _d = d; }

            public bool enabled { get => _d.enabled; set => _d.enabled = value; }
            public ParticleSystemShapeType shapeType { get => _d.shapeType; set => _d.shapeType = value; }
            public ParticleSystemMeshShapeType meshShapeType { get => _d.meshShapeType; set => _d.meshShapeType = value; }
            public Mesh mesh { get => _d.mesh; set => _d.mesh = value; }
            public float radius { get => _d.radius; set => _d.radius = value; }
            public float angle { get => _d.angle; set => _d.angle = value; }
            public Vector3 position { get => _d.position; set => _d.position = value; }
            public Vector3 rotation { get => _d.rotation; set => _d.rotation = value; }
            public Vector3 scale { get => _d.scale; set => _d.scale = value; }
            public float normalOffset { get => _d.normalOffset; set => _d.normalOffset = value; }
            public float randomDirectionAmount { get => _d.randomDirectionAmount; set => _d.randomDirectionAmount = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly VelocityData _d;
            internal VelocityOverLifetimeModule(VelocityData d) { _d = d; }

            public bool enabled { get => _d.enabled; set => _d.enabled = value; }
            public MinMaxCurve x { get => _d.x; set => _d.x = value; }
            public MinMaxCurve y { get => _d.y; set => _d.y = value; }
            public MinMaxCurve z { get => _d.z; set => _d.z = value; }
            public float xMultiplier { get => _d.x.Multiplier; set => _d.x.Multiplier = value; }
            public float yMultiplier { get => _d.y.Multiplier; set => _d.y.Multiplier = value; }
            public float zMultiplier { get => _d.z.Multiplier; set => _d.z.Multiplier = value; }
            public ParticleSystemSimulationSpace space { get => _d.space; set => _d.space = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ColorOverLifetimeData _d;
            internal ColorOverLifetimeModule(ColorOverLifetimeData d) { _d = d; }

            public bool enabled { get => _d.enabled; set => _d.enabled = value; }
            public MinMaxGradient color { get => _d.color; set => _d.color = value; }
        }

        public struct SizeOverLifetimeModule
        {
            private readonly SizeOverLifetimeData _d;
            internal SizeOverLifetimeModule(SizeOverLifetimeData d) { _d = d; }

            public bool enabled { get => _d.enabled; set => _d.enabled = value; }
            public MinMaxCurve size { get => _d.size; set => _d.size = value; }
            public float sizeMultiplier { get => _d.size.Multiplier; set => _d.size.Multiplier = value; }
        }

        public MainModule main => new MainModule(_main);
        public EmissionModule emission => new EmissionModule(_emission);
        public ShapeModule shape => new ShapeModule(_shape);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_velocity);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_colorOverLifetime);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(_sizeOverLifetime);

        // ---- playing ----

        // stand-in-only: one line per Play/Stop/Emit/Clear of any system (time, system name, what)
        public static readonly List<string> Calls = new List<string>();

        private static readonly List<ParticleSystem> Running = new List<ParticleSystem>();

        static ParticleSystem()
        {
            Frames.AnimationStep += StepAll;
        }

        private bool _playing;
        private bool _emitting;
        private float _playTime;
        private float _owed;
        // each live particle's remaining life
        private List<float> _particles = new List<float>();

        // stand-in-only: every particle emitted since it was made
        public int EmittedTotal { get; private set; }

        public bool isPlaying => _playing;
        public bool isEmitting => _playing && _emitting;
        public bool isStopped => !_playing && _particles.Count == 0;
        /// <summary>
        /// Always false here, as this stub has no Pause; in Unity it is true after Pause until the
        /// system plays again.
        /// </summary>
        public bool isPaused => false;
        public int particleCount => _particles.Count;
        public float time => _playTime;

        private void Record(string what) => Calls.Add($"{Time.time:F3} {name}: {what}");

        private IEnumerable<ParticleSystem> WithChildren(bool withChildren)
        {
            if (!withChildren || gameObject == null)
                return new[] { this };
            return gameObject.GetComponentsInChildren<ParticleSystem>(true);
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in WithChildren(withChildren))
                ps.PlayOne();
        }

        private void PlayOne()
        {
            if (!_playing)
                _playTime = 0f;
            _playing = true;
            _emitting = true;
            if (!Running.Contains(this))
                Running.Add(this);
            Record("Play");
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in WithChildren(withChildren))
            {
                ps._emitting = false;
                ps._owed = 0f;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps._particles.Clear();
                    ps._playing = false;
                }
                ps.Record("Stop " + stopBehavior);
            }
        }

        public void Clear() => Clear(true);

        public void Clear(bool withChildren)
        {
            foreach (ParticleSystem ps in WithChildren(withChildren))
            {
                ps._particles.Clear();
                ps.Record("Clear");
            }
        }

        public void Emit(int count)
        {
            Record("Emit " + count);
            Spawn(count);
            if (!Running.Contains(this))
                Running.Add(this);
        }

        private void Spawn(int count)
        {
            // Every particle gets the same life, the curve's middle value at time 0 (a lifetime of
            // 2 to 4 gives 3 for each particle); Unity picks each particle's lifetime at random
            // between the two ends and reads a curve at the system's current time.
            float life = Math.Max(0.001f, _main.startLifetime.Evaluate(0f));
            for (int i = 0; i < count && _particles.Count < _main.maxParticles; i++)
            {
                _particles.Add(life);
                EmittedTotal++;
            }
        }

        // one frame: particles age, and a playing, emitting system emits rate * dt (fractions carried over)
        private void Step(float dt)
        {
            if (gameObject == null || !gameObject.activeInHierarchy)
                return;
            dt *= _main.simulationSpeed;
            for (int i = _particles.Count - 1; i >= 0; i--)
            {
                _particles[i] -= dt;
                if (_particles[i] <= 0f)
                    _particles.RemoveAt(i);
            }
            if (!_playing)
                return;
            _playTime += dt;
            if (_emitting && _emission.enabled)
            {
                float t = _main.duration > 0f ? (_playTime % _main.duration) / _main.duration : 0f;
                _owed += Math.Max(0f, _emission.rateOverTime.Evaluate(t)) * dt;
                int whole = (int)_owed;
                _owed -= whole;
                Spawn(whole);
            }
            if (!_main.loop && _playTime >= _main.duration)
                _emitting = false;
            if (!_emitting && _particles.Count == 0)
                _playing = false;
        }

        private static void StepAll(float dt)
        {
            foreach (ParticleSystem ps in Running.ToArray())
            {
                if (ps == null)
                {
                    Running.Remove(ps);
                    continue;
                }
                ps.Step(dt);
                if (!ps._playing && ps._particles.Count == 0)
                    Running.Remove(ps);
            }
        }

    }

    public class ParticleSystemRenderer : Renderer
    {
        public Material trailMaterial { get; set; }
        public ParticleSystemRenderMode renderMode { get; set; } = ParticleSystemRenderMode.Billboard;
        public Mesh mesh { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }
}
