// Stand-in for the game engine: particle systems as settings (no particles), their modules, curves and gradients.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the engine's particle types without simulating any particles: a ParticleSystem
    /// keeps all its values in one Settings object that each module struct reads and writes
    /// through, and tracks only playing and emitting flags and a start time, from which isPlaying
    /// and isEmitting are worked out against Time.time.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    [Serializable]
    public partial struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    // Evaluated piecewise linearly between keys.
    [Serializable]
    public partial class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys ?? new Keyframe[0]; }
        /// <summary>
        /// Interpolates in straight lines between keys. Unity instead follows each keyframe's
        /// tangents, so curved results in Unity differ from the values this stub returns.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            for (int i = 0; i < keys.Length; i++)
            {
                if (t > keys[i].time) continue;
                return i == 0 ? keys[0].value : Mathf.Lerp(keys[i - 1].value, keys[i].value, (t - keys[i - 1].time) / Mathf.Max(1e-9f, keys[i].time - keys[i - 1].time));
            }
            return keys[keys.Length - 1].value;
        }
    }

    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        public GradientColorKey[] colorKeys = { new GradientColorKey(Color.white, 0f) };
        public GradientAlphaKey[] alphaKeys = { new GradientAlphaKey(1f, 0f) };

        // Each channel blended between the keys on either side of t.
        public Color Evaluate(float t)
        {
            var c = new Color(1f, 1f, 1f, 1f);
            for (int i = 0; i < colorKeys.Length; i++)
            {
                c = colorKeys[i].color;
                if (t > colorKeys[i].time) continue;
                if (i > 0) c = Color.Lerp(colorKeys[i - 1].color, c, Share(t, colorKeys[i - 1].time, colorKeys[i].time));
                break;
            }
            float a = 1f;
            for (int i = 0; i < alphaKeys.Length; i++)
            {
                a = alphaKeys[i].alpha;
                if (t > alphaKeys[i].time) continue;
                if (i > 0) a = Mathf.Lerp(alphaKeys[i - 1].alpha, a, Share(t, alphaKeys[i - 1].time, alphaKeys[i].time));
                break;
            }
            c.a = a;
            return c;
        }
        private static float Share(float t, float a, float b) => (t - a) / Mathf.Max(1e-9f, b - a);
    }

    public partial class ParticleSystem : Component
    {
        [Serializable]
        public partial struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constantMin, constantMax, curveMultiplier;
            public AnimationCurve curveMin, curveMax;

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }
            public float constant { get { return constantMax; } set { constantMax = value; } }
            public AnimationCurve curve { get { return curveMax; } set { curveMax = value; } }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        [Serializable]
        public partial struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin, colorMax;
            public Gradient gradientMin, gradientMax;

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }
            public Color color { get { return colorMax; } set { colorMax = value; } }
            public Gradient gradient { get { return gradientMax; } set { gradientMax = value; } }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // The settings the modules read and write; a module is only a view of them.
        [Serializable]
        internal class Settings
        {
            public float duration = 5f;
            public bool loop = true, playOnAwake = true, startSize3D, startRotation3D;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f;
            public MinMaxGradient startColor = Color.white;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public int maxParticles = 1000;
            public bool emission = true, sheet, rotLife, rotSpeed, sizeLife;
            public MinMaxCurve rateOverTime = 10f;
        }

        private Settings m_s = new Settings();
        [NonSerialized] private bool m_playing, m_emitting;
        [NonSerialized] private float m_started;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public TextureSheetAnimationModule textureSheetAnimation => new TextureSheetAnimationModule(this);
        public RotationOverLifetimeModule rotationOverLifetime => new RotationOverLifetimeModule(this);
        public RotationBySpeedModule rotationBySpeed => new RotationBySpeedModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);

        // A system that does not loop stops emitting once its duration has run.
        public bool isEmitting => m_playing && m_emitting && (m_s.loop || Time.time - m_started < m_s.duration);
        public bool isPlaying => m_playing && (m_s.loop || Time.time - m_started < m_s.duration + m_s.startLifetime.constantMax);

        public void Play() { Play(true); }
        public void Play(bool withChildren)
        {
            foreach (ParticleSystem ps in Systems(withChildren))
            {
                if (!ps.gameObject.activeInHierarchy) continue;
                if (!ps.isPlaying) ps.m_started = Time.time;
                ps.m_playing = ps.m_emitting = true;
            }
        }
        public void Stop() { Stop(true, ParticleSystemStopBehavior.StopEmitting); }
        public void Stop(bool withChildren) { Stop(withChildren, ParticleSystemStopBehavior.StopEmitting); }
        // With nothing simulated there are no live particles to wait for: the system stops at once.
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            foreach (ParticleSystem ps in Systems(withChildren)) ps.m_playing = ps.m_emitting = false;
        }
        /// <summary>
        /// Does nothing here, since this stub holds no particles. Unity removes the system's live
        /// particles.
        /// </summary>
        public void Clear() { }
        public void Clear(bool withChildren) { }
        private ParticleSystem[] Systems(bool withChildren) { return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }; }

        internal override void Wake() { if (m_s.playOnAwake) Play(false); }
        internal override void Sleep() { m_playing = m_emitting = false; }

        public partial struct MainModule
        {
            private readonly ParticleSystem p;
            internal MainModule(ParticleSystem p) { this.p = p; }
            private Settings s => p.m_s;
            public float duration { get { return s.duration; } set { s.duration = value; } }
            public bool loop { get { return s.loop; } set { s.loop = value; } }
            public bool playOnAwake { get { return s.playOnAwake; } set { s.playOnAwake = value; } }
            public MinMaxCurve startLifetime { get { return s.startLifetime; } set { s.startLifetime = value; } }
            public MinMaxCurve startSpeed { get { return s.startSpeed; } set { s.startSpeed = value; } }
            public bool startSize3D { get { return s.startSize3D; } set { s.startSize3D = value; } }
            public MinMaxCurve startSize { get { return s.startSize; } set { s.startSize = value; } }
            // The constant of constant sizes, else the curves' multiplier.
            public float startSizeMultiplier
            {
                get { return s.startSize.mode == ParticleSystemCurveMode.Constant || s.startSize.mode == ParticleSystemCurveMode.TwoConstants ? s.startSize.constantMax : s.startSize.curveMultiplier; }
                set { if (s.startSize.mode == ParticleSystemCurveMode.Constant) s.startSize.constantMax = s.startSize.constantMin = value; else s.startSize.curveMultiplier = value; }
            }
            public bool startRotation3D { get { return s.startRotation3D; } set { s.startRotation3D = value; } }
            public MinMaxCurve startRotation { get { return s.startRotation; } set { s.startRotation = value; } }
            public MinMaxGradient startColor { get { return s.startColor; } set { s.startColor = value; } }
            public ParticleSystemScalingMode scalingMode { get { return s.scalingMode; } set { s.scalingMode = value; } }
            public int maxParticles { get { return s.maxParticles; } set { s.maxParticles = value; } }
        }

        public partial struct EmissionModule
        {
            private readonly ParticleSystem p;
            internal EmissionModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get { return p.m_s.emission; } set { p.m_s.emission = value; } }
            public MinMaxCurve rateOverTime { get { return p.m_s.rateOverTime; } set { p.m_s.rateOverTime = value; } }
        }

        public partial struct TextureSheetAnimationModule
        {
            private readonly ParticleSystem p;
            internal TextureSheetAnimationModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get { return p.m_s.sheet; } set { p.m_s.sheet = value; } }
        }

        public partial struct RotationOverLifetimeModule
        {
            private readonly ParticleSystem p;
            internal RotationOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get { return p.m_s.rotLife; } set { p.m_s.rotLife = value; } }
        }

        public partial struct RotationBySpeedModule
        {
            private readonly ParticleSystem p;
            internal RotationBySpeedModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get { return p.m_s.rotSpeed; } set { p.m_s.rotSpeed = value; } }
        }

        public partial struct SizeOverLifetimeModule
        {
            private readonly ParticleSystem p;
            internal SizeOverLifetimeModule(ParticleSystem p) { this.p = p; }
            public bool enabled { get { return p.m_s.sizeLife; } set { p.m_s.sizeLife = value; } }
        }
    }

    public partial class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode = ParticleSystemRenderMode.Billboard;
        public float maxParticleSize = 0.5f;
        public Mesh mesh;
    }
}
