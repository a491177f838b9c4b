using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Capture;
using UnityEngine;

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        /// <summary>
        /// Raised on the main thread when the public SDK state changes: previous state, new state, reason.
        /// </summary>
        public event Action<SdkState, SdkState, string> StateChanged;
        internal event Action<SessionRolloverPayload> ConfigPayloadReady;

        internal bool IsMainThreadTimingLoggingEnabled => _enableMainThreadTimingLogs;

        private void Awake()
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
            _unityContext = SynchronizationContext.Current;
            _useStagingServer = PlayerPrefs.GetInt(UseStagingServerPrefsKey, 0) == 1;
            _enableDebugLogs = _enableDebugLogs || PlayerPrefs.GetInt(EnableDebugLogsPrefsKey, 0) == 1;
            AttributionCache.Initialize();
            _offlineStore = new ScreenshotBuffer();
            _offlineStore.InitializeStorage();
            _apiClient = new SessionClient(new ApiHttpClient(() => _enableDebugLogs), GetBaseHostUrl, _unityContext);
            _capturePipeline = new ScreenshotCapturer();
            _eventUploadCancellation = new CancellationTokenSource();
        }

        private bool HasSdkHost()
        {
            return !string.IsNullOrEmpty(GetBaseHostUrl());
        }

        private long BeginSessionLifecycle()
        {
            return Interlocked.Increment(ref _sessionLifecycleToken);
        }

        private void BeginSessionInit(long sessionLifecycleToken)
        {
            QueueSessionUpload(CaptureSessionSnapshot(), GetBaseHostUrl(), sessionLifecycleToken);
        }

        private void SendSessionRequest(SessionRolloverPayload payload, long sessionLifecycleToken)
        {
            TransitionState(SessionState.RequestingSession, "SendSessionRequest");
            Task.Run(new StartSessionContext
            {
                Owner = this,
                payload = payload,
                sessionLifecycleToken = sessionLifecycleToken
            }.StartSessionStateMachineAsync);
        }

        private void OnSessionReady(SessionData session, long sessionLifecycleToken)
        {
            if (!IsLifecycleCurrent(sessionLifecycleToken) || !_isCapturing)
            {
                return;
            }
            _latestSession = session;
            BeginCaptureLoops();
            if (_heartbeatRoutine == null)
            {
                _heartbeatRoutine = StartCoroutine(HeartbeatLoop());
            }
            StartEventUploads();
        }

        private bool IsLifecycleCurrent(long sessionLifecycleToken)
        {
            return sessionLifecycleToken == CurrentSessionLifecycleToken;
        }


        internal bool IsSessionActive(long sessionLifecycleToken, string sessionId)
        {
            return _isCapturing && IsLifecycleCurrent(sessionLifecycleToken) && string.Equals(_latestSession?.sessionId, sessionId, StringComparison.Ordinal);
        }

        private bool HasActiveSession()
        {
            return !string.IsNullOrEmpty(_latestSession?.sessionId);
        }

        // Running phases only apply while capturing; the one exception is Initializing, which
        // StartSessionCore enters just before it sets _isCapturing.
        private void TransitionState(SessionState state, string reason)
        {
            if (!_isCapturing && IsRunningPhase(state) && state != SessionState.Initializing)
            {
                return;
            }
            Volatile.Write(ref _sdkState, (int)state);
            var next = SyncCurrentState();
            var previous = (SdkState)Interlocked.Exchange(ref _publicSdkState, (int)next);
            LogDiagnostic($"state phase={state} sdkState={next} reason={reason}");
            if (state == SessionState.Failed)
            {
                _isCapturing = false;
                InvokeLifecycleCallback(Interlocked.Exchange(ref _startCompletionCallback, null), SdkResponse.ERROR_SESSION_FAILED, BuildErrorJson(SdkResponse.ERROR_SESSION_FAILED, next));
            }
            else if (state == SessionState.Capturing)
            {
                InvokeLifecycleCallback(Interlocked.Exchange(ref _startCompletionCallback, null), SdkResponse.SUCCESS, null);
            }
            var handlers = StateChanged;
            if (previous == next || handlers == null)
            {
                return;
            }
            RunOnMainThread(new StateChangeEvent
            {
                handlers = handlers,
                previousState = previous,
                nextState = next,
                reason = reason
            }.InvokeStateChanged);
        }

        private void RunOnMainThread(SendOrPostCallback callback)
        {
            if (_unityContext != null && SynchronizationContext.Current != _unityContext)
            {
                _unityContext.Post(callback, null);
                return;
            }
            callback(null);
        }

        private SdkState SyncCurrentState()
        {
            var state = (SessionState)Volatile.Read(ref _sdkState);
            switch (state)
            {
                case SessionState.Idle:
                case SessionState.Stopped:
                case SessionState.Failed:
                case SessionState.Aborted:
                    return SdkState.SDK_STATE_IDLE;
                case SessionState.Stopping:
                    return SdkState.SDK_STATE_STOPPING;
                case SessionState.Paused:
                    return SdkState.SDK_STATE_PAUSED;
                default:
                    return _capturePaused ? SdkState.SDK_STATE_PAUSED : SdkState.SDK_STATE_CAPTURING;
            }
        }

        private static bool IsRunningPhase(SessionState state)
        {
            return state != SessionState.Idle && state != SessionState.Stopping && state != SessionState.Stopped &&
                   state != SessionState.Failed && state != SessionState.Aborted;
        }

        private void InvokeLifecycleCallback(Action<SdkResponse, string> callback, SdkResponse response, string errorJson)
        {
            if (callback == null)
            {
                return;
            }
            RunOnMainThread(new CallbackInvocation
            {
                callback = callback,
                response = response,
                errorMessage = errorJson
            }.InvokeCallback);
        }

        private string BuildErrorJson(SdkResponse response, SdkState state)
        {
            return JsonUtility.ToJson(new LifecycleError
            {
                error = response.ToString(),
                code = (int)response,
                state = state.ToString(),
                message = response == SdkResponse.ERROR_SESSION_FAILED ? _lastLifecycleErrorMessage : null
            });
        }

        private void FinalizeStop(bool invokeStopCallback)
        {
            var callback = _stopCompletionCallback;
            _stopCompletionCallback = null;
            if (invokeStopCallback)
            {
                InvokeLifecycleCallback(callback, SdkResponse.SUCCESS, null);
            }
        }

        // Ends the stopped session on the backend, so the next Start begins a fresh one.
        private void ReleaseStoppedSession(string sessionIdAtStop)
        {
            if (string.IsNullOrEmpty(sessionIdAtStop))
            {
                return;
            }
            Task.Run(new StopSessionRequest
            {
                Owner = this,
                endpoint = "/api/v4/sessions/" + sessionIdAtStop + "/end",
                sessionId = sessionIdAtStop
            }.StopSessionAsync);
        }

        private Task SendSessionEndAsync(string endpoint, string sessionId, CancellationToken cancellationToken)
        {
            var stateMachine = new EndSessionStateMachine
            {
                State = -1,
                Builder = AsyncTaskMethodBuilder.Create(),
                Owner = this,
                endpoint = endpoint,
                sessionId = sessionId,
                cancellationToken = cancellationToken
            };
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private void ClearSessionData()
        {
            _latestSession = null;
            _flushAndEndRoutine = null;
            lock (_screenshotLock)
            {
                _taps.Clear();
                _swipes.Clear();
                _longPresses.Clear();
                _keyEvents.Clear();
                _mouseButtons.Clear();
                _scrolls.Clear();
                _offlineStore.ReleaseScreenshots(_screenshots);
                ObjectPools.ReturnScreenshotRecordList(_screenshots);
                _screenshots = ObjectPools.RentScreenshotRecordList();
                _inMemoryScreenshotBytes = 0L;
            }
        }

        private void CancelPendingRequests()
        {
            var previous = Interlocked.Exchange(ref _eventUploadCancellation, new CancellationTokenSource());
            previous?.Cancel();
        }

        private void StopUploadRoutines(bool stopHeartbeat)
        {
            if (_sendDataRoutine != null)
            {
                StopCoroutine(_sendDataRoutine);
                _sendDataRoutine = null;
            }
            if (stopHeartbeat)
            {
                StopHeartbeatRoutine(true);
            }
        }

        private void ClearStoredSessionPayload()
        {
            _configRequestSent = false;
        }

        private void TryDeliverPersistedSessionPayload()
        {
            _configRequestSent = true;
        }

        // Event archives are written per session; a session that ended without uploading
        // them leaves its directory behind.
        private void DeleteIncompleteSessionDirectories()
        {
            var archiveDirectory = _apiClient?.ArchiveDirectory;
            if (Volatile.Read(ref _eventUploadInFlight) != 0 || string.IsNullOrEmpty(archiveDirectory) || !Directory.Exists(archiveDirectory))
            {
                return;
            }
            foreach (var directory in Directory.GetDirectories(archiveDirectory))
            {
                try
                {
                    Directory.Delete(directory, true);
                }
                catch (Exception ex)
                {
                    LogWarning("could not delete incomplete session directory. path=" + directory + " error=" + ex.Message);
                }
            }
        }

        private void PublishDebugHudState()
        {
            LogDiagnostic($"debug hud state={CurrentState} sessionId={CurrentSessionId ?? "<none>"} paused={_capturePaused} bufferedBytes={GetBufferedBytes()}");
        }

        private static string FormatLogMessage(string message)
        {
            return "zalreMexSDK [" + DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss.fff zzz") + "]: " + message;
        }

        private static void LogInfo(string message) => UnityEngine.Debug.Log(FormatLogMessage(message));
        private static void LogWarning(string message) => UnityEngine.Debug.LogWarning(FormatLogMessage(message));
        private static void LogFailure(string message) => UnityEngine.Debug.LogError(FormatLogMessage(message));

        private static void RecordDiagnostic(string message)
        {
            if (_instance != null && _instance._enableDebugLogs)
            {
                LogInfo(message);
            }
        }

        internal void LogDiagnostic(string message)
        {
            if (_enableDebugLogs)
            {
                LogInfo(message);
            }
        }


        internal void RecordMainThreadCaptureStage(string stageName, int elapsedMs)
        {
            LogInfo($"main-thread capture stage={stageName} elapsedMs={elapsedMs}");
        }

        private void LogMainThreadTiming(string label, Stopwatch stopwatch)
        {
            if (stopwatch != null)
            {
                LogInfo($"main-thread timing label={label} elapsedMs={stopwatch.Elapsed.TotalMilliseconds:F2}");
            }
        }

        private static string FormatBytes(long bytes)
        {
            if (bytes < 1024L)
            {
                return bytes + " B";
            }
            return bytes < 1024L * 1024L ? $"{bytes / 1024d:F1} KB" : $"{bytes / 1048576d:F2} MB";
        }

        private static long CurrentTimeMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        internal static int ElapsedMilliseconds(long startTimestamp)
        {
            return (int)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;
        }

        [Serializable]
        private sealed class LifecycleError
        {
            public string error;
            public int code;
            public string state;
            public string message;
        }
    }
}
