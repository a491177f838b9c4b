using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Capture;
using UnityEngine;
using UnityEngine.Networking;
#if UNITY_IOS || UNITY_TVOS
#endif
#if UNITY_ANDROID
using UnityEngine.Android;
#endif

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        private bool IsSessionInvalidatedBody(string sessionId, UploadResponse result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.ResponseText))
                return false;

            if (result.ResponseText.IndexOf("\"success\"", StringComparison.OrdinalIgnoreCase) < 0)
                return false;

            try
            {
                ResponseStatus response = JsonUtility.FromJson<ResponseStatus>(result.ResponseText);
                return response != null && response.success == false;
            }
            catch (Exception ex)
            {
                LogFailure(
                    "heartbeat success-body parse failed. " +
                    $"sessionId={sessionId} error={ex.GetType().Name}: {ex.Message} stack={ex.StackTrace ?? "<none>"}");
            }

            return false;
        }

        private bool IsInactiveSession(string sessionId, UploadResponse result)
        {
            try
            {
                return _apiClient.IsInactiveSessionResponse(result);
            }
            catch (Exception ex)
            {
                LogFailure(
                    "heartbeat inactive-session classification failed. " +
                    $"sessionId={sessionId} error={ex.GetType().Name}: {ex.Message} stack={ex.StackTrace ?? "<none>"}");
                return false;
            }
        }

        private struct LocaleInfo
        {
            public string locale;
            public string language;
            public string country;

            public bool HasLocaleData => !(string.IsNullOrEmpty(locale) && string.IsNullOrEmpty(language) && string.IsNullOrEmpty(country));
        }

        private int _publicSdkState = (int)SdkState.SDK_STATE_IDLE;
        [SerializeField] private int _jpegQuality = 75;
        [SerializeField, Tooltip("Override host for debugging. Leave blank to use device property or default.")] private string _baseHostUrl = string.Empty;
        [SerializeField, Tooltip("Minimum upload throughput in bits/sec. Example: 500000 = 0.5 Mbps, 128000 = 128 Kbps.")] private int _minUploadBitsPerSecond = 1000000;
        private readonly object _inGameIdUpdateLock = new object();
        private List<TapEvent> _taps = ObjectPools.RentTapEventList();
        private List<SwipeEvent> _swipes = ObjectPools.RentSwipeEventList();
        private List<LongPressEvent> _longPresses = ObjectPools.RentLongPressEventList();
        private List<KeyPressEvent> _keyEvents = ObjectPools.RentKeyEventList();
        private List<MouseButtonEvent> _mouseButtons = ObjectPools.RentMouseButtonEventList();
        private List<ScrollEvent> _scrolls = ObjectPools.RentScrollEventList();
        private List<FrameCapture> _screenshots = ObjectPools.RentScreenshotRecordList();
        #pragma warning disable 0414
        private readonly object _screenshotLock = new object();
        #pragma warning restore 0414
        #pragma warning disable 0414
        private readonly ConcurrentQueue<RawFrame> _pendingFrames = new ConcurrentQueue<RawFrame>();
        private readonly ConcurrentQueue<FrameCapture> _readyScreenshotRecords = new ConcurrentQueue<FrameCapture>();
        #pragma warning restore 0414
        #pragma warning disable 0414
        private long _desktopUploadFailureSinceTimestampMs = -1;
        private readonly object _heartbeatInFlightLock = new object();
        private long _heartbeatInFlightSessionLifecycleToken = -1;
        private readonly object _metadataSnapshotLock = new object();
        private int _cachedMetadataCpuUsagePercent = -1;
        private int _cachedMetadataBatteryLevel = -1;
        #pragma warning restore 0414
        private volatile int _cachedRuntimePlatform = -1;
        private volatile int _cachedInternetReachability = -1;

        private void OnBufferedDurationStopRequested(object state)
        {
            StopOnBufferedDuration();
        }

        private void OnStorageLimitStopRequested(object state)
        {
            StopOnStorageLimit();
        }

        private void OnPersistentStorageFailureStopRequested(object state)
        {
            StopOnPersistentStorageFailure();
        }

        private string GetBaseHostUrl()
        {
            return !string.IsNullOrWhiteSpace(_baseHostUrl) ? _baseHostUrl.Trim() : (_useStagingServer ? StagingBaseUrl : DefaultBaseUrl);
        }

        private bool IsDebugLoggingEnabled()
        {
            return _enableDebugLogs;
        }

        private sealed class CallbackInvocation
        {
            public Action<SdkResponse, string> callback;
            public SdkResponse response;
            public string errorMessage;

            internal void InvokeCallback(object state)
            {
                callback(response, errorMessage);
            }
        }

        private sealed class StateChangeEvent
        {
            public Action<SdkState, SdkState, string> handlers;
            public SdkState previousState;
            public SdkState nextState;
            public string reason;

            internal void InvokeStateChanged(object state)
            {
                handlers(previousState, nextState, reason ?? string.Empty);
            }
        }

        private sealed class GameEventRequest
        {
            public SessionSnapshot snapshot;
            public IxdaRex Owner;
            public string sessionId;
            public string eventName;
            public string eventDataJson;

            internal async Task SendGameEventAsync()
            {
                try
                {
                    FillInstallInfo(ref snapshot);
                    CustomEventPayload payload = Owner.ToEventRequest(snapshot, sessionId, eventName, eventDataJson);
                    if (payload == null)
                    {
                        LogFailure("SendGameEvent failed to build payload. eventName=" + eventName);
                        return;
                    }

                    UploadResponse result = await Owner._apiClient
                        .PostEventAsync(payload, CancellationToken.None)
                        .ConfigureAwait(false);

                    if (!result.Success)
                    {
                        LogFailure(
                            "send_game_event failed. eventName=" + eventName +
                            " error=" + (result.Error ?? "<none>") +
                            " response=" + ApiHttpClient.Redact(result.ResponseText));
                        return;
                    }

                    if (Owner._enableDebugLogs)
                        UnityEngine.Debug.Log(FormatLogMessage("send_game_event success eventName=" + eventName));
                    else
                        RecordDiagnostic("send_game_event success eventName=" + eventName);
                }
                catch (Exception ex)
                {
                    LogFailure("send_game_event failed. eventName=" + eventName + " error=" + ex.Message);
                }
            }
        }

        private sealed class FailureInvoker
        {
            public IxdaRex Owner;
            public string reason;

            internal void ReportFailure(object state)
            {
                Owner.StopForNetworkHealth(reason);
            }
        }

        private sealed class SessionStopContext
        {
            public IxdaRex Owner;
            public string reason;
            public string sessionIdAtStop;

            internal void StopSession(object state)
            {
                Owner.StopOnUploadClientError(reason, sessionIdAtStop);
            }
        }

        private sealed class StartSessionContext
        {
            public IxdaRex Owner;
            public SessionRolloverPayload payload;
            public long sessionLifecycleToken;

            internal async Task StartSessionStateMachineAsync()
            {
                UploadResponse result = await Owner._apiClient
                    .StartSessionAsync(payload)
                    .ConfigureAwait(false);

                if (!Owner.IsLifecycleCurrent(sessionLifecycleToken))
                    return;

                if (!result.Success)
                {
                    LogFailure("/api/v4/session failed - " + (result.Error ?? "Unknown error"));
                    LogFailure("/api/v4/session response - " + ApiHttpClient.Redact(result.ResponseText));
                    StopCaptureIfRunning();
                    if (!Owner.IsLifecycleCurrent(sessionLifecycleToken))
                        return;

                    Owner._lastLifecycleErrorMessage = string.IsNullOrEmpty(result.ResponseText) ? result.Error : result.ResponseText;
                    Owner.TransitionState(
                        SessionState.Failed,
                        Owner.IsNetworkAvailable() ? "session-request-failed" : "session-request-network-failed");
                    LogFailure("Session start aborted due to session failure");
                    return;
                }

                try
                {
                    SessionResponseInvoker invoker = new SessionResponseInvoker();
                    invoker.context = this;
                    invoker.sessionResponse = Owner._apiClient.ParseSessionResponse(result.ResponseText ?? string.Empty);
                    if ((invoker.sessionResponse?.success ?? false) && invoker.sessionResponse.data != null)
                    {
                        if (!Owner.IsLifecycleCurrent(sessionLifecycleToken))
                            return;

                        if (!HasUsableUploadCredentials(invoker.sessionResponse.data.uploadCredentials))
                        {
                            StopCaptureIfRunning();
                            Owner._lastLifecycleErrorMessage = string.IsNullOrEmpty(result.ResponseText)
                                ? "Session response missing upload credentials"
                                : result.ResponseText;
                            Owner.TransitionState(SessionState.Failed, "session-response-missing-upload-credentials");
                            LogFailure("/api/v4/session succeeded without usable upload credentials. Session start aborted.");
                            LogFailure("/api/v4/session response - " + ApiHttpClient.Redact(result.ResponseText));
                            return;
                        }

                        Owner._latestSession = invoker.sessionResponse.data;
                        Owner.TransitionState(SessionState.SessionReady, "session-response-success");
                        var captureConfig = Owner._latestSession.captureConfig;
                        RecordDiagnostic(
                            "Session ready sessionId=" + Owner._latestSession.sessionId + " " +
                            string.Format("uploadIntervalMs={0} ", captureConfig?.uploadIntervalMs ?? 0) +
                            string.Format("captureIntervalSeconds={0:F2} ", captureConfig?.captureIntervalSeconds ?? 0f) +
                            string.Format("minUploadBitsPerSecond={0} ", Owner.CurrentMinUploadBitsPerSecond) +
                            string.Format("cpuUsageThresholdPercent={0} ", captureConfig?.stopCaptureCpuUsagePercent ?? 0) +
                            string.Format("maxSessionDurationMs={0} ", captureConfig?.maxSessionDurationMs ?? 0L) +
                            string.Format("maxStorageDurationSecs={0} ", captureConfig?.maxStorageDurationSecs ?? 0) +
                            string.Format("maxStorageSizeMb={0} ", captureConfig?.maxStorageSizeMb ?? 0) +
                            string.Format("heartbeatIntervalSeconds={0}", captureConfig?.heartbeatIntervalSeconds ?? 0));
                        Owner.LogDiagnostic("Session response parsed");

                        if (Owner._unityContext != null)
                            Owner._unityContext.Post(invoker.ApplySessionResponse, null);
                        else
                            Owner.OnSessionReady(invoker.sessionResponse.data, sessionLifecycleToken);
                    }
                    else
                    {
                        LogFailure("/api/v4/session response - " + ApiHttpClient.Redact(result.ResponseText));
                        StopCaptureIfRunning();
                        Owner._lastLifecycleErrorMessage = result.ResponseText;
                        Owner.TransitionState(SessionState.Failed, "session-response-unsuccessful");
                    }
                }
                catch (Exception ex)
                {
                    if (!Owner.IsLifecycleCurrent(sessionLifecycleToken))
                        return;

                    StopCaptureIfRunning();
                    Owner._lastLifecycleErrorMessage = "Failed to parse session response: " + ex.Message;
                    Owner.TransitionState(SessionState.Failed, "session-response-parse-failed");
                    LogFailure("Failed to parse /api/v4/session response - " + ex.Message);
                }
            }

            private void StopCaptureIfRunning()
            {
                if (Owner._isCapturing)
                {
                    Owner._isCapturing = false;
                    Owner._encodeStopRequested = true;
                    Owner._encodeSignal.Set();
                }
            }
        }

        private sealed class SessionResponseInvoker
        {
            public StartSessionResponse sessionResponse;
            public StartSessionContext context;

            internal void ApplySessionResponse(object state)
            {
                context.Owner.OnSessionReady(sessionResponse.data, context.sessionLifecycleToken);
            }
        }

        private sealed class UpdateInGameIdContext
        {
            public string sessionId;
            public string inGameId;
            public IxdaRex Owner;

            internal async Task UpdateInGameIdAsync()
            {
                bool retryPendingUpdate = false;
                bool updated = false;
                string targetSessionId = sessionId;
                string targetInGameId = inGameId;

                try
                {
                    try
                    {
                        lock (Owner._inGameIdUpdateLock)
                        {
                            if (!Owner._inGameIdUpdateInProgress
                                || !Owner._isCapturing
                                || !Owner._hasPendingInGameIdUpdate
                                || !string.Equals(Owner._pendingInGameIdUpdate, targetInGameId, StringComparison.Ordinal)
                                || !string.Equals(Owner.CurrentSessionId, targetSessionId, StringComparison.Ordinal))
                            {
                                Owner._inGameIdUpdateInProgress = false;
                                return;
                            }
                        }

                        updated = await Owner._apiClient
                            .UpdateInGameIdAsync(targetSessionId, targetInGameId)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        LogFailure("Failed to update server inGameId for sessionId=" + targetSessionId + " - " + ex.Message);
                    }
                }
                finally
                {
                    lock (Owner._inGameIdUpdateLock)
                    {
                        bool hasPendingUpdate = Owner._hasPendingInGameIdUpdate;
                        bool pendingMatches = hasPendingUpdate && string.Equals(Owner._pendingInGameIdUpdate, targetInGameId, StringComparison.Ordinal);
                        bool sessionMatches = string.Equals(Owner.CurrentSessionId, targetSessionId, StringComparison.Ordinal);
                        if (updated)
                        {
                            if (pendingMatches && sessionMatches)
                            {
                                Owner._pendingInGameIdUpdate = null;
                                Owner._hasPendingInGameIdUpdate = false;
                            }
                            else if (hasPendingUpdate && Owner._isCapturing)
                            {
                                retryPendingUpdate = true;
                            }
                        }
                        else if (hasPendingUpdate && Owner._isCapturing && (!sessionMatches || !pendingMatches))
                        {
                            retryPendingUpdate = true;
                        }

                        Owner._inGameIdUpdateInProgress = false;
                    }
                }

                if (updated && Owner._enableDebugLogs)
                    UnityEngine.Debug.Log(FormatLogMessage("Updated server inGameId for sessionId=" + targetSessionId));

                if (retryPendingUpdate)
                    Owner.PublishInGameIdUpdate();
            }
        }

        private sealed class RefreshInvoker
        {
            public IxdaRex Owner;
            public SessionData refreshedSession;
            public long sessionLifecycleToken;

            internal void ApplyRefreshedSession(object state)
            {
                Owner.CommitUploadLifecycleSession(refreshedSession, sessionLifecycleToken);
            }
        }

        private sealed class CompleteStopInvoker
        {
            public IxdaRex Owner;
            public string reason;
            public string sessionIdAtStop;

            internal void CompleteStop(object state)
            {
                Owner.StopOnInactiveSession(reason, sessionIdAtStop);
            }
        }

        private sealed class PersistBatchInvoker
        {
            public IxdaRex Owner;
            public long sessionLifecycleToken;
            public BatchData detachedData;

            internal void PersistDetachedBatch()
            {
                JsonBuildParams args = null;
                if (!Owner.IsLifecycleCurrent(sessionLifecycleToken))
                    return;

                try
                {
                    args = BuildJsonParams(detachedData);
                    if (!Owner.IsLifecycleCurrent(sessionLifecycleToken))
                        return;

                    if (!Owner.PersistPendingBatch(args) && Owner._enableDebugLogs)
                        UnityEngine.Debug.LogWarning(FormatLogMessage("Failed to persist pending event batch"));
                }
                finally
                {
                    Owner.ReleaseJsonParams(args);
                }
            }
        }

        private sealed class LoadBatchContext
        {
            public IxdaRex Owner;
            public long sessionLifecycleToken;

            internal BufferedUpload LoadPendingBatch()
            {
                if (!Owner.IsLifecycleCurrent(sessionLifecycleToken))
                    return default(BufferedUpload);

                BufferedUpload upload = default(BufferedUpload);
                try
                {
                    upload.loaded = Owner._offlineStore.TryPeekEventBatch(out upload.args, out upload.filePath);
                    return upload;
                }
                catch
                {
                    Owner.ReleaseBufferedUpload(upload);
                    return default(BufferedUpload);
                }
            }
        }

        private sealed class ArgsHolder
        {
            public JsonBuildParams args;

            internal JsonBuildParams GetArgs()
            {
                return args;
            }
        }

        private sealed class PendingArgsHolder
        {
            public JsonBuildParams args;

            internal JsonBuildParams GetArgs()
            {
                return args;
            }
        }

        private sealed class DetachedArgsProvider
        {
            public BatchData detachedData;

            internal JsonBuildParams BuildDetachedArgs()
            {
                return BuildJsonParams(detachedData);
            }
        }

        private sealed partial class FlushContext
        {
            public IxdaRex Owner;
            public long sessionLifecycleToken;
            public Func<JsonBuildParams> buildArgs;
            public string pendingBatchPath;
            public CancellationToken uploadCancellationToken;
            public bool isFinalFlush;

            internal void StartFlushCoroutine(object state)
            {
                Owner.StartCoroutine(Owner.SendDataPayload(false, sessionLifecycleToken));
            }
        }
    }
}
