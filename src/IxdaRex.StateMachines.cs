/*
 * Runs the periodic event-upload cycle of a Unity capture component and the session calls around
 * it. A loop coroutine waits out the upload interval and then yields a payload routine. That
 * routine does one of three things: it dispatches a buffered offline upload, uploads the current
 * batch, or moves the batch to offline storage when the network is blocked or an upload is already
 * running. The shared counter _eventUploadInFlight is raised before a buffered load starts, and
 * final flushes poll it through a wait routine with a deadline. Async state machines end the
 * session, send heartbeats that can roll over to a refreshed session, and upload zipped event
 * archives. Nearly every step re-checks a lifecycle token, so work begun for an older session
 * stops without acting on the new one.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using App.Capture;
using UnityEngine;
using UnityEngine.Networking;

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        private partial struct LoadBufferedUploadStateMachine : IAsyncStateMachine
        {
            /// <summary>
            /// Hands the builder the boxed copy of this struct, so that later resumptions run on
            /// that instance instead of a stale stack copy.
            /// </summary>
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Coroutine that repeatedly waits for the upload interval and then yields one payload run.
        /// State 0 is the first entry, state 1 is polling frame by frame until resumeAt, and state
        /// 2 is the return after the yielded payload. Whenever capture stops or the lifecycle token
        /// changes, it clears the owner's _sendDataRoutine and ends.
        /// </summary>
        private sealed class SendDataLoopRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            /// <summary>
            /// Must be assigned before the first MoveNext, because every step dereferences it.
            /// </summary>
            public IxdaRex Owner;
            /// <summary>
            /// Captured once on the first step and compared on every later step, so a restarted
            /// session orphans this loop.
            /// </summary>
            private long lifecycleToken;
            /// <summary>
            /// Uses unscaled realtime seconds, so pausing via Time.timeScale does not delay
            /// uploads. For example, a start at 10.0 s with a 5 s interval gives 15.0.
            /// </summary>
            private float resumeAt;

            /// <summary>
            /// With 0, the first MoveNext captures the lifecycle token and schedules the first
            /// upload; any unhandled value ends the routine at once.
            /// </summary>
            public SendDataLoopRoutine(int state)
            {
                this.state = state;
            }

            /// <summary>
            /// Holds no resources, so abandoning the routine mid-wait needs no cleanup.
            /// </summary>
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                IxdaRex owner = Owner;
                switch (state)
                {
                    case 0:
                        // Set to -1 while running, so an exception thrown below leaves the routine
                        // finished rather than re-entering a half-done step.
                        state = -1;
                        lifecycleToken = owner.CurrentSessionLifecycleToken;
                        // The first upload waits a full interval instead of firing as soon as
                        // capture starts.
                        resumeAt = Time.realtimeSinceStartup + owner.GetUploadIntervalSeconds();
                        break;
                    case 1:
                        state = -1;
                        break;
                    // Resumes after the value returned by SendDataPayload was yielded; that run
                    // may itself have stopped capture, hence the immediate re-check.
                    case 2:
                        state = -1;
                        if (!owner._isCapturing || !owner.IsLifecycleCurrent(lifecycleToken))
                        {
                            owner._sendDataRoutine = null;
                            return false;
                        }
                        // The interval restarts from the end of the payload run, so a slow
                        // dispatch pushes the next one later. A run ending at 22.0 s with a 5 s
                        // interval next fires at 27.0 s.
                        resumeAt = Time.realtimeSinceStartup + owner.GetUploadIntervalSeconds();
                        break;
                    default:
                        return false;
                }

                // Also checked on every polling frame, so stopping capture ends the loop within
                // one frame even mid-wait.
                if (!owner._isCapturing || !owner.IsLifecycleCurrent(lifecycleToken))
                {
                    owner._sendDataRoutine = null;
                    return false;
                }

                // Yielding null waits exactly one frame before this check runs again.
                if (Time.realtimeSinceStartup < resumeAt)
                {
                    current = null;
                    state = 1;
                    return true;
                }

                // The upload is a periodic one, not a final flush, and carries the token captured
                // at start.
                current = owner.SendDataPayload(false, lifecycleToken);
                state = 2;
                return true;
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            /// <summary>
            /// Cannot restart; a fresh instance must be created to run the loop again.
            /// </summary>
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return current; }
            }
        }

        /// <summary>
        /// One upload attempt, run as a coroutine. State 0 does the entry checks. State 1 follows a
        /// final-flush wait on an earlier upload, and state 2 follows the buffered-load task.
        /// States 3 and 4 follow final-flush waits on the buffered and current-batch dispatches.
        /// Every path that yields sets current and the next state; every other path returns false
        /// and ends the attempt.
        /// </summary>
        private sealed class SendDataPayloadRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public IxdaRex Owner;
            /// <summary>
            /// Assigned by the caller before the first MoveNext; every step compares it with the
            /// owner's current lifecycle.
            /// </summary>
            public long sessionLifecycleToken;
            /// <summary>
            /// True for the last upload when capture stops: it ignores upload suppression, always
            /// attempts an upload, and waits for in-flight uploads before finishing.
            /// </summary>
            public bool isFinalFlush;
            /// <summary>
            /// Null when timing logs are disabled; LogMainThreadTiming is still called with it on
            /// every exit.
            /// </summary>
            private Stopwatch timingStopwatch;
            /// <summary>
            /// Started in BeginUpload and read back in state 2 after WaitForLoadTask yields.
            /// </summary>
            private Task<BufferedUpload> loadTask;

            public SendDataPayloadRoutine(int state)
            {
                this.state = state;
            }

            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                IxdaRex owner = Owner;
                BatchData batch;
                switch (state)
                {
                    case 0:
                        state = -1;
                        // A routine from an older lifecycle ends silently, without logging or
                        // touching network state.
                        if (!owner.IsLifecycleCurrent(sessionLifecycleToken))
                        {
                            return false;
                        }
                        timingStopwatch = owner._enableMainThreadTimingLogs ? Stopwatch.StartNew() : null;
                        // Refreshes network health first, because CanUploadNow and the
                        // slow-network checks later read the flags it updates.
                        owner.UpdateNetworkHealth();
                        // Either expiry check may stop capture; the attempt then ends without
                        // uploading anything.
                        if (owner.StopIfBufferedStorageDurationExpired())
                        {
                            owner.LogMainThreadTiming("SendDataPayload(stop-buffered-storage-duration-expired)", timingStopwatch);
                            return false;
                        }
                        if (owner.StopIfDesktopUploadFailureDurationExpired())
                        {
                            owner.LogMainThreadTiming("SendDataPayload(stop-desktop-upload-failure-duration-expired)", timingStopwatch);
                            return false;
                        }
                        if (!owner.HasActiveSession() || owner._latestSession == null)
                        {
                            owner.LogMainThreadTiming("SendDataPayload(skip-no-session)", timingStopwatch);
                            return false;
                        }
                        // Suppression blocks only periodic uploads; a final flush still goes
                        // through.
                        if (owner._suppressEventUploads && !isFinalFlush)
                        {
                            owner.LogMainThreadTiming("SendDataPayload(skip-suppressed)", timingStopwatch);
                            return false;
                        }
                        // The counter is zero or less, so no upload is running and a new one may
                        // start.
                        if (Volatile.Read(ref owner._eventUploadInFlight) <= 0)
                        {
                            return BeginUpload(owner);
                        }
                        // A final flush must not drop data, so it waits up to
                        // FinalFlushUploadWaitTimeoutSeconds for the running upload instead of
                        // skipping.
                        if (isFinalFlush)
                        {
                            current = owner.WaitForUploadsToFinish(sessionLifecycleToken, FinalFlushUploadWaitTimeoutSeconds);
                            state = 1;
                            return true;
                        }
                        // A periodic tick that overlaps a running upload buffers its batch offline
                        // instead of uploading it.
                        return SkipWhileUploadInFlight(owner);

                    case 1:
                        state = -1;
                        // The lifecycle may have changed during the wait; in that case nothing is
                        // uploaded or buffered.
                        if (!owner.IsLifecycleCurrent(sessionLifecycleToken))
                        {
                            return false;
                        }
                        // The earlier upload finished within the timeout, so the normal upload
                        // path runs.
                        if (Volatile.Read(ref owner._eventUploadInFlight) <= 0)
                        {
                            return BeginUpload(owner);
                        }
                        // The wait timed out, so the current batch is written offline to keep it
                        // from being lost when capture ends.
                        if (owner.TryTakeCurrentBatch(out batch))
                        {
                            owner.BufferBatchOffline(batch, sessionLifecycleToken);
                            LogInfo("buffered offline data size=" + FormatBytes(owner.GetBufferedBytes()));
                            owner.LogMainThreadTiming("SendDataPayload(buffer-offline-final-flush-timeout-existing-upload)", timingStopwatch);
                        }
                        else
                        {
                            owner.LogMainThreadTiming("SendDataPayload(final-flush-timeout-existing-upload)", timingStopwatch);
                        }
                        return false;

                    case 2:
                        state = -1;
                        // The load task has completed by now; its result is read before the token
                        // check, so a stale load can still be released.
                        BufferedUpload loadResult = owner.GetPendingLoadResult(loadTask);
                        if (!owner.IsLifecycleCurrent(sessionLifecycleToken))
                        {
                            // Releases the loaded buffer and undoes the increment made in
                            // BeginUpload, since nothing will be dispatched for this lifecycle.
                            owner.ReleaseBufferedUpload(loadResult);
                            Interlocked.Decrement(ref owner._eventUploadInFlight);
                            return false;
                        }
                        if (!loadResult.loaded)
                        {
                            // Nothing buffered was found; UploadCurrentBatch gives back the
                            // counter increment itself before sending the live batch.
                            return UploadCurrentBatch(owner);
                        }
                        owner.PrepareBufferedArgs(loadResult.args);
                        // Frames are counted when a batch is dispatched, not when captured; a null
                        // frame list counts as 0.
                        owner._totalFramesCaptured += loadResult.args.frameRecords?.Count ?? 0;
                        LogInfo("buffered offline data size=" + FormatBytes(owner.GetBufferedBytes()));
                        owner.TransitionState(SessionState.Uploading, "dispatch-pending");
                        // The increment from BeginUpload is not undone on this path, so the
                        // counter stays raised while the buffered upload is dispatched.
                        owner.UploadBufferedBatch(loadResult.args, loadResult.filePath, sessionLifecycleToken, isFinalFlush);
                        if (!isFinalFlush)
                        {
                            owner.LogMainThreadTiming("SendDataPayload(dispatch-pending)", timingStopwatch);
                            return false;
                        }
                        // A final flush waits for the dispatched buffered upload before the
                        // attempt ends.
                        current = owner.WaitForUploadsToFinish(sessionLifecycleToken, FinalFlushUploadWaitTimeoutSeconds);
                        state = 3;
                        return true;

                    case 3:
                        state = -1;
                        if (!owner.IsLifecycleCurrent(sessionLifecycleToken))
                        {
                            return false;
                        }
                        // Both branches end the attempt; the logged label only records whether the
                        // upload finished before the timeout.
                        if (Volatile.Read(ref owner._eventUploadInFlight) <= 0)
                        {
                            owner.LogMainThreadTiming("SendDataPayload(dispatch-pending)", timingStopwatch);
                            return false;
                        }
                        owner.LogMainThreadTiming("SendDataPayload(final-flush-timeout-pending-upload)", timingStopwatch);
                        return false;

                    case 4:
                        state = -1;
                        if (!owner.IsLifecycleCurrent(sessionLifecycleToken))
                        {
                            return false;
                        }
                        // As in state 3, the outcome is the same either way; only the timing label
                        // tells whether the current-batch upload is still running.
                        if (Volatile.Read(ref owner._eventUploadInFlight) <= 0)
                        {
                            owner.LogMainThreadTiming("SendDataPayload(dispatch-current)", timingStopwatch);
                            return false;
                        }
                        owner.LogMainThreadTiming("SendDataPayload(final-flush-timeout-current-upload)", timingStopwatch);
                        return false;

                    default:
                        return false;
                }
            }

            /// <summary>
            /// Handles a periodic tick that found an upload still running. It logs the slow-network
            /// and offline tick counters, then records a slow tick of zero duration. If
            /// RegisterSlowNetworkTick returns true, or capture has stopped, the attempt ends.
            /// Otherwise the current batch is moved to offline storage so the next tick does not
            /// resend it.
            /// </summary>
            private bool SkipWhileUploadInFlight(IxdaRex owner)
            {
                LogWarning(string.Concat(new string[]
                {
                    "Skipping upload because previous upload is still in flight. ",
                    string.Format("slowNetworkMode={0} ", owner._slowNetworkMode),
                    string.Format("consecutiveSlowTicks={0}/{1} ", owner._slowNetworkConsecutiveSlowTickCount, NetworkHealthTickLimit),
                    string.Format("consecutiveOfflineTicks={0}/{1} ", owner._offlineNetworkConsecutiveBlockedTickCount, NetworkHealthTickLimit),
                    "bufferedBytes=",
                    FormatBytes(owner.GetBufferedBytes())
                }));
                // A true return from the tick registration is treated as a signal to stop and not
                // buffer anything.
                if (owner.RegisterSlowNetworkTick(0d, "upload-in-flight", false) || !owner._isCapturing)
                {
                    owner.LogMainThreadTiming("SendDataPayload(stop-upload-in-flight)", timingStopwatch);
                    return false;
                }
                BatchData batch;
                // Buffers only when a batch exists; an empty batch just logs and ends.
                if (owner.TryTakeCurrentBatch(out batch))
                {
                    owner.BufferBatchOffline(batch, sessionLifecycleToken);
                    LogInfo("buffered offline data size=" + FormatBytes(owner.GetBufferedBytes()));
                    owner.LogMainThreadTiming("SendDataPayload(buffer-offline-upload-in-flight)", timingStopwatch);
                }
                else
                {
                    owner.LogMainThreadTiming("SendDataPayload(skip-offline-empty)", timingStopwatch);
                }
                return false;
            }

            /// <summary>
            /// Starts the upload path once no other upload is running. A periodic tick with no
            /// pending screenshots and no buffered bytes does nothing; a final flush always
            /// continues. When the network is blocked, control goes to HandleNetworkBlocked.
            /// Otherwise the counter is raised and the offline-buffer load begins. For example, the
            /// counter goes from 0 to 1, and any tick that runs while it is 1 takes the in-flight
            /// skip path.
            /// </summary>
            private bool BeginUpload(IxdaRex owner)
            {
                if (!isFinalFlush && !owner.HasPendingScreenshots() && owner.GetBufferedBytes() == 0L)
                {
                    if (owner._enableDebugLogs)
                    {
                        owner.LogDiagnostic("SendDataPayload skipped: nothing to upload (no screenshots, no buffered backlog)");
                    }
                    owner.LogMainThreadTiming("SendDataPayload(skip-nothing-to-upload)", timingStopwatch);
                    return false;
                }
                if (!owner.CanUploadNow(isFinalFlush))
                {
                    return HandleNetworkBlocked(owner);
                }
                // Raised before the load task starts, so the in-flight state is visible while the
                // load is still running.
                Interlocked.Increment(ref owner._eventUploadInFlight);
                loadTask = owner.LoadBufferedUploadAsync(sessionLifecycleToken);
                // The yielded value waits on the load task; MoveNext resumes in state 2
                // afterwards.
                current = WaitForLoadTask(loadTask);
                state = 2;
                return true;
            }

            /// <summary>
            /// Sends the live batch when no buffered upload was loaded. It first lowers the counter
            /// raised in BeginUpload, then takes the batch and hands it to UploadBatch with no file
            /// path. A final flush then waits, and state 4 reads the counter to see whether that
            /// upload is still running.
            /// </summary>
            private bool UploadCurrentBatch(IxdaRex owner)
            {
                Interlocked.Decrement(ref owner._eventUploadInFlight);
                BatchData batch;
                // With no batch, the counter has already been lowered and the attempt ends with
                // nothing sent.
                if (!owner.TryTakeCurrentBatch(out batch))
                {
                    owner.LogMainThreadTiming("SendDataPayload(skip-empty)", timingStopwatch);
                    return false;
                }
                owner._totalFramesCaptured += batch.frameRecords?.Count ?? 0;
                LogInfo("Uploading event batch ZIP");
                owner.TransitionState(SessionState.Uploading, "dispatch-current");
                owner.UploadBatch(batch, null, sessionLifecycleToken, isFinalFlush);
                if (isFinalFlush)
                {
                    current = owner.WaitForUploadsToFinish(sessionLifecycleToken, FinalFlushUploadWaitTimeoutSeconds);
                    state = 4;
                    return true;
                }
                owner.LogMainThreadTiming("SendDataPayload(dispatch-current)", timingStopwatch);
                return false;
            }

            /// <summary>
            /// Handles a failed CanUploadNow check. If capture has stopped, it ends without
            /// changing state. If a batch exists, it moves to BufferingOffline and stores the
            /// batch. With no batch, it moves to SlowNetwork when _slowNetworkMode is set and to
            /// WaitingForWifi otherwise, and logs a matching warning.
            /// </summary>
            private bool HandleNetworkBlocked(IxdaRex owner)
            {
                if (!owner._isCapturing)
                {
                    owner.LogMainThreadTiming("SendDataPayload(stop-network-blocked)", timingStopwatch);
                    return false;
                }
                BatchData batch;
                if (owner.TryTakeCurrentBatch(out batch))
                {
                    owner.TransitionState(SessionState.BufferingOffline, "upload-network-blocked");
                    owner.BufferBatchOffline(batch, sessionLifecycleToken);
                    LogInfo("buffered offline data size=" + FormatBytes(owner.GetBufferedBytes()));
                    owner.LogMainThreadTiming("SendDataPayload(buffer-offline)", timingStopwatch);
                }
                else
                {
                    owner.TransitionState(owner._slowNetworkMode ? SessionState.SlowNetwork : SessionState.WaitingForWifi, owner._slowNetworkMode ? "slow-network" : "wifi-unavailable");
                    LogWarning(owner._slowNetworkMode ? "Skipping live upload because network is in slow mode" : "Skipping upload because Wi-Fi is not available");
                    owner.LogMainThreadTiming("SendDataPayload(skip-offline-empty)", timingStopwatch);
                }
                return false;
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return current; }
            }
        }

        /// <summary>
        /// Sends the end-of-session request with a UserStopped summary of the frame and event
        /// totals. A failed response is logged and its body passed to HandleErrorResponseBody; a
        /// success is logged with a redacted body. State 0 means it is suspended on the request,
        /// and -2 means it has completed.
        /// </summary>
        private struct EndSessionStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder Builder;
            public string endpoint;
            public string sessionId;
            public IxdaRex Owner;
            public CancellationToken cancellationToken;
            private string endSessionPath;
            private ConfiguredTaskAwaitable<UploadResponse>.ConfiguredTaskAwaiter endAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = State;
                IxdaRex owner = Owner;
                try
                {
                    // An empty endpoint on first entry skips the request entirely and completes
                    // successfully; on resumption the request was already sent, so it always
                    // continues.
                    if (currentState == 0 || !string.IsNullOrEmpty(endpoint))
                    {
                        ConfiguredTaskAwaitable<UploadResponse>.ConfiguredTaskAwaiter awaiter;
                        if (currentState != 0)
                        {
                            // Falls back to the latest session's id when none was given; the path
                            // built here is used only in log messages, not for the request itself.
                            string resolvedSessionId = string.IsNullOrEmpty(sessionId) ? owner._latestSession?.sessionId : sessionId;
                            endSessionPath = "/api/v4/sessions/" + resolvedSessionId + "/end";
                            SessionSummary summary = new SessionSummary
                            {
                                reason = "UserStopped",
                                totalFramesCaptured = Volatile.Read(ref owner._totalFramesCaptured),
                                totalEventsRecorded = Volatile.Read(ref owner._totalEventsRecorded),
                                errorDetails = null
                            };
                            // ConfigureAwait(false) lets the continuation run off Unity's main
                            // thread, so the code after the await must not depend on
                            // main-thread-only APIs.
                            awaiter = owner._apiClient.EndSessionAsync(endpoint, summary, cancellationToken).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                // Saves the awaiter and state 0 before registering, so the
                                // builder's callback re-enters MoveNext at the resumption branch.
                                State = 0;
                                endAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = endAwaiter;
                            // Clears the stored awaiter so the completed task is not kept
                            // referenced.
                            endAwaiter = default(ConfiguredTaskAwaitable<UploadResponse>.ConfiguredTaskAwaiter);
                            State = -1;
                        }

                        // Rethrows any request failure; the catch below turns it into a faulted
                        // task.
                        UploadResponse response = awaiter.GetResult();
                        if (!response.Success)
                        {
                            LogWarning(endSessionPath + " failed - " + (response.Error ?? "Unknown error"));
                            owner.HandleErrorResponseBody(response.ResponseText);
                        }
                        else
                        {
                            LogInfo(endSessionPath + " success");
                            // The response body passes through ApiHttpClient.Redact before the
                            // diagnostic log.
                            owner.LogDiagnostic(endSessionPath + " success - " + ApiHttpClient.Redact(response.ResponseText));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // -2 marks the machine as finished, so it is never resumed again.
                    State = -2;
                    endSessionPath = null;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                endSessionPath = null;
                Builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Sends one heartbeat and reacts only if the same session and lifecycle are still active.
        /// A plain success records the confirmation time. A success whose body
        /// IsSessionInvalidatedBody flags, or a response IsInactiveSession recognises, starts
        /// AttemptStopAsync, but only while capturing. Any other response is logged as a failure.
        /// States 1 and 2 both mean it is awaiting that rollover; they differ only in which case
        /// started it.
        /// </summary>
        private struct HeartbeatStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder Builder;
            public IxdaRex Owner;
            public string sessionId;
            public long sessionLifecycleToken;
            private ConfiguredTaskAwaitable<UploadResponse>.ConfiguredTaskAwaiter heartbeatAwaiter;
            private ConfiguredTaskAwaitable.ConfiguredTaskAwaiter rolloverAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = State;
                IxdaRex owner = Owner;
                try
                {
                    // Both rollover states resume the same way; there is nothing left to do after
                    // the rollover completes.
                    if (currentState == 1 || currentState == 2)
                    {
                        ConfiguredTaskAwaitable.ConfiguredTaskAwaiter resumed = rolloverAwaiter;
                        rolloverAwaiter = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                        State = -1;
                        // Propagates any exception from the rollover into this task.
                        resumed.GetResult();
                    }
                    else
                    {
                        ConfiguredTaskAwaitable<UploadResponse>.ConfiguredTaskAwaiter awaiter;
                        if (currentState == 0)
                        {
                            awaiter = heartbeatAwaiter;
                            heartbeatAwaiter = default(ConfiguredTaskAwaitable<UploadResponse>.ConfiguredTaskAwaiter);
                            State = -1;
                        }
                        else
                        {
                            // Uses CancellationToken.None, so the heartbeat request cannot be
                            // cancelled from here.
                            awaiter = owner._apiClient.HeartbeatAsync(sessionId, CancellationToken.None).ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                heartbeatAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }

                        UploadResponse response = awaiter.GetResult();
                        // If capture ended or the session changed while the request ran, the
                        // response is ignored without logging.
                        if (owner.IsSessionActive(sessionLifecycleToken, sessionId))
                        {
                            ConfiguredTaskAwaitable.ConfiguredTaskAwaiter rollover = default(ConfiguredTaskAwaitable.ConfiguredTaskAwaiter);
                            int rolloverState = 0;
                            // A response can be a success and still carry a body flagged as
                            // invalidated, which the log text reports as success=false.
                            if (response != null && response.Success)
                            {
                                if (owner.IsSessionInvalidatedBody(sessionId, response))
                                {
                                    SdkState sdkState = owner.CurrentState;
                                    // Rollover runs only in SDK_STATE_CAPTURING; in any other
                                    // state it is only logged.
                                    if (sdkState != SdkState.SDK_STATE_CAPTURING)
                                    {
                                        owner.LogDiagnostic(string.Format("/api/v4/sessions/{0}/heartbeat returned success=false while state={1}; ", sessionId, sdkState) + "skipping rollover because the SDK is not capturing.");
                                    }
                                    else
                                    {
                                        // Passes a reason code and two messages, one for the
                                        // rollover attempt and one for the stop if the refresh
                                        // fails.
                                        rollover = owner.AttemptStopAsync(sessionId, sessionLifecycleToken, "HeartbeatSuccessFalseRefreshFailed", "/api/v4/sessions/" + sessionId + "/heartbeat returned success=false. Attempting fresh session rollover.", "/api/v4/sessions/" + sessionId + "/heartbeat success=false refresh failed. Stopping capture.").ConfigureAwait(false).GetAwaiter();
                                        rolloverState = 1;
                                    }
                                }
                                else
                                {
                                    // The confirmation time is updated only on a clean success,
                                    // not on a failed or rolled-over heartbeat.
                                    Volatile.Write(ref owner._lastHeartbeatConfirmedMs, CurrentTimeMs());
                                    owner.LogDiagnostic("/api/v4/sessions/" + sessionId + "/heartbeat success");
                                }
                            }
                            else if (owner.IsInactiveSession(sessionId, response))
                            {
                                SdkState sdkState = owner.CurrentState;
                                if (sdkState != SdkState.SDK_STATE_CAPTURING)
                                {
                                    owner.LogDiagnostic(string.Format("/api/v4/sessions/{0}/heartbeat reported inactive session while state={1}; ", sessionId, sdkState) + "skipping rollover because the SDK is not capturing.");
                                }
                                else
                                {
                                    rollover = owner.AttemptStopAsync(sessionId, sessionLifecycleToken, "HeartbeatInactiveSessionRefreshFailed", "/api/v4/sessions/" + sessionId + "/heartbeat reported inactive session. Attempting session rollover.", "/api/v4/sessions/" + sessionId + "/heartbeat inactive session refresh failed. Stopping capture.").ConfigureAwait(false).GetAwaiter();
                                    rolloverState = 2;
                                }
                            }
                            else
                            {
                                // The response can be null here, so the error text and body are
                                // read null-safely.
                                LogWarning("/api/v4/sessions/" + sessionId + "/heartbeat failed - " + (response?.Error ?? "Unknown error"));
                                owner.HandleErrorResponseBody(response?.ResponseText);
                            }

                            // Zero means no rollover was started, so there is nothing to await.
                            if (rolloverState != 0)
                            {
                                if (!rollover.IsCompleted)
                                {
                                    State = rolloverState;
                                    rolloverAwaiter = rollover;
                                    Builder.AwaitUnsafeOnCompleted(ref rollover, ref this);
                                    return;
                                }
                                rollover.GetResult();
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult();
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Tries to replace the current session with a freshly refreshed one. It returns true only
        /// when the session is still active both before and after the refresh, and the refreshed
        /// session has an id and usable upload credentials. In that case the refreshed session is
        /// adopted under the same lifecycle token. Exceptions from the refresh fault the task
        /// instead of returning false.
        /// </summary>
        private struct SessionRolloverStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<bool> Builder;
            public IxdaRex Owner;
            public long sessionLifecycleToken;
            public string sessionId;
            public string failureReason;
            private ConfiguredTaskAwaitable<SessionData>.ConfiguredTaskAwaiter refreshAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = State;
                IxdaRex owner = Owner;
                bool result;
                try
                {
                    // The activity check runs only on first entry; after resumption, ApplyRefresh
                    // repeats it.
                    if (currentState != 0 && !owner.IsSessionActive(sessionLifecycleToken, sessionId))
                    {
                        owner.LogDiagnostic("heartbeat session refresh skipped because capture is no longer active. sessionId=" + sessionId + " reason=" + failureReason);
                        result = false;
                    }
                    else
                    {
                        ConfiguredTaskAwaitable<SessionData>.ConfiguredTaskAwaiter awaiter;
                        if (currentState != 0)
                        {
                            // RefreshSessionAsync takes no session id or token; the result is
                            // judged entirely in ApplyRefresh.
                            awaiter = owner._apiClient.RefreshSessionAsync().ConfigureAwait(false).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                refreshAwaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = refreshAwaiter;
                            refreshAwaiter = default(ConfiguredTaskAwaitable<SessionData>.ConfiguredTaskAwaiter);
                            State = -1;
                        }
                        result = ApplyRefresh(owner, awaiter.GetResult());
                    }
                }
                catch (Exception ex)
                {
                    State = -2;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                Builder.SetResult(result);
            }

            /// <summary>
            /// Re-checks activity because the session may have ended while the refresh was awaited.
            /// A null result or a blank id fails, as do credentials HasUsableUploadCredentials
            /// rejects; each failure except the activity check is logged with failureReason.
            /// </summary>
            private bool ApplyRefresh(IxdaRex owner, SessionData refreshed)
            {
                if (!owner.IsSessionActive(sessionLifecycleToken, sessionId))
                {
                    return false;
                }
                if (refreshed == null || string.IsNullOrWhiteSpace(refreshed.sessionId))
                {
                    LogWarning("/api/v4/sessions/" + sessionId + "/heartbeat session refresh failed. reason=" + failureReason);
                    return false;
                }
                if (!HasUsableUploadCredentials(refreshed.uploadCredentials))
                {
                    LogWarning(string.Concat(new string[]
                    {
                        "/api/v4/sessions/",
                        sessionId,
                        "/heartbeat session refresh returned no usable upload credentials. reason=",
                        failureReason,
                        " refreshedSessionId=",
                        refreshed.sessionId ?? "<none>"
                    }));
                    return false;
                }
                owner.LogDiagnostic("heartbeat session rollover created new sessionId=" + refreshed.sessionId + " oldSessionId=" + sessionId);
                // The refreshed session is adopted under the original lifecycle token, so routines
                // holding that token keep running.
                owner.AdoptRefreshedSession(refreshed, sessionLifecycleToken);
                return true;
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Uploads one event batch as a ZIP archive. It refreshes the credentials if they are about
        /// to expire, builds and tracks the archive, and checks that a non-empty file and an upload
        /// target exist. It then uploads the file and deletes the archive on every path except
        /// while suspended. It returns the response and the archive size. State 0 means it is
        /// awaiting credentials, and state 1 means it is awaiting the upload.
        /// </summary>
        private struct EventZipUploadStateMachine : IAsyncStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<EventUploadResult> Builder;
            public IxdaRex Owner;
            public JsonBuildParams args;
            public UploadCredentials uploadCredentials;
            public List<AttachmentRecord> frameAttachments;
            public string eventJson;
            public CancellationToken cancellationToken;
            private long zipByteSize;
            private SessionClient.MediaArchiveResult zipResult;
            private ConfiguredTaskAwaitable<UploadCredentials>.ConfiguredTaskAwaiter credentialsAwaiter;
            private ConfiguredTaskAwaitable<UploadResponse>.ConfiguredTaskAwaiter uploadAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                int currentState = State;
                IxdaRex owner = Owner;
                EventUploadResult result;
                try
                {
                    // Resumption after the upload skips the credential step entirely.
                    if (currentState != 1)
                    {
                        ConfiguredTaskAwaitable<UploadCredentials>.ConfiguredTaskAwaiter pendingCredentials;
                        if (currentState != 0)
                        {
                            // Reset on first entry so a failure before the archive exists reports
                            // 0 bytes and passes a null archive to DeleteArchive.
                            zipByteSize = 0L;
                            zipResult = null;
                            pendingCredentials = owner.RefreshCredentialsIfExpiringAsync(args, uploadCredentials).ConfigureAwait(false).GetAwaiter();
                            if (!pendingCredentials.IsCompleted)
                            {
                                State = 0;
                                credentialsAwaiter = pendingCredentials;
                                Builder.AwaitUnsafeOnCompleted(ref pendingCredentials, ref this);
                                return;
                            }
                        }
                        else
                        {
                            pendingCredentials = credentialsAwaiter;
                            credentialsAwaiter = default(ConfiguredTaskAwaitable<UploadCredentials>.ConfiguredTaskAwaiter);
                            // The local is updated too, because the code below and the finally
                            // block branch on it rather than on State.
                            currentState = -1;
                            State = -1;
                        }
                        // The possibly refreshed credentials replace the passed-in ones for
                        // building the upload target.
                        uploadCredentials = pendingCredentials.GetResult();
                    }

                    UploadResponse response;
                    try
                    {
                        ConfiguredTaskAwaitable<UploadResponse>.ConfiguredTaskAwaiter pendingUpload = default(ConfiguredTaskAwaitable<UploadResponse>.ConfiguredTaskAwaiter);
                        // False means a failure response was made here and there is no awaiter to
                        // read.
                        bool uploadStarted = true;
                        response = null;
                        if (currentState != 1)
                        {
                            zipResult = owner.CreateEventArchive(args, frameAttachments, eventJson);
                            zipByteSize = zipResult?.byteSize ?? 0L;
                            owner.TrackArchive(zipResult);
                            UploadTarget target;
                            // A zero-byte archive or one without a path fails without any network
                            // call.
                            if (zipByteSize <= 0L || string.IsNullOrEmpty(zipResult?.filePath))
                            {
                                response = new UploadResponse { Success = false, Error = "Event ZIP payload is empty" };
                                uploadStarted = false;
                            }
                            else if (!owner.TryCreateUploadTarget(args, zipResult.filePath, uploadCredentials, out target))
                            {
                                response = new UploadResponse { Success = false, Error = "Session upload credentials are missing" };
                                uploadStarted = false;
                            }
                            else
                            {
                                pendingUpload = owner._apiClient.UploadMediaAsync(target, zipResult.filePath, cancellationToken).ConfigureAwait(false).GetAwaiter();
                                if (!pendingUpload.IsCompleted)
                                {
                                    // Setting the local to 1 before the return keeps the finally
                                    // block from deleting the archive while the upload still reads
                                    // it.
                                    currentState = 1;
                                    State = 1;
                                    uploadAwaiter = pendingUpload;
                                    Builder.AwaitUnsafeOnCompleted(ref pendingUpload, ref this);
                                    return;
                                }
                            }
                        }
                        else
                        {
                            pendingUpload = uploadAwaiter;
                            uploadAwaiter = default(ConfiguredTaskAwaitable<UploadResponse>.ConfiguredTaskAwaiter);
                            // Set to -1 so the finally block deletes the archive now that the
                            // upload is done.
                            currentState = -1;
                            State = -1;
                        }

                        if (uploadStarted)
                        {
                            response = pendingUpload.GetResult();
                            if (response != null && response.Success)
                            {
                                owner.LogDiagnostic(string.Concat(new string[]
                                {
                                    "event zip upload success. sessionId=",
                                    args?.sessionId ?? "<none>",
                                    " sequenceNumber=",
                                    args?.sequenceNumber.ToString() ?? "<none>",
                                    " ",
                                    string.Format("zipBytes={0}", zipByteSize)
                                }));
                            }
                        }
                    }
                    finally
                    {
                        // Deletes on success, on a failure response and on exceptions; only
                        // suspension skips deletion.
                        if (currentState < 0)
                        {
                            owner.DeleteArchive(zipResult);
                        }
                    }

                    result = new EventUploadResult
                    {
                        finalResult = response,
                        eventZipBytes = zipByteSize > int.MaxValue ? int.MaxValue : (int)zipByteSize
                    };
                }
                catch (Exception ex)
                {
                    State = -2;
                    // Drops the archive reference once the archive has been handled.
                    zipResult = null;
                    Builder.SetException(ex);
                    return;
                }
                State = -2;
                zipResult = null;
                Builder.SetResult(result);
            }

            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Coroutine that polls once per frame until no upload is in flight, the lifecycle changes,
        /// or the deadline passes. It logs a warning only on timeout. It never reports which
        /// outcome happened; callers re-read the counter afterwards.
        /// </summary>
        private sealed class FinalFlushWaitRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            /// <summary>
            /// Zero or negative means no deadline: the wait lasts until uploads finish or the
            /// lifecycle changes.
            /// </summary>
            public float timeoutSeconds;
            public IxdaRex Owner;
            public long sessionLifecycleToken;
            private float deadline;

            public FinalFlushWaitRoutine(int state)
            {
                this.state = state;
            }

            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                IxdaRex owner = Owner;
                switch (state)
                {
                    case 0:
                        state = -1;
                        // The deadline is fixed on the first step. For example, a start at 100.0 s
                        // with 5 s gives 105.0; a timeout of 0 gives positive infinity.
                        deadline = timeoutSeconds > 0f ? Time.realtimeSinceStartup + timeoutSeconds : float.PositiveInfinity;
                        break;
                    case 1:
                        state = -1;
                        break;
                    default:
                        return false;
                }

                // Checked before anything else, so an upload that is already finished ends the
                // wait without yielding a frame.
                if (Volatile.Read(ref owner._eventUploadInFlight) <= 0)
                {
                    return false;
                }
                if (!owner.IsLifecycleCurrent(sessionLifecycleToken))
                {
                    return false;
                }
                // Realtime is used, so the timeout still expires while Time.timeScale is 0.
                if (Time.realtimeSinceStartup >= deadline)
                {
                    LogWarning(string.Format("Final flush wait timed out after {0:F1}s with uploads still in flight. ", timeoutSeconds) + string.Format("eventUploadInFlight={0}", Volatile.Read(ref owner._eventUploadInFlight)));
                    return false;
                }
                // Yields null to check again on the next frame.
                current = null;
                state = 1;
                return true;
            }

            object IEnumerator<object>.Current
            {
                get { return current; }
            }

            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return current; }
            }
        }
    }
}
