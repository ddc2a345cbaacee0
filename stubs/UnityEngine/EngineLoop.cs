// Stand-in for the game engine: the frame loop, time, random numbers, logging, camera and physics queries.
//
// HOST-ONLY API (not part of the engine; a host such as the example or a test calls it):
//   EngineLoop.Frame(deltaTime)    runs one frame: advances Time, then Start (once, before a script's first
//                                  update), FixedUpdate, Update and LateUpdate on every active, enabled
//                                  MonoBehaviour, then the Destroy calls of the frame.
//   EngineLoop.Run(seconds, fps)   runs frames for that long.
//   EngineLoop.FlushDestroyed()    carries out pending Destroy calls now (outside a frame); Object.Destroy only
//                                  marks an object, which stays (== null false) until the frame ends.
//   Random.InitState(seed)         seeds the engine's random numbers (they start seeded with 0).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class EngineLoop
    {
        public static void Frame(float deltaTime)
        {
            Time.Advance(deltaTime);
            Phase("FixedUpdate");
            Phase("Update");
            Phase("LateUpdate");
            Object.FlushDestroyed(false);
        }

        public static void Run(float seconds, float fps = 30f)
        {
            int n = Mathf.Max(1, Mathf.RoundToInt(seconds * fps));
            for (int i = 0; i < n; i++) Frame(1f / fps);
        }

        public static void FlushDestroyed() { Object.FlushDestroyed(true); }

        // Start goes before a script's first FixedUpdate, Update or LateUpdate, whichever comes first.
        private static void Phase(string message)
        {
            foreach (MonoBehaviour b in Scripts())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.m_started)
                {
                    b.m_started = true;
                    Behaviour.Send(b, "Start");
                    if (!b.isActiveAndEnabled) continue;
                }
                Behaviour.Send(b, message);
            }
        }

        private static List<MonoBehaviour> Scripts()
        {
            var l = new List<MonoBehaviour>();
            foreach (GameObject go in GameObject.s_live.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.m_components) if (c is MonoBehaviour b && !b.m_destroyed) l.Add(b);
            }
            return l;
        }
    }

    public static partial class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedTime { get; private set; }
        public static float fixedDeltaTime { get; private set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTime += dt;
            deltaTime = dt * timeScale;
            time += deltaTime;
            // One fixed step per frame, as long as the frame.
            fixedDeltaTime = deltaTime;
            fixedTime = time;
        }
    }

    public static partial class Random
    {
        private static System.Random s_rng = new System.Random(0);

        public static void InitState(int seed) { s_rng = new System.Random(seed); }

        // The upper bound is excluded for integers and included for floats.
        public static int Range(int min, int max) => max <= min ? min : s_rng.Next(min, max);
        public static float Range(float min, float max) => min + (float)s_rng.NextDouble() * (max - min);
        public static float value => (float)s_rng.NextDouble();
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static partial class Debug
    {
        // Printed to the console as "[Level] text"; plain Log prints the text alone.
        private static void Write(LogType type, object message)
        {
            string text = message != null ? message.ToString() : "Null";
            Console.WriteLine(type == LogType.Log ? text : "[" + type + "] " + text);
        }
        public static void Log(object message) { Write(LogType.Log, message); }
        public static void LogWarning(object message) { Write(LogType.Warning, message); }
        public static void LogError(object message) { Write(LogType.Error, message); }
        public static void LogException(Exception e) { Write(LogType.Exception, e); }
    }


    public enum CursorLockMode { None, Locked, Confined }

    public static partial class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow, DownArrow, RightArrow, LeftArrow, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt, Mouse0, Mouse1, Mouse2,
        JoystickButton0, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7
    }

    public partial struct LayerMask
    {
        private static readonly string[] s_names = new string[32];
        static LayerMask()
        {
            s_names[0] = "Default"; s_names[1] = "TransparentFX"; s_names[2] = "Ignore Raycast"; s_names[4] = "Water"; s_names[5] = "UI";
        }

        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) { return new LayerMask { value = v }; }
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? s_names[layer] ?? "" : "";
        public static int NameToLayer(string name) => Array.IndexOf(s_names, name);
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public static partial class Physics
    {
        public const int DefaultRaycastLayers = ~4;
        public static bool queriesHitTriggers = true;

        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            RaycastHit[] all = RaycastAll(ray, maxDistance, layerMask, q);
            hit = all.Length > 0 ? all[0] : default(RaycastHit);
            return all.Length > 0;
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(new Ray(origin, direction), out hit, maxDistance, layerMask, q);
        }

        // Every enabled collider on an active object in the mask, hit within the distance.
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var l = new List<RaycastHit>();
            foreach (Collider c in Colliders(layerMask, q))
            {
                if (c.Raycast(ray, out RaycastHit h, maxDistance)) l.Add(h);
            }
            l.Sort((a, b) => a.distance.CompareTo(b.distance));
            return l.ToArray();
        }

        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Object o in Object.Live(typeof(Collider), false))
            {
                var c = (Collider)o;
                if (!c.enabled || (c.isTrigger && !triggers) || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                yield return c;
            }
        }
    }

    public partial class Camera : Behaviour
    {

        // The first enabled camera tagged MainCamera, or else the first enabled camera.
        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (Object o in Live(typeof(Camera), false))
                {
                    var c = (Camera)o;
                    if (!c.enabled) continue;
                    if (c.CompareTag("MainCamera")) return c;
                    if (any == null) any = c;
                }
                return any;
            }
        }
    }
}
