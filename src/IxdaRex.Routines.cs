/*
 * Runs a capture session's background work: flushing and ending a session, sending periodic
 * heartbeats, enforcing a maximum session duration, logging memory diagnostics and refreshing
 * upload credentials. Most steps compare a saved session lifecycle token with the current one
 * through IsLifecycleCurrent, so work begun for one session stops or discards its result once a
 * newer lifecycle has started. Small nested context classes carry the owner, session id, endpoint
 * and token into async or callback work. Heartbeats reserve a request id before sending and
 * release it in a finally block, so the reservation is freed even when the send throws.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using App.Capture;
using UnityEngine;

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        /// <summary>
        /// Builds the session request from a snapshot and hands the result to
        /// HandleSessionBuildResult; build failures are captured, not thrown, so the handler gets
        /// either a payload or a null payload with the exception.
        /// </summary>
        private sealed class SnapshotSendContext
        {
            public SessionSnapshot snapshot;
            public IxdaRex Owner;
            public string host;
            public long sessionLifecycleToken;

            internal void BuildAndDeliver()
            {
                SessionRolloverPayload payload = null;
                Exception buildError = null;
                try
                {
                    // FillInstallInfo changes the snapshot in place through ref before conversion;
                    // an exception in either step leaves payload null and is recorded in
                    // buildError.
                    FillInstallInfo(ref snapshot);
                    payload = Owner.ToSessionRequest(snapshot);
                }
                catch (Exception ex)
                {
                    buildError = ex;
                }

                // When a synchronization context was captured, result handling is posted to it and
                // runs there later; without one it runs at once on the calling thread.
                if (Owner._unityContext != null)
                {
                    Owner._unityContext.Post(_ => Owner.HandleSessionBuildResult(payload, host, sessionLifecycleToken, buildError), null);
                    return;
                }

                Owner.HandleSessionBuildResult(payload, host, sessionLifecycleToken, buildError);
            }
        }

        /// <summary>
        /// Sends the session-end call without cancellation; any exception is logged as a warning
        /// and the returned task still completes normally.
        /// </summary>
        private sealed class StopSessionRequest
        {
            public IxdaRex Owner;
            public string endpoint;
            public string sessionId;

            internal async Task StopSessionAsync()
            {
                try
                {
                    await Owner.SendSessionEndAsync(endpoint, sessionId, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    LogWarning("stop-session end request failed - " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends one heartbeat whose id was already reserved; the finally releases that id even
        /// when the send throws, and the exception still reaches whoever awaits the task.
        /// </summary>
        private sealed class HeartbeatReleaseRequest
        {
            public IxdaRex Owner;
            public string sessionId;
            public long sessionLifecycleToken;
            public long heartbeatRequestId;

            internal async Task ReleaseHeartbeatAsync()
            {
                try
                {
                    await Owner.SendHeartbeatAsync(sessionId, sessionLifecycleToken).ConfigureAwait(false);
                }
                finally
                {
                    Owner.ReleaseHeartbeatRequest(sessionLifecycleToken, heartbeatRequestId);
                }
            }
        }

        /// <summary>
        /// Callback target for the Android install referrer client; every path through
        /// HandleSetupFinished sets connectionReady, so a waiter on it is always released.
        /// </summary>
        private sealed class InstallReferrerFetcher
        {
            public AndroidJavaObject client;
            public string referrer;
            public ManualResetEventSlim connectionReady;

            internal void HandleSetupFinished(int responseCode)
            {
                try
                {
                    // Only response code 0 reads the referrer; any other code leaves referrer as
                    // it was, and a null string from Java becomes empty.
                    if (responseCode == 0)
                    {
                        using (AndroidJavaObject details = client.Call<AndroidJavaObject>("getInstallReferrer"))
                        {
                            if (details != null)
                                referrer = details.Call<string>("getInstallReferrer") ?? string.Empty;
                        }
                    }
                }
                catch
                {
                    // Any failure while querying the Java object leaves an empty referrer instead
                    // of a partial value.
                    referrer = string.Empty;
                }
                finally
                {
                    connectionReady.Set();
                }
            }

            /// <summary>
            /// Releases waiters without reading or changing referrer.
            /// </summary>
            internal void SignalConnectionReady()
            {
                connectionReady.Set();
            }
        }

        /// <summary>
        /// stopAnnounced starts true and is cleared on each early exit for a stale token and on the
        /// rollover-resume path, so the finally moves to Stopped and clears session data only when
        /// this coroutine really ended the session.
        /// </summary>
        private IEnumerator FlushAndEndSession(long sessionLifecycleToken, string sessionIdAtStop, string stopReason)
        {
            bool stopAnnounced = true;
            try
            {
                if (!IsLifecycleCurrent(sessionLifecycleToken))
                {
                    stopAnnounced = false;
                    ReleaseStoppedSession(sessionIdAtStop);
                    yield break;
                }

                if (_latestSession == null || string.IsNullOrEmpty(sessionIdAtStop))
                {
                    FinalizeStop(true);
                    yield break;
                }

                // Waits at most 2 seconds of real time for pending frames, yielding one frame per
                // pass: a stop at 10.0 s gives a deadline of 12.0 s, after which the final send
                // runs even if frames remain.
                float flushDeadline = Time.realtimeSinceStartup + 2f;
                while (_pendingFrameCount > 0 && Time.realtimeSinceStartup < flushDeadline)
                {
                    if (!IsLifecycleCurrent(sessionLifecycleToken))
                    {
                        stopAnnounced = false;
                        ReleaseStoppedSession(sessionIdAtStop);
                        yield break;
                    }
                    yield return null;
                }

                // The final payload is sent with the flag set to true, and the coroutine resumes
                // only after that routine finishes.
                yield return SendDataPayload(true, sessionLifecycleToken);

                // Released before the token check so the stopped session is freed even when a new
                // lifecycle began during the send.
                ReleaseStoppedSession(sessionIdAtStop);
                if (!IsLifecycleCurrent(sessionLifecycleToken))
                {
                    stopAnnounced = false;
                    yield break;
                }

                // On a session rollover, capture resumes instead of stopping; the flag is cleared
                // so a later stop finalizes normally, and Stopped is not announced.
                if (_resumeCaptureAfterSessionRollover)
                {
                    if (!IsLifecycleCurrent(sessionLifecycleToken))
                    {
                        stopAnnounced = false;
                        ReleaseStoppedSession(sessionIdAtStop);
                        yield break;
                    }

                    _resumeCaptureAfterSessionRollover = false;
                    stopAnnounced = false;
                    ResumeCaptureAfterRollover();
                    yield break;
                }

                if (!IsLifecycleCurrent(sessionLifecycleToken))
                {
                    stopAnnounced = false;
                    ReleaseStoppedSession(sessionIdAtStop);
                    yield break;
                }

                FinalizeStop(true);
            }
            finally
            {
                // Cleared on every exit that passes through the try, so another flush can be
                // started afterwards.
                _flushAndEndRoutine = null;
                if (stopAnnounced)
                {
                    // A null stopReason is reported as StopFlushComplete in both the state change
                    // and the log.
                    TransitionState(SessionState.Stopped, stopReason ?? "StopFlushComplete");
                    LogDiagnostic("Session stopped. reason=" + (stopReason ?? "StopFlushComplete"));
                    ClearSessionData();
                }
            }
        }

        /// <summary>
        /// Tries a session rollover first and asks for a stop only when the rollover fails and the
        /// same session id is still active under the given token; a successful rollover or an
        /// already-gone session ends the attempt.
        /// </summary>
        private async Task AttemptStopAsync(string sessionId, long sessionLifecycleToken, string failureReason,
            string attemptLogMessage, string stopLogMessage)
        {
            LogDiagnostic(attemptLogMessage);
            if (!await TryRolloverSessionAsync(sessionId, sessionLifecycleToken, failureReason).ConfigureAwait(false) &&
                IsSessionActive(sessionLifecycleToken, sessionId))
            {
                LogDiagnostic(stopLogMessage);
                RequestStopOnInactiveSession(failureReason, sessionId);
            }
        }

        /// <summary>
        /// The token is read once at start, so the loop ends once a new lifecycle begins, capture
        /// stops or the interval is not positive; the interval is read again after each tick, so a
        /// change applies to the next wait.
        /// </summary>
        private IEnumerator HeartbeatLoop()
        {
            long sessionLifecycleToken = CurrentSessionLifecycleToken;
            float interval = GetHeartbeatIntervalSeconds();
            while (_isCapturing && IsLifecycleCurrent(sessionLifecycleToken) && interval > 0f)
            {
                yield return new WaitForSecondsRealtime(interval);

                // Checked again after the wait because capture or the lifecycle may have changed
                // while waiting.
                if (!_isCapturing || !IsLifecycleCurrent(sessionLifecycleToken))
                    break;

                string activeSessionId = CurrentSessionId;
                // A tick is skipped when there is no session id or no request id can be reserved;
                // the send runs on the thread pool and is not awaited, so the loop never blocks on
                // the network.
                if (!string.IsNullOrWhiteSpace(activeSessionId) &&
                    TryReserveHeartbeatRequest(sessionLifecycleToken, out long heartbeatRequestId))
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            await SendHeartbeatAsync(activeSessionId, sessionLifecycleToken).ConfigureAwait(false);
                        }
                        finally
                        {
                            ReleaseHeartbeatRequest(sessionLifecycleToken, heartbeatRequestId);
                        }
                    });
                }

                interval = GetHeartbeatIntervalSeconds();
            }

            // Clears the stored handle once the loop ends by itself.
            _heartbeatRoutine = null;
        }

        private IEnumerator MaxSessionDurationCoroutine(long maxSessionDurationMs)
        {
            // Converts milliseconds to seconds with a floor of 1 ms: 90000 ms waits 90 s, while 0
            // or a negative value waits 0.001 s.
            yield return new WaitForSecondsRealtime(Mathf.Max(0.001f, maxSessionDurationMs / 1000f));

            // The handle is cleared before the stop call, and no stop happens if capture already
            // ended during the wait.
            _maxSessionDurationRoutine = null;
            if (_isCapturing)
                StopForMaxSessionDuration();
        }

        /// <summary>
        /// Logs once at once, then once per interval while capturing; the same wait object is
        /// reused on every pass.
        /// </summary>
        private IEnumerator MemoryDiagnosticsLoop()
        {
            var interval = new WaitForSecondsRealtime(MemoryDiagnosticsIntervalSeconds);
            while (_isCapturing)
            {
                LogMemoryDiagnostics();
                yield return interval;
            }

            _memoryDiagnosticsRoutine = null;
        }

        private async Task<UploadCredentials> RefreshCredentialsIfExpiringAsync(JsonBuildParams args, UploadCredentials uploadCredentials)
        {
            // Returns the input unchanged when there are no args, no session id or no refresh is
            // needed; the refresh uses the current lifecycle token, not one saved with the args.
            if (args == null || string.IsNullOrWhiteSpace(args.sessionId) || !NeedsCredentialRefresh(uploadCredentials))
                return uploadCredentials;

            LogDiagnostic("refreshing upload credentials before expiry. sessionId=" + args.sessionId + " " +
                       string.Format("expiresAt={0} ttlSeconds={1}", uploadCredentials.expiresAt, uploadCredentials.ttlSeconds));
            var refreshed = (await RefreshUploadUrlAsync(args.sessionId, CurrentSessionLifecycleToken).ConfigureAwait(false)).uploadCredentials;
            // Unusable or missing refreshed credentials keep the existing set; only a usable set
            // is normalized and returned.
            if (refreshed == null || !HasUsableUploadCredentials(refreshed))
            {
                LogWarning("pre-expiry credential refresh returned nothing usable; keeping the existing set. sessionId=" + args.sessionId);
                return uploadCredentials;
            }

            return NormalizeCredentials(refreshed);
        }

        /// <summary>
        /// Returns a result holding the raw HTTP result, the inactive-session flag and any new
        /// credentials; the new credentials are stored on the session only when it is still current
        /// and its id matches.
        /// </summary>
        private async Task<SessionUploadResult> RefreshUploadUrlAsync(string sessionId, long sessionLifecycleToken)
        {
            if (string.IsNullOrWhiteSpace(sessionId))
                return default;

            LogDiagnostic("refresh upload URL starting. sessionId=" + sessionId);
            var httpResult = await _apiClient.RefreshIngestUrlAsync(sessionId, CancellationToken.None).ConfigureAwait(false);
            var result = new SessionUploadResult { httpResult = httpResult };

            // A changed token returns only the HTTP result, with nothing parsed or stored.
            if (!IsLifecycleCurrent(sessionLifecycleToken))
            {
                LogWarning("refresh upload URL ignored because lifecycle token changed. sessionId=" + sessionId);
                return result;
            }

            UploadSessionResponse parsed = null;
            try
            {
                if (httpResult != null && httpResult.Success)
                {
                    // Existing credentials go to the parser only when the latest session has this
                    // exact id under ordinal comparison.
                    UploadCredentials existingCredentials = null;
                    var session = _latestSession;
                    if (session != null && string.Equals(session.sessionId, sessionId, StringComparison.Ordinal))
                        existingCredentials = session.uploadCredentials;
                    parsed = _apiClient.ParseResponse(httpResult.ResponseText ?? string.Empty, existingCredentials);
                }
                else
                {
                    result.inactiveSessionResponse = _apiClient.IsInactiveSessionResponse(httpResult);
                }
            }
            catch (Exception ex)
            {
                LogWarning("refresh upload URL inactive-session classification failed. sessionId=" + sessionId +
                  " error=" + ex.GetType().Name + ": " + (ex.Message ?? string.Empty) +
                  " stack=" + (ex.StackTrace ?? "<none>"));
            }

            var updated = parsed != null && parsed.success
                ? parsed.uploadCredentials
                : null;

            // A successful HTTP reply that still gives no upload URL is also checked for an
            // inactive-session response.
            if ((updated == null || string.IsNullOrWhiteSpace(updated.uploadUrl)) && !result.inactiveSessionResponse && httpResult != null)
                result.inactiveSessionResponse = _apiClient.IsInactiveSessionResponse(httpResult);

            if (result.inactiveSessionResponse)
            {
                LogWarning("refresh upload URL returned inactive session response. sessionId=" + sessionId +
                  " error=" + ((httpResult != null ? httpResult.Error : null) ?? "<none>") +
                  " response=" + ApiHttpClient.Redact(httpResult != null ? httpResult.ResponseText : null));
                return result;
            }

            if (updated == null || string.IsNullOrWhiteSpace(updated.uploadUrl))
            {
                LogWarning("refresh upload URL returned no usable credentials. sessionId=" + sessionId);
                return result;
            }

            // The session is read again after the await because it can change meanwhile; when ids
            // differ, the credentials are returned to the caller but not stored.
            var current = _latestSession;
            if (current == null || !string.Equals(current.sessionId, sessionId, StringComparison.Ordinal))
            {
                LogWarning("refresh upload URL returned credentials before active session state matched. requestedSessionId=" + sessionId +
                  " activeSessionId=" + ((current != null ? current.sessionId : null) ?? "<none>"));
                result.uploadCredentials = updated;
                return result;
            }

            current.uploadCredentials = updated;
            LogDiagnostic("refresh upload URL applied. sessionId=" + sessionId);

            result.uploadCredentials = updated;
            return result;
        }
    }
}
