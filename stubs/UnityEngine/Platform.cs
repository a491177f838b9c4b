// Stand-in for the Unity engine: platform and player statics (Application, SystemInfo, Screen, QualitySettings, Time,
// PlayerPrefs, Debug, Input), their enums, and the small value types (Mathf, Vector2/3, Vector2Int, Rect, Color32)
// and attributes. Read-only in Unity, the platform statics that the host sets have public setters here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13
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
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public enum BatteryStatus
    {
        Unknown = 0
    }

    public enum ScreenOrientation
    {
        LandscapeLeft = 3
    }

    public enum ColorSpace
    {
        Linear = 1
    }

    public enum TouchPhase
    {
        Began = 0,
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

        public static event LogCallback logMessageReceived;

        public static bool isEditor { get; set; }

        public static string persistentDataPath { get; internal set; }

        public static RuntimePlatform platform { get; set; }

        public static string productName { get; private set; }

        public static string version { get; private set; }

        public static string identifier { get; private set; }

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
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class SystemInfo
    {
        public static string deviceModel { get; private set; }

        public static string deviceName { get; private set; }

        public static string deviceUniqueIdentifier { get; private set; }

        public static string operatingSystem { get; private set; }

        public static string processorType { get; private set; }

        public static int processorCount { get; private set; }

        public static int systemMemorySize { get; private set; }

        public static string graphicsDeviceName { get; private set; }

        public static string graphicsDeviceVendor { get; private set; }

        public static int graphicsMemorySize { get; private set; }

        public static GraphicsDeviceType graphicsDeviceType { get; set; }

        public static bool graphicsUVStartsAtTop { get; private set; }

        public static bool supportsAsyncGPUReadback { get; set; }

        public static float batteryLevel { get; private set; }

        public static BatteryStatus batteryStatus { get; private set; }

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
    }

    public static class Screen
    {
        public static int width { get; private set; }

        public static int height { get; private set; }

        public static float dpi { get; private set; }

        public static ScreenOrientation orientation { get; private set; }

        public static Resolution currentResolution { get; set; }

        // Row 0 is the top screen row (main thread only).
        internal static Color32[] Pixels { get; private set; }

        internal static void ResetDefaults()
        {
            Resize(320, 180);
            currentResolution = new Resolution { width = 320, height = 180 };
            dpi = 96f;
            orientation = ScreenOrientation.LandscapeLeft;
        }

        // A new, black screen of that size.
        internal static void Resize(int newWidth, int newHeight)
        {
            var pixels = new Color32[newWidth * newHeight];
            Array.Fill(pixels, new Color32(0, 0, 0, 255));
            Pixels = pixels;
            width = newWidth;
            height = newHeight;
        }
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; } = ColorSpace.Linear;
    }

    public static class Time
    {
        private static long s_start = Stopwatch.GetTimestamp();

        public static float realtimeSinceStartup => (float)RealtimeSeconds;

        internal static double RealtimeSeconds =>
            Stopwatch.GetElapsedTime(System.Threading.Interlocked.Read(ref s_start)).TotalSeconds;

        internal static void Restart()
        {
            System.Threading.Interlocked.Exchange(ref s_start, Stopwatch.GetTimestamp());
        }
    }

    // Kept in memory for the life of the process (cleared by Engine.Reset).
    public static class PlayerPrefs
    {
        private static readonly Dictionary<string, int> s_values = new Dictionary<string, int>();

        public static int GetInt(string key, int defaultValue)
        {
            return s_values.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static void SetInt(string key, int value)
        {
            s_values[key] = value;
        }

        internal static void DeleteAll()
        {
            s_values.Clear();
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

        internal static void LogException(Exception exception)
        {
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
        private static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> s_up = new HashSet<KeyCode>();
        private static Touch[] s_touches = Array.Empty<Touch>();
        private static string s_frameString = string.Empty;
        private static Vector2 s_frameScroll;

        public static int touchCount => s_touches.Length;

        public static Vector3 mousePosition { get; private set; }

        public static Vector2 mouseScrollDelta => s_frameScroll;

        public static string inputString => s_frameString;

        public static Touch GetTouch(int index)
        {
            return s_touches[index];
        }

        public static bool GetMouseButtonDown(int button)
        {
            return GetKeyDown(KeyCode.Mouse0 + button);
        }

        public static bool GetMouseButtonUp(int button)
        {
            return GetKeyUp(KeyCode.Mouse0 + button);
        }

        public static bool GetKeyDown(KeyCode key)
        {
            return s_down.Contains(key);
        }

        public static bool GetKeyUp(KeyCode key)
        {
            return s_up.Contains(key);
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
            Queue(() =>
            {
                mousePosition = new Vector3(x, y);
                Press(KeyCode.Mouse0 + button, down);
            });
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
            s_down.Clear();
            s_up.Clear();
            s_frameString = string.Empty;
            s_frameScroll = default;
            mousePosition = default;
        }

        private static void Press(KeyCode key, bool down)
        {
            (down ? s_down : s_up).Add(key);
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

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static float Distance(Vector2 a, Vector2 b)
        {
            double dx = a.x - b.x;
            double dy = a.y - b.y;
            return (float)Math.Sqrt(dx * dx + dy * dy);
        }
    }

    // Only the x and y that mousePosition carries.
    public struct Vector3
    {
        public float x;
        public float y;

        public Vector3(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector2Int
    {
        public Vector2Int(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public int x { get; }

        public int y { get; }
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

        public float x { get; }

        public float y { get; }

        public float width { get; }

        public float height { get; }
    }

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
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }
}
