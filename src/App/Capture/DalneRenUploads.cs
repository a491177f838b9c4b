/*
 * Uploads a file from disk over HTTP by building a UnityWebRequest on the main thread through a
 * SynchronizationContext, and declares the serializable shapes for capture sessions, input events,
 * device and app metadata, server responses and upload credentials. SendFileRequestAsync posts
 * request creation to the main thread and registers an optional cancellation callback that also
 * posts there. Every outcome after that point goes through CompleteUpload, which disposes the
 * registration and the request before it sets the result. Cancellation, HTTP errors and failures
 * inside the posted callback resolve the task with an UploadResponse whose Success is false
 * instead of faulting it. The data classes use public fields so Unity serialization can map them,
 * and fields marked NonSerialized are left out.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace App.Capture
{
    /// <summary>
    /// Holds no state of its own; each upload keeps its state in an UploadState and a
    /// TaskCompletionSource that the posted closures capture.
    /// </summary>
    internal static class FileUploader
    {
        /// <summary>
        /// Lets callers check that a context was captured before calling SendFileRequestAsync,
        /// which posts to the context directly.
        /// </summary>
        internal static bool HasMainThreadContext(SynchronizationContext mainThreadContext)
        {
            return mainThreadContext != null;
        }

        // The request must be created and disposed on the main thread, so the
        // Post callback owns both ends of its lifecycle. A request that was
        // cancelled while it waited for the main thread is completed there
        // instead of being started.
        internal static Task<UploadResponse> SendFileRequestAsync(
            SynchronizationContext mainThreadContext,
            string httpMethod,
            string url,
            string filePath,
            string contentType,
            IReadOnlyDictionary<string, string> headers,
            int timeoutSeconds,
            CancellationToken cancellationToken)
        {
            // RunContinuationsAsynchronously stops awaiting code from running inline inside the
            // main-thread completion callback when TrySetResult is called.
            var completion = new TaskCompletionSource<UploadResponse>(TaskCreationOptions.RunContinuationsAsynchronously);

            // An already cancelled token returns before anything is posted, so no request is ever
            // created and the task comes back already completed with the canceled result.
            if (cancellationToken.IsCancellationRequested)
            {
                completion.TrySetResult(CreateCanceledUploadResult());
                return completion.Task;
            }

            var state = new UploadState();
            // A default registration's Dispose does nothing, so CompleteUpload can dispose it
            // unconditionally even when the token can never be cancelled.
            var registration = new CancellationTokenRegistration();

            if (cancellationToken.CanBeCanceled)
            {
                // The token may fire on any thread, so the callback only posts to the main thread,
                // where it sets aborted and aborts the request if one exists yet. If it runs
                // before the start callback, the start callback sees aborted and completes as
                // canceled. If it runs after, Abort makes the pending request end with an error
                // through its completed handler.
                registration = cancellationToken.Register(() => mainThreadContext.Post(_ =>
                {
                    state.aborted = true;
                    try
                    {
                        state.request?.Abort();
                    }
                    catch (Exception)
                    {
                        // Cancellation is best-effort; the request completes with an error.
                    }
                }, null));
            }

            // All UnityWebRequest work happens inside this posted callback; the caller gets the
            // task back at once.
            mainThreadContext.Post(_ =>
            {
                UnityWebRequest request = null;

                try
                {
                    // A null or empty method defaults to PUT, e.g. httpMethod "" sends a PUT to
                    // url.
                    request = new UnityWebRequest(url, string.IsNullOrEmpty(httpMethod) ? "PUT" : httpMethod);
                    // UploadHandlerFile streams the body from filePath instead of holding it in a
                    // byte array.
                    var uploadHandler = new UploadHandlerFile(filePath);
                    if (!string.IsNullOrWhiteSpace(contentType))
                    {
                        // Content-Type is set only here, from a non-blank contentType, because
                        // AddHeaders drops any caller-supplied Content-Type.
                        uploadHandler.contentType = contentType;
                    }
                    request.uploadHandler = uploadHandler;
                    request.downloadHandler = new DownloadHandlerBuffer();
                    // With both flags set, the single request.Dispose in CompleteUpload also frees
                    // the upload and download handlers.
                    request.disposeUploadHandlerOnDispose = true;
                    request.disposeDownloadHandlerOnDispose = true;
                    // Zero or negative values leave the request's own timeout setting untouched.
                    if (timeoutSeconds > 0)
                    {
                        request.timeout = timeoutSeconds;
                    }
                    AddHeaders(request, headers);

                    // Publishing the request before the aborted check lets a later cancellation
                    // callback find it and call Abort.
                    state.request = request;
                    // Cancellation that ran between posting and this callback is honored here: the
                    // built request is disposed without ever being sent.
                    if (state.aborted)
                    {
                        CompleteUpload(request, registration, completion, CreateCanceledUploadResult());
                        return;
                    }

                    // The completed callback runs on the main thread and turns whatever state the
                    // request ended in, including an abort, into the response before disposal.
                    request.SendWebRequest().completed += _ =>
                        CompleteUpload(request, registration, completion, CreateUploadResult(request));
                }
                catch (Exception exception)
                {
                    // Any exception while building or sending becomes a failed response carrying
                    // the exception message; request may still be null here, which CompleteUpload
                    // tolerates.
                    CompleteUpload(request, registration, completion, new UploadResponse
                    {
                        Success = false,
                        ResponseText = null,
                        Error = "UnityWebRequest upload failed: " + exception.Message
                    });
                }
            }, null);

            return completion.Task;
        }

        private static void AddHeaders(
            UnityWebRequest request,
            IReadOnlyDictionary<string, string> headers)
        {
            // Null headers means the request is sent with no extra headers.
            if (headers == null) return;

            foreach (var header in headers)
            {
                // Blank keys, null values, and Content-Type or Content-Length in any letter case
                // are skipped, so the content type comes only from the upload handler and the
                // length is left to the request.
                if (string.IsNullOrWhiteSpace(header.Key) ||
                    header.Value == null ||
                    string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(header.Key, "Content-Length", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                try
                {
                    request.SetRequestHeader(header.Key, header.Value);
                }
                catch (Exception)
                {
                    // One rejected header must not discard the upload; it
                    // proceeds without it.
                }
            }
        }

        private static UploadResponse CreateUploadResult(UnityWebRequest request)
        {
            // Only Result.Success counts; an HTTP error status, a connection error or an abort all
            // give Success false.
            var success = request.result == UnityWebRequest.Result.Success;
            string responseText = null;

            try
            {
                responseText = request.downloadHandler?.text;
            }
            catch (Exception)
            {
                // A missing response body should not discard the status line.
            }

            // Error falls back to a fixed message when request.error is null, so a failed result
            // from this path always has a non-null Error.
            return new UploadResponse
            {
                Success = success,
                StatusCode = (int)request.responseCode,
                ResponseText = responseText,
                Error = success ? null : request.error ?? "UnityWebRequest upload failed"
            };
        }

        /// <summary>
        /// Unregisters cancellation first so its callback no longer reaches a finished upload, then
        /// disposes the request and its handlers, then publishes the result. TrySetResult keeps the
        /// first result if the same completion is ever set twice.
        /// </summary>
        private static void CompleteUpload(
            UnityWebRequest request,
            CancellationTokenRegistration registration,
            TaskCompletionSource<UploadResponse> completion,
            UploadResponse result)
        {
            try
            {
                registration.Dispose();
            }
            catch (Exception)
            {
                // Internal cleanup must not change the upload result.
            }

            try
            {
                request?.Dispose();
            }
            catch (Exception)
            {
                // Disposal failures must not change the upload result.
            }

            completion.TrySetResult(result);
        }

        /// <summary>
        /// Shared by both cancellation paths; StatusCode stays at its default of 0.
        /// </summary>
        private static UploadResponse CreateCanceledUploadResult()
        {
            return new UploadResponse
            {
                Success = false,
                ResponseText = null,
                Error = "Request canceled"
            };
        }

        // State shared between the Post callback that starts the request and
        // the cancellation callback, both on the main thread.
        private sealed class UploadState
        {
            /// <summary>
            /// Null until the start callback has built the request, so the cancellation callback's
            /// null-conditional Abort is skipped before then.
            /// </summary>
            public UnityWebRequest request;
            /// <summary>
            /// Set only by the cancellation callback and read once by the start callback just
            /// before sending.
            /// </summary>
            public bool aborted;
        }
    }

    /// <summary>
    /// One capture record: session identity, timestamp and sequence number, recorded input events,
    /// media frames and device metrics.
    /// </summary>
    [Serializable]
    internal class CaptureSessionData
    {
        public string sessionId;
        public string inGameId;
        public string developerPayload;
        public long timestamp;
        public long sequenceNumber;
        public InputEvents inputEvents;
        public MediaInfo media;
        public PerformanceMetrics metadata;
    }

    /// <summary>
    /// Input events are grouped by kind into separate lists, and each event carries its own
    /// timestamp.
    /// </summary>
    [Serializable]
    internal class InputEvents
    {
        public List<TapEvent> taps;
        public List<SwipeEvent> swipes;
        public List<LongPressEvent> longPresses;
        public List<KeyPressEvent> keyEvents;
        public List<MouseButtonEvent> mouseButtons;
        public List<ScrollEvent> scrolls;
    }

    [Serializable]
    internal class MediaInfo
    {
        public string type;
        public string format;
        public List<AttachmentRecord> frames;
    }

    [Serializable]
    internal class PerformanceMetrics
    {
        public int memoryUsageMb;
        public int cpuUsagePercent;
        public int batteryLevel;
        public string screenOrientation;
    }

    [Serializable]
    internal class TapEvent
    {
        public float x;
        public float y;
        public float pressure;
        public long timestamp;
    }

    [Serializable]
    internal class SwipeEvent
    {
        public float startX;
        public float startY;
        public float endX;
        public float endY;
        public int durationMs;
        public long timestamp;
    }

    [Serializable]
    internal class LongPressEvent
    {
        public float x;
        public float y;
        public int durationMs;
        public long timestamp;
    }

    [Serializable]
    internal class KeyPressEvent
    {
        public int keyCode;
        public string key;
        public string character;
        public string action;
        public long timestamp;
    }

    [Serializable]
    internal class MouseButtonEvent
    {
        public int button;
        public string action;
        public float x;
        public float y;
        public long timestamp;
    }

    [Serializable]
    internal class ScrollEvent
    {
        public float deltaX;
        public float deltaY;
        public float x;
        public float y;
        public long timestamp;
    }

    /// <summary>
    /// jpgBytes and countedInMemoryBudget are NonSerialized, so they live only in memory; the
    /// serialized record carries filePath and byteSize instead of the image bytes.
    /// </summary>
    [Serializable]
    internal class FrameCapture
    {
        public long timestamp;
        public int captureDurationMs;
        public int mainThreadCaptureMs;
        [NonSerialized]
        public byte[] jpgBytes;
        [NonSerialized]
        public bool countedInMemoryBudget;
        public int width;
        public int height;
        public string filePath;
        public long byteSize;
    }

    [Serializable]
    internal class SessionRolloverPayload
    {
        public bool isRollover;
        public string inGameId;
        public string developerPayload;
        public string networkType;
        public ExtraPayload extraPayload;
        public DeviceInfo device;
        public AppInfo app;
        public SdkInfo sdk;
    }

    /// <summary>
    /// eventDataJson is a plain string, so event data travels as already-serialized JSON text
    /// rather than a nested object.
    /// </summary>
    [Serializable]
    internal class CustomEventPayload
    {
        public string inGameId;
        public string developerPayload;
        public string sessionId;
        public long timestamp;
        public string networkType;
        public DeviceInfo device;
        public AppInfo app;
        public SdkInfo sdk;
        public string eventName;
        public string eventDataJson;
    }

    [Serializable]
    internal class DeviceInfo
    {
        public string id;
        public string name;
        public string brand;
        public string manufacturer;
        public string model;
        public string locale;
        public string language;
        public string country;
        public string platform;
        public string osVersion;
        public string cpuType;
        public int cpuCores;
        public int memoryMb;
        public string gpuName;
        public string gpuVendor;
        public int gpuMemoryMb;
        public float dpi;
        public string orientation;
        public float batteryLevel;
        public string batteryStatus;
        public ResolutionInfo resolution;
    }

    [Serializable]
    internal class ExtraPayload
    {
        public float screenOccupancyPercent;
    }

    [Serializable]
    internal class ResolutionInfo
    {
        public int width;
        public int height;
    }

    [Serializable]
    internal class AppInfo
    {
        public string packageName;
        public string name;
        public string version;
        public int versionCode;
        public ResolutionInfo resolution;
        public string installReferrer;
        public string advertisingId;
    }

    [Serializable]
    internal class SdkInfo
    {
        public string version;
    }

    [Serializable]
    internal class StartSessionResponse
    {
        public bool success;
        public string requestId;
        public SessionData data;
    }

    [Serializable]
    internal class ResponseStatus
    {
        public bool success;
    }

    /// <summary>
    /// Wraps its payload in a field named data, as StartSessionResponse does, with ApiError as the
    /// payload shape.
    /// </summary>
    [Serializable]
    internal class ErrorResponse
    {
        public bool success;
        public ApiError data;
    }

    [Serializable]
    internal class ApiError
    {
        public string code;
        public string message;
    }

    [Serializable]
    internal class UploadSessionResponse
    {
        public bool success;
        public string requestId;
        public UploadCredentials uploadCredentials;
    }

    [Serializable]
    internal class SessionData
    {
        public string sessionId;
        public string expiresAt;
        public CaptureConfig captureConfig;
        public string storageProvider;
        public UploadCredentials uploadCredentials;
    }

    /// <summary>
    /// requiredHeaders and formFields are NonSerialized, so serialization neither writes nor fills
    /// them; only the listed serializable fields come from a response.
    /// </summary>
    [Serializable]
    internal class UploadCredentials
    {
        public string storageProvider;
        public string uploadUrl;
        public string authorizationToken;
        public string bucketId;
        public string bucketName;
        public string keyPrefix;
        public string objectKeyTemplate;
        public string expiresAt;
        public int ttlSeconds;
        public string uploadMethod;
        [NonSerialized]
        public Dictionary<string, string> requiredHeaders;
        public List<string> perFileHeaders;
        [NonSerialized]
        public Dictionary<string, string> formFields;
    }

    /// <summary>
    /// A config built with new starts with the initializer values, e.g. captureIntervalSeconds 1
    /// and maxStorageSizeMb 100.
    /// </summary>
    [Serializable]
    internal class CaptureConfig
    {
        public int uploadIntervalMs;
        public int maxBatchSizeBytes;
        public ResolutionInfo resolution;
        public string captureMode;
        public string imageFormat;
        public int imageQuality;
        public long maxSessionDurationMs;
        public bool useMobileDataForUploads;
        public int heartbeatIntervalSeconds;
        public float captureIntervalSeconds = 1f;
        public int maxStorageDurationSecs = 900;
        public int maxStorageSizeMb = 100;
        public int stopCaptureCpuUsagePercent = 80;
        /// <summary>
        /// 1000000 bits per second is 1 Mbit/s.
        /// </summary>
        public int minUploadBitsPerSecond = 1000000;
    }

    [Serializable]
    internal class SessionSummary
    {
        public string reason;
        public int totalFramesCaptured;
        public int totalEventsRecorded;
        public string errorDetails;
    }
}
