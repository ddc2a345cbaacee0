// Stand-in for the game engine: audio (silent, with play state and time), Animator (parameters recorded, no
// controller), colliders that answer ray casts against their shapes in world space, and Rigidbody (no simulation).
//
// HOST-ONLY API: AudioClip.Create(name, lengthSamples, channels, frequency, stream) makes a clip;
// Animator.triggerLog lists every trigger set, IsTriggerSet tells a pending one, and Animator.stateTag is the tag the
// current state reports (none by default: there is no controller).
using System;
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object
    {
        public AudioMixerGroup() { }
        public AudioMixerGroup(string name) { this.name = name; }
    }
}

namespace UnityEngine
{
    public sealed partial class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; } = 2;
        public int frequency { get; private set; } = 44100;
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        private AudioClip() { }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
        }
    }

    // Silent: it keeps what it plays and where it is in the clip, by the unscaled clock.
    public partial class AudioSource : Behaviour
    {
        public AudioClip clip;
        public AudioMixerGroup outputAudioMixerGroup;
        public float volume = 1f;
        public float pitch = 1f;
        public bool mute;
        public bool loop;
        public bool playOnAwake = true;
        public float spatialBlend;
        public int priority = 128;
        public float maxDistance = 500f;

        [NonSerialized] private bool m_playing, m_paused;
        [NonSerialized] private float m_at, m_since;

        private float Now()
        {
            float t = m_at + (m_playing && !m_paused ? (Time.unscaledTime - m_since) * pitch : 0f);
            float len = clip != null ? clip.length : 0f;
            if (len > 0f && t >= len)
            {
                if (loop) t %= len;
                else m_playing = false;
            }
            return t;
        }

        public bool isPlaying { get { if (clip == null) return false; Now(); return m_playing && !m_paused; } }
        public float time
        {
            get { return m_playing ? Now() : m_at; }
            set { m_at = Mathf.Max(0f, value); m_since = Time.unscaledTime; }
        }

        public void Play()
        {
            // A disabled source, or one with no clip, just returns here, while Unity also logs a
            // warning when Play is called on a disabled AudioSource.
            if (!isActiveAndEnabled || clip == null) return;
            m_playing = true;
            m_paused = false;
            m_at = 0f;
            m_since = Time.unscaledTime;
        }
        public void Stop() { m_playing = m_paused = false; m_at = 0f; }

        internal override void OnEngineEnable() { if (playOnAwake) Play(); }
        internal override void OnEngineDisable() { Stop(); }
    }

    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }

    public partial class AnimatorControllerParameter
    {
        public string name;
        public AnimatorControllerParameterType type;
    }


    public partial struct AnimatorStateInfo
    {
        internal string m_tag;
        public bool IsTag(string tag) => m_tag != null && m_tag == tag;
    }

    public partial class Animator : Behaviour
    {
        public AnimatorCullingMode cullingMode;
        public bool fireEvents = true;
        // Host-only: the tag the current state answers IsTag with (none: there is no controller).
        [NonSerialized] public string stateTag;
        // Host-only: every trigger set, in order.
        [NonSerialized] public readonly List<string> triggerLog = new List<string>();

        [NonSerialized] private readonly Dictionary<string, AnimatorControllerParameterType> m_types = new Dictionary<string, AnimatorControllerParameterType>();
        [NonSerialized] private readonly HashSet<string> m_triggers = new HashSet<string>();

        public bool isInitialized => isActiveAndEnabled;
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                // Only names passed to SetTrigger or ResetTrigger appear, each typed as a trigger,
                // while Unity lists the parameters declared in the controller.
                var l = new List<AnimatorControllerParameter>();
                foreach (var kv in m_types) l.Add(new AnimatorControllerParameter { name = kv.Key, type = kv.Value });
                return l.ToArray();
            }
        }

        /// <summary>
        /// Any name is recorded here, while Unity's Animator warns that the parameter does not
        /// exist when its controller lacks that name.
        /// </summary>
        public void SetTrigger(string name) { m_types[name] = AnimatorControllerParameterType.Trigger; m_triggers.Add(name); triggerLog.Add(name); }
        public void ResetTrigger(string name) { m_types[name] = AnimatorControllerParameterType.Trigger; m_triggers.Remove(name); }
        // Host-only view: whether a trigger is set and not yet consumed or reset.
        public bool IsTriggerSet(string name) => m_triggers.Contains(name);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) { return new AnimatorStateInfo { m_tag = stateTag }; }
        /// <summary>
        /// Always false here, as there is no controller with states to move between.
        /// </summary>
        public bool IsInTransition(int layer) => false;
        /// <summary>
        /// Empty body here, while Unity's Animator.Update advances the animation by deltaTime.
        /// </summary>
        public void Update(float deltaTime) { }

        // Turning the object off and on starts it over, parameters and all.
        private void Reset()
        {
            m_triggers.Clear();
        }
        internal override void OnEngineDisable() { Reset(); }
    }

    // ---- Physics shapes ----

    public partial class Collider : Component
    {
        private bool m_enabled = true;
        public bool isTrigger;
        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }

        // Only hits from outside the shape count, as the engine's ray casts do.
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default(RaycastHit);
            if (!enabled || !gameObject.activeInHierarchy || !Hit(ray, out float t, out Vector3 n) || t > maxDistance) return false;
            hit = new RaycastHit { point = ray.GetPoint(t), normal = n.normalized, distance = t, collider = this };
            return true;
        }
        internal virtual bool Hit(Ray ray, out float t, out Vector3 normal) { t = 0f; normal = Vector3.zero; return false; }

        internal static float MaxAbs(float a, float b) => Mathf.Max(Mathf.Abs(a), Mathf.Abs(b));
        // The nearest entry of a ray into a sphere, from outside.
        internal static bool Sphere(Ray ray, Vector3 c, float r, out float t)
        {
            Vector3 oc = ray.origin - c;
            float b = Vector3.Dot(oc, ray.direction), cc = oc.sqrMagnitude - r * r;
            t = 0f;
            if (cc <= 0f) return false;
            float disc = b * b - cc;
            if (disc < 0f) return false;
            t = -b - Mathf.Sqrt(disc);
            return t >= 0f;
        }
    }

    public partial class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        private float WorldRadius { get { Vector3 s = transform.lossyScale; return radius * Mathf.Max(Mathf.Abs(s.x), MaxAbs(s.y, s.z)); } }
        internal override bool Hit(Ray ray, out float t, out Vector3 normal)
        {
            Vector3 c = transform.TransformPoint(center);
            bool hit = Sphere(ray, c, WorldRadius, out t);
            normal = ray.GetPoint(t) - c;
            return hit;
        }
    }

    public partial class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        // 0 along X, 1 along Y, 2 along Z.
        public int direction = 1;

        private void Shape(out Vector3 a, out Vector3 b, out float r)
        {
            Vector3 s = transform.lossyScale;
            Vector3 axis = direction == 0 ? Vector3.right : direction == 2 ? Vector3.forward : Vector3.up;
            float along = Mathf.Abs(s[direction]);
            r = radius * MaxAbs(s[(direction + 1) % 3], s[(direction + 2) % 3]);
            float half = Mathf.Max(0f, height * along * 0.5f - r);
            Vector3 c = transform.TransformPoint(center), d = transform.rotation * axis;
            a = c - d * half;
            b = c + d * half;
        }

        // The nearer of the two end spheres and the side of the cylinder between them.
        internal override bool Hit(Ray ray, out float t, out Vector3 normal)
        {
            Shape(out Vector3 a, out Vector3 b, out float r);
            t = float.MaxValue;
            normal = Vector3.zero;
            Vector3 ab = b - a;
            float len2 = ab.sqrMagnitude;
            // Starting inside gives no hit.
            Vector3 o = ray.origin;
            float k = len2 > 0f ? Mathf.Clamp01(Vector3.Dot(o - a, ab) / len2) : 0f;
            if ((o - (a + ab * k)).sqrMagnitude <= r * r) return false;
            foreach (Vector3 c in new[] { a, b })
            {
                if (Sphere(ray, c, r, out float ts) && ts < t) { t = ts; normal = ray.GetPoint(ts) - c; }
            }
            if (len2 > 1e-12f)
            {
                Vector3 d = ray.direction, ao = o - a;
                Vector3 dp = d - ab * (Vector3.Dot(d, ab) / len2), op = ao - ab * (Vector3.Dot(ao, ab) / len2);
                float qa = dp.sqrMagnitude, qb = 2f * Vector3.Dot(dp, op), qc = op.sqrMagnitude - r * r, disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float tc = (-qb - Mathf.Sqrt(disc)) / (2f * qa);
                    Vector3 p = ray.GetPoint(tc);
                    float s = Vector3.Dot(p - a, ab) / len2;
                    if (tc >= 0f && s >= 0f && s <= 1f && tc < t) { t = tc; normal = p - (a + ab * s); }
                }
            }
            return t < float.MaxValue;
        }
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // The ray is taken into the box's own space, where it is an axis-aligned box.
        internal override bool Hit(Ray ray, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Matrix4x4 w2l = transform.worldToLocalMatrix, l2w = transform.localToWorldMatrix;
            Vector3 lo = w2l.MultiplyPoint3x4(ray.origin), ld = w2l.MultiplyVector(ray.direction);
            var box = new Bounds(center, size);
            if (box.Contains(lo) || !box.IntersectRay(new Ray(lo, ld), out float lt)) return false;
            Vector3 lp = lo + ld.normalized * lt;
            Vector3 wp = l2w.MultiplyPoint3x4(lp);
            t = Vector3.Distance(ray.origin, wp);
            Vector3 q = lp - center, h = size * 0.5f;
            int axis = 0;
            float best = -1f;
            for (int i = 0; i < 3; i++)
            {
                float f = h[i] > 0f ? Mathf.Abs(q[i]) / h[i] : 0f;
                if (f > best) { best = f; axis = i; }
            }
            Vector3 ln = Vector3.zero;
            ln[axis] = Mathf.Sign(q[axis]);
            normal = transform.rotation * ln;
            return true;
        }
    }

    public partial class Rigidbody : Component
    {
        /// <summary>
        /// Both setters move the transform at once here, while in Unity a new Rigidbody position or
        /// rotation reaches the transform only after the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
    }
}
