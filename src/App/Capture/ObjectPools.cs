using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace App.Capture
{
    /// <summary>
    /// Non-Unity-object pools for frame capture, encoding, metadata, and batch building.
    /// </summary>
    internal static class ObjectPools
    {
        private const int DefaultListCapacity = 16;
        private const int MaxRetainedListCapacity = 256;
        private const int MaxRetainedPoolItems = 4;

        private sealed class ObjectPool<T>
            where T : class
        {
            private readonly Func<T> _factory;
            private readonly Action<T> _reset;
            private readonly Stack<T> _items = new Stack<T>();
            private readonly object _lock = new object();

            internal ObjectPool(Func<T> factory, Action<T> reset)
            {
                _factory = factory ?? throw new ArgumentNullException(nameof(factory));
                _reset = reset;
            }

            internal T Rent()
            {
                lock (_lock)
                {
                    if (_items.Count > 0) return _items.Pop();
                }
                return _factory();
            }

            internal void Return(T item)
            {
                if (item == null) return;
                _reset?.Invoke(item);
                lock (_lock)
                {
                    if (_items.Count >= MaxRetainedPoolItems) return;
                    _items.Push(item);
                }
            }
        }

        private static readonly ObjectPool<List<TapEvent>> TapEventListPool = new ObjectPool<List<TapEvent>>(
            () => new List<TapEvent>(DefaultListCapacity),
            z => ResetList(z));

        private static readonly ObjectPool<List<SwipeEvent>> SwipeEventListPool = new ObjectPool<List<SwipeEvent>>(
            () => new List<SwipeEvent>(DefaultListCapacity),
            z => ResetList(z));

        private static readonly ObjectPool<List<LongPressEvent>> LongPressEventListPool = new ObjectPool<List<LongPressEvent>>(
            () => new List<LongPressEvent>(DefaultListCapacity),
            z => ResetList(z));

        private static readonly ObjectPool<List<KeyPressEvent>> KeyEventListPool = new ObjectPool<List<KeyPressEvent>>(
            () => new List<KeyPressEvent>(DefaultListCapacity),
            z => ResetList(z));

        private static readonly ObjectPool<List<MouseButtonEvent>> MouseButtonEventListPool = new ObjectPool<List<MouseButtonEvent>>(
            () => new List<MouseButtonEvent>(DefaultListCapacity),
            z => ResetList(z));

        private static readonly ObjectPool<List<ScrollEvent>> ScrollEventListPool = new ObjectPool<List<ScrollEvent>>(
            () => new List<ScrollEvent>(DefaultListCapacity),
            z => ResetList(z));

        private static readonly ObjectPool<List<FrameCapture>> ScreenshotRecordListPool = new ObjectPool<List<FrameCapture>>(
            () => new List<FrameCapture>(DefaultListCapacity),
            z => ResetList(z));

        private static readonly ObjectPool<List<AttachmentRecord>> MediaFrameListPool = new ObjectPool<List<AttachmentRecord>>(
            () => new List<AttachmentRecord>(DefaultListCapacity),
            z => ResetList(z));

        private static readonly ObjectPool<RawFrame> RawFramePool = new ObjectPool<RawFrame>(
            () => new RawFrame(),
            z => Reset(z));

        private static readonly ObjectPool<EncodedFrame> EncodedFramePool = new ObjectPool<EncodedFrame>(
            () => new EncodedFrame(),
            z => Reset(z));

        private static readonly ObjectPool<FrameCapture> ScreenshotRecordPool = new ObjectPool<FrameCapture>(
            () => new FrameCapture(),
            z => Reset(z));

        private static readonly ObjectPool<BatchData> DetachedBatchDataPool = new ObjectPool<BatchData>(
            () => new BatchData(),
            z => Reset(z));

        private static readonly ObjectPool<JsonBuildParams> JsonBuildParamsPool = new ObjectPool<JsonBuildParams>(
            () => new JsonBuildParams(),
            z => Reset(z));

        private static readonly ObjectPool<CaptureSessionData> EventUploadRequestPool = new ObjectPool<CaptureSessionData>(
            () => new CaptureSessionData(),
            z => Reset(z));

        private static readonly ObjectPool<InputEvents> InputEventsPool = new ObjectPool<InputEvents>(
            () => new InputEvents(),
            z => Reset(z));

        private static readonly ObjectPool<MediaInfo> EventMediaPool = new ObjectPool<MediaInfo>(
            () => new MediaInfo(),
            z => Reset(z));

        private static readonly ObjectPool<PerformanceMetrics> EventMetadataPool = new ObjectPool<PerformanceMetrics>(
            () => new PerformanceMetrics(),
            z => Reset(z));

        internal static List<TapEvent> RentTapEventList() => TapEventListPool.Rent();
        internal static void ReturnTapEventList(List<TapEvent> z) => TapEventListPool.Return(z);
        internal static List<SwipeEvent> RentSwipeEventList() => SwipeEventListPool.Rent();
        internal static void ReturnSwipeEventList(List<SwipeEvent> z) => SwipeEventListPool.Return(z);
        internal static List<LongPressEvent> RentLongPressEventList() => LongPressEventListPool.Rent();
        internal static void ReturnLongPressEventList(List<LongPressEvent> z) => LongPressEventListPool.Return(z);
        internal static List<KeyPressEvent> RentKeyEventList() => KeyEventListPool.Rent();
        internal static void ReturnKeyEventList(List<KeyPressEvent> z) => KeyEventListPool.Return(z);
        internal static List<MouseButtonEvent> RentMouseButtonEventList() => MouseButtonEventListPool.Rent();
        internal static void ReturnMouseButtonEventList(List<MouseButtonEvent> z) => MouseButtonEventListPool.Return(z);
        internal static List<ScrollEvent> RentScrollEventList() => ScrollEventListPool.Rent();
        internal static void ReturnScrollEventList(List<ScrollEvent> z) => ScrollEventListPool.Return(z);
        internal static List<FrameCapture> RentScreenshotRecordList() => ScreenshotRecordListPool.Rent();
        internal static void ReturnScreenshotRecordList(List<FrameCapture> z) => ScreenshotRecordListPool.Return(z);
        internal static List<AttachmentRecord> RentMediaFrameList() => MediaFrameListPool.Rent();
        internal static void ReturnMediaFrameList(List<AttachmentRecord> z) => MediaFrameListPool.Return(z);

        internal static RawFrame RentRawFrame() => RawFramePool.Rent();
        internal static void ReturnRawFrame(RawFrame z) => RawFramePool.Return(z);
        internal static EncodedFrame RentEncodedFrame() => EncodedFramePool.Rent();
        internal static void ReturnEncodedFrame(EncodedFrame z) => EncodedFramePool.Return(z);
        internal static FrameCapture RentScreenshotRecord() => ScreenshotRecordPool.Rent();
        internal static void ReturnScreenshotRecord(FrameCapture z) => ScreenshotRecordPool.Return(z);
        internal static BatchData RentBatchData() => DetachedBatchDataPool.Rent();
        internal static void ReturnBatchData(BatchData z) => DetachedBatchDataPool.Return(z);
        internal static JsonBuildParams RentJsonBuildParams() => JsonBuildParamsPool.Rent();
        internal static void ReturnJsonBuildParams(JsonBuildParams z) => JsonBuildParamsPool.Return(z);
        internal static CaptureSessionData RentUploadRequest()
        {
            CaptureSessionData z = EventUploadRequestPool.Rent();
            if (z.inputEvents == null)
                z.inputEvents = RentInputEvents();
            if (z.media == null)
                z.media = RentEventMedia();
            return z;
        }
        internal static void ReturnUploadRequest(CaptureSessionData z) => EventUploadRequestPool.Return(z);
        internal static InputEvents RentInputEvents() => InputEventsPool.Rent();
        internal static void ReturnInputEvents(InputEvents z) => InputEventsPool.Return(z);
        internal static MediaInfo RentEventMedia() => EventMediaPool.Rent();
        internal static void ReturnEventMedia(MediaInfo z) => EventMediaPool.Return(z);
        internal static PerformanceMetrics RentEventMetadata() => EventMetadataPool.Rent();
        internal static void ReturnEventMetadata(PerformanceMetrics z) => EventMetadataPool.Return(z);

        private static void ResetList<T>(List<T> z)
        {
            if (z == null) return;
            if (z is List<FrameCapture> frameRecords)
            {
                for (int i = 0; i < frameRecords.Count; i++)
                    ReturnScreenshotRecord(frameRecords[i]);
            }
            z.Clear();
            if (z.Capacity > MaxRetainedListCapacity)
                z.Capacity = DefaultListCapacity;
        }

        private static void Reset(BatchData z)
        {
            if (z == null) return;
            z.sessionId = null;
            z.timestamp = 0;
            z.sequenceNumber = 0;
            z.uploadCredentials = null;
            z.inGameId = null;
            z.developerPayload = null;
            ReturnTapEventList(z.taps);
            ReturnSwipeEventList(z.swipes);
            ReturnLongPressEventList(z.longPresses);
            ReturnKeyEventList(z.keyEvents);
            ReturnMouseButtonEventList(z.mouseButtons);
            ReturnScrollEventList(z.scrolls);
            z.taps = null;
            z.swipes = null;
            z.longPresses = null;
            z.keyEvents = null;
            z.mouseButtons = null;
            z.scrolls = null;
            ReturnEventMetadata(z.metadata);
            z.metadata = null;
            ReturnScreenshotRecordList(z.frameRecords);
            z.frameRecords = null;
            z.captureMode = null;
            z.imageFormat = null;
        }

        private static void Reset(JsonBuildParams z)
        {
            if (z == null) return;
            z.sessionId = null;
            z.timestamp = 0;
            z.sequenceNumber = 0;
            z.uploadCredentials = null;
            z.inGameId = null;
            z.developerPayload = null;
            ReturnTapEventList(z.taps);
            ReturnSwipeEventList(z.swipes);
            ReturnLongPressEventList(z.longPresses);
            ReturnKeyEventList(z.keyEvents);
            ReturnMouseButtonEventList(z.mouseButtons);
            ReturnScrollEventList(z.scrolls);
            z.taps = null;
            z.swipes = null;
            z.longPresses = null;
            z.keyEvents = null;
            z.mouseButtons = null;
            z.scrolls = null;
            ReturnEventMetadata(z.metadata);
            z.metadata = null;
            ReturnScreenshotRecordList(z.frameRecords);
            z.frameRecords = null;
            z.captureMode = null;
            z.imageFormat = null;
        }

        private static void Reset(CaptureSessionData z)
        {
            if (z == null) return;
            z.timestamp = 0;
            z.sequenceNumber = 0;
            z.sessionId = null;
            z.inGameId = null;
            z.developerPayload = null;
            ReturnInputEvents(z.inputEvents);
            z.inputEvents = null;
            ReturnEventMedia(z.media);
            z.media = null;
            z.metadata = null;
        }

        private static void Reset(InputEvents z)
        {
            if (z == null) return;
            ReturnTapEventList(z.taps);
            ReturnSwipeEventList(z.swipes);
            ReturnLongPressEventList(z.longPresses);
            ReturnKeyEventList(z.keyEvents);
            ReturnMouseButtonEventList(z.mouseButtons);
            ReturnScrollEventList(z.scrolls);
            z.taps = null;
            z.swipes = null;
            z.longPresses = null;
            z.keyEvents = null;
            z.mouseButtons = null;
            z.scrolls = null;
        }

        private static void Reset(MediaInfo z)
        {
            if (z == null) return;
            z.type = null;
            z.format = null;
            z.frames = null;
        }

        private static void Reset(PerformanceMetrics z)
        {
            if (z == null) return;
            z.memoryUsageMb = 0;
            z.cpuUsagePercent = 0;
            z.batteryLevel = 0;
            z.screenOrientation = null;
        }

        private static void Reset(RawFrame z)
        {
            if (z == null) return;
            z.timestamp = 0;
            z.captureDurationMs = 0;
            z.mainThreadCaptureMs = 0;
            z.width = 0;
            z.height = 0;
            z.pixels = null;
            z.nativePixels = default;
            z.pixelCount = 0;
            z.pooledPixels = false;
            z.ownsNativePixels = false;
            z.requiresVerticalFlip = false;
            z.enforceStorageLimit = false;
            z.maxStorageDurationSecs = 0;
            z.maxStorageSizeBytes = 0;
            z.releaseResources = null;
        }

        private static void Reset(EncodedFrame z)
        {
            if (z == null) return;
            z.timestamp = 0;
            z.captureDurationMs = 0;
            z.mainThreadCaptureMs = 0;
            z.width = 0;
            z.height = 0;
            z.jpgBytes = null;
            z.nativeJpgBytes = default;
            z.screenshotRecord = null;
        }

        private static void Reset(FrameCapture z)
        {
            if (z == null) return;
            z.timestamp = 0;
            z.captureDurationMs = 0;
            z.mainThreadCaptureMs = 0;
            z.jpgBytes = null;
            z.countedInMemoryBudget = false;
            z.width = 0;
            z.height = 0;
            z.filePath = null;
            z.byteSize = 0;
        }
    }
}
