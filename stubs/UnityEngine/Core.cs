// Stand-in for the Unity engine: Object, GameObject, MonoBehaviour, coroutines and their yield instructions,
// the main-thread SynchronizationContext and the frame loop that the host steps (UnityEngine.StandIn.Engine).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using UnityEngine.Networking;
using UnityEngine.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public class Object
    {
        private string _name = string.Empty;

        // Set by Destroy at once: no more messages or coroutine steps. The teardown itself may come later.
        internal bool _destroyed;

        public virtual string name
        {
            get => _name;
            set => _name = value ?? string.Empty;
        }

        // Marks the object destroyed at once; OnDestroy, coroutine teardown and the removal from its GameObject run
        // at the end of the current frame, or immediately when called outside RunFrame.
        public static void Destroy(Object obj)
        {
            Engine.DestroyObject(obj);
        }

        // The stand-in has no scenes to unload, so every object already lives until it is destroyed.
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is null)
            {
                throw new ArgumentNullException(nameof(target));
            }
        }

        public override string ToString()
        {
            return name + " (" + GetType().FullName + ")";
        }
    }

    public sealed class GameObject : Object
    {
        private readonly List<MonoBehaviour> _components = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        public T AddComponent<T>() where T : MonoBehaviour
        {
            if (_destroyed)
            {
                throw new InvalidOperationException("The GameObject '" + name + "' has been destroyed.");
            }
            Engine.InstallMainThreadContext();
            T component;
            try
            {
                component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            }
            catch (TargetInvocationException exception) when (exception.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(exception.InnerException).Throw();
                throw;
            }
            component.gameObject = this;
            _components.Add(component);
            Engine.RegisterBehaviour(component);
            component._awoken = true;
            Engine.SendMessage(component, "Awake", null, null);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in _components)
            {
                if (component is T match)
                {
                    return match;
                }
            }
            return default;
        }

        internal List<MonoBehaviour> Components => _components;
    }

    public class MonoBehaviour : Object
    {
        internal bool _awoken;
        internal bool _started;
        internal bool _torndown;

        public GameObject gameObject { get; internal set; }

        public bool enabled { get; set; } = true;

        public override string name
        {
            get => gameObject != null ? gameObject.name : base.name;
            set
            {
                if (gameObject != null)
                {
                    gameObject.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine != null && routine.Owner == this)
            {
                Engine.StopCoroutine(routine);
            }
        }

        public void StopAllCoroutines()
        {
            Engine.StopAllCoroutines(this);
        }
    }

    public sealed class Coroutine
    {
        internal enum WaitKind
        {
            None,
            NextFrame,
            Seconds,
            EndOfFrame,
            Coroutine,
            Operation
        }

        internal readonly MonoBehaviour Owner;
        internal readonly Stack<IEnumerator> Routines = new Stack<IEnumerator>();
        internal readonly List<Coroutine> Waiters = new List<Coroutine>();
        internal bool Finished;
        internal WaitKind Wait;
        internal int ReadyFrame;
        internal double ResumeAt;
        internal AsyncOperation Operation;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            Routines.Push(routine);
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float Seconds;

        public WaitForSeconds(float seconds)
        {
            Seconds = seconds;
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public WaitForSecondsRealtime(float time)
        {
            waitTime = time;
        }

        public float waitTime { get; set; }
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
    // next RunFrame runs; Send runs inline on the main thread and otherwise queues and blocks until the work ran.
    public sealed class MainThreadContext : SynchronizationContext
    {
        private readonly object _gate = new object();
        private Queue<WorkItem> _queue = new Queue<WorkItem>();
        private bool _retired;

        internal volatile int MainThreadId;

        public override void Post(SendOrPostCallback d, object state)
        {
            if (d == null)
            {
                throw new ArgumentNullException(nameof(d));
            }
            lock (_gate)
            {
                // Work posted to the context of an engine that was reset is dropped, as its objects are gone.
                if (!_retired)
                {
                    _queue.Enqueue(new WorkItem(d, state, null));
                }
            }
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (d == null)
            {
                throw new ArgumentNullException(nameof(d));
            }
            if (Environment.CurrentManagedThreadId == MainThreadId)
            {
                d(state);
                return;
            }
            using (var done = new ManualResetEventSlim(false))
            {
                var item = new WorkItem(d, state, done);
                lock (_gate)
                {
                    if (_retired)
                    {
                        throw new InvalidOperationException("The engine this context belongs to was reset.");
                    }
                    _queue.Enqueue(item);
                }
                done.Wait();
                if (item.Error != null)
                {
                    ExceptionDispatchInfo.Capture(item.Error).Throw();
                }
            }
        }

        public override SynchronizationContext CreateCopy()
        {
            return this;
        }

        // Runs what was queued before the drain started; work queued meanwhile waits for the next frame.
        internal void Drain()
        {
            Queue<WorkItem> batch;
            lock (_gate)
            {
                if (_queue.Count == 0)
                {
                    return;
                }
                batch = _queue;
                _queue = new Queue<WorkItem>();
            }
            while (batch.Count > 0)
            {
                batch.Dequeue().Run();
            }
        }

        internal void Retire()
        {
            Queue<WorkItem> left;
            lock (_gate)
            {
                _retired = true;
                left = _queue;
                _queue = new Queue<WorkItem>();
            }
            foreach (var item in left)
            {
                item.Fail(new InvalidOperationException("The engine this context belongs to was reset."));
            }
        }

        private sealed class WorkItem
        {
            private readonly SendOrPostCallback _callback;
            private readonly object _state;
            private readonly ManualResetEventSlim _done;

            public Exception Error;

            public WorkItem(SendOrPostCallback callback, object state, ManualResetEventSlim done)
            {
                _callback = callback;
                _state = state;
                _done = done;
            }

            public void Run()
            {
                try
                {
                    _callback(_state);
                }
                catch (Exception exception)
                {
                    if (_done == null)
                    {
                        Debug.LogError("Exception in a callback posted to the main thread: " + exception);
                    }
                    Error = exception;
                }
                _done?.Set();
            }

            public void Fail(Exception exception)
            {
                Error = exception;
                _done?.Set();
            }
        }
    }

    // Host-side control of the stand-in engine: resets it, steps frames, paints the screen, injects input and
    // raises the application messages. Objects, coroutines and rendering belong to the thread that runs frames.
    public static class Engine
    {
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<UnityEngine.Coroutine> s_coroutines = new List<UnityEngine.Coroutine>();
        private static readonly List<UnityEngine.Object> s_pendingDestroy = new List<UnityEngine.Object>();
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> s_messages =
            new ConcurrentDictionary<(Type, string), MethodInfo>();
        private static readonly ConcurrentDictionary<string, JavaObject> s_javaClasses =
            new ConcurrentDictionary<string, JavaObject>(StringComparer.Ordinal);
        private static ConcurrentQueue<(int Generation, Action Action)> s_completions =
            new ConcurrentQueue<(int, Action)>();
        private static List<UnityEngine.Coroutine> s_endOfFrame = new List<UnityEngine.Coroutine>();
        private static MainThreadContext s_context = new MainThreadContext();
        private static volatile int s_generation;
        private static bool s_inFrame;
        private static int s_frameCount;
        private static double s_lastFrameStart;

        public static int FrameMilliseconds { get; set; } = 10;

        public static bool EchoLogs { get; set; } = true;

        public static MainThreadContext Context => s_context;

        internal static int FrameCount => s_frameCount;

        internal static int Generation => s_generation;

        // The index of the first frame that counts as "a later frame" for work requested now.
        internal static int NextFrameIndex => s_inFrame ? s_frameCount + 1 : s_frameCount;

        internal static bool InFrame => s_inFrame;

        public static void Reset(string persistentDataPath)
        {
            if (s_inFrame)
            {
                throw new InvalidOperationException("Reset cannot be called from inside a frame.");
            }
            s_generation++;
            foreach (var behaviour in s_behaviours)
            {
                behaviour._destroyed = true;
                behaviour._torndown = true;
            }
            foreach (var coroutine in s_coroutines)
            {
                coroutine.Finished = true;
            }
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_pendingDestroy.Clear();
            s_endOfFrame = new List<UnityEngine.Coroutine>();
            s_completions = new ConcurrentQueue<(int, Action)>();
            s_javaClasses.Clear();
            s_context.Retire();
            s_context = new MainThreadContext { MainThreadId = Environment.CurrentManagedThreadId };
            s_frameCount = 0;
            s_lastFrameStart = 0d;

            Time.Restart();
            Application.ResetDefaults();
            Application.persistentDataPath = persistentDataPath;
            SystemInfo.ResetDefaults();
            Screen.ResetDefaults();
            QualitySettings.activeColorSpace = ColorSpace.Linear;
            PlayerPrefs.DeleteAll();
            Input.ResetState();
            RenderTexture.active = null;
            AsyncGPUReadback.ResetPending();
            if (!string.IsNullOrEmpty(persistentDataPath))
            {
                Directory.CreateDirectory(persistentDataPath);
            }
        }

        public static void RunFrame()
        {
            if (s_inFrame)
            {
                throw new InvalidOperationException("RunFrame cannot be called from inside a frame.");
            }
            InstallMainThreadContext();
            s_inFrame = true;
            try
            {
                var now = Time.RealtimeSeconds;
                Time.deltaTime = s_frameCount == 0 && s_lastFrameStart == 0d ? 0f : (float)(now - s_lastFrameStart);
                s_lastFrameStart = now;

                StartPendingBehaviours();
                Input.BeginFrame();
                RunUpdates();
                ResumeCoroutines();
                s_context.Drain();
                AsyncGPUReadback.CompletePending();
                DeliverCompletions();
                ProcessPendingDestroys();
                RunEndOfFrame();
                ProcessPendingDestroys();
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
                Sleep();
            }
        }

        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            if (condition == null)
            {
                throw new ArgumentNullException(nameof(condition));
            }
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
                Sleep();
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
            if (pixel == null)
            {
                throw new ArgumentNullException(nameof(pixel));
            }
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

        public static Color32 GetScreenPixel(int x, int y)
        {
            if (x < 0 || y < 0 || x >= Screen.width || y >= Screen.height)
            {
                throw new ArgumentOutOfRangeException(nameof(x), "The pixel is outside the screen.");
            }
            return Screen.Pixels[y * Screen.width + x];
        }

        public static void Touch(int fingerId, TouchPhase phase, float x, float y, float pressure = 1f)
        {
            Input.InjectTouch(new UnityEngine.Touch
            {
                fingerId = fingerId,
                phase = phase,
                position = new Vector2(x, y),
                pressure = pressure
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

        public static void MoveMouse(float x, float y)
        {
            Input.InjectMouseMove(x, y);
        }

        public static void Scroll(float dx, float dy)
        {
            Input.InjectScroll(dx, dy);
        }

        public static void KeyDown(KeyCode key, string character = "")
        {
            Input.InjectKey(key, true, character);
        }

        public static void KeyUp(KeyCode key)
        {
            Input.InjectKey(key, false, null);
        }

        public static void SendApplicationPause(bool paused)
        {
            Broadcast("OnApplicationPause", paused);
        }

        public static void SendApplicationFocus(bool focused)
        {
            Broadcast("OnApplicationFocus", focused);
        }

        public static void RegisterJavaClass(string className, JavaObject statics)
        {
            if (string.IsNullOrEmpty(className))
            {
                throw new ArgumentException("A Java class needs a name.", nameof(className));
            }
            s_javaClasses[className] = statics ?? throw new ArgumentNullException(nameof(statics));
        }

        internal static bool TryGetJavaClass(string className, out JavaObject statics)
        {
            return s_javaClasses.TryGetValue(className ?? string.Empty, out statics);
        }

        internal static void InstallMainThreadContext()
        {
            s_context.MainThreadId = Environment.CurrentManagedThreadId;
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

        // Calls a Unity message when the behaviour's class declares it with exactly this signature; exceptions are
        // logged as Unity does. Returns what the message returned.
        internal static object SendMessage(MonoBehaviour behaviour, string message, Type parameterType, object argument)
        {
            var method = FindMessage(behaviour.GetType(), message, parameterType);
            if (method == null)
            {
                return null;
            }
            try
            {
                return method.Invoke(behaviour, parameterType == null ? null : new[] { argument });
            }
            catch (TargetInvocationException exception)
            {
                Debug.LogException(exception.InnerException ?? exception);
                return null;
            }
        }

        private static MethodInfo FindMessage(Type type, string message, Type parameterType)
        {
            var key = (type, parameterType == null ? message : message + "(" + parameterType.Name + ")");
            return s_messages.GetOrAdd(key, _ =>
            {
                const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic |
                                           BindingFlags.DeclaredOnly;
                for (var current = type; current != null && current != typeof(MonoBehaviour); current = current.BaseType)
                {
                    foreach (var method in current.GetMethods(Flags))
                    {
                        if (method.Name != message || method.IsGenericMethodDefinition)
                        {
                            continue;
                        }
                        var parameters = method.GetParameters();
                        if (parameterType == null && parameters.Length == 0)
                        {
                            return method;
                        }
                        if (parameterType != null && parameters.Length == 1 &&
                            parameters[0].ParameterType == parameterType)
                        {
                            return method;
                        }
                    }
                }
                return null;
            });
        }

        private static void Broadcast(string message, bool value)
        {
            InstallMainThreadContext();
            foreach (var behaviour in s_behaviours.ToArray())
            {
                if (!behaviour._destroyed)
                {
                    SendMessage(behaviour, message, typeof(bool), value);
                }
            }
        }

        private static void StartPendingBehaviours()
        {
            // Index loop: behaviours added by a Start are started in the same pass.
            for (var i = 0; i < s_behaviours.Count; i++)
            {
                var behaviour = s_behaviours[i];
                if (behaviour._started || behaviour._destroyed || !behaviour.enabled)
                {
                    continue;
                }
                behaviour._started = true;
                if (SendMessage(behaviour, "Start", null, null) is IEnumerator routine && !behaviour._destroyed)
                {
                    StartCoroutine(behaviour, routine);
                }
            }
        }

        private static void RunUpdates()
        {
            var count = s_behaviours.Count;
            for (var i = 0; i < count && i < s_behaviours.Count; i++)
            {
                var behaviour = s_behaviours[i];
                if (behaviour._started && behaviour.enabled && !behaviour._destroyed)
                {
                    SendMessage(behaviour, "Update", null, null);
                }
            }
        }

        internal static UnityEngine.Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new ArgumentNullException(nameof(routine));
            }
            if (owner._destroyed)
            {
                Debug.LogError("Coroutine couldn't be started because '" + owner.name + "' has been destroyed.");
                return null;
            }
            var coroutine = new UnityEngine.Coroutine(owner, routine);
            s_coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(UnityEngine.Coroutine coroutine)
        {
            Finish(coroutine);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (var coroutine in s_coroutines.ToArray())
            {
                if (coroutine.Owner == owner)
                {
                    Finish(coroutine);
                }
            }
        }

        // Runs the coroutine until its next yield. A yielded IEnumerator runs as a sub-routine at once; the outer
        // routine goes on in the same step when it ends.
        private static void Step(UnityEngine.Coroutine coroutine)
        {
            coroutine.Wait = UnityEngine.Coroutine.WaitKind.None;
            while (!coroutine.Finished)
            {
                var routine = coroutine.Routines.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception exception)
                {
                    Debug.LogError("Exception in coroutine of '" + coroutine.Owner.name + "': " + exception);
                    Finish(coroutine);
                    return;
                }
                if (coroutine.Finished)
                {
                    return;
                }
                if (!moved)
                {
                    coroutine.Routines.Pop();
                    if (coroutine.Routines.Count == 0)
                    {
                        Finish(coroutine);
                        return;
                    }
                    continue;
                }
                switch (routine.Current)
                {
                    case null:
                        WaitFrames(coroutine);
                        return;
                    case WaitForSeconds seconds:
                        WaitSeconds(coroutine, seconds.Seconds);
                        return;
                    case WaitForSecondsRealtime realtime:
                        WaitSeconds(coroutine, realtime.waitTime);
                        return;
                    case WaitForEndOfFrame _:
                        coroutine.Wait = UnityEngine.Coroutine.WaitKind.EndOfFrame;
                        s_endOfFrame.Add(coroutine);
                        return;
                    case UnityEngine.Coroutine other:
                        if (other.Finished || other == coroutine)
                        {
                            WaitFrames(coroutine);
                        }
                        else
                        {
                            coroutine.Wait = UnityEngine.Coroutine.WaitKind.Coroutine;
                            other.Waiters.Add(coroutine);
                        }
                        return;
                    case AsyncOperation operation:
                        coroutine.Wait = UnityEngine.Coroutine.WaitKind.Operation;
                        coroutine.Operation = operation;
                        coroutine.ReadyFrame = NextFrameIndex;
                        return;
                    case IEnumerator nested:
                        coroutine.Routines.Push(nested);
                        continue;
                    default:
                        WaitFrames(coroutine);
                        return;
                }
            }
        }

        private static void WaitFrames(UnityEngine.Coroutine coroutine)
        {
            coroutine.Wait = UnityEngine.Coroutine.WaitKind.NextFrame;
            coroutine.ReadyFrame = NextFrameIndex;
        }

        private static void WaitSeconds(UnityEngine.Coroutine coroutine, float seconds)
        {
            coroutine.Wait = UnityEngine.Coroutine.WaitKind.Seconds;
            coroutine.ReadyFrame = NextFrameIndex;
            coroutine.ResumeAt = Time.RealtimeSeconds + seconds;
        }

        // Ends a coroutine (finished, failed or stopped) and resumes the coroutines that yielded it.
        private static void Finish(UnityEngine.Coroutine coroutine)
        {
            if (coroutine.Finished)
            {
                return;
            }
            coroutine.Finished = true;
            coroutine.Operation = null;
            if (coroutine.Waiters.Count == 0)
            {
                return;
            }
            var waiters = coroutine.Waiters.ToArray();
            coroutine.Waiters.Clear();
            foreach (var waiter in waiters)
            {
                if (!waiter.Finished && !waiter.Owner._destroyed &&
                    waiter.Wait == UnityEngine.Coroutine.WaitKind.Coroutine)
                {
                    Step(waiter);
                }
            }
        }

        private static void ResumeCoroutines()
        {
            var snapshot = s_coroutines.ToArray();
            var now = Time.RealtimeSeconds;
            foreach (var coroutine in snapshot)
            {
                if (coroutine.Finished || coroutine.Owner._destroyed || s_frameCount < coroutine.ReadyFrame)
                {
                    continue;
                }
                switch (coroutine.Wait)
                {
                    case UnityEngine.Coroutine.WaitKind.NextFrame:
                        Step(coroutine);
                        break;
                    case UnityEngine.Coroutine.WaitKind.Seconds:
                        if (now >= coroutine.ResumeAt)
                        {
                            Step(coroutine);
                        }
                        break;
                    case UnityEngine.Coroutine.WaitKind.Operation:
                        if (coroutine.Operation == null || coroutine.Operation.isDone)
                        {
                            coroutine.Operation = null;
                            Step(coroutine);
                        }
                        break;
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
                if (!coroutine.Finished && !coroutine.Owner._destroyed &&
                    coroutine.Wait == UnityEngine.Coroutine.WaitKind.EndOfFrame)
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

        internal static void DestroyObject(UnityEngine.Object obj)
        {
            if (obj is null || obj._destroyed)
            {
                return;
            }
            obj._destroyed = true;
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject.Components)
                {
                    component._destroyed = true;
                }
            }
            if (s_inFrame)
            {
                s_pendingDestroy.Add(obj);
            }
            else
            {
                TearDown(obj);
            }
        }

        private static void ProcessPendingDestroys()
        {
            while (s_pendingDestroy.Count > 0)
            {
                var batch = s_pendingDestroy.ToArray();
                s_pendingDestroy.Clear();
                foreach (var obj in batch)
                {
                    TearDown(obj);
                }
            }
        }

        private static void TearDown(UnityEngine.Object obj)
        {
            switch (obj)
            {
                case GameObject gameObject:
                    foreach (var component in gameObject.Components.ToArray())
                    {
                        TearDownBehaviour(component);
                    }
                    gameObject.Components.Clear();
                    break;
                case MonoBehaviour behaviour:
                    TearDownBehaviour(behaviour);
                    behaviour.gameObject?.Components.Remove(behaviour);
                    break;
                case Texture texture:
                    texture.FreePixels();
                    break;
            }
        }

        private static void TearDownBehaviour(MonoBehaviour behaviour)
        {
            if (behaviour._torndown)
            {
                return;
            }
            behaviour._torndown = true;
            behaviour._destroyed = true;
            StopAllCoroutines(behaviour);
            s_behaviours.Remove(behaviour);
            if (behaviour._awoken)
            {
                SendMessage(behaviour, "OnDestroy", null, null);
            }
        }

        private static void Sleep()
        {
            if (FrameMilliseconds > 0)
            {
                Thread.Sleep(FrameMilliseconds);
            }
        }
    }
}
