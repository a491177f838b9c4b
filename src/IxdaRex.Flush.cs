/*
 * Uploads one event payload and its frame attachments as an event ZIP, then decides what happens
 * to its records based on the HTTP result. A refreshable response leads to fresh upload
 * credentials and a bounded number of retries. An inactive-session response leads to a session
 * refresh and a retry under the new session id. The lifecycle token, the active session and,
 * outside a final flush, cancellation are checked again between awaited steps, and a stale or
 * cancelled upload requeues its records. The finally block returns pooled objects, updates the
 * session state and may start another SendDataPayload pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Capture;
using UnityEngine;

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        /// <summary>
        /// sessionLifecycleToken ties this call to the lifecycle it started in. pendingBatchPath is
        /// empty for freshly captured data and set when a stored batch is being resent, and several
        /// branches treat those two cases differently. buildArgs is a factory, not a value: it can
        /// be invoked a second time to get args for cleanup. isFinalFlush makes every cancellation
        /// check in this method skip uploadCancellationToken, although the token is still passed to
        /// UploadEventZipAsync.
        /// </summary>
        private async Task FlushAsync(long sessionLifecycleToken, CancellationToken uploadCancellationToken, Func<JsonBuildParams> buildArgs, bool isFinalFlush, string pendingBatchPath)
        {
            // in_flush_drain becomes true only after a successful upload of a stored batch, and
            // the finally block reads it to decide whether to start the next SendDataPayload pass.
            // retained_pending_batch holds the return value of the requeue and drop helpers and is
            // set after a release. When it is true, the outer catch skips EnqueueFrameRecords.
            var in_flush_drain = false;
            var retained_pending_batch = false;
            var has_pending_batch = !string.IsNullOrEmpty(pendingBatchPath);
            // These are declared outside the try so the outer catch and the finally can see them.
            // The finally returns frame_attachments to its pool and releases event_args even when
            // building or uploading threw. It also reads result and upload_stopwatch, which stay
            // null if the method left before the upload.
            JsonBuildParams event_args = null;
            List<AttachmentRecord> frame_attachments = null;
            UploadResponse result = null;
            var estimated_zip_bytes = 0;
            Stopwatch upload_stopwatch = null;

            try
            {
                // Closed/restarting sessions must not silently enqueue new upload requests.
                if (!IsLifecycleCurrent(sessionLifecycleToken)) { return; }

                long frame_attachment_bytes = 0;
                string event_body;
                try
                {
                    // Attachments are built only when frame records exist. Otherwise
                    // frame_attachments stays null and the body is built without them.
                    // frame_attachment_bytes is the summed file size of the records, used below
                    // for the size estimate.
                    event_args = buildArgs();
                    if (event_args.frameRecords != null && event_args.frameRecords.Count > 0)
                    {
                        frame_attachments = _offlineStore.BuildAttachmentRecords(event_args.frameRecords);
                        frame_attachment_bytes = GetTotalFileBytes(event_args.frameRecords);
                    }
                    event_body = _apiClient.BuildEventJson(event_args, frame_attachments);
                }
                catch (Exception ex)
                {
                    // Any exception while building lands here. Cleanup runs only for fresh data in
                    // a still-current lifecycle; a stored batch is left untouched. buildArgs is
                    // called again because event_args is null when the first call itself threw.
                    // The second args object is released immediately after
                    // HandleTerminalFrameUploadError. The return below still passes through the
                    // outer finally, which releases the first event_args and any pooled
                    // attachments.
                    if (IsLifecycleCurrent(sessionLifecycleToken) && string.IsNullOrEmpty(pendingBatchPath))
                    {
                        JsonBuildParams frame_cleanup_args = null;
                        try
                        {
                            frame_cleanup_args = buildArgs();
                            HandleTerminalFrameUploadError(frame_cleanup_args);
                        }
                        finally
                        {
                            ReleaseJsonParams(frame_cleanup_args);
                        }
                    }

                    LogDiagnostic($"Failed to build event payload - {ex.Message}");
                    return;
                }

                // The estimate is the UTF-8 size of the body plus the raw attachment bytes,
                // computed as a long and clamped to int. For example, a 2,000-byte body with
                // 3,000,000,000 attachment bytes gives 3,000,002,000. That exceeds int.MaxValue,
                // so 2,147,483,647 is kept.
                var estimated_zip_size = Encoding.UTF8.GetByteCount(event_body) + frame_attachment_bytes;
                estimated_zip_bytes = estimated_zip_size > int.MaxValue ? int.MaxValue : (int)estimated_zip_size;
                // The stopwatch starts before the first upload and is never restarted. The
                // duration later passed to RecordUploadDuration therefore covers every refresh and
                // retry: a 2 s first attempt plus a 3 s refresh-and-retry records 5 s.
                upload_stopwatch = Stopwatch.StartNew();
                // The body, args and attachments built above are reused unchanged by the refresh
                // retries below, which only swap credentials. The body is rebuilt only after a
                // session rollover changes the session id.
                var upload_result = await UploadEventZipAsync(
                    event_body,
                    event_args,
                    frame_attachments,
                    event_args.uploadCredentials,
                    uploadCancellationToken).ConfigureAwait(false);
                result = upload_result.finalResult;
                // A positive eventZipBytes replaces the estimate with the size UploadEventZipAsync
                // reports. Zero or less keeps the estimate. The same rule is applied after every
                // retry.
                if (upload_result.eventZipBytes > 0)
                {
                    estimated_zip_bytes = upload_result.eventZipBytes;
                }
                LogDiagnostic($"event ZIP upload returned from HTTP. sessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} success={result?.Success.ToString() ?? "<null>"} error={result?.Error ?? "<none>"}");
                // The refreshable classification comes first, and the inactive-session probe runs
                // only when it is false, so at most one of the two flags is true here. If the
                // probe throws, the exception is logged and the flag stays false. The upload then
                // continues as an ordinary result instead of leaving the method.
                var upload_url_refreshable_response = IsUploadUrlRefreshableResponse(result);
                var inactive_session_http_probe = false;
                try
                {
                    if (!upload_url_refreshable_response)
                    {
                        inactive_session_http_probe = _apiClient.IsInactiveSessionResponse(result);
                    }
                }
                catch (Exception inactive_session_http_probe_ex)
                {
                    LogDiagnostic(
                        $"event ZIP inactive-session classification failed. sessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} " +
                        $"error={inactive_session_http_probe_ex.GetType().Name}: {inactive_session_http_probe_ex.Message} stack={inactive_session_http_probe_ex.StackTrace ?? "<none>"}");
                }

                LogDiagnostic(
                    $"event ZIP upload result classified. sessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} " +
                    $"success={result?.Success.ToString() ?? "<null>"} " +
                    $"uploadUrlRefreshableResponse={upload_url_refreshable_response} " +
                    $"inactiveSessionResponse={inactive_session_http_probe} " +
                    $"isFinalFlush={isFinalFlush} " +
                    $"cancellationRequested={uploadCancellationToken.IsCancellationRequested} " +
                    $"lifecycleCurrent={IsLifecycleCurrent(sessionLifecycleToken)} " +
                    $"pendingBatch={!string.IsNullOrEmpty(pendingBatchPath)} " +
                    $"error={result?.Error ?? "<none>"} " +
                    $"response={ApiHttpClient.Redact(result?.ResponseText)}");

                // TransitionToInactiveSession runs before the lifecycle check below. The state
                // change is applied even when this upload then exits as stale.
                if (inactive_session_http_probe)
                {
                    TransitionToInactiveSession(result);
                }

                // The await above can outlast the session that started it. A stale upload goes no
                // further: its records go to TryRequeueFrameRecords with the latest result, and no
                // stop is requested.
                if (!IsLifecycleCurrent(sessionLifecycleToken))
                {
                    LogDiagnostic(
                        $"event ZIP upload exiting because lifecycle token changed. " +
                        $"sessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} " +
                        $"inactiveSessionResponse={inactive_session_http_probe}");
                    retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                    return;
                }

                // A response classified as missing upload credentials is terminal. No refresh is
                // tried, the batch goes to DropUploadBatch, and the stop reason is
                // MissingUploadCredentials.
                if (IsMissingUploadCredentialsResponse(result))
                {
                    LogFailure($"Missing upload credentials for event ZIP upload. Stopping session. sessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber}");
                    retained_pending_batch = DropUploadBatch(pendingBatchPath, event_args);
                    RequestStopOnUploadClientError("MissingUploadCredentials", event_args.sessionId);
                    return;
                }

                if (upload_url_refreshable_response)
                {
                    // The session id is captured once, so every refresh, abort check and stop
                    // reason in this loop uses the session the upload began with.
                    var upload_refresh_session_id = event_args.sessionId;
                    LogDiagnostic(
                        $"event ZIP upload returned refreshable upload response. Starting upload URL refresh retry cycle. " +
                        $"sessionId={upload_refresh_session_id} sequenceNumber={event_args.sequenceNumber} " +
                        $"statusCode={result?.StatusCode ?? 0} " +
                        $"frameCount={event_args.frameRecords?.Count ?? 0} " +
                        $"pendingBatch={!string.IsNullOrEmpty(pendingBatchPath)} " +
                        $"error={result?.Error ?? "<none>"} " +
                        $"response={ApiHttpClient.Redact(result?.ResponseText)}");

                    // These two flags decide what happens after the loop. Success falls through to
                    // normal completion. An inactive-session result falls through to rollover.
                    // Neither of them stops the session.
                    var upload_retry_succeeded = false;
                    var upload_retry_terminated_session = false;
                    // Each attempt fetches fresh credentials and uploads again. With a limit of 3,
                    // a refreshable response on attempt 1 continues to attempt 2, and a success
                    // there breaks out. A refreshable response on the last attempt fails the
                    // attempt < limit test and reaches the stop path inside the loop. So the loop
                    // ends only by break or return, unless the limit is zero or less.
                    for (var upload_retry_attempt = 1; upload_retry_attempt <= UploadUrlRefreshRetryLimit; upload_retry_attempt++)
                    {
                        LogDiagnostic(
                            $"refresh upload URL retry attempt starting. sessionId={upload_refresh_session_id} " +
                            $"sequenceNumber={event_args.sequenceNumber} attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit}");

                        var upload_refresh = await RefreshUploadUrlAsync(
                            upload_refresh_session_id,
                            sessionLifecycleToken).ConfigureAwait(false);
                        // Checked right after the awaited refresh. When the check reports a
                        // change, the method returns without calling TryRequeueFrameRecords
                        // itself; the batch path and args were already passed to
                        // AbortCurrentEventUploadIfSessionChanged.
                        if (AbortCurrentEventUploadIfSessionChanged(
                            sessionLifecycleToken,
                            upload_refresh_session_id,
                            event_args,
                            pendingBatchPath,
                            "upload URL refresh aborted because active session changed."))
                        {
                            return;
                        }

                        // A refresh reporting an inactive session ends the refresh cycle and
                        // switches to rollover. Its own HTTP result replaces result only when
                        // non-null, so the rollover code reads the latest available response.
                        if (upload_refresh.inactiveSessionResponse)
                        {
                            result = upload_refresh.httpResult ?? result;
                            inactive_session_http_probe = true;
                            TransitionToInactiveSession(result);
                            upload_retry_terminated_session = true;
                            LogDiagnostic(
                                $"refresh upload URL reported inactive session. Proceeding to session rollover. " +
                                $"sessionId={upload_refresh_session_id} sequenceNumber={event_args.sequenceNumber} " +
                                $"attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} error={result?.Error ?? "<none>"} response={ApiHttpClient.Redact(result?.ResponseText)}");
                            break;
                        }

                        // Null credentials from the refresh are terminal on any attempt, not only
                        // the last one. The batch is dropped and a stop is requested under the
                        // original session id.
                        var upload_retry_credentials = upload_refresh.uploadCredentials;
                        if (upload_retry_credentials == null)
                        {
                            LogFailure(
                                $"Upload URL refresh failed after refreshable event ZIP upload response. Stopping session. " +
                                $"sessionId={upload_refresh_session_id} sequenceNumber={event_args.sequenceNumber} " +
                                $"statusCode={result?.StatusCode ?? 0} " +
                                $"attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit}");
                            retained_pending_batch = DropUploadBatch(pendingBatchPath, event_args);
                            RequestStopOnUploadClientError("RefreshUploadUrlFailed", upload_refresh_session_id);
                            return;
                        }

                        LogDiagnostic(
                            $"retrying failed event ZIP payload with refreshed upload URL. " +
                            $"sessionId={upload_refresh_session_id} sequenceNumber={event_args.sequenceNumber} " +
                            $"attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} " +
                            $"frameCount={event_args.frameRecords?.Count ?? 0} " +
                            $"attachmentBytes={frame_attachment_bytes}");

                        var upload_retry_result_with_bytes = await UploadEventZipAsync(
                            event_body,
                            event_args,
                            frame_attachments,
                            upload_retry_credentials,
                            uploadCancellationToken).ConfigureAwait(false);
                        result = upload_retry_result_with_bytes.finalResult;
                        if (upload_retry_result_with_bytes.eventZipBytes > 0)
                        {
                            estimated_zip_bytes = upload_retry_result_with_bytes.eventZipBytes;
                        }

                        LogDiagnostic(
                            $"refreshed upload URL event ZIP retry completed. sessionId={upload_refresh_session_id} " +
                            $"sequenceNumber={event_args.sequenceNumber} attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} " +
                            $"success={result?.Success.ToString() ?? "<null>"} " +
                            $"cancellationRequested={uploadCancellationToken.IsCancellationRequested} " +
                            $"lifecycleCurrent={IsLifecycleCurrent(sessionLifecycleToken)} " +
                            $"error={result?.Error ?? "<none>"} response={ApiHttpClient.Redact(result?.ResponseText)}");

                        // Unlike the check after the refresh, this one also requeues, passing
                        // along the retry's result. This happens because the retry upload has
                        // already run by the time the change is noticed.
                        if (AbortCurrentEventUploadIfSessionChanged(
                            sessionLifecycleToken,
                            upload_refresh_session_id,
                            event_args,
                            pendingBatchPath,
                            "refreshed upload URL retry completed after active session changed."))
                        {
                            retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                            return;
                        }

                        // Outside a final flush, a cancellation seen after a retry ends the
                        // method. A successful retry still has its duration recorded and, for a
                        // stored batch, arms the follow-up drain. Either way, the records go to
                        // TryRequeueFrameRecords with the result. The same pattern repeats at each
                        // later cancellation check except the one after the stopwatch stops.
                        if (!isFinalFlush && uploadCancellationToken.IsCancellationRequested)
                        {
                            LogDiagnostic(
                                $"event ZIP upload exiting after refreshed upload URL retry because upload cancellation was requested. " +
                                $"sessionId={upload_refresh_session_id} sequenceNumber={event_args.sequenceNumber} " +
                                $"attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} " +
                                $"success={result?.Success.ToString() ?? "<null>"}");
                            if (result?.Success ?? false)
                            {
                                RecordUploadDuration(estimated_zip_bytes, upload_stopwatch.Elapsed.TotalSeconds, result);
                                in_flush_drain = has_pending_batch;
                            }
                            retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                            return;
                        }

                        // A successful retry leaves inactive_session_http_probe false. The flag
                        // was skipped because the first response was refreshable. So the code goes
                        // straight to the common completion path below, which records duration and
                        // success and releases the batch.
                        if (result?.Success ?? false)
                        {
                            upload_retry_succeeded = true;
                            break;
                        }

                        if (IsUploadUrlRefreshableResponse(result) && upload_retry_attempt < UploadUrlRefreshRetryLimit)
                        {
                            LogDiagnostic(
                                $"event ZIP upload returned refreshable response after refreshed upload URL retry. Retrying refresh cycle. " +
                                $"sessionId={upload_refresh_session_id} sequenceNumber={event_args.sequenceNumber} " +
                                $"statusCode={result?.StatusCode ?? 0} attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} " +
                                $"error={result?.Error ?? "<none>"} response={ApiHttpClient.Redact(result?.ResponseText)}");
                            continue;
                        }

                        // Any other outcome is terminal: a non-refreshable failure on any attempt,
                        // or a refreshable one on the last attempt. The status code goes into the
                        // stop reason, with 0 when result is null.
                        LogFailure(
                            $"Event ZIP upload failed after refreshed upload URL retry cycle. Stopping session. " +
                            $"sessionId={upload_refresh_session_id} sequenceNumber={event_args.sequenceNumber} " +
                            $"attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} " +
                            $"statusCode={result?.StatusCode ?? 0} error={result?.Error ?? "<none>"}");
                        retained_pending_batch = DropUploadBatch(pendingBatchPath, event_args);
                        RequestStopOnUploadClientError($"EventZipRefreshUploadUrlRetryFailed({result?.StatusCode ?? 0})", upload_refresh_session_id);
                        return;
                    }

                    // Because every attempt ends in break or return, the !upload_retry_succeeded
                    // branch is reached only when the loop ran no attempts. A terminated-session
                    // flag instead carries on into the rollover block.
                    if (upload_retry_terminated_session)
                    {
                        LogDiagnostic(
                            $"refresh upload URL retry cycle yielded inactive session. Falling through to session rollover. " +
                            $"sessionId={upload_refresh_session_id} sequenceNumber={event_args.sequenceNumber}");
                    }
                    else if (!upload_retry_succeeded)
                    {
                        LogFailure(
                            $"Event ZIP upload failed after upload URL refresh retry limit. Stopping session. " +
                            $"sessionId={upload_refresh_session_id} sequenceNumber={event_args.sequenceNumber} " +
                            $"retryLimit={UploadUrlRefreshRetryLimit} statusCode={result?.StatusCode ?? 0} " +
                            $"error={result?.Error ?? "<none>"}");
                        retained_pending_batch = DropUploadBatch(pendingBatchPath, event_args);
                        RequestStopOnUploadClientError($"EventZipRefreshUploadUrlRetryLimitExceeded({result?.StatusCode ?? 0})", upload_refresh_session_id);
                        return;
                    }
                }

                // Entered either from the first response's probe or from a refresh that reported
                // an inactive session. The old id is kept so logs, abort checks and stop reasons
                // can still name the session the upload started under once event_args.sessionId is
                // overwritten.
                if (inactive_session_http_probe)
                {
                    var rollover_old_session_id = event_args.sessionId;
                    LogDiagnostic(
                        $"inactive session detected for event ZIP upload. sessionId={rollover_old_session_id} " +
                        $"sequenceNumber={event_args.sequenceNumber} frameCount={event_args.frameRecords?.Count ?? 0} " +
                        $"pendingBatch={!string.IsNullOrEmpty(pendingBatchPath)} " +
                        $"error={result.Error ?? "<none>"} response={ApiHttpClient.Redact(result.ResponseText)}");

                    LogDiagnostic($"session rollover refresh starting. oldSessionId={rollover_old_session_id}");
                    // RefreshSessionAsync receives no cancellation token, so it runs even while
                    // uploads are being cancelled. The lifecycle is checked again once it returns.
                    var session_info = await _apiClient.RefreshSessionAsync().ConfigureAwait(false);
                    if (!IsLifecycleCurrent(sessionLifecycleToken))
                    {
                        LogDiagnostic($"session rollover aborted because lifecycle token changed. oldSessionId={rollover_old_session_id}");
                        retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                        return;
                    }

                    // A null session_info skips the retry and falls through with the response that
                    // triggered rollover. That response later reaches the failure branch and is
                    // buffered like any failed upload, unless a cancellation check, the lifecycle
                    // check or IsClientHttpError exits first.
                    if (session_info != null)
                    {
                        if (AbortCurrentEventUploadIfSessionChanged(
                            sessionLifecycleToken,
                            rollover_old_session_id,
                            event_args,
                            pendingBatchPath,
                            "session rollover aborted because active session changed."))
                        {
                            return;
                        }

                        // A new session without usable credentials is never committed. The stop
                        // reason names the new session id when one was returned, and the old id
                        // when it is null or whitespace.
                        if (!HasUsableUploadCredentials(session_info.uploadCredentials))
                        {
                            var missing_credentials_rollover_old_session_id = rollover_old_session_id;
                            LogFailure(
                                $"Session rollover returned no usable upload credentials. Stopping session. oldSessionId={missing_credentials_rollover_old_session_id} " +
                                $"newSessionId={session_info.sessionId ?? "<none>"} sequenceNumber={event_args.sequenceNumber}");
                            retained_pending_batch = DropUploadBatch(pendingBatchPath, event_args);
                            RequestStopOnUploadClientError(
                                "SessionRolloverMissingUploadCredentials",
                                string.IsNullOrWhiteSpace(session_info.sessionId) ? missing_credentials_rollover_old_session_id : session_info.sessionId);
                            return;
                        }

                        // The commit happens before the retry, so the lifecycle already holds the
                        // new session while it uploads. sessionId must be set on event_args before
                        // BuildEventJson runs again, because the body is built from event_args.
                        // The attachment list is reused.
                        CommitUploadLifecycleSession(session_info, sessionLifecycleToken);
                        event_args.sessionId = session_info.sessionId;
                        event_body = _apiClient.BuildEventJson(event_args, frame_attachments);
                        LogDiagnostic($"session rollover created new sessionId={event_args.sessionId} oldSessionId={rollover_old_session_id}");

                        LogDiagnostic(
                            $"retrying failed event ZIP payload with refreshed sessionId={event_args.sessionId} " +
                            $"sequenceNumber={event_args.sequenceNumber} frameCount={event_args.frameRecords?.Count ?? 0} " +
                            $"attachmentBytes={frame_attachment_bytes}");

                        var retry_upload_result_with_bytes = await UploadEventZipAsync(
                            event_body,
                            event_args,
                            frame_attachments,
                            session_info.uploadCredentials,
                            uploadCancellationToken).ConfigureAwait(false);
                        result = retry_upload_result_with_bytes.finalResult;
                        if (retry_upload_result_with_bytes.eventZipBytes > 0)
                        {
                            estimated_zip_bytes = retry_upload_result_with_bytes.eventZipBytes;
                        }
                        // Same classification as for the first upload, but without the try/catch.
                        // A throw from the probe here goes to the outer catch, which re-enqueues
                        // fresh data only under its conditions.
                        var retry_upload_url_refreshable_response = IsUploadUrlRefreshableResponse(result);
                        var retry_inactive_session_http_probe = false;
                        if (!retry_upload_url_refreshable_response)
                        {
                            retry_inactive_session_http_probe = _apiClient.IsInactiveSessionResponse(result);
                        }
                        LogDiagnostic(
                            $"session rollover event ZIP retry classified. oldSessionId={rollover_old_session_id} " +
                            $"newSessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} " +
                            $"success={result?.Success.ToString() ?? "<null>"} " +
                            $"uploadUrlRefreshableResponse={retry_upload_url_refreshable_response} " +
                            $"inactiveSessionResponse={retry_inactive_session_http_probe} " +
                            $"cancellationRequested={uploadCancellationToken.IsCancellationRequested} " +
                            $"lifecycleCurrent={IsLifecycleCurrent(sessionLifecycleToken)} " +
                            $"error={result?.Error ?? "<none>"} " +
                            $"response={ApiHttpClient.Redact(result?.ResponseText)}");

                        // A refreshable rollover response runs a second refresh cycle against the
                        // new session id. It follows the first loop's rules, with two differences:
                        // no branch reads the refresh result's inactiveSessionResponse, and
                        // refreshed credentials are copied into session_info.
                        if (retry_upload_url_refreshable_response)
                        {
                            var retry_upload_refresh_session_id = event_args.sessionId;
                            LogDiagnostic(
                                $"session rollover event ZIP retry returned refreshable upload response. Starting upload URL refresh retry cycle. " +
                                $"oldSessionId={rollover_old_session_id} newSessionId={retry_upload_refresh_session_id} " +
                                $"sequenceNumber={event_args.sequenceNumber} statusCode={result?.StatusCode ?? 0} " +
                                $"frameCount={event_args.frameRecords?.Count ?? 0} " +
                                $"pendingBatch={!string.IsNullOrEmpty(pendingBatchPath)} " +
                                $"error={result?.Error ?? "<none>"} response={ApiHttpClient.Redact(result?.ResponseText)}");

                            var retry_upload_retry_succeeded = false;
                            for (var upload_retry_attempt = 1; upload_retry_attempt <= UploadUrlRefreshRetryLimit; upload_retry_attempt++)
                            {
                                LogDiagnostic(
                                    $"session rollover refresh upload URL retry attempt starting. oldSessionId={rollover_old_session_id} " +
                                    $"newSessionId={retry_upload_refresh_session_id} " +
                                    $"sequenceNumber={event_args.sequenceNumber} attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit}");

                                var session_rollover_upload_refresh = await RefreshUploadUrlAsync(
                                    retry_upload_refresh_session_id,
                                    sessionLifecycleToken).ConfigureAwait(false);

                                if (AbortCurrentEventUploadIfSessionChanged(
                                    sessionLifecycleToken,
                                    retry_upload_refresh_session_id,
                                    event_args,
                                    pendingBatchPath,
                                    $"session rollover upload URL refresh aborted because active session changed. oldSessionId={rollover_old_session_id}"))
                                {
                                    return;
                                }

                                var session_rollover_upload_retry_credentials = session_rollover_upload_refresh.uploadCredentials;
                                if (session_rollover_upload_retry_credentials == null)
                                {
                                    LogFailure(
                                        $"Upload URL refresh failed after session rollover refreshable event ZIP upload response. Stopping session. " +
                                        $"oldSessionId={rollover_old_session_id} newSessionId={retry_upload_refresh_session_id} " +
                                        $"sequenceNumber={event_args.sequenceNumber} statusCode={result?.StatusCode ?? 0} " +
                                        $"attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit}");
                                    retained_pending_batch = DropUploadBatch(pendingBatchPath, event_args);
                                    RequestStopOnUploadClientError("SessionRolloverRefreshUploadUrlFailed", retry_upload_refresh_session_id);
                                    return;
                                }

                                // Credentials are stored back only while session_info still
                                // describes the session being refreshed, compared by id with an
                                // ordinal match.
                                if (session_info != null && string.Equals(session_info.sessionId, retry_upload_refresh_session_id, StringComparison.Ordinal))
                                {
                                    session_info.uploadCredentials = session_rollover_upload_retry_credentials;
                                }

                                LogDiagnostic(
                                    $"retrying session rollover event ZIP payload with refreshed upload URL. " +
                                    $"oldSessionId={rollover_old_session_id} newSessionId={retry_upload_refresh_session_id} " +
                                    $"sequenceNumber={event_args.sequenceNumber} attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} " +
                                    $"frameCount={event_args.frameRecords?.Count ?? 0} " +
                                    $"attachmentBytes={frame_attachment_bytes}");

                                var session_rollover_upload_result_with_bytes = await UploadEventZipAsync(
                                    event_body,
                                    event_args,
                                    frame_attachments,
                                    session_rollover_upload_retry_credentials,
                                    uploadCancellationToken).ConfigureAwait(false);
                                result = session_rollover_upload_result_with_bytes.finalResult;
                                if (session_rollover_upload_result_with_bytes.eventZipBytes > 0)
                                {
                                    estimated_zip_bytes = session_rollover_upload_result_with_bytes.eventZipBytes;
                                }

                                LogDiagnostic(
                                    $"session rollover refreshed upload URL event ZIP retry completed. oldSessionId={rollover_old_session_id} " +
                                    $"newSessionId={retry_upload_refresh_session_id} " +
                                    $"sequenceNumber={event_args.sequenceNumber} attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} " +
                                    $"success={result?.Success.ToString() ?? "<null>"} " +
                                    $"cancellationRequested={uploadCancellationToken.IsCancellationRequested} " +
                                    $"lifecycleCurrent={IsLifecycleCurrent(sessionLifecycleToken)} " +
                                    $"error={result?.Error ?? "<none>"} response={ApiHttpClient.Redact(result?.ResponseText)}");

                                if (AbortCurrentEventUploadIfSessionChanged(
                                    sessionLifecycleToken,
                                    retry_upload_refresh_session_id,
                                    event_args,
                                    pendingBatchPath,
                                    $"session rollover refreshed upload URL retry completed after active session changed. oldSessionId={rollover_old_session_id}"))
                                {
                                    retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                                    return;
                                }

                                if (!isFinalFlush && uploadCancellationToken.IsCancellationRequested)
                                {
                                    LogDiagnostic(
                                        $"session rollover upload exiting after refreshed upload URL retry because upload cancellation was requested. oldSessionId={rollover_old_session_id} " +
                                        $"newSessionId={retry_upload_refresh_session_id} " +
                                        $"sequenceNumber={event_args.sequenceNumber} attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} " +
                                        $"success={result?.Success.ToString() ?? "<null>"}");
                                    if (result?.Success ?? false)
                                    {
                                        RecordUploadDuration(estimated_zip_bytes, upload_stopwatch.Elapsed.TotalSeconds, result);
                                        in_flush_drain = has_pending_batch;
                                    }
                                    retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                                    return;
                                }

                                if (result?.Success ?? false)
                                {
                                    retry_upload_retry_succeeded = true;
                                    break;
                                }

                                // With a limit of 3, refreshable responses on attempts 1 and 2
                                // continue. One on attempt 3 falls to the stop below, just as in
                                // the first loop.
                                if (IsUploadUrlRefreshableResponse(result) && upload_retry_attempt < UploadUrlRefreshRetryLimit)
                                {
                                    LogDiagnostic(
                                        $"session rollover event ZIP upload returned refreshable response after refreshed upload URL retry. Retrying refresh cycle. " +
                                        $"oldSessionId={rollover_old_session_id} newSessionId={retry_upload_refresh_session_id} " +
                                        $"sequenceNumber={event_args.sequenceNumber} statusCode={result?.StatusCode ?? 0} attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} " +
                                        $"error={result?.Error ?? "<none>"} response={ApiHttpClient.Redact(result?.ResponseText)}");
                                    continue;
                                }

                                LogFailure(
                                    $"Session rollover event ZIP upload failed after refreshed upload URL retry cycle. Stopping session. " +
                                    $"oldSessionId={rollover_old_session_id} newSessionId={retry_upload_refresh_session_id} " +
                                    $"sequenceNumber={event_args.sequenceNumber} attempt={upload_retry_attempt}/{UploadUrlRefreshRetryLimit} " +
                                    $"statusCode={result?.StatusCode ?? 0} error={result?.Error ?? "<none>"}");
                                retained_pending_batch = DropUploadBatch(pendingBatchPath, event_args);
                                RequestStopOnUploadClientError($"SessionRolloverEventZipRefreshUploadUrlRetryFailed({result?.StatusCode ?? 0})", retry_upload_refresh_session_id);
                                return;
                            }

                            // As with the first loop, this branch is reached only when the loop
                            // ran no attempts, since every attempt ends in break or return.
                            if (!retry_upload_retry_succeeded)
                            {
                                LogFailure(
                                    $"Session rollover event ZIP upload failed after upload URL refresh retry limit. Stopping session. " +
                                    $"oldSessionId={rollover_old_session_id} newSessionId={retry_upload_refresh_session_id} " +
                                    $"sequenceNumber={event_args.sequenceNumber} retryLimit={UploadUrlRefreshRetryLimit} " +
                                    $"statusCode={result?.StatusCode ?? 0} error={result?.Error ?? "<none>"}");
                                retained_pending_batch = DropUploadBatch(pendingBatchPath, event_args);
                                RequestStopOnUploadClientError($"SessionRolloverEventZipRefreshUploadUrlRetryLimitExceeded({result?.StatusCode ?? 0})", retry_upload_refresh_session_id);
                                return;
                            }

                            // The probe is skipped for refreshable responses, so this flag is
                            // already false here. The reset makes sure no inactive-session
                            // transition follows a successful refresh cycle.
                            retry_inactive_session_http_probe = false;
                        }

                        // A second inactive-session response only changes the state here. No
                        // further rollover is attempted, and the result continues through the
                        // checks below.
                        if (retry_inactive_session_http_probe)
                        {
                            TransitionToInactiveSession(result);
                        }

                        if (result?.Success ?? false)
                        {
                            LogDiagnostic($"session rollover event ZIP retry success. oldSessionId={rollover_old_session_id} newSessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber}");
                        }
                        else
                        {
                            LogDiagnostic(
                                $"session rollover event ZIP retry failed. oldSessionId={rollover_old_session_id} " +
                                $"newSessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} " +
                                $"error={result?.Error ?? "<none>"} response={ApiHttpClient.Redact(result?.ResponseText)}");
                        }

                        // The lifecycle is checked again after the last await of the rollover
                        // path. A stale upload requeues with the rollover retry's result instead
                        // of recording anything.
                        if (!IsLifecycleCurrent(sessionLifecycleToken))
                        {
                            LogDiagnostic($"session rollover retry completed but lifecycle token changed. oldSessionId={rollover_old_session_id} newSessionId={event_args.sessionId}");
                            retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                            return;
                        }

                        if (!isFinalFlush && uploadCancellationToken.IsCancellationRequested)
                        {
                            LogDiagnostic(
                                $"session rollover upload exiting after retry because upload cancellation was requested. oldSessionId={rollover_old_session_id} " +
                                $"newSessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} " +
                                $"success={result?.Success.ToString() ?? "<null>"}");
                            if (result?.Success ?? false)
                            {
                                RecordUploadDuration(estimated_zip_bytes, upload_stopwatch.Elapsed.TotalSeconds, result);
                                in_flush_drain = has_pending_batch;
                            }
                            retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                            return;
                        }
                    }
                    else
                    {
                        // result still holds the response that triggered rollover, so the code
                        // below handles it as that failure.
                        LogDiagnostic($"session rollover refresh failed. oldSessionId={rollover_old_session_id} failed event ZIP payload will remain buffered if upload is treated as failed.");
                    }
                }

                // Common exit for every path that fell through: the first upload, a successful
                // refresh cycle, or rollover. Outside a final flush, a cancelled upload stops here
                // and records duration only on success.
                if (!isFinalFlush && uploadCancellationToken.IsCancellationRequested)
                {
                    LogDiagnostic(
                        $"event ZIP upload exiting because upload cancellation was requested. " +
                        $"sessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} " +
                        $"inactiveSessionResponse={inactive_session_http_probe} " +
                        $"success={result?.Success.ToString() ?? "<null>"}");
                    if (result?.Success ?? false)
                    {
                        RecordUploadDuration(estimated_zip_bytes, upload_stopwatch.Elapsed.TotalSeconds, result);
                        in_flush_drain = has_pending_batch;
                    }
                    retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                    return;
                }

                // Stopping here fixes the elapsed time read by RecordUploadDuration below and by
                // RecordSlowUpload in the finally.
                upload_stopwatch.Stop();

                if (!IsLifecycleCurrent(sessionLifecycleToken))
                {
                    LogDiagnostic(
                        $"event ZIP upload exiting after stopwatch stop because lifecycle token changed. " +
                        $"sessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} " +
                        $"success={result?.Success.ToString() ?? "<null>"}");
                    retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                    return;
                }

                // Repeated without recording duration. The token can be cancelled from another
                // thread between the two checks, and this copy keeps a cancelled non-final flush
                // from reaching the recording and release steps below.
                if (!isFinalFlush && uploadCancellationToken.IsCancellationRequested)
                {
                    LogDiagnostic(
                        $"event ZIP upload exiting after stopwatch stop because upload cancellation was requested. " +
                        $"sessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} " +
                        $"success={result?.Success.ToString() ?? "<null>"}");
                    retained_pending_batch = TryRequeueFrameRecords(result, pendingBatchPath, event_args);
                    return;
                }

                // A client HTTP error is terminal. It is handled before any duration or success
                // and failure bookkeeping, so RecordUploadDuration never sees it.
                if (IsClientHttpError(result))
                {
                    LogFailure(
                        $"Terminal event ZIP upload client error. Stopping session. " +
                        $"sessionId={event_args.sessionId} sequenceNumber={event_args.sequenceNumber} " +
                        $"statusCode={result.StatusCode} error={result.Error ?? "<none>"}");
                    retained_pending_batch = DropUploadBatch(pendingBatchPath, event_args);
                    RequestStopOnUploadClientError($"EventZipClientError({result.StatusCode})", event_args.sessionId);
                    return;
                }

                // From here on, duration is recorded for both outcomes, using the last known ZIP
                // size and the whole elapsed time since the first upload.
                RecordUploadDuration(estimated_zip_bytes, upload_stopwatch.Elapsed.TotalSeconds, result);

                // Failure counting and ScheduleOfflineSynthesis always run on failure. Only fresh
                // data is passed to EnqueueFrameRecords; a stored batch is not enqueued again
                // here.
                if (!result.Success)
                {
                    RecordUploadFailure();
                    ScheduleOfflineSynthesis();

                    if (string.IsNullOrEmpty(pendingBatchPath))
                    {
                        EnqueueFrameRecords(event_args);
                    }

                    if (_enableDebugLogs)
                    {
                        LogWarning($"event upload failed - {result.Error ?? "Unknown error"}");
                        LogDiagnostic($"event upload response -> {ApiHttpClient.Redact(result.ResponseText)}");
                    }
                }
                else
                {
                    RecordUploadSuccess();

                    // On every path that reaches here, retained_pending_batch is still false,
                    // because each earlier assignment is followed by a return. Setting it true
                    // after the release keeps the outer catch from re-enqueueing if a later line
                    // throws.
                    if (!retained_pending_batch)
                    {
                        _offlineStore.ReleaseBatchAndScreenshots(pendingBatchPath, event_args.frameRecords);
                        retained_pending_batch = true;
                    }

                    // The counter is updated with Interlocked, as _eventUploadInFlight is in the
                    // finally. After ConfigureAwait(false), this continuation can run on a
                    // thread-pool thread.
                    Interlocked.Increment(ref _totalEventsRecorded);
                    // Only a successful stored-batch upload arms the drain. A successful upload of
                    // fresh data never triggers another pass.
                    in_flush_drain = has_pending_batch;

                    if (_enableDebugLogs)
                    {
                        LogDiagnostic("event upload success");
                        LogDiagnostic($"buffered offline data size={FormatBytes(GetBufferedBytes())}");
                    }
                }
            }
            catch (Exception ex)
            {
                LogDiagnostic(
                    $"event ZIP upload task failed before completion. sessionId={event_args?.sessionId ?? "<none>"} " +
                    $"sequenceNumber={event_args?.sequenceNumber.ToString() ?? "<none>"} pendingBatch={!string.IsNullOrEmpty(pendingBatchPath)} " +
                    $"httpSuccess={result?.Success.ToString() ?? "<null>"} " +
                    $"error={ex.GetType().Name}: {ex.Message} stack={ex.StackTrace ?? "<none>"}");

                // Re-enqueueing after an exception needs all four conditions: no confirmed
                // success, no earlier hand-off, fresh data rather than a stored batch, and a
                // current lifecycle. event_args is null only if the first buildArgs call never
                // returned, and then nothing is enqueued.
                if (event_args != null)
                {
                    if (result?.Success != true &&
                        !retained_pending_batch &&
                        string.IsNullOrEmpty(pendingBatchPath) &&
                        IsLifecycleCurrent(sessionLifecycleToken))
                    {
                        EnqueueFrameRecords(event_args);
                    }
                }
            }
            finally
            {
                // Cleanup runs on every exit, including the early return and the build-failure
                // return. The attachment list goes back to ObjectPools and event_args goes to
                // ReleaseJsonParams, so neither is used after this point. The in-flight counter
                // then drops by one.
                if (frame_attachments != null)
                {
                    ObjectPools.ReturnMediaFrameList(frame_attachments);
                }
                ReleaseJsonParams(event_args);
                Interlocked.Decrement(ref _eventUploadInFlight);

                // State changes and the drain apply only while the lifecycle that started this
                // upload is still current. State transitions also need capture to be active.
                // IsProbablyNoInternet takes priority over slow-network mode.
                if (IsLifecycleCurrent(sessionLifecycleToken))
                {
                    if (_isCapturing)
                    {
                        if (IsProbablyNoInternet())
                        {
                            TransitionState(SessionState.BufferingOffline, "upload-complete-offline");
                        }
                        else if (_slowNetworkMode)
                        {
                            // Only successful uploads feed RecordSlowUpload. upload_stopwatch is
                            // null if the method left before the upload, which gives 0 seconds.
                            // _slowNetworkMode is read again afterwards, so the chosen state
                            // reflects its value after that call.
                            if (result?.Success ?? false)
                            {
                                RecordSlowUpload(estimated_zip_bytes, upload_stopwatch?.Elapsed.TotalSeconds ?? 0d);
                            }

                            if (_slowNetworkMode)
                            {
                                TransitionState(ComputeRecordingPhase(SessionState.SlowNetwork), "upload-complete-slow-network");
                            }
                            else
                            {
                                TransitionState(ComputeRecordingPhase(SessionState.Capturing), "upload-complete");
                            }
                        }
                        else
                        {
                            TransitionState(ComputeRecordingPhase(SessionState.Capturing), "upload-complete");
                        }
                    }

                    // The drain starts another SendDataPayload pass under the same lifecycle
                    // token. When _unityContext is set, the coroutine starts inside its Post
                    // callback, because StartCoroutine is a Unity API and this code may be on a
                    // thread-pool thread. Otherwise it starts directly. The first argument is true
                    // through the context and false on the direct call.
                    if (in_flush_drain && _isCapturing && !_suppressEventUploads)
                    {
                        if (_unityContext != null)
                        {
                            _unityContext.Post(_ => StartCoroutine(SendDataPayload(true, sessionLifecycleToken)), null);
                        }
                        else
                        {
                            StartCoroutine(SendDataPayload(false, sessionLifecycleToken));
                        }
                    }
                }
            }
        }
    }
}
