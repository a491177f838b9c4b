/*
 * Drives the lifecycle of a gameplay capture session as a Unity MonoBehaviour. The public Start,
 * Pause, Resume and Stop methods check the current SdkState, keep any completion callback, and
 * hand off to internal routines. Starting resets per-session counters and flags, takes a new
 * lifecycle token and begins session initialisation; BeginCaptureLoops then applies the server
 * capture config and starts the periodic capture runner. A stop can come from the caller, a
 * max-duration timer, storage limits, disk failure, network health or upload errors, and every
 * stop path goes through TearDownCapture. Session metadata is gathered from Unity's SystemInfo,
 * Screen and Application plus Android Java calls into a snapshot, which is then mapped onto the
 * session and custom-event payloads.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using App.Capture;
using UnityEngine;

namespace DalneRen.SDK
{
    /// <summary>
    /// Singleton SDK class with lifecycle methods for gameplay capture sessions.
    /// </summary>
    public sealed partial class IxdaRex : MonoBehaviour
    {
        /// <summary>
        /// Sent as sdk.version in every payload that ToSessionRequest builds, so the server sees
        /// which SDK build produced a session.
        /// </summary>
        public const string SdkVersion = "3.9.0";
        private const string DefaultBaseUrl = "https://sdk.example";
        private const string StagingBaseUrl = "https://sdk-qa.example";
        private const string SessionEndpointPath = "/api/v4/session";
        public const string UseStagingServerPrefsKey = "IxdaRex.UseStagingServer";
        public const string EnableDebugLogsPrefsKey = "IxdaRex.EnableDebugLogs";
        /// <summary>
        /// Used when the server config gives no positive maxStorageSizeMb;
        /// CurrentMaxStorageSizeBytes turns the 100 into 104857600 bytes.
        /// </summary>
        private const int DefaultMaxStorageSizeMb = 100;
        /// <summary>
        /// Fallback for CurrentMaxStorageDurationSecs when the config value is missing, zero or
        /// negative; 900 seconds is 15 minutes.
        /// </summary>
        private const int DefaultMaxStorageDurationSecs = 900;
        private const int DefaultMinUploadBitsPerSecond = 1000000;
        /// <summary>
        /// 8 * 1024 * 1024 evaluates to 8388608 bytes.
        /// </summary>
        private const long DefaultMaxInMemoryScreenshotBytes = 8 * 1024 * 1024;
        private static IxdaRex _instance;

        /// <summary>
        /// The Request* stop methods compare this with SynchronizationContext.Current. When it is
        /// set and the caller is on another context, the stop is posted here instead of running
        /// inline. When it is null, stops always run on the calling thread.
        /// </summary>
        private SynchronizationContext _unityContext;
        private int _sdkState;
        /// <summary>
        /// Set true by StartSessionCore and ResumeCaptureAfterRollover and cleared first thing in
        /// TearDownCapture. The automatic stop handlers check it, so a stop that arrives after
        /// teardown does nothing.
        /// </summary>
        private bool _isCapturing;
        private Action<SdkResponse, string> _startCompletionCallback;
        private Action<SdkResponse, string> _stopCompletionCallback;
        private string _lastLifecycleErrorMessage;
        /// <summary>
        /// Volatile because it is written on the Unity thread by Pause, Resume and teardown and may
        /// be read without a lock elsewhere.
        /// </summary>
        private volatile bool _capturePaused;
        private PeriodicCapture _runner;
        private InputTracker _inputTracker;
        private bool _useStagingServer;
        [SerializeField] private bool _enableDebugLogs;
        [SerializeField] private bool _enableMainThreadTimingLogs;
        private bool _configRequestSent;
        private SessionData _latestSession;
        private string _pendingInGameIdUpdate;
        private bool _hasPendingInGameIdUpdate;
        private bool _inGameIdUpdateInProgress;
        private bool _suppressEventUploads;
        private bool _cpuThrottleActive;

        private Coroutine _sendDataRoutine;
        private Coroutine _flushAndEndRoutine;
        private Coroutine _maxSessionDurationRoutine;
        private Coroutine _memoryDiagnosticsRoutine;
        private Coroutine _heartbeatRoutine;
        private string _inGameId;
        private string _developerPayload;
        private int _totalFramesCaptured;
        private int _totalEventsRecorded;
        /// <summary>
        /// Read with Volatile.Read in ResetSessionState; stale offline files and archives are
        /// cleaned only when this count is zero.
        /// </summary>
        private int _eventUploadInFlight;
        private CancellationTokenSource _eventUploadCancellation;
        private long _inMemoryScreenshotBytes;
        private int _activeEventZipFileCount;
        private int _totalEventZipFileCount;
        private long _activeEventZipBytes;
        private long _lastEventZipBytes;
        private const int MaxPendingFrames = 3;
        private Thread _encodeThread;
        /// <summary>
        /// Raised by TearDownCapture just before _encodeSignal is set, so the encode thread sees
        /// the stop request once it wakes.
        /// </summary>
        private volatile bool _encodeStopRequested;
        private volatile bool _resumeCaptureAfterSessionRollover;
        private int _pendingFrameCount;
        private bool _slowNetworkMode;
        private int _slowNetworkConsecutiveSlowTickCount;
        private int _offlineNetworkConsecutiveBlockedTickCount;
        private double _lastMeasuredUploadBytesPerSecond;
        /// <summary>
        /// Like the other *StopRequested ints, this is a 0/1 guard set with Interlocked.Exchange.
        /// Only the caller that changes it from 0 to 1 goes on to stop the session, and the stop
        /// handler sets it back to 0 when it finishes or finds nothing capturing.
        /// </summary>
        private int _storageLimitStopRequested;
        private int _persistentStorageFailureStopRequested;
        private int _slowNetworkStopRequested;
        private int _bufferedDurationStopRequested;
        private long _heartbeatInFlightRequestId;
        private long _nextHeartbeatRequestId;
        private long _lastHeartbeatConfirmedMs;
        /// <summary>
        /// Identifies the current start; it is read through CurrentSessionLifecycleToken and
        /// carried with asynchronous work so stale results can be recognised.
        /// </summary>
        private long _sessionLifecycleToken;
        private int _cachedMetadataMemoryUsageMb;
        private string _cachedMetadataScreenOrientation;
        private SessionClient _apiClient;
        private ScreenshotBuffer _offlineStore;
        private ScreenshotCapturer _capturePipeline;
        private const float FinalFlushUploadWaitTimeoutSeconds = 10f;
        private const int UploadUrlRefreshRetryLimit = 2;
        private const float MemoryDiagnosticsIntervalSeconds = 15f;
        /// <summary>
        /// Serialized inspector value that ApplyCaptureConfig falls back to when the server config
        /// has no positive capture interval.
        /// </summary>
        [SerializeField] private float _captureIntervalSeconds = 3f;
        /// <summary>
        /// Starts at 1 and is set back to 1 by StartSessionCore for each new session.
        /// </summary>
        private long _eventSequenceNumber = 1L;
        /// <summary>
        /// Created unsignalled. TearDownCapture calls Set after raising _encodeStopRequested, which
        /// releases one waiting encode thread so it can notice the stop.
        /// </summary>
        private readonly AutoResetEvent _encodeSignal = new AutoResetEvent(false);
        /// <summary>
        /// -1 means no "no Wi-Fi since" time is recorded; start, rollover resume and teardown all
        /// put it back to -1.
        /// </summary>
        private long _noWifiSinceTimestampMs = -1L;
        /// <summary>
        /// Fallback used by CurrentCaptureIntervalSeconds, overwritten by ApplyCaptureConfig
        /// whenever a capture config is present.
        /// </summary>
        internal float CaptureIntervalSeconds { get; set; } = 3f;
        /// <summary>
        /// Null while no API client exists.
        /// </summary>
        public string CurrentSessionId => _apiClient?.SessionId;
        public SdkState CurrentState => SyncCurrentState();
        /// <summary>
        /// The runner is created by CreateRunner on first access and reused after that.
        /// </summary>
        private PeriodicCapture Runner => _runner ?? (_runner = CreateRunner());
        /// <summary>
        /// Interlocked.Read gives an atomic 64-bit read even where long reads are not atomic, such
        /// as 32-bit runtimes.
        /// </summary>
        private long CurrentSessionLifecycleToken => Interlocked.Read(ref _sessionLifecycleToken);
        /// <summary>
        /// A positive server interval wins over the property. For example, a config interval of 0
        /// or a missing config falls back to CaptureIntervalSeconds, which is 3 unless changed.
        /// </summary>
        private float CurrentCaptureIntervalSeconds => _latestSession?.captureConfig?.captureIntervalSeconds is float captureInterval && captureInterval > 0f ? captureInterval : CaptureIntervalSeconds;
        private int CurrentMaxStorageDurationSecs {
            get {
                var configValue = _latestSession?.captureConfig?.maxStorageDurationSecs;
                // Only positive config values count; 0, a negative value or a missing config all
                // give 900.
                return configValue.HasValue && configValue.Value > 0 ? configValue.Value : DefaultMaxStorageDurationSecs;
            }
        }
        private long CurrentMaxStorageSizeBytes {
            get {
                var configValue = _latestSession?.captureConfig?.maxStorageSizeMb;
                var configSizeMb = configValue.HasValue && configValue.Value > 0 ? configValue.Value : DefaultMaxStorageSizeMb;
                // configSizeMb is an int, and multiplying by 1024L widens it to long before
                // overflow can happen. For example, 4096 MB gives 4294967296 bytes, which does not
                // fit in an int. The default of 100 gives 104857600.
                return configSizeMb * 1024L * 1024L;
            }
        }
        /// <summary>
        /// Attempts to enter the SDK_STATE_CAPTURING state and start the SDK's capture lifecycle.
        /// </summary>
        public void Start(string inGameId = null, string developerPayload = null, Action<SdkResponse, string> callbackOnComplete = null)
        {
            // In the editor the callback gets ERROR_NOT_SUPPORTED and no state is touched.
            if (Application.isEditor)
            {
                Debug.Log(FormatLogMessage("not supported in the unity editor."));
                InvokeLifecycleCallback(callbackOnComplete, SdkResponse.ERROR_NOT_SUPPORTED, BuildErrorJson(SdkResponse.ERROR_NOT_SUPPORTED, CurrentState));
                return;
            }
            if (_enableDebugLogs)
            {
                LogDiagnostic($"Starting session (SDK version{SdkVersion})");
                LogDiagnostic($"platform={Application.platform}, gfx={SystemInfo.graphicsDeviceType}, graphicsUVStartsAtTop={SystemInfo.graphicsUVStartsAtTop}");
                LogDiagnostic($"supportsAsyncGPUReadback={SystemInfo.supportsAsyncGPUReadback}");
            }
            // A start is accepted only from SDK_STATE_IDLE; capturing, paused or any other state
            // reports ERROR_STATE_NOT_IDLE with the state it found.
            var state = CurrentState;
            if (state != SdkState.SDK_STATE_IDLE)
            {
                if (_enableDebugLogs)
                {
                    Debug.Log(FormatLogMessage($"Cannot start: state is {state}, expected SDK_STATE_IDLE"));
                }
                InvokeLifecycleCallback(callbackOnComplete, SdkResponse.ERROR_STATE_NOT_IDLE, BuildErrorJson(SdkResponse.ERROR_STATE_NOT_IDLE, state));
                return;
            }
            // The callback is kept in a field, not invoked here, because initialisation continues
            // asynchronously after this method returns.
            _startCompletionCallback = callbackOnComplete;

            StartSessionCore(inGameId, developerPayload);
        }
        private void StartSessionCore(string inGameId, string developerPayload)
        {
            // Taken before anything else so the token given to BeginSessionInit identifies this
            // start; HandleSessionBuildResult uses IsLifecycleCurrent to drop results that carry
            // an older token.
            var sessionLifecycleToken = BeginSessionLifecycle();
            // Cleared so a rollover resume requested by an earlier session cannot carry into this
            // one.
            _resumeCaptureAfterSessionRollover = false;
            DeleteIncompleteSessionDirectories();
            TransitionState(SessionState.Initializing, "Start");
            // ResetSessionState runs after the Initializing transition and before the new ids are
            // stored, so the previous session's timers, frames and data are cleared first.
            ResetSessionState();
            // Whitespace-only ids become null; anything else is trimmed, for example "  p42 "
            // becomes "p42". The API client gets the same value.
            _inGameId = string.IsNullOrWhiteSpace(inGameId) ? null : inGameId.Trim();
            _apiClient?.SetInGameId(_inGameId);
            // The developer payload is kept as given, without trimming; only null or empty becomes
            // null.
            _developerPayload = string.IsNullOrEmpty(developerPayload) ? null : developerPayload;
            _isCapturing = true;
            _capturePaused = false;
            _suppressEventUploads = false;
            _cpuThrottleActive = false;
            _eventSequenceNumber = 1L;
            _totalFramesCaptured = 0;
            _totalEventsRecorded = 0;
            _encodeStopRequested = false;
            _noWifiSinceTimestampMs = -1L;
            ClearStoredSessionPayload();
            ResetStopFlags();
            InitializeInputTracker();
            _slowNetworkMode = false;
            _slowNetworkConsecutiveSlowTickCount = 0;
            _offlineNetworkConsecutiveBlockedTickCount = 0;
            _lastMeasuredUploadBytesPerSecond = 0d;
            PublishDebugHudState();
            // Session initialisation is started last, after every counter and flag above has been
            // reset.
            BeginSessionInit(sessionLifecycleToken);
        }
        /// <summary>
        /// Pauses an already captured session.
        /// </summary>
        public SdkResponse Pause()
        {
            // Pause is synchronous and returns its result directly, unlike Start, Resume and Stop,
            // which report through callbacks. It works only while capturing.
            var state = CurrentState;
            if (state != SdkState.SDK_STATE_CAPTURING)
            {
                if (_enableDebugLogs)
                {
                    Debug.Log(FormatLogMessage($"Cannot pause: state is {state}, expected SDK_STATE_CAPTURING"));
                }
                return SdkResponse.ERROR_STATE_NOT_CAPTURING;
            }
            // The pause flag is set before the runner is stopped; the session, heartbeat and
            // upload routines are not touched here.
            _capturePaused = true;
            Runner.StopCapture();
            TransitionState(SessionState.Paused, "Pause");
            LogDiagnostic("Capture paused sessionId=" + (CurrentSessionId ?? "<none>"));
            return SdkResponse.SUCCESS;
        }
        /// <summary>
        /// Attempts to exit the SDK_STATE_CAPTURING state and finish the capture.
        /// </summary>
        public void Stop(Action<SdkResponse, string> callbackOnComplete = null)
        {
            // Every caller-initiated stop is tagged with the reason "ManualOrExternal".
            StopCaptureInternal("ManualOrExternal", callbackOnComplete);
        }
        /// <summary>
        /// Resumes a paused session.
        /// </summary>
        public void Resume(Action<SdkResponse, string> callbackOnComplete = null)
        {
            // Resume is accepted only from SDK_STATE_PAUSED, and then only while a session with a
            // non-empty id is still held.
            var state = CurrentState;
            if (state != SdkState.SDK_STATE_PAUSED)
            {
                if (_enableDebugLogs)
                {
                    Debug.Log(FormatLogMessage($"Cannot resume: state is {state}, expected SDK_STATE_PAUSED"));
                }
                InvokeLifecycleCallback(callbackOnComplete, SdkResponse.ERROR_STATE_NOT_PAUSED, BuildErrorJson(SdkResponse.ERROR_STATE_NOT_PAUSED, CurrentState));
                return;
            }
            if (_latestSession == null || string.IsNullOrEmpty(_latestSession.sessionId))
            {
                if (_enableDebugLogs)
                {
                    Debug.Log(FormatLogMessage("Cannot resume: the paused session is gone"));
                }
                InvokeLifecycleCallback(callbackOnComplete, SdkResponse.ERROR_STATE_NOT_PAUSED, BuildErrorJson(SdkResponse.ERROR_STATE_NOT_PAUSED, CurrentState));
                return;
            }
            // Resume reuses the start-callback field rather than the stop one.
            _startCompletionCallback = callbackOnComplete;
            _capturePaused = false;
            TransitionState(SessionState.Capturing, "Resume");
            // The interval is set before StartCapture, and both use CurrentCaptureIntervalSeconds
            // so a server-provided interval still applies after a pause.
            Runner.SetInterval(CurrentCaptureIntervalSeconds);
            Runner.StartCapture(CurrentCaptureIntervalSeconds);
            LogDiagnostic("Capture resumed sessionId=" + (CurrentSessionId ?? "<none>"));
            // StartEventUploads returns early if a send coroutine already exists, so calling it on
            // every resume does not start a second one.
            StartEventUploads();
        }
        private void StopForMaxSessionDuration()
        {
            // With no config the limit reads as 0 and the reason is plain "MaxSessionDuration"; a
            // configured 600000 gives "MaxSessionDuration(600000ms)".
            var maxSessionDurationMs = _latestSession?.captureConfig?.maxSessionDurationMs ?? 0L;
            var reason = maxSessionDurationMs > 0L ? $"MaxSessionDuration({maxSessionDurationMs}ms)" : "MaxSessionDuration";
            StopCaptureInternal(reason, null);
        }
        private SdkResponse StopCaptureInternal(string reason, Action<SdkResponse, string> callbackOnComplete = null)
        {
            // Capturing and paused sessions can both be stopped; any other state gets
            // ERROR_STATE_NOT_CAPTURING through the callback and the return value.
            var state = CurrentState;
            switch (state)
            {
                case SdkState.SDK_STATE_CAPTURING:
                case SdkState.SDK_STATE_PAUSED:
                    _stopCompletionCallback = callbackOnComplete;
                    // The token and session id are read before TearDownCapture changes state and
                    // clears the stored payload, so the flush coroutine works on the session that
                    // was active when the stop began.
                    var sessionLifecycleToken = CurrentSessionLifecycleToken;
                    var sessionIdAtStop = _latestSession?.sessionId;
                    // This teardown neither drains nor flushes pending frames and leaves the
                    // heartbeat running, but it does stop the max-duration timer. Ending the
                    // session is left to FlushAndEndSession.
                    TearDownCapture(reason, false, true, false, false);
                    ResetStopFlags();
                    // At most one flush-and-end coroutine is started; a second stop while one is
                    // running returns SUCCESS without starting another.
                    if (_flushAndEndRoutine == null)
                    {
                        _flushAndEndRoutine = StartCoroutine(FlushAndEndSession(sessionLifecycleToken, sessionIdAtStop, reason));
                    }
                    return SdkResponse.SUCCESS;
            }
            if (_enableDebugLogs)
            {
                Debug.Log(FormatLogMessage($"Cannot stop: state is {state}, expected SDK_STATE_CAPTURING or SDK_STATE_PAUSED"));
            }
            InvokeLifecycleCallback(callbackOnComplete, SdkResponse.ERROR_STATE_NOT_CAPTURING, BuildErrorJson(SdkResponse.ERROR_STATE_NOT_CAPTURING, state));
            return SdkResponse.ERROR_STATE_NOT_CAPTURING;
        }
        private void ResetSessionState()
        {
            // A queued in-game id change from the previous session is dropped, so it is never sent
            // against the new session.
            _pendingInGameIdUpdate = null;
            _hasPendingInGameIdUpdate = false;
            _inGameIdUpdateInProgress = false;
            StopMaxSessionDurationRoutine();
            StopHeartbeatRoutine(true);
            ResetCapturePipeline();
            FlushPendingFrames();
            ClearSessionData();
            // Pending event batches are flushed before stale cleanup is considered.
            _offlineStore.FlushPendingEventBatches();
            // Stale offline data and archives are deleted only when no event upload is in flight.
            if (Volatile.Read(ref _eventUploadInFlight) == 0)
            {
                _offlineStore.ScheduleStaleCleanup();
                _apiClient?.DeleteStaleArchives();
            }
            _slowNetworkMode = false;
            _slowNetworkConsecutiveSlowTickCount = 0;
            _offlineNetworkConsecutiveBlockedTickCount = 0;
            _slowNetworkStopRequested = 0;
            _persistentStorageFailureStopRequested = 0;
            _bufferedDurationStopRequested = 0;
            _activeEventZipFileCount = 0;
            _totalEventZipFileCount = 0;
            _activeEventZipBytes = 0L;
            _lastEventZipBytes = 0L;
            ClearStoredSessionPayload();
            InitializeInputTracker();
        }
        private void RequestStopOnBufferedDuration()
        {
            // Only the first caller to change the flag from 0 to 1 continues; repeated requests
            // while one is pending return at once.
            if (Interlocked.Exchange(ref _bufferedDurationStopRequested, 1) != 0)
            {
                return;
            }
            // A request raised off the Unity context is posted there; one raised on it, or with no
            // context stored, stops inline.
            if (_unityContext != null && SynchronizationContext.Current != _unityContext)
            {
                _unityContext.Post(OnBufferedDurationStopRequested, null);
                return;
            }
            StopOnBufferedDuration();
        }
        private void StopOnBufferedDuration()
        {
            // If capture has already ended, the flag is only cleared, so a later request can act
            // again.
            if (!_isCapturing)
            {
                _bufferedDurationStopRequested = 0;
                return;
            }
            // This teardown keeps pending frames and the max-duration timer but stops the
            // heartbeat. The session moves straight to Stopped without a flush coroutine or
            // ReleaseStoppedSession.
            TearDownCapture("BufferedStorageDuration", false, false, false, true);
            _bufferedDurationStopRequested = 0;
            TransitionState(SessionState.Stopped, "BufferedStorageDuration");
            LogInfo($"Session stopped. reason=BufferedStorageDuration({CurrentMaxStorageDurationSecs}s)");
            if (_enableDebugLogs)
            {
                LogDiagnostic($"Stopped session after buffering for {CurrentMaxStorageDurationSecs}s without a successful upload path");
            }
        }
        private void RequestStopOnStorageLimit()
        {
            // Does nothing unless HasStorageLimit reports a limit, and then the once-only flag is
            // not touched.
            if (!HasStorageLimit())
            {
                return;
            }
            if (Interlocked.Exchange(ref _storageLimitStopRequested, 1) != 0)
            {
                return;
            }
            // Sizes are logged in MB by dividing bytes by 1048576; for example, 104857600 bytes
            // prints as 100.00.
            LogInfo("Buffered storage limit detected. Requesting session stop. " + $"bufferedOfflineSizeMb={GetBufferedBytes() / 1048576d:F2} " + $"maxStorageSizeMb={CurrentMaxStorageSizeBytes / 1048576d:F2}");
            if (_unityContext != null && SynchronizationContext.Current != _unityContext)
            {
                _unityContext.Post(OnStorageLimitStopRequested, null);
                return;
            }
            StopOnStorageLimit();
        }
        private void StopOnStorageLimit()
        {
            // Clearing the flag when nothing is capturing lets a later session request this stop
            // again.
            if (!_isCapturing)
            {
                _storageLimitStopRequested = 0;
                return;
            }
            // Same teardown shape as the buffered-duration stop: frames and the max-duration timer
            // are left alone, and the heartbeat is stopped.
            TearDownCapture("BufferedStorageSizeLimit", false, false, false, true);
            _storageLimitStopRequested = 0;
            TransitionState(SessionState.Stopped, "BufferedStorageSizeLimit");
            LogInfo($"Session stopped. reason=BufferedStorageSizeLimit({CurrentMaxStorageSizeBytes / 1048576d:F2}MB)");
            LogInfo("Buffered storage limit reached. Session stopped. " + $"maxStorageSizeMb={CurrentMaxStorageSizeBytes / 1048576d:F2}");
            if (_enableDebugLogs)
            {
                LogDiagnostic($"Stopped session after buffered storage reached {CurrentMaxStorageSizeBytes / 1048576d:F2} MB");
            }
        }
        private void RequestStopOnPersistentStorageFailure()
        {
            // Disk failures are guarded by their own flag, so a storage-limit or network stop in
            // progress does not block this one.
            if (Interlocked.Exchange(ref _persistentStorageFailureStopRequested, 1) != 0)
            {
                return;
            }
            LogInfo("Persistent screenshot storage failed. Requesting session stop.");
            if (_unityContext != null && SynchronizationContext.Current != _unityContext)
            {
                _unityContext.Post(OnPersistentStorageFailureStopRequested, null);
                return;
            }
            StopOnPersistentStorageFailure();
        }
        private void StopOnPersistentStorageFailure()
        {
            // The flag is cleared on both paths, so it never stays at 1 after this handler runs.
            if (!_isCapturing)
            {
                _persistentStorageFailureStopRequested = 0;
                return;
            }
            TearDownCapture("PersistentStorageFailure", false, false, false, true);
            _persistentStorageFailureStopRequested = 0;
            TransitionState(SessionState.Stopped, "PersistentStorageFailure");
            LogInfo("Session stopped. reason=PersistentStorageFailure");
            if (_enableDebugLogs)
            {
                LogDiagnostic("Stopped session because screenshot persistence to disk failed");
            }
        }
        private void StartEventUploads()
        {
            // Uploads start only while capturing and only once a session has been received from
            // the server.
            if (!_isCapturing || _latestSession == null)
            {
                return;
            }
            // Without an SDK host nothing is sent; only an info line is logged.
            if (!HasSdkHost())
            {
                LogInfo("SendData host not set. Skipping event uploads.");
                return;
            }
            // A running send coroutine is kept rather than replaced.
            if (_sendDataRoutine != null)
            {
                return;
            }
            _sendDataRoutine = StartCoroutine(SendDataCoroutine());
        }
        private void BeginCaptureLoops()
        {
            // The heartbeat-confirmed time is set to now, so time since the last heartbeat is
            // measured from the start of capture rather than from an older value.
            Volatile.Write(ref _lastHeartbeatConfirmedMs, CurrentTimeMs());
            TransitionState(SessionState.Capturing, "BeginCaptureLoops");
            RestartMemoryDiagnosticsLoop();
            // The storage limit is checked before any new frame is captured.
            EnforceConfiguredStorageLimitOnStart();
            TryDeliverPersistedSessionPayload();
            PublishInGameIdUpdate();
            // ApplyCaptureConfig runs before the runner is started because it can change
            // CaptureIntervalSeconds, which CurrentCaptureIntervalSeconds falls back to.
            ApplyCaptureConfig();
            Runner.SetInterval(CurrentCaptureIntervalSeconds);
            Runner.StartCapture(CurrentCaptureIntervalSeconds);
            LogDiagnostic($"Capture started sessionId={CurrentSessionId ?? "<none>"} captureIntervalSeconds={CurrentCaptureIntervalSeconds:F2} uploadIntervalMs={_latestSession?.captureConfig?.uploadIntervalMs ?? 0} heartbeatIntervalSeconds={_latestSession?.captureConfig?.heartbeatIntervalSeconds ?? 0}");
        }
        private void ApplyCaptureConfig()
        {
            var captureConfig = _latestSession?.captureConfig;
            if (captureConfig == null)
            {
                return;
            }
            // The fallback is the serialized field, not the property's current value. For example,
            // a config interval of 0 with the inspector at 3 sets 3.
            CaptureIntervalSeconds = captureConfig.captureIntervalSeconds > 0f ? captureConfig.captureIntervalSeconds : _captureIntervalSeconds;
            var maxSessionDurationMs = captureConfig.maxSessionDurationMs;
            // A zero or negative limit means no session-length cap, and any timer left from an
            // earlier config is stopped.
            if (maxSessionDurationMs <= 0)
            {
                StopMaxSessionDurationRoutine();
                return;
            }
            StartMaxSessionDurationRoutine(maxSessionDurationMs);
        }
        private void StartMaxSessionDurationRoutine(long maxSessionDurationMs)
        {
            // Any existing timer is stopped first so at most one max-duration coroutine runs.
            StopMaxSessionDurationRoutine();
            _maxSessionDurationRoutine = StartCoroutine(MaxSessionDurationCoroutine(maxSessionDurationMs));
        }
        private void StopMaxSessionDurationRoutine()
        {
            if (_maxSessionDurationRoutine == null)
            {
                return;
            }
            StopCoroutine(_maxSessionDurationRoutine);
            _maxSessionDurationRoutine = null;
        }
        private void RequestSessionStop(string reason)
        {
            // Marshals to the Unity context when called from another thread; the once-only guard
            // is applied inside StopForNetworkHealth, after the hop.
            if (_unityContext != null && SynchronizationContext.Current != _unityContext)
            {
                _unityContext.Post(_ => StopForNetworkHealth(reason), null);
                return;
            }
            StopForNetworkHealth(reason);
        }
        private void StopForNetworkHealth(string reason)
        {
            // The guard is checked before _isCapturing, so concurrent network-health requests
            // collapse into one.
            if (Interlocked.Exchange(ref _slowNetworkStopRequested, 1) != 0)
            {
                return;
            }
            if (!_isCapturing)
            {
                _slowNetworkStopRequested = 0;
                return;
            }
            // Read before teardown, so the session that was active is the one released.
            var sessionIdAtStop = _latestSession?.sessionId;
            // This is the fullest teardown: pending frames are drained and flushed, and both the
            // max-duration timer and the heartbeat are stopped.
            TearDownCapture(reason, true, true, true, true);
            ReleaseStoppedSession(sessionIdAtStop);
            _slowNetworkMode = false;
            _slowNetworkConsecutiveSlowTickCount = 0;
            _offlineNetworkConsecutiveBlockedTickCount = 0;
            // All guard flags are cleared, so storage or disk stops requested during teardown can
            // act in a later session.
            _storageLimitStopRequested = 0;
            _persistentStorageFailureStopRequested = 0;
            _slowNetworkStopRequested = 0;
            TransitionState(SessionState.Stopped, reason);
            LogInfo("Session stopped. reason=" + reason);
            LogInfo("Stopped session due to network health threshold. reason=" + reason);
        }
        private void RequestStopOnUploadClientError(string reason, string sessionIdAtStop)
        {
            // Uses the same marshalling as the other Request* methods but has no once-only flag;
            // _isCapturing in the handler stops repeats.
            if (_unityContext != null && SynchronizationContext.Current != _unityContext)
            {
                _unityContext.Post(_ => StopOnUploadClientError(reason, sessionIdAtStop), null);
                return;
            }
            StopOnUploadClientError(reason, sessionIdAtStop);
        }
        private void StopOnUploadClientError(string reason, string sessionIdAtStop)
        {
            // A second call after teardown returns here, because TearDownCapture has already
            // cleared _isCapturing.
            if (!_isCapturing)
            {
                return;
            }
            // Full teardown, then every guard flag is reset and the session captured by the caller
            // is released.
            TearDownCapture(reason, true, true, true, true);
            ResetStopFlags();
            ReleaseStoppedSession(sessionIdAtStop);
            TransitionState(SessionState.Stopped, reason);
            LogInfo("Session stopped. reason=" + reason);
            LogInfo("Stopped session due to terminal event ZIP upload client error. reason=" + reason);
        }
        private void RequestStopOnInactiveSession(string reason, string sessionIdAtStop)
        {
            if (_unityContext != null && SynchronizationContext.Current != _unityContext)
            {
                _unityContext.Post(_ => StopOnInactiveSession(reason, sessionIdAtStop), null);
                return;
            }
            StopOnInactiveSession(reason, sessionIdAtStop);
        }
        private void StopOnInactiveSession(string reason, string sessionIdAtStop)
        {
            // As with upload client errors, repeat calls are absorbed by the _isCapturing check.
            if (!_isCapturing)
            {
                return;
            }
            // Uses the session id passed in by the caller, not the current one, when releasing.
            TearDownCapture(reason, true, true, true, true);
            ResetStopFlags();
            ReleaseStoppedSession(sessionIdAtStop);
            TransitionState(SessionState.Stopped, reason);
            LogInfo("Session stopped. reason=" + reason);
            LogInfo("Stopped session because backend reported an inactive session and session refresh failed. reason=" + reason);
        }
        private void ResumeCaptureAfterRollover()
        {
            // With no usable session id, capture does not resume and the session data is cleared.
            if (_latestSession == null || string.IsNullOrEmpty(_latestSession.sessionId))
            {
                ClearSessionData();
                return;
            }
            // These flags undo what TearDownCapture set, so capture and uploads can run again for
            // the new session.
            _isCapturing = true;
            _suppressEventUploads = false;
            _cpuThrottleActive = false;
            _encodeStopRequested = false;
            // Only the storage and disk guards are cleared here; the network and buffered-duration
            // guards are left as they are.
            _storageLimitStopRequested = 0;
            _persistentStorageFailureStopRequested = 0;
            _noWifiSinceTimestampMs = -1L;
            PublishDebugHudState();
            TransitionState(SessionState.Capturing, "ResumeCaptureAfterSessionRollover");
            // Restarts the heartbeat time, config, storage checks and runner for the rolled-over
            // session.
            BeginCaptureLoops();
            if (_enableDebugLogs)
            {
                LogDiagnostic("Resumed session after session rollover. sessionId=" + _latestSession.sessionId);
            }
        }
        /// <summary>
        /// Sets all four once-only stop guards back to 0 so a later request of any kind can act.
        /// </summary>
        private void ResetStopFlags()
        {
            _storageLimitStopRequested = 0;
            _persistentStorageFailureStopRequested = 0;
            _slowNetworkStopRequested = 0;
            _bufferedDurationStopRequested = 0;
        }
        private void TearDownCapture(string reason, bool drainPendingFrames, bool stopMaxSessionDuration, bool flushPendingFrames, bool stopHeartbeat)
        {
            // Both flags are cleared before any routine is stopped, so the stop handlers'
            // _isCapturing checks already fail during the rest of teardown.
            _isCapturing = false;
            _capturePaused = false;
            TransitionState(SessionState.Stopping, reason);
            // Event uploads are suppressed before the upload routines are stopped.
            _suppressEventUploads = true;
            _encodeStopRequested = true;
            // Wakes the encode thread after the stop flag is set, so it cannot wait on the signal
            // without seeing the stop.
            _encodeSignal.Set();
            TryRecordInput();
            // Draining is optional; the manual, buffered-duration, storage-limit and disk-failure
            // stops pass false, and the network and upload-error stops pass true.
            if (drainPendingFrames)
            {
                DrainPendingFrames();
            }
            // The runner is stopped after the optional drain.
            Runner.StopCapture();
            if (stopMaxSessionDuration)
            {
                StopMaxSessionDurationRoutine();
            }
            // Upload routines are stopped and requests cancelled before the optional flush and the
            // pipeline reset.
            StopUploadRoutines(false);
            CancelPendingRequests();
            if (flushPendingFrames)
            {
                FlushPendingFrames();
            }
            ResetCapturePipeline();
            if (stopHeartbeat)
            {
                StopHeartbeatRoutine(true);
            }
            _noWifiSinceTimestampMs = -1L;
            // The no-Wi-Fi timer and the stored session payload are always cleared, whatever flags
            // are passed.
            ClearStoredSessionPayload();
        }
        private SessionRolloverPayload BuildSessionRequest()
        {
            // Builds the payload from live device and app state at the moment of the call.
            return ToSessionRequest(CaptureSessionSnapshot());
        }
        private SessionSnapshot CaptureSessionSnapshot()
        {
            var deviceResolution = GetCurrentResolution();
            var gameResolution = GetScreenResolution();
            // The occupancy percent compares the game resolution with the device resolution
            // through ComputeAreaRatioPercent.
            var screenOccupancyPercent = ComputeAreaRatioPercent(gameResolution, deviceResolution);
            var isAndroidPlayer = PlatformBridge.IsAndroidPlayer();
            var isIPhonePlayer = PlatformBridge.IsIPhonePlayer();
            var deviceModel = SystemInfo.deviceModel;
            // The locale is resolved once, and its locale, language and country fields are copied
            // into the snapshot below; the install referrer and advertising id start empty and are
            // filled only by FillInstallInfo.
            var localeInfo = ResolveLocale(isAndroidPlayer, isIPhonePlayer);
            return new SessionSnapshot
            {
                inGameId = _inGameId,
                developerPayload = _developerPayload,
                networkType = GetNetworkType(),
                screenOccupancyPercent = screenOccupancyPercent,
                deviceId = SystemInfo.deviceUniqueIdentifier,
                deviceName = SystemInfo.deviceName,
                deviceModel = deviceModel,
                deviceBrand = ResolveDeviceBrand(isAndroidPlayer, isIPhonePlayer),
                deviceManufacturer = ResolveDeviceManufacturer(isAndroidPlayer, isIPhonePlayer),
                resolvedDeviceModel = ResolveDeviceModel(isAndroidPlayer, deviceModel),
                locale = localeInfo.locale,
                language = localeInfo.language,
                country = localeInfo.country,
                platform = Application.platform.ToString(),
                osVersion = SystemInfo.operatingSystem,
                cpuType = SystemInfo.processorType,
                cpuCores = SystemInfo.processorCount,
                memoryMb = SystemInfo.systemMemorySize,
                gpuName = SystemInfo.graphicsDeviceName,
                gpuVendor = SystemInfo.graphicsDeviceVendor,
                gpuMemoryMb = SystemInfo.graphicsMemorySize,
                dpi = Screen.dpi,
                orientation = GetOrientationName(),
                batteryLevel = SystemInfo.batteryLevel,
                batteryStatus = SystemInfo.batteryStatus.ToString(),
                deviceResolution = deviceResolution,
                packageName = GetAppIdentifier(),
                appName = Application.productName,
                appVersion = Application.version,
                appVersionCode = ExtractDigitsAsInt(Application.version),
                installReferrer = string.Empty,
                advertisingId = string.Empty,
                gameResolution = gameResolution,
                isAndroidPlayer = isAndroidPlayer,
                isIPhonePlayer = isIPhonePlayer
            };
        }
        private SessionRolloverPayload ToSessionRequest(SessionSnapshot snapshot)
        {
            // Maps the flat snapshot onto nested device, app and sdk objects. The device model
            // comes from resolvedDeviceModel, the device resolution goes under device and the game
            // resolution under app.
            return new SessionRolloverPayload
            {
                inGameId = snapshot.inGameId,
                developerPayload = snapshot.developerPayload,
                networkType = snapshot.networkType,
                extraPayload = new ExtraPayload
                {
                    screenOccupancyPercent = snapshot.screenOccupancyPercent
                },
                device = new DeviceInfo
                {
                    id = snapshot.deviceId,
                    name = snapshot.deviceName,
                    brand = snapshot.deviceBrand,
                    manufacturer = snapshot.deviceManufacturer,
                    model = snapshot.resolvedDeviceModel,
                    locale = snapshot.locale,
                    language = snapshot.language,
                    country = snapshot.country,
                    platform = snapshot.platform,
                    osVersion = snapshot.osVersion,
                    cpuType = snapshot.cpuType,
                    cpuCores = snapshot.cpuCores,
                    memoryMb = snapshot.memoryMb,
                    gpuName = snapshot.gpuName,
                    gpuVendor = snapshot.gpuVendor,
                    gpuMemoryMb = snapshot.gpuMemoryMb,
                    dpi = snapshot.dpi,
                    orientation = snapshot.orientation,
                    batteryLevel = snapshot.batteryLevel,
                    batteryStatus = snapshot.batteryStatus,
                    resolution = new ResolutionInfo
                    {
                        width = snapshot.deviceResolution.x,
                        height = snapshot.deviceResolution.y
                    }
                },
                app = new AppInfo
                {
                    packageName = snapshot.packageName,
                    name = snapshot.appName,
                    version = snapshot.appVersion,
                    versionCode = snapshot.appVersionCode,
                    resolution = new ResolutionInfo
                    {
                        width = snapshot.gameResolution.x,
                        height = snapshot.gameResolution.y
                    },
                    installReferrer = snapshot.installReferrer,
                    advertisingId = snapshot.advertisingId
                },
                sdk = new SdkInfo
                {
                    version = SdkVersion
                }
            };
        }
        private void QueueSessionUpload(SessionSnapshot snapshot, string host, long sessionLifecycleToken)
        {
            // Building and delivery run on a thread-pool task. The lifecycle token travels with
            // the context, so the result can be matched against the current start.
            Task.Run(new SnapshotSendContext
            {
                snapshot = snapshot,
                Owner = this,
                host = host,
                sessionLifecycleToken = sessionLifecycleToken
            }.BuildAndDeliver);
        }
        private void HandleSessionBuildResult(SessionRolloverPayload sessionRequest, string host, long sessionLifecycleToken, Exception error)
        {
            // Results from an earlier start, whose token is no longer current, are ignored
            // entirely.
            if (!IsLifecycleCurrent(sessionLifecycleToken))
            {
                return;
            }
            // A null payload marks the lifecycle Failed and keeps the error message, or "Unknown
            // error" when none was given.
            if (sessionRequest == null)
            {
                LogInfo("Failed to build " + SessionEndpointPath + " payload - " + (error?.Message ?? "Unknown error"));
                _lastLifecycleErrorMessage = "Failed to build session payload: " + (error?.Message ?? "Unknown error");
                TransitionState(SessionState.Failed, "session-payload-build-failed");
                return;
            }
            // Listeners get the payload even when no host is set and nothing is sent.
            ConfigPayloadReady?.Invoke(sessionRequest);
            // With an empty host the session request is skipped; a warning is logged only when
            // debug logs are on.
            if (string.IsNullOrEmpty(host))
            {
                if (_enableDebugLogs)
                {
                    Debug.LogWarning(FormatLogMessage("Config endpoint not set. Skipping " + SessionEndpointPath + " call."));
                }
                return;
            }
            SendSessionRequest(sessionRequest, sessionLifecycleToken);
        }
        private static void FillInstallInfo(ref SessionSnapshot snapshot)
        {
            // Outside Android both install fields are empty strings; only Android players query
            // the referrer and advertising id.
            if (!snapshot.isAndroidPlayer)
            {
                snapshot.installReferrer = string.Empty;
                snapshot.advertisingId = string.Empty;
                return;
            }
            snapshot.installReferrer = GetInstallReferrer(true);
            snapshot.advertisingId = GetAdvertisingId(true);
        }

        private CustomEventPayload BuildEventRequest(string eventName, string eventDataJson)
        {
            // Uses a fresh snapshot and CurrentSessionId, which becomes an empty string when there
            // is no client.
            var metadata = BuildSessionRequest();
            if (metadata == null)
            {
                return null;
            }
            return new CustomEventPayload
            {
                inGameId = metadata.inGameId,
                developerPayload = metadata.developerPayload,
                sessionId = CurrentSessionId ?? string.Empty,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                networkType = metadata.networkType,
                device = metadata.device,
                app = metadata.app,
                sdk = metadata.sdk,
                eventName = eventName,
                eventDataJson = eventDataJson ?? string.Empty
            };
        }
        private CustomEventPayload ToEventRequest(SessionSnapshot snapshot, string sessionId, string eventName, string eventDataJson)
        {
            // Unlike BuildEventRequest, this takes an already captured snapshot and an explicit
            // session id, so it makes no device queries of its own.
            var metadata = ToSessionRequest(snapshot);
            if (metadata == null)
            {
                return null;
            }
            return new CustomEventPayload
            {
                inGameId = metadata.inGameId,
                developerPayload = metadata.developerPayload,
                sessionId = sessionId ?? string.Empty,
                timestamp = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                networkType = metadata.networkType,
                device = metadata.device,
                app = metadata.app,
                sdk = metadata.sdk,
                eventName = eventName,
                eventDataJson = eventDataJson ?? string.Empty
            };
        }
        private static string ResolveDeviceBrand(bool isAndroidPlayer, bool isIPhonePlayer)
        {
            if (isAndroidPlayer)
            {
                // Android takes the Build BRAND first, then the ro.product.brand system property,
                // and otherwise an empty string.
                var brand = GetAndroidBuildProperty("BRAND");
                if (!string.IsNullOrEmpty(brand))
                {
                    return brand;
                }
                var systemBrand = GetAndroidSystemProperty("ro.product.brand");
                return !string.IsNullOrEmpty(systemBrand) ? systemBrand : string.Empty;
            }
            if (isIPhonePlayer)
            {
                // iPhone players report "Apple" without any platform query; other platforms report
                // an empty string.
                return "Apple";
            }
            return string.Empty;
        }
        private static string ResolveDeviceManufacturer(bool isAndroidPlayer, bool isIPhonePlayer)
        {
            if (isAndroidPlayer)
            {
                // Same fallback order as the brand: the MANUFACTURER build field, then
                // ro.product.manufacturer, then empty.
                var manufacturer = GetAndroidBuildProperty("MANUFACTURER");
                if (!string.IsNullOrEmpty(manufacturer))
                {
                    return manufacturer;
                }
                var systemManufacturer = GetAndroidSystemProperty("ro.product.manufacturer");
                return !string.IsNullOrEmpty(systemManufacturer) ? systemManufacturer : string.Empty;
            }
            if (isIPhonePlayer)
            {
                return "Apple";
            }
            return string.Empty;
        }
        private static string ResolveDeviceModel(bool isAndroidPlayer, string deviceModel)
        {
            if (isAndroidPlayer)
            {
                // Only Android replaces Unity's device model, using the MODEL build field when it
                // is non-empty.
                var model = GetAndroidBuildProperty("MODEL");
                if (!string.IsNullOrEmpty(model))
                {
                    return model;
                }
                return deviceModel;
            }
            return deviceModel;
        }
        private static LocaleInfo ResolveLocale(bool isAndroidPlayer, bool isIPhonePlayer)
        {
            // Tried in order: the Android reader, then the platform bridge on iPhone, then
            // GetLocaleInfo for any player. The first result with locale data wins.
            if (isAndroidPlayer)
            {
                var androidLocale = ReadAndroidLocale();
                if (androidLocale.HasLocaleData)
                {
                    return androidLocale;
                }
            }
            if (isIPhonePlayer)
            {
                var appleLocale = ReadUnityLocale();
                if (appleLocale.HasLocaleData)
                {
                    return appleLocale;
                }
            }
            var locale = GetLocaleInfo();
            if (locale.HasLocaleData)
            {
                return locale;
            }
            // When every source lacks data, all three fields are empty strings rather than null.
            return new LocaleInfo
            {
                locale = string.Empty,
                language = string.Empty,
                country = string.Empty
            };
        }
        private static LocaleInfo ReadAndroidLocale()
        {
            AndroidJavaObject primaryLocale = null;
            try
            {
                // Returns 0 when the version cannot be read, which makes both API-level checks
                // below fail.
                var sdkInt = ReadAndroidSdkVersion();
                // LocaleList.getDefault exists from API 24, so older devices skip to
                // java.util.Locale.
                if (sdkInt >= 24)
                {
                    using (var localeListClass = new AndroidJavaClass("android.os.LocaleList"))
                    using (var localeList = localeListClass.CallStatic<AndroidJavaObject>("getDefault"))
                    {
                        // Entry 0 of the locale list is taken as the primary locale; the list and
                        // class objects are disposed by their using blocks.
                        primaryLocale = localeList?.Call<AndroidJavaObject>("get", 0);
                    }
                }
                // Also covers API 24+ devices whose locale list came back null.
                if (primaryLocale == null)
                {
                    using (var localeClass = new AndroidJavaClass("java.util.Locale"))
                    {
                        primaryLocale = localeClass.CallStatic<AndroidJavaObject>("getDefault");
                    }
                }
                if (primaryLocale == null)
                {
                    return default(LocaleInfo);
                }
                var language = primaryLocale.Call<string>("getLanguage") ?? string.Empty;
                var country = primaryLocale.Call<string>("getCountry") ?? string.Empty;
                // getScript is called only from API 21; below that the script part is empty.
                var script = sdkInt >= 21 ? (primaryLocale.Call<string>("getScript") ?? string.Empty) : string.Empty;
                // The parts are joined in language, script, country order.
                var locale = JoinWithDashes(language, script, country);
                // If the joined value is empty, Locale.toString is used with underscores turned
                // into dashes, for example "en_US" becomes "en-US".
                if (string.IsNullOrEmpty(locale))
                {
                    locale = (primaryLocale.Call<string>("toString") ?? string.Empty).Replace('_', '-');
                }
                return new LocaleInfo
                {
                    locale = locale,
                    language = language,
                    country = country
                };
            }
            catch
            {
                // Any failure in the Java calls gives a default LocaleInfo, so ResolveLocale moves
                // on to the next source.
                return default(LocaleInfo);
            }
            finally
            {
                // primaryLocale is declared outside the try, so whichever source supplied it is
                // disposed here on every path.
                if (primaryLocale != null)
                {
                    primaryLocale.Dispose();
                }
            }
        }
        private static LocaleInfo ReadUnityLocale()
        {
            // A false result gives a default LocaleInfo; on success, null parts become empty
            // strings and underscores become dashes.
            if (!PlatformBridge.TryGetLocale(out var locale, out var language, out var country))
            {
                return default(LocaleInfo);
            }
            return new LocaleInfo
            {
                locale = locale?.Replace('_', '-') ?? string.Empty,
                language = language ?? string.Empty,
                country = country ?? string.Empty
            };
        }
        private static int ReadAndroidSdkVersion()
        {
            try
            {
                // Reads android.os.Build.VERSION.SDK_INT through a static field lookup.
                using (var versionClass = new AndroidJavaClass("android.os.Build$VERSION"))
                {
                    return versionClass.GetStatic<int>("SDK_INT");
                }
            }
            catch
            {
                // 0 signals that the version is unknown, for example when the Java call fails, so
                // callers treat the device as below every API threshold.
                return 0;
            }
        }
    }
}
