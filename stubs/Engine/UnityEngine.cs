// Stand-in for the parts of the UnityEngine API that the plug-in and the game stand-in call. There
// is no frame loop: Time.Advance steps time and the running coroutines by one frame. Transforms
// carry position only (no rotation or scale is applied), and audio, animation and UI do no output.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int nextId;
        static readonly List<Object> live = new List<Object>();
        readonly int id = ++nextId;
        bool destroyed;

        protected Object() { live.Add(this); }

        public int GetInstanceID() => id;

        /// <summary>A destroyed object compares equal to null, as in Unity.</summary>
        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) || Dead(b) ? Dead(a) && Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && Dead(this);
        public override int GetHashCode() => id;

        /// <summary>
        /// The object compares equal to null as soon as this returns, whereas Unity marks it and
        /// destroys it only after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (Dead(obj)) return;
            obj.destroyed = true;
            live.Remove(obj);
            // Child GameObjects parented under its transform stay live, unlike Unity, which
            // destroys the whole hierarchy.
            if (obj is GameObject go) foreach (var c in go.components.ToList()) Destroy(c);
        }

        /// <summary>Searches the live objects, newest first, skipping components of inactive
        /// GameObjects.</summary>
        public static T FindObjectOfType<T>() where T : Object
        {
            for (int i = live.Count - 1; i >= 0; i--)
                if (live[i] is T t && (!(t is Component c) || c.gameObject.activeInHierarchy)) return t;
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        /// <summary>
        /// The name argument is ignored, whereas Unity stores it as the object's name.
        /// </summary>
        public GameObject(string name = "GameObject") { transform = AddComponent<Transform>(); }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { activeSelf = value; }

        /// <summary>Runs the component's Awake, as Unity does when a component is added.</summary>
        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            components.Add(c);
            // Awake runs even on an inactive GameObject, where Unity waits until it becomes
            // active, and no OnEnable or Start follows. An exception from Awake reaches the caller
            // of AddComponent, whereas Unity logs it and still returns the component.
            for (var t = typeof(T); t != null; t = t.BaseType)
            {
                var awake = t.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (awake == null) continue;
                try { awake.Invoke(c, null); }
                catch (TargetInvocationException e) { throw e.InnerException; }
                break;
            }
            return c;
        }

        public T GetComponent<T>() => components.Where(c => c).OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            var world = position;
            parent = p;
            if (worldPositionStays) position = world;
        }

        public Vector3 InverseTransformPoint(Vector3 p) => p - position;
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour Owner;
        internal IEnumerator Routine;
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Coroutine> running = new List<Coroutine>();

        /// <summary>Runs the routine up to its first yield now, and one step per Time.Advance
        /// after that.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine { Owner = this, Routine = routine };
            if (routine.MoveNext()) running.Add(c);
            return c;
        }

        internal static void StepAll()
        {
            // A coroutine ends only when its owner is destroyed, not when its GameObject is
            // deactivated as in Unity. Yielded values are ignored, so a yielded IEnumerator or
            // Coroutine is neither run nor waited for, and the routine resumes on the next
            // Advance.
            foreach (var c in running.ToList())
                if (!c.Owner || !c.Routine.MoveNext()) running.Remove(c);
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get; private set; }

        /// <summary>Stand-in only, in place of Unity's frame loop: one frame of dt seconds passes
        /// and each running coroutine resumes once.</summary>
        public static void Advance(float dt)
        {
            time += dt;
            // Unlike Unity, where this reads the real clock and moves even within a frame, it
            // moves only with Advance here.
            realtimeSinceStartup += dt;
            deltaTime = dt;
            frameCount++;
            MonoBehaviour.StepAll();
        }
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        /// <summary>Equal within Unity's tolerance: the difference is under 1e-5 in length.</summary>
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";

        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1 };
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public static class Random
    {
        static readonly System.Random rng = new System.Random();
        /// <summary>An integer from min up to, not including, max.</summary>
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum StackTraceLogType { None, ScriptOnly, Full }

    public static class Application
    {
        static readonly Dictionary<LogType, StackTraceLogType> traces = new Dictionary<LogType, StackTraceLogType>();
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) { traces[logType] = stackTraceType; }
        public static StackTraceLogType GetStackTraceLogType(LogType logType) =>
            traces.TryGetValue(logType, out var t) ? t : StackTraceLogType.ScriptOnly;
    }

    public static class Debug
    {
        /// <summary>Writes the message, followed by the call stack unless the stack-trace type of
        /// that log level is None.</summary>
        static void Write(LogType type, string prefix, object message)
        {
            string trace = Application.GetStackTraceLogType(type) == StackTraceLogType.None ? "" : Environment.NewLine + Environment.StackTrace;
            Console.WriteLine(prefix + message + trace);
        }
        public static void Log(object message) => Write(LogType.Log, "", message);
        public static void LogWarning(object message) => Write(LogType.Warning, "Warning: ", message);
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public sealed class Animator : Behaviour
    {
        readonly Dictionary<string, bool> parameters = new Dictionary<string, bool>();
        public void SetBool(string name, bool value) { parameters[name] = value; }
        public void SetTrigger(string name) { parameters[name] = true; }
    }

    public sealed class Camera : Behaviour { }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
        public float distance;
    }

    /// <summary>No mesh is baked here: every point lies on the navmesh and nothing blocks a ray.</summary>
    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition };
            return true;
        }

        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, distance = (targetPosition - sourcePosition).magnitude };
            return false;
        }
    }
}

namespace UnityEngine.UI
{
    public sealed class Image : Behaviour { }
}

namespace UnityEngine.InputSystem
{
    public sealed class InputAction
    {
        public struct CallbackContext
        {
            public CallbackContext(bool performed) { this.performed = performed; }
            public bool performed { get; }
        }
    }
}
