// Stand-in for the Unity engine: platform and player statics (Application, SystemInfo, Screen, QualitySettings, Time,
// PlayerPrefs, Debug, Input), their enums, and the small value types (Mathf, Vector2/3, Vector2Int, Rect, Color32)
// and attributes. Read-only in Unity, the platform statics have public setters here so the host can set them.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16
    }

    public enum NetworkReachability
    {
        NotReachable = 0,
        ReachableViaCarrierDataNetwork = 1,
        ReachableViaLocalAreaNetwork = 2
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum BatteryStatus
    {
        Unknown = 0,
        Charging = 1,
        Discharging = 2,
        NotCharging = 3,
        Full = 4
    }

    public enum ScreenOrientation
    {
        Portrait = 1,
        PortraitUpsideDown = 2,
        LandscapeLeft = 3,
        LandscapeRight = 4,
        AutoRotation = 5
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }

    public enum TouchPhase
    {
        Began = 0,
        Moved = 1,
        Stationary = 2,
        Ended = 3,
        Canceled = 4
    }

    public enum KeyCode
    {
        None = 0,
        Backspace = 8,
        Tab = 9,
        Return = 13,
        Escape = 27,
        Space = 32,
        Alpha0 = 48,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        Alpha4 = 52,
        Alpha5 = 53,
        Alpha6 = 54,
        Alpha7 = 55,
        Alpha8 = 56,
        Alpha9 = 57,
        A = 97,
        B = 98,
        C = 99,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        J = 106,
        K = 107,
        L = 108,
        M = 109,
        N = 110,
        O = 111,
        P = 112,
        Q = 113,
        R = 114,
        S = 115,
        T = 116,
        U = 117,
        V = 118,
        W = 119,
        X = 120,
        Y = 121,
        Z = 122,
        Delete = 127,
        UpArrow = 273,
        DownArrow = 274,
        RightArrow = 275,
        LeftArrow = 276,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        Mouse0 = 323,
        Mouse1 = 324,
        Mouse2 = 325,
        Mouse3 = 326,
        Mouse4 = 327,
        Mouse5 = 328,
        Mouse6 = 329
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        static Application()
        {
            ResetDefaults();
            persistentDataPath = Path.Combine(Path.GetTempPath(), "UnityStandIn");
        }

        public static event LogCallback logMessageReceived;

        public static bool isEditor { get; set; }

        public static string persistentDataPath { get; set; }

        public static RuntimePlatform platform { get; set; }

        public static string productName { get; set; }

        public static string version { get; set; }

        public static string identifier { get; set; }

        public static NetworkReachability internetReachability { get; set; }

        internal static void ResetDefaults()
        {
            isEditor = false;
            platform = RuntimePlatform.LinuxPlayer;
            internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
            productName = "StandInGame";
            version = "1.0.0";
            identifier = "com.example.standin";
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            var handlers = logMessageReceived;
            if (handlers == null)
            {
                return;
            }
            try
            {
                handlers(condition, stackTrace, type);
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine("[Exception] in Application.logMessageReceived handler: " + exception);
            }
        }
    }

    public static class SystemInfo
    {
        static SystemInfo()
        {
            ResetDefaults();
        }

        public static string deviceModel { get; set; }

        public static string deviceName { get; set; }

        public static string deviceUniqueIdentifier { get; set; }

        public static string operatingSystem { get; set; }

        public static string processorType { get; set; }

        public static int processorCount { get; set; }

        public static int systemMemorySize { get; set; }

        public static string graphicsDeviceName { get; set; }

        public static string graphicsDeviceVendor { get; set; }

        public static int graphicsMemorySize { get; set; }

        public static GraphicsDeviceType graphicsDeviceType { get; set; }

        public static bool graphicsUVStartsAtTop { get; set; }

        public static bool supportsAsyncGPUReadback { get; set; }

        public static float batteryLevel { get; set; }

        public static BatteryStatus batteryStatus { get; set; }

        internal static void ResetDefaults()
        {
            deviceModel = "StandIn PC";
            deviceName = "standin";
            deviceUniqueIdentifier = Guid.NewGuid().ToString("N");
            operatingSystem = RuntimeInformation.OSDescription;
            processorType = RuntimeInformation.ProcessArchitecture.ToString();
            processorCount = Environment.ProcessorCount;
            systemMemorySize = (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024L * 1024L));
            graphicsDeviceName = "StandIn GPU";
            graphicsDeviceVendor = "StandIn";
            graphicsMemorySize = 1024;
            graphicsDeviceType = GraphicsDeviceType.Vulkan;
            graphicsUVStartsAtTop = true;
            supportsAsyncGPUReadback = true;
            batteryLevel = -1f;
            batteryStatus = BatteryStatus.Unknown;
        }
    }

    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public override string ToString()
        {
            return width + " x " + height;
        }
    }

    public static class Screen
    {
        private static Color32[] s_pixels;
        private static int s_width;
        private static int s_height;

        static Screen()
        {
            ResetDefaults();
        }

        // The screen's width and height; setting them gives a new, black screen of that size.
        public static int width
        {
            get => s_width;
            set => Resize(value, s_height);
        }

        public static int height
        {
            get => s_height;
            set => Resize(s_width, value);
        }

        public static float dpi { get; set; }

        public static ScreenOrientation orientation { get; set; }

        public static Resolution currentResolution { get; set; }

        // Row 0 is the top screen row (main thread only).
        internal static Color32[] Pixels => s_pixels;

        internal static void ResetDefaults()
        {
            Resize(320, 180);
            currentResolution = new Resolution { width = 320, height = 180 };
            dpi = 96f;
            orientation = ScreenOrientation.LandscapeLeft;
        }

        internal static void Resize(int newWidth, int newHeight)
        {
            if (newWidth <= 0 || newHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(newWidth), "The screen must be at least 1x1.");
            }
            var pixels = new Color32[newWidth * newHeight];
            Array.Fill(pixels, new Color32(0, 0, 0, 255));
            s_pixels = pixels;
            s_width = newWidth;
            s_height = newHeight;
        }
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
    }

    public static class Time
    {
        private static long s_start = Stopwatch.GetTimestamp();

        public static float realtimeSinceStartup => (float)RealtimeSeconds;

        // The stand-in has no time scale and no frame-start snapshot: both read the real clock.
        public static float time => (float)RealtimeSeconds;

        public static float unscaledTime => (float)RealtimeSeconds;

        public static float deltaTime { get; internal set; }

        public static int frameCount => Engine.FrameCount;

        internal static double RealtimeSeconds =>
            Stopwatch.GetElapsedTime(System.Threading.Interlocked.Read(ref s_start)).TotalSeconds;

        internal static void Restart()
        {
            System.Threading.Interlocked.Exchange(ref s_start, Stopwatch.GetTimestamp());
            deltaTime = 0f;
        }
    }

    // Kept in memory for the life of the process (cleared by Engine.Reset); thread-safe.
    public static class PlayerPrefs
    {
        private static readonly object s_gate = new object();
        private static readonly Dictionary<string, object> s_values = new Dictionary<string, object>(StringComparer.Ordinal);

        public static int GetInt(string key, int defaultValue = 0)
        {
            return Get(key, defaultValue);
        }

        public static void SetInt(string key, int value)
        {
            Set(key, value);
        }

        public static float GetFloat(string key, float defaultValue = 0f)
        {
            return Get(key, defaultValue);
        }

        public static void SetFloat(string key, float value)
        {
            Set(key, value);
        }

        public static string GetString(string key, string defaultValue = "")
        {
            return Get(key, defaultValue);
        }

        public static void SetString(string key, string value)
        {
            Set(key, value ?? string.Empty);
        }

        public static bool HasKey(string key)
        {
            lock (s_gate)
            {
                return key != null && s_values.ContainsKey(key);
            }
        }

        public static void DeleteKey(string key)
        {
            lock (s_gate)
            {
                if (key != null)
                {
                    s_values.Remove(key);
                }
            }
        }

        public static void DeleteAll()
        {
            lock (s_gate)
            {
                s_values.Clear();
            }
        }

        // Nothing to write: the values live in memory only.
        public static void Save()
        {
        }

        private static T Get<T>(string key, T defaultValue)
        {
            lock (s_gate)
            {
                return key != null && s_values.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;
            }
        }

        private static void Set(string key, object value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }
            lock (s_gate)
            {
                s_values[key] = value;
            }
        }
    }

    // Writes to Console.Out (while Engine.EchoLogs is on) and raises Application.logMessageReceived; any thread.
    public static class Debug
    {
        public static void Log(object message)
        {
            Write(LogType.Log, Format(message), string.Empty);
        }

        public static void LogWarning(object message)
        {
            Write(LogType.Warning, Format(message), string.Empty);
        }

        public static void LogError(object message)
        {
            Write(LogType.Error, Format(message), string.Empty);
        }

        public static void LogException(Exception exception)
        {
            if (exception == null)
            {
                Write(LogType.Exception, "Null", string.Empty);
                return;
            }
            Write(LogType.Exception, exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty);
        }

        private static string Format(object message)
        {
            return message?.ToString() ?? "Null";
        }

        private static void Write(LogType type, string condition, string stackTrace)
        {
            if (Engine.EchoLogs)
            {
                var line = "[" + type + "] " + condition;
                if (!string.IsNullOrEmpty(stackTrace))
                {
                    line += Environment.NewLine + stackTrace;
                }
                Console.Out.WriteLine(line);
            }
            Application.RaiseLog(condition, stackTrace, type);
        }
    }

    public struct Touch
    {
        public int fingerId { get; set; }

        public Vector2 position { get; set; }

        public TouchPhase phase { get; set; }

        public float pressure { get; set; }
    }

    // Input of the current frame. The host injects events (Engine.Touch, MouseDown, ...) that become current at the
    // start of the next RunFrame; "Down"/"Up" flags, touches, scroll and inputString last exactly that one frame.
    // Coordinates are Unity's screen coordinates: y = 0 at the bottom.
    public static class Input
    {
        private static readonly object s_gate = new object();
        private static readonly List<Action> s_pendingEvents = new List<Action>();
        private static readonly List<Touch> s_pendingTouches = new List<Touch>();
        private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static Touch[] s_touches = Array.Empty<Touch>();
        private static string s_frameString = string.Empty;
        private static Vector2 s_frameScroll;

        public static bool touchSupported => true;

        public static int touchCount => s_touches.Length;

        public static Vector3 mousePosition { get; private set; }

        public static Vector2 mouseScrollDelta => s_frameScroll;

        public static bool anyKeyDown => s_down.Count > 0;

        public static string inputString => s_frameString;

        public static Touch GetTouch(int index)
        {
            if (index < 0 || index >= s_touches.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(index), "Index out of bounds.");
            }
            return s_touches[index];
        }

        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(MouseKey(button));
        }

        public static bool GetMouseButtonUp(int button)
        {
            return GetKeyUp(MouseKey(button));
        }

        public static bool GetMouseButton(int button)
        {
            return GetKey(MouseKey(button));
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return s_up.Contains(key);
        }

        public static bool GetKey(KeyCode key)
        {
            return s_held.Contains(key);
        }

        private static KeyCode MouseKey(int button)
        {
            if (button < 0 || button > 6)
            {
                throw new ArgumentException("Invalid mouse button index.", nameof(button));
            }
            return KeyCode.Mouse0 + button;
        }

        internal static void InjectTouch(Touch touch)
        {
            lock (s_gate)
            {
                s_pendingTouches.Add(touch);
            }
        }

        internal static void InjectMouseButton(int button, bool down, float x, float y)
        {
            var key = MouseKey(button);
            Queue(() =>
            {
                mousePosition = new Vector3(x, y, 0f);
                Press(key, down);
            });
        }

        internal static void InjectMouseMove(float x, float y)
        {
            Queue(() => mousePosition = new Vector3(x, y, 0f));
        }

        internal static void InjectScroll(float dx, float dy)
        {
            Queue(() => s_frameScroll = new Vector2(s_frameScroll.x + dx, s_frameScroll.y + dy));
        }

        internal static void InjectKey(KeyCode key, bool down, string character)
        {
            Queue(() =>
            {
                Press(key, down);
                if (down && !string.IsNullOrEmpty(character))
                {
                    s_frameString += character;
                }
            });
        }

        // Called by RunFrame: the injected events become this frame's input.
        internal static void BeginFrame()
        {
            Action[] events;
            lock (s_gate)
            {
                events = s_pendingEvents.ToArray();
                s_pendingEvents.Clear();
                s_touches = s_pendingTouches.ToArray();
                s_pendingTouches.Clear();
            }
            s_down.Clear();
            s_up.Clear();
            s_frameString = string.Empty;
            s_frameScroll = default;
            foreach (var apply in events)
            {
                apply();
            }
        }

        internal static void ResetState()
        {
            lock (s_gate)
            {
                s_pendingEvents.Clear();
                s_pendingTouches.Clear();
            }
            s_touches = Array.Empty<Touch>();
            s_held.Clear();
            s_down.Clear();
            s_up.Clear();
            s_frameString = string.Empty;
            s_frameScroll = default;
            mousePosition = default;
        }

        private static void Press(KeyCode key, bool down)
        {
            if (down)
            {
                s_held.Add(key);
                s_down.Add(key);
            }
            else
            {
                s_held.Remove(key);
                s_up.Add(key);
            }
        }

        private static void Queue(Action apply)
        {
            lock (s_gate)
            {
                s_pendingEvents.Add(apply);
            }
        }
    }

    public struct Mathf
    {
        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static int Max(int a, int b)
        {
            return a > b ? a : b;
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static int Min(int a, int b)
        {
            return a < b ? a : b;
        }

        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Clamp01(float value)
        {
            return Clamp(value, 0f, 1f);
        }

        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f, MidpointRounding.ToEven);
        }

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }

        public static int Abs(int value)
        {
            return Math.Abs(value);
        }
    }

    [Serializable]
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public float magnitude => (float)Math.Sqrt((double)x * x + (double)y * y);

        public static float Distance(Vector2 a, Vector2 b)
        {
            return (a - b).magnitude;
        }

        public static Vector2 operator -(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x - b.x, a.y - b.y);
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"({x:F2}, {y:F2})");
        }
    }

    [Serializable]
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator Vector2(Vector3 v)
        {
            return new Vector2(v.x, v.y);
        }

        public override string ToString()
        {
            return FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
        }
    }

    [Serializable]
    public struct Vector2Int
    {
        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int x { get; set; }

        public int y { get; set; }

        public override string ToString()
        {
            return "(" + x + ", " + y + ")";
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }

        public float y { get; set; }

        public float width { get; set; }

        public float height { get; set; }
    }

    [Serializable]
    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public override string ToString()
        {
            return "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class TooltipAttribute : Attribute
    {
        public readonly string tooltip;

        public TooltipAttribute(string tooltip)
        {
            this.tooltip = tooltip;
        }
    }
}
