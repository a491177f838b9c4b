using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Capture;
using UnityEngine;

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        private const string EventJsonEntryName = "event.json";
        private const string MissingUploadCredentialsError = "Session upload credentials are missing";
        private const int CredentialRefreshMarginSeconds = 60;

        private IEnumerator SendDataCoroutine()
        {
            return new SendDataLoopRoutine(0) { Owner = this };
        }

        private float GetUploadIntervalSeconds()
        {
            var uploadIntervalMs = _latestSession?.captureConfig?.uploadIntervalMs ?? 0;
            return uploadIntervalMs > 0 ? uploadIntervalMs / 1000f : CurrentCaptureIntervalSeconds;
        }

        private IEnumerator SendDataPayload(bool isFinalFlush, long sessionLifecycleToken)
        {
            return new SendDataPayloadRoutine(0)
            {
                Owner = this,
                isFinalFlush = isFinalFlush,
                sessionLifecycleToken = sessionLifecycleToken
            };
        }

        private IEnumerator WaitForUploadsToFinish(long sessionLifecycleToken, float timeoutSeconds)
        {
            return new FinalFlushWaitRoutine(0)
            {
                Owner = this,
                sessionLifecycleToken = sessionLifecycleToken,
                timeoutSeconds = timeoutSeconds
            };
        }

        // Detaches the current batch: the lists move into the batch and fresh ones take their place.
        private bool TryTakeCurrentBatch(out BatchData batch)
        {
            DrainPendingFrames();
            var session = _latestSession;
            lock (_screenshotLock)
            {
                if (_screenshots.Count == 0 && _taps.Count == 0 && _swipes.Count == 0 && _longPresses.Count == 0 &&
                    _keyEvents.Count == 0 && _mouseButtons.Count == 0 && _scrolls.Count == 0)
                {
                    batch = null;
                    return false;
                }
                batch = ObjectPools.RentBatchData();
                batch.sequenceNumber = _eventSequenceNumber++;
                batch.taps = _taps;
                batch.swipes = _swipes;
                batch.longPresses = _longPresses;
                batch.keyEvents = _keyEvents;
                batch.mouseButtons = _mouseButtons;
                batch.scrolls = _scrolls;
                batch.frameRecords = _screenshots;
                _taps = ObjectPools.RentTapEventList();
                _swipes = ObjectPools.RentSwipeEventList();
                _longPresses = ObjectPools.RentLongPressEventList();
                _keyEvents = ObjectPools.RentKeyEventList();
                _mouseButtons = ObjectPools.RentMouseButtonEventList();
                _scrolls = ObjectPools.RentScrollEventList();
                _screenshots = ObjectPools.RentScreenshotRecordList();
                Interlocked.Exchange(ref _inMemoryScreenshotBytes, 0L);
            }
            batch.sessionId = session?.sessionId;
            batch.timestamp = CurrentTimeMs();
            batch.uploadCredentials = session?.uploadCredentials;
            batch.inGameId = _inGameId;
            batch.developerPayload = _developerPayload;
            batch.metadata = BuildMetricsSnapshot();
            batch.captureMode = session?.captureConfig?.captureMode;
            batch.imageFormat = session?.captureConfig?.imageFormat;
            return true;
        }

        // The batch hands its lists over to the args.
        private static JsonBuildParams BuildJsonParams(BatchData detachedData)
        {
            var args = ObjectPools.RentJsonBuildParams();
            args.sessionId = detachedData.sessionId;
            args.timestamp = detachedData.timestamp;
            args.sequenceNumber = detachedData.sequenceNumber;
            args.uploadCredentials = detachedData.uploadCredentials;
            args.inGameId = detachedData.inGameId;
            args.developerPayload = detachedData.developerPayload;
            args.taps = detachedData.taps;
            args.swipes = detachedData.swipes;
            args.longPresses = detachedData.longPresses;
            args.keyEvents = detachedData.keyEvents;
            args.mouseButtons = detachedData.mouseButtons;
            args.scrolls = detachedData.scrolls;
            args.metadata = detachedData.metadata;
            args.frameRecords = detachedData.frameRecords;
            args.captureMode = detachedData.captureMode;
            args.imageFormat = detachedData.imageFormat;
            detachedData.taps = null;
            detachedData.swipes = null;
            detachedData.longPresses = null;
            detachedData.keyEvents = null;
            detachedData.mouseButtons = null;
            detachedData.scrolls = null;
            detachedData.metadata = null;
            detachedData.frameRecords = null;
            return args;
        }

        private void ReleaseJsonParams(JsonBuildParams args)
        {
            ObjectPools.ReturnJsonBuildParams(args);
        }

        // A batch read back from disk is uploaded under the running session with its credentials.
        private void PrepareBufferedArgs(JsonBuildParams args)
        {
            var session = _latestSession;
            args.sessionId = session?.sessionId ?? args.sessionId;
            args.uploadCredentials = session?.uploadCredentials;
        }

        private void UploadBatch(BatchData batch, string pendingBatchPath, long sessionLifecycleToken, bool isFinalFlush)
        {
            Interlocked.Increment(ref _eventUploadInFlight);
            StartFlush(new DetachedArgsProvider { detachedData = batch }.BuildDetachedArgs, pendingBatchPath, sessionLifecycleToken, isFinalFlush);
        }

        // The in-flight count was taken when the load of the buffered batch began.
        private void UploadBufferedBatch(JsonBuildParams args, string filePath, long sessionLifecycleToken, bool isFinalFlush)
        {
            StartFlush(new ArgsHolder { args = args }.GetArgs, filePath, sessionLifecycleToken, isFinalFlush);
        }

        private void StartFlush(Func<JsonBuildParams> buildArgs, string pendingBatchPath, long sessionLifecycleToken, bool isFinalFlush)
        {
            Task.Run(new FlushContext
            {
                Owner = this,
                sessionLifecycleToken = sessionLifecycleToken,
                buildArgs = buildArgs,
                pendingBatchPath = pendingBatchPath,
                uploadCancellationToken = _eventUploadCancellation.Token,
                isFinalFlush = isFinalFlush
            }.FlushAsync);
        }

        private sealed partial class FlushContext
        {
            internal Task FlushAsync()
            {
                return Owner.FlushAsync(sessionLifecycleToken, uploadCancellationToken, buildArgs, isFinalFlush, pendingBatchPath);
            }
        }

        private BufferedUpload GetPendingLoadResult(Task<BufferedUpload> loadTask)
        {
            return loadTask != null && loadTask.IsCompletedSuccessfully ? loadTask.Result : default(BufferedUpload);
        }

        private void ReleaseBufferedUpload(BufferedUpload loadResult)
        {
            ReleaseJsonParams(loadResult.args);
        }

        private Task<BufferedUpload> LoadBufferedUploadAsync(long sessionLifecycleToken)
        {
            var stateMachine = new LoadBufferedUploadStateMachine
            {
                State = -1,
                Builder = AsyncTaskMethodBuilder<BufferedUpload>.Create(),
                Owner = this,
                sessionLifecycleToken = sessionLifecycleToken
            };
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        private partial struct LoadBufferedUploadStateMachine
        {
            public int State;
            public AsyncTaskMethodBuilder<BufferedUpload> Builder;
            public IxdaRex Owner;
            public long sessionLifecycleToken;
            private ConfiguredTaskAwaitable<BufferedUpload>.ConfiguredTaskAwaiter loadAwaiter;

            void IAsyncStateMachine.MoveNext()
            {
                BufferedUpload result;
                try
                {
                    ConfiguredTaskAwaitable<BufferedUpload>.ConfiguredTaskAwaiter awaiter;
                    if (State != 0)
                    {
                        var context = new LoadBatchContext { Owner = Owner, sessionLifecycleToken = sessionLifecycleToken };
                        awaiter = Task.Run(context.LoadPendingBatch).ConfigureAwait(false).GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            State = 0;
                            loadAwaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = loadAwaiter;
                        loadAwaiter = default(ConfiguredTaskAwaitable<BufferedUpload>.ConfiguredTaskAwaiter);
                        State = -1;
                    }
                    result = awaiter.GetResult();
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
        }

        private long GetTotalFileBytes(List<FrameCapture> frameRecords)
        {
            long totalBytes = 0L;
            foreach (var record in frameRecords)
            {
                totalBytes += record.jpgBytes?.Length ?? record.byteSize;
            }
            return totalBytes;
        }

        private Task<EventUploadResult> UploadEventZipAsync(string eventBody, JsonBuildParams args, List<AttachmentRecord> frameAttachments, UploadCredentials uploadCredentials, CancellationToken cancellationToken)
        {
            var stateMachine = new EventZipUploadStateMachine
            {
                State = -1,
                Builder = AsyncTaskMethodBuilder<EventUploadResult>.Create(),
                Owner = this,
                args = args,
                uploadCredentials = uploadCredentials,
                frameAttachments = frameAttachments,
                eventJson = eventBody,
                cancellationToken = cancellationToken
            };
            stateMachine.Builder.Start(ref stateMachine);
            return stateMachine.Builder.Task;
        }

        // event.json and one frame_<i>.jpg per attachment, in a stored ZIP under the session's archive directory.
        private SessionClient.MediaArchiveResult CreateEventArchive(JsonBuildParams args, List<AttachmentRecord> frameAttachments, string eventJson)
        {
            var writer = new ZipArchiveWriter();
            writer.AddEntry(EventJsonEntryName, Encoding.UTF8.GetBytes(eventJson ?? string.Empty));
            for (int i = 0; frameAttachments != null && i < frameAttachments.Count && i < args.frameRecords.Count; i++)
            {
                var record = args.frameRecords[i];
                var entryName = frameAttachments[i].attachmentId + ".jpg";
                if (record.jpgBytes != null)
                {
                    writer.AddEntry(entryName, record.jpgBytes);
                }
                else
                {
                    writer.TryAddFile(entryName, record.filePath);
                }
            }
            var filePath = Path.Combine(_apiClient.ArchiveDirectory, args.sessionId ?? "no-session", $"event_{args.sequenceNumber:D20}_{Guid.NewGuid():N}.zip");
            return new SessionClient.MediaArchiveResult
            {
                filePath = filePath,
                byteSize = writer.WriteArchive(filePath)
            };
        }

        private void TrackArchive(SessionClient.MediaArchiveResult archive)
        {
            if (archive == null)
            {
                return;
            }
            Interlocked.Increment(ref _activeEventZipFileCount);
            Interlocked.Increment(ref _totalEventZipFileCount);
            Interlocked.Add(ref _activeEventZipBytes, archive.byteSize);
            Interlocked.Exchange(ref _lastEventZipBytes, archive.byteSize);
        }

        private void DeleteArchive(SessionClient.MediaArchiveResult archive)
        {
            if (archive == null)
            {
                return;
            }
            try
            {
                File.Delete(archive.filePath);
            }
            catch (Exception ex)
            {
                LogWarning("could not delete event ZIP. path=" + archive.filePath + " error=" + ex.Message);
            }
            Interlocked.Decrement(ref _activeEventZipFileCount);
            Interlocked.Add(ref _activeEventZipBytes, -archive.byteSize);
        }

        // The object key is keyPrefix + objectKeyTemplate with {sessionId} and {sequenceNumber} filled in.
        private bool TryCreateUploadTarget(JsonBuildParams args, string filePath, UploadCredentials uploadCredentials, out UploadTarget target)
        {
            target = null;
            if (!HasUsableUploadCredentials(uploadCredentials))
            {
                return false;
            }
            var objectName = string.IsNullOrEmpty(uploadCredentials.objectKeyTemplate)
                ? Path.GetFileName(filePath)
                : uploadCredentials.objectKeyTemplate
                    .Replace("{sessionId}", args.sessionId)
                    .Replace("{sequenceNumber}", args.sequenceNumber.ToString(CultureInfo.InvariantCulture));
            target = new UploadTarget
            {
                uploadUrl = uploadCredentials.uploadUrl,
                uploadMethod = uploadCredentials.uploadMethod,
                authorizationToken = uploadCredentials.authorizationToken,
                objectKey = (uploadCredentials.keyPrefix ?? string.Empty) + objectName,
                requiredHeaders = uploadCredentials.requiredHeaders,
                storageProvider = uploadCredentials.storageProvider,
                formFields = uploadCredentials.formFields
            };
            return true;
        }

        private bool IsUploadUrlRefreshableResponse(UploadResponse result)
        {
            return result != null && (result.StatusCode == 401 || result.StatusCode == 403);
        }

        private bool IsMissingUploadCredentialsResponse(UploadResponse result)
        {
            return result != null && result.StatusCode == 0 && string.Equals(result.Error, MissingUploadCredentialsError, StringComparison.Ordinal);
        }

        private bool IsClientHttpError(UploadResponse result)
        {
            return result != null && result.StatusCode >= 400 && result.StatusCode < 500;
        }

        private static bool HasUsableUploadCredentials(UploadCredentials credentials)
        {
            return credentials != null && !string.IsNullOrWhiteSpace(credentials.uploadUrl);
        }

        private bool NeedsCredentialRefresh(UploadCredentials credentials)
        {
            return credentials != null &&
                   DateTimeOffset.TryParse(credentials.expiresAt, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var expiresAt) &&
                   expiresAt <= DateTimeOffset.UtcNow.AddSeconds(CredentialRefreshMarginSeconds);
        }

        private UploadCredentials NormalizeCredentials(UploadCredentials credentials)
        {
            credentials.uploadUrl = credentials.uploadUrl.Trim();
            credentials.uploadMethod = string.IsNullOrWhiteSpace(credentials.uploadMethod) ? "PUT" : credentials.uploadMethod.Trim().ToUpperInvariant();
            return credentials;
        }

        private bool AbortCurrentEventUploadIfSessionChanged(long sessionLifecycleToken, string sessionId, JsonBuildParams eventArgs, string pendingBatchPath, string reason)
        {
            var activeSessionId = _latestSession?.sessionId;
            if (IsLifecycleCurrent(sessionLifecycleToken) && string.Equals(activeSessionId, sessionId, StringComparison.Ordinal))
            {
                return false;
            }
            LogDiagnostic(reason + " sessionId=" + (sessionId ?? "<none>") + " activeSessionId=" + (activeSessionId ?? "<none>") +
                          " sequenceNumber=" + eventArgs?.sequenceNumber + " pendingBatch=" + !string.IsNullOrEmpty(pendingBatchPath));
            return true;
        }

        // Drops the batch for good: its batch file and its frame files.
        private bool DropUploadBatch(string pendingBatchPath, JsonBuildParams eventArgs)
        {
            _offlineStore.ReleaseBatchAndScreenshots(pendingBatchPath, eventArgs?.frameRecords);
            return true;
        }

        // An uploaded batch is committed; otherwise a live batch goes back into the current
        // batch and a buffered one stays on disk.
        private bool TryRequeueFrameRecords(UploadResponse result, string pendingBatchPath, JsonBuildParams eventArgs)
        {
            if (result?.Success ?? false)
            {
                _offlineStore.ReleaseBatchAndScreenshots(pendingBatchPath, eventArgs.frameRecords);
                return true;
            }
            if (string.IsNullOrEmpty(pendingBatchPath))
            {
                EnqueueFrameRecords(eventArgs);
            }
            return true;
        }

        private void EnqueueFrameRecords(JsonBuildParams eventArgs)
        {
            if (eventArgs == null)
            {
                return;
            }
            lock (_screenshotLock)
            {
                for (int i = 0; eventArgs.frameRecords != null && i < eventArgs.frameRecords.Count; i++)
                {
                    if (eventArgs.frameRecords[i].countedInMemoryBudget)
                    {
                        Interlocked.Add(ref _inMemoryScreenshotBytes, eventArgs.frameRecords[i].byteSize);
                    }
                }
                Requeue(eventArgs.frameRecords, _screenshots);
                Requeue(eventArgs.taps, _taps);
                Requeue(eventArgs.swipes, _swipes);
                Requeue(eventArgs.longPresses, _longPresses);
                Requeue(eventArgs.keyEvents, _keyEvents);
                Requeue(eventArgs.mouseButtons, _mouseButtons);
                Requeue(eventArgs.scrolls, _scrolls);
            }
        }

        private static void Requeue<T>(List<T> source, List<T> target)
        {
            if (source == null)
            {
                return;
            }
            target.InsertRange(0, source);
            source.Clear();
        }

        private void HandleTerminalFrameUploadError(JsonBuildParams eventArgs)
        {
            LogFailure("event payload could not be built; dropping its frames. sequenceNumber=" + eventArgs?.sequenceNumber);
            _offlineStore.ReleaseScreenshots(eventArgs?.frameRecords);
        }
    }
}
