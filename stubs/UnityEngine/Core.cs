// Stand-in for the Unity engine: Object, GameObject, MonoBehaviour, coroutines and their yield instructions,
// the main-thread SynchronizationContext and the frame loop that the host steps (UnityEngine.StandIn.Engine).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        // Frees a texture's pixels at once; the stand-in has nothing else to tear down.
        public static void Destroy(Object obj)
        {
            (obj as Texture)?.FreePixels();
        }

        // The stand-in has no scenes to unload, so every object already lives until it is destroyed.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public sealed class GameObject : Object
    {
        public GameObject(string name)
        {
            Name = name;
        }

        internal string Name { get; }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            Engine.InstallMainThreadContext();
            var component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            component.gameObject = this;
            Engine.RegisterBehaviour(component);
            Engine.SendMessage(component, "Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        public GameObject gameObject { get; internal set; }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine.Finished = true;
        }
    }

    public sealed class Coroutine
    {
        internal enum WaitKind
        {
            None,
            NextFrame,
            Seconds,
            EndOfFrame
        }

        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;
        // The coroutine that yielded this one's routine and waits for it to end.
        internal readonly Coroutine Parent;
        internal bool Finished;
        internal WaitKind Wait;
        internal int ReadyFrame;
        internal double ResumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine, Coroutine parent)
        {
            Owner = owner;
            Routine = routine;
            Parent = parent;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        internal readonly float Seconds;

        public WaitForSecondsRealtime(float time)
        {
            Seconds = time;
        }
    }

    public sealed class WaitForEndOfFrame
    {
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}

namespace UnityEngine.StandIn
{
    // The SynchronizationContext of the main thread (Unity installs one of its own there). Post queues work that the
    // next RunFrame runs.
    internal sealed class MainThreadContext : SynchronizationContext
    {
        private readonly object _gate = new object();
        private Queue<(SendOrPostCallback Callback, object State)> _queue = new Queue<(SendOrPostCallback, object)>();

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (_gate)
            {
                _queue.Enqueue((d, state));
            }
        }

        // Runs what was queued before the drain started; work queued meanwhile waits for the next frame.
        internal void Drain()
        {
            Queue<(SendOrPostCallback Callback, object State)> batch;
            lock (_gate)
            {
                if (_queue.Count == 0)
                {
                    return;
                }
                batch = _queue;
                _queue = new Queue<(SendOrPostCallback, object)>();
            }
            while (batch.Count > 0)
            {
                var item = batch.Dequeue();
                try
                {
                    item.Callback(item.State);
                }
                catch (Exception exception)
                {
                    Debug.LogError("Exception in a callback posted to the main thread: " + exception);
                }
            }
        }
    }

    // Host-side control of the stand-in engine: resets it, steps frames, paints the screen and injects input.
    // Objects, coroutines and rendering belong to the thread that runs frames.
    public static class Engine
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<UnityEngine.Coroutine> s_coroutines = new List<UnityEngine.Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_messages =
            new Dictionary<(Type, string), MethodInfo>();
        private static readonly ConcurrentDictionary<string, JavaObject> s_javaClasses =
            new ConcurrentDictionary<string, JavaObject>();
        private static ConcurrentQueue<(int Generation, Action Action)> s_completions =
            new ConcurrentQueue<(int, Action)>();
        private static List<UnityEngine.Coroutine> s_endOfFrame = new List<UnityEngine.Coroutine>();
        private static MainThreadContext s_context = new MainThreadContext();
        private static volatile int s_generation;
        private static bool s_inFrame;
        private static int s_frameCount;

        public static int FrameMilliseconds { get; } = 10;

        public static bool EchoLogs { get; set; } = true;

        internal static int FrameCount => s_frameCount;

        internal static int Generation => s_generation;

        // The index of the first frame that counts as "a later frame" for work requested now.
        internal static int NextFrameIndex => s_inFrame ? s_frameCount + 1 : s_frameCount;

        public static void Reset(string persistentDataPath)
        {
            s_generation++;
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_endOfFrame = new List<UnityEngine.Coroutine>();
            s_completions = new ConcurrentQueue<(int, Action)>();
            s_javaClasses.Clear();
            s_context = new MainThreadContext();
            s_frameCount = 0;

            Time.Restart();
            Application.ResetDefaults();
            Application.persistentDataPath = persistentDataPath;
            SystemInfo.ResetDefaults();
            Screen.ResetDefaults();
            PlayerPrefs.DeleteAll();
            Input.ResetState();
            RenderTexture.active = null;
            AsyncGPUReadback.ResetPending();
            Directory.CreateDirectory(persistentDataPath);
        }

        public static void RunFrame()
        {
            InstallMainThreadContext();
            s_inFrame = true;
            try
            {
                Input.BeginFrame();
                RunUpdates();
                ResumeCoroutines();
                s_context.Drain();
                AsyncGPUReadback.CompletePending();
                DeliverCompletions();
                RunEndOfFrame();
            }
            finally
            {
                s_frameCount++;
                s_inFrame = false;
            }
        }

        public static void RunFor(float seconds)
        {
            var end = Time.RealtimeSeconds + seconds;
            while (true)
            {
                RunFrame();
                if (Time.RealtimeSeconds >= end)
                {
                    return;
                }
                Thread.Sleep(FrameMilliseconds);
            }
        }

        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            var end = Time.RealtimeSeconds + timeoutSeconds;
            while (true)
            {
                RunFrame();
                if (condition())
                {
                    return true;
                }
                if (Time.RealtimeSeconds >= end)
                {
                    return condition();
                }
                Thread.Sleep(FrameMilliseconds);
            }
        }

        public static void SetScreenSize(int width, int height)
        {
            Screen.Resize(width, height);
            Screen.currentResolution = new Resolution { width = width, height = height };
        }

        // (x, y) are screen coordinates with y = 0 at the top row.
        public static void Paint(Func<int, int, Color32> pixel)
        {
            var buffer = Screen.Pixels;
            var width = Screen.width;
            var height = Screen.height;
            for (var y = 0; y < height; y++)
            {
                for (var x = 0; x < width; x++)
                {
                    buffer[y * width + x] = pixel(x, y);
                }
            }
        }

        public static void Touch(int fingerId, TouchPhase phase, float x, float y)
        {
            Input.InjectTouch(new UnityEngine.Touch
            {
                fingerId = fingerId,
                phase = phase,
                position = new Vector2(x, y),
                pressure = 1f
            });
        }

        public static void MouseDown(int button, float x, float y)
        {
            Input.InjectMouseButton(button, true, x, y);
        }

        public static void MouseUp(int button, float x, float y)
        {
            Input.InjectMouseButton(button, false, x, y);
        }

        public static void Scroll(float dx, float dy)
        {
            Input.InjectScroll(dx, dy);
        }

        public static void KeyDown(KeyCode key, string character)
        {
            Input.InjectKey(key, true, character);
        }

        public static void KeyUp(KeyCode key)
        {
            Input.InjectKey(key, false, null);
        }

        public static void RegisterJavaClass(string className, JavaObject statics)
        {
            s_javaClasses[className] = statics;
        }

        internal static bool TryGetJavaClass(string className, out JavaObject statics)
        {
            return s_javaClasses.TryGetValue(className, out statics);
        }

        internal static void InstallMainThreadContext()
        {
            if (SynchronizationContext.Current != s_context)
            {
                SynchronizationContext.SetSynchronizationContext(s_context);
            }
        }

        // Thread-safe: queues main-thread work that the next frame's completion phase runs (dropped after a Reset).
        internal static void QueueCompletion(int generation, Action action)
        {
            if (generation == s_generation)
            {
                s_completions.Enqueue((generation, action));
            }
        }

        internal static void RegisterBehaviour(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
        }

        // Raises OnApplicationPause(bool) / OnApplicationFocus(bool) on every behaviour, as Unity does when the app
        // goes to the background and comes back.
        public static void SendApplicationPause(bool paused) => SendToAll("OnApplicationPause", paused);

        public static void SendApplicationFocus(bool focused) => SendToAll("OnApplicationFocus", focused);

        private static void SendToAll(string message, bool value)
        {
            foreach (var behaviour in s_behaviours.ToArray())
            {
                SendMessage(behaviour, message, value);
            }
        }

        // Calls a Unity message when the behaviour's class declares it with exactly these arguments; exceptions are
        // logged as Unity does.
        internal static void SendMessage(MonoBehaviour behaviour, string message, params object[] args)
        {
            var type = behaviour.GetType();
            if (!s_messages.TryGetValue((type, message), out var method))
            {
                method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    Array.ConvertAll(args, arg => arg.GetType()));
                s_messages[(type, message)] = method;
            }
            try
            {
                method?.Invoke(behaviour, args);
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
            }
        }

        private static void RunUpdates()
        {
            // Behaviours added during this pass get their first Update on the next frame.
            var count = s_behaviours.Count;
            for (var i = 0; i < count; i++)
            {
                SendMessage(s_behaviours[i], "Update");
            }
        }

        internal static UnityEngine.Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new UnityEngine.Coroutine(owner, routine, null);
            s_coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        // Runs the coroutine until its next yield. A yielded IEnumerator runs at once as a coroutine of its own that the
        // outer one waits on: the outer routine goes on when it ends, and stopping the outer one (as in Unity) leaves
        // it running to its own end.
        private static void Step(UnityEngine.Coroutine coroutine)
        {
            coroutine.Wait = UnityEngine.Coroutine.WaitKind.None;
            bool moved;
            try
            {
                moved = coroutine.Routine.MoveNext();
            }
            catch (Exception exception)
            {
                Debug.LogError("Exception in coroutine of '" + coroutine.Owner.gameObject.Name + "': " + exception);
                for (var failed = coroutine; failed != null; failed = failed.Parent)
                {
                    failed.Finished = true;
                }
                return;
            }
            if (coroutine.Finished)
            {
                return;
            }
            if (!moved)
            {
                coroutine.Finished = true;
                if (coroutine.Parent != null && !coroutine.Parent.Finished)
                {
                    Step(coroutine.Parent);
                }
                return;
            }
            switch (coroutine.Routine.Current)
            {
                case WaitForSecondsRealtime realtime:
                    coroutine.Wait = UnityEngine.Coroutine.WaitKind.Seconds;
                    coroutine.ReadyFrame = NextFrameIndex;
                    coroutine.ResumeAt = Time.RealtimeSeconds + realtime.Seconds;
                    return;
                case WaitForEndOfFrame _:
                    coroutine.Wait = UnityEngine.Coroutine.WaitKind.EndOfFrame;
                    s_endOfFrame.Add(coroutine);
                    return;
                case IEnumerator nested:
                    var child = new UnityEngine.Coroutine(coroutine.Owner, nested, coroutine);
                    s_coroutines.Add(child);
                    Step(child);
                    return;
                default:
                    // null: the next frame.
                    coroutine.Wait = UnityEngine.Coroutine.WaitKind.NextFrame;
                    coroutine.ReadyFrame = NextFrameIndex;
                    return;
            }
        }

        private static void ResumeCoroutines()
        {
            var snapshot = s_coroutines.ToArray();
            var now = Time.RealtimeSeconds;
            foreach (var coroutine in snapshot)
            {
                if (coroutine.Finished || s_frameCount < coroutine.ReadyFrame)
                {
                    continue;
                }
                if (coroutine.Wait == UnityEngine.Coroutine.WaitKind.NextFrame ||
                    (coroutine.Wait == UnityEngine.Coroutine.WaitKind.Seconds && now >= coroutine.ResumeAt))
                {
                    Step(coroutine);
                }
            }
            s_coroutines.RemoveAll(c => c.Finished);
        }

        private static void RunEndOfFrame()
        {
            var batch = s_endOfFrame;
            s_endOfFrame = new List<UnityEngine.Coroutine>();
            foreach (var coroutine in batch)
            {
                if (!coroutine.Finished)
                {
                    Step(coroutine);
                }
            }
            s_coroutines.RemoveAll(c => c.Finished);
        }

        private static void DeliverCompletions()
        {
            var queue = s_completions;
            var count = queue.Count;
            while (count-- > 0 && queue.TryDequeue(out var item))
            {
                // A worker may have queued into the new queue just as a Reset swapped it in.
                if (item.Generation != s_generation)
                {
                    continue;
                }
                try
                {
                    item.Action();
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }
}
