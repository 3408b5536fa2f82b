// Stand-in for the Unity engine (not Unity itself): plain values and engine services (maths, time, logs, input,
// screen and camera, Physics2D masks, quality settings, Resources) with no rendering and no physics.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Value types carry only the members the game uses, and Time advances by a fixed step each
    /// frame. Logs go to standard output and to logMessageReceived. Input turns host key presses
    /// into GetKeyDown for one frame, and Resources serves registered or JSON-read assets from a
    /// cache.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Components are compared exactly, whereas Unity's == counts two vectors as equal when
        /// they are within about 1e-5 of each other.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => (x, y, z).GetHashCode();
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color red => new Color(1, 0, 0);
        public static Color green => new Color(0, 1, 0);
        public static Color white => new Color(1, 1, 1);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        public bool Contains(Vector3 point) => Contains((Vector2)point);
    }

    public static class Random
    {
        static readonly System.Random random = new System.Random();

        public static Vector2 insideUnitCircle
        {
            get
            {
                double angle = random.NextDouble() * 2 * Math.PI, radius = Math.Sqrt(random.NextDouble());
                return new Vector2((float)(Math.Cos(angle) * radius), (float)(Math.Sin(angle) * radius));
            }
        }
    }

    public static class Time
    {
        /// <summary>The fixed game time a frame of the stand-in lasts.</summary>
        public const float FrameStep = 0.02f;
        static double now;

        public static int frameCount { get; private set; }
        public static float time => (float)now;
        public static float deltaTime => frameCount == 0 ? 0 : FrameStep;
        public static float unscaledTime => time;
        public static float unscaledDeltaTime => deltaTime;
        /// <summary>
        /// Real time equals game time here, advancing 0.02 per frame, whereas Unity's
        /// realtimeSinceStartup follows the wall clock.
        /// </summary>
        public static float realtimeSinceStartup => time;

        internal static void BeginFrame()
        {
            frameCount++;
            now += FrameStep;
        }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        static void Write(LogType type, string message)
        {
            Console.Out.WriteLine(type == LogType.Log ? message : $"[{type}] {message}");
            Application.Raise(message, type);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString());
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString());
        public static void LogError(object message) => Write(LogType.Error, message?.ToString());
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString());
        public static void LogFormat(string format, params object[] args) => Log(string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => LogError(string.Format(format, args));
    }

    public enum ThreadPriority { Low = 0, BelowNormal = 1, Normal = 2, High = 4 }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;
        public static bool isPlaying => true;
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;

        /// <summary>
        /// The stack trace passed to listeners is always empty, unlike Unity, which passes the
        /// trace of the log call.
        /// </summary>
        internal static void Raise(string message, LogType type) => logMessageReceived?.Invoke(message, "", type);
    }

    public enum SimulationMode2D { FixedUpdate = 0, Update = 1, Script = 2 }

    public static class Physics2D
    {
        static readonly int[] masks = Enumerable.Repeat(-1, 32).ToArray();

        public static SimulationMode2D simulationMode { get; set; } = SimulationMode2D.FixedUpdate;
        public static int GetLayerCollisionMask(int layer) => masks[layer];
        public static void SetLayerCollisionMask(int layer, int layerMask) => masks[layer] = layerMask;
    }

    public static class QualitySettings
    {
        public static int asyncUploadTimeSlice { get; set; } = 2;
        public static int asyncUploadBufferSize { get; set; } = 16;
    }

    public enum KeyCode
    {
        None = 0,
        Escape = 27,
        LeftShift = 304,
        JoystickButton4 = 334,
        JoystickButton6 = 336,
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();

        internal static void Set(KeyCode key, bool isDown)
        {
            if (isDown && held.Add(key)) pressed.Add(key);
            if (!isDown) held.Remove(key);
        }

        internal static void BeginFrame()
        {
            down.Clear();
            down.UnionWith(pressed);
            pressed.Clear();
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Screen
    {
        /// <summary>
        /// These are settable here, while in Unity they are read-only and the resolution is changed
        /// with Screen.SetResolution.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.tag == "MainCamera");

        /// <summary>An orthographic camera looking down +z from its position.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            // The camera's rotation is not applied, so only its position offsets the point.
            var local = position - transform.position;
            float halfHeight = orthographicSize, halfWidth = orthographicSize * Screen.width / Screen.height;
            return new Vector3(Screen.width * 0.5f * (1 + local.x / halfWidth), Screen.height * 0.5f * (1 + local.y / halfHeight), local.z);
        }
    }

    public class TrailRenderer : Component
    {
        public bool enabled { get; set; } = true;
        public int positionCount { get; set; }
        public void Clear() => positionCount = 0;
    }

    public sealed class Canvas : Behaviour { }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

        public static Object Load(string path, Type type)
        {
            if (loaded.TryGetValue(path, out var asset) && asset) return type.IsInstanceOfType(asset) ? asset : null;
            return Serializer.ReadAsset(path, type);
        }

        public static AsyncOperation UnloadUnusedAssets()
        {
            // Nothing is unloaded and the operation finishes at once, whereas Unity frees assets
            // that are no longer referenced.
            var operation = new AsyncOperation();
            operation.Finish();
            return operation;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public abstract class PropertyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspector : Attribute { }

    public sealed class TooltipAttribute : PropertyAttribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    public sealed class SpaceAttribute : PropertyAttribute { }

    public sealed class HeaderAttribute : PropertyAttribute
    {
        public HeaderAttribute(string header) { }
    }

    public sealed class RangeAttribute : PropertyAttribute
    {
        public RangeAttribute(float min, float max) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class HelpURLAttribute : Attribute
    {
        public HelpURLAttribute(string url) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute { }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public FormerlySerializedAsAttribute(string oldName) { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.UIElements
{
    public class VisualElement { }
}

namespace UnityEngine.Profiling
{
    public static class Profiler { }
}

namespace UnityEngine.Rendering
{
    /// <summary>URP's debug manager: only the runtime UI switch.</summary>
    public sealed class DebugManager
    {
        public static DebugManager instance { get; } = new DebugManager();
        public bool enableRuntimeUI { get; set; } = true;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Image : Graphic { }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
    }

    public class Button : Behaviour { }

    public class InputField : Behaviour
    {
        public string text { get; set; } = "";
    }
}
