/*
 * Plain data holders passed between the capture, encoding, batching and upload stages. RawFrame
 * carries pixels read back from a screenshot and EncodedFrame the JPEG bytes. BatchData and
 * JsonBuildParams hold the same session, input-event, metrics and frame-record fields, while
 * UploadResponse and UploadTarget describe the HTTP side. Only EncodedFrame.ByteSize holds logic.
 * The frame and batch types are rented and cleared by ObjectPools, which resets each of their
 * fields by name, so a field added to a pooled type also needs a line in its Reset.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace App.Capture
{
    /// <summary>
    /// Raw readback from a screenshot target (portion or full screen).
    /// </summary>
    internal sealed class RawFrame
    {
        public long timestamp;
        public int captureDurationMs;
        public int mainThreadCaptureMs;
        public int width;
        public int height;
        public Color32[] pixels;
        /// <summary>
        /// Pixels may sit in the managed pixels array or in this native buffer. The pool reset only
        /// sets this field back to default, so any native memory must be released before the frame
        /// goes back to the pool.
        /// </summary>
        public NativeArray<Color32> nativePixels;
        public int pixelCount;
        public bool pooledPixels;
        public bool ownsNativePixels;
        public bool requiresVerticalFlip;
        public bool enforceStorageLimit;
        public int maxStorageDurationSecs;
        public long maxStorageSizeBytes;
        /// <summary>
        /// The pool reset sets this callback to null without invoking it, so it has to run before
        /// ReturnRawFrame if it is needed.
        /// </summary>
        public Action<RawFrame> releaseResources;
    }
    /// <summary>
    /// JPEG result from a screenshot target.
    /// </summary>
    internal sealed class EncodedFrame
    {
        public long timestamp;
        public int captureDurationMs;
        public int mainThreadCaptureMs;
        public int width;
        public int height;
        public byte[] jpgBytes;
        public NativeArray<byte> nativeJpgBytes;
        public FrameCapture screenshotRecord;

        /// <summary>
        /// Prefers the native buffer once it has been allocated, then the managed array, else 0.
        /// For example, a default NativeArray with a 4000-byte jpgBytes reports 4000.
        /// </summary>
        public long ByteSize {
            get {
                if (nativeJpgBytes.IsCreated) return nativeJpgBytes.Length;
                if (jpgBytes != null) return jpgBytes.Length;
                return 0;
            }
        }
    }
    /// <summary>
    /// In-memory media/act payload.
    /// </summary>
    internal sealed class BatchData
    {
        public string sessionId;
        public long timestamp;
        public long sequenceNumber;
        public UploadCredentials uploadCredentials;
        public string inGameId;
        public string developerPayload;
        public List<TapEvent> taps;
        public List<SwipeEvent> swipes;
        public List<LongPressEvent> longPresses;
        public List<KeyPressEvent> keyEvents;
        public List<MouseButtonEvent> mouseButtons;
        public List<ScrollEvent> scrolls;
        public PerformanceMetrics metadata;
        public List<FrameCapture> frameRecords;
        public string captureMode;
        public string imageFormat;
    }
    [Serializable]
    internal sealed class JsonBuildParams
    {
        public string sessionId;
        public long timestamp;
        public long sequenceNumber;
        /// <summary>
        /// Keeps the upload credentials out of serialized output, while the remaining fields mirror
        /// BatchData one for one.
        /// </summary>
        [NonSerialized]
        public UploadCredentials uploadCredentials;
        public string inGameId;
        public string developerPayload;
        public List<TapEvent> taps;
        public List<SwipeEvent> swipes;
        public List<LongPressEvent> longPresses;
        public List<KeyPressEvent> keyEvents;
        public List<MouseButtonEvent> mouseButtons;
        public List<ScrollEvent> scrolls;
        public PerformanceMetrics metadata;
        public List<FrameCapture> frameRecords;
        public string captureMode;
        public string imageFormat;
    }
    /// <summary>
    /// HTTP request result.
    /// </summary>
    internal sealed class UploadResponse
    {
        public bool Success;
        public int StatusCode;
        public string ResponseText;
        public string Error;
    }
    /// <summary>
    /// HTTP upload target.
    /// </summary>
    internal sealed class UploadTarget
    {
        public string uploadUrl;
        public string uploadMethod;
        public string authorizationToken;
        public string objectKey;
        public Dictionary<string, string> requiredHeaders;
        public string storageProvider;
        public Dictionary<string, string> formFields;
    }
}
