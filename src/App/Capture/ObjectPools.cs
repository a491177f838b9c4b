/*
 * Recycles the plain objects and lists used while capturing frames and building upload batches, so
 * each capture cycle reuses instances instead of allocating new ones. Each type has its own
 * ObjectPool, a locked stack that hands out a stored item or builds a new one. On return the pool
 * runs a reset and keeps at most four idle items. Resets cascade: returning a batch, JSON params
 * or session request also returns the lists and nested objects it holds, and returning a
 * FrameCapture list returns every record in it. After a Return the caller must not touch the item
 * or anything it referenced, since another renter may already hold them.
 */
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
        /// <summary>
        /// Starting capacity for new lists, and the size an oversized list is cut back to on
        /// return.
        /// </summary>
        private const int DefaultListCapacity = 16;
        /// <summary>
        /// A returned list whose capacity grew past 256 is cut back to 16, so one large burst does
        /// not keep a big backing array alive in the pool.
        /// </summary>
        private const int MaxRetainedListCapacity = 256;
        /// <summary>
        /// Each pool keeps at most four idle items. Further returns are still reset, then left to
        /// the garbage collector.
        /// </summary>
        private const int MaxRetainedPoolItems = 4;

        /// <summary>
        /// Stack-based pool shared across threads. Only the stack is guarded by the lock; the
        /// factory and the reset run outside it.
        /// </summary>
        private sealed class ObjectPool<T>
            where T : class
        {
            private readonly Func<T> _factory;
            private readonly Action<T> _reset;
            private readonly Stack<T> _items = new Stack<T>();
            private readonly object _lock = new object();

            internal ObjectPool(Func<T> factory, Action<T> reset)
            {
                // The factory is required. The reset may be null, in which case items are stored
                // as they are.
                _factory = factory ?? throw new ArgumentNullException(nameof(factory));
                _reset = reset;
            }

            internal T Rent()
            {
                lock (_lock)
                {
                    // Items come out last-in-first-out. When the stack is empty, the factory runs
                    // outside the lock, so concurrent renters may each create a new instance.
                    if (_items.Count > 0) return _items.Pop();
                }
                return _factory();
            }

            internal void Return(T item)
            {
                // Null returns are ignored, which lets the Reset methods hand over fields that
                // were never filled.
                if (item == null) return;
                // The reset runs before the capacity check, so an item that is then dropped is
                // still cleared. Its nested lists and records still reach their own pools.
                _reset?.Invoke(item);
                lock (_lock)
                {
                    // With four items already held, a fifth returned item is simply not pushed.
                    if (_items.Count >= MaxRetainedPoolItems) return;
                    _items.Push(item);
                }
            }
        }

        /// <summary>
        /// Each list pool creates lists with capacity 16 and clears them through ResetList on
        /// return.
        /// </summary>
        private static readonly ObjectPool<List<TapEvent>> TapEventListPool = new ObjectPool<List<TapEvent>>(
            () => new List<TapEvent>(DefaultListCapacity),
            list => ResetList(list));

        private static readonly ObjectPool<List<SwipeEvent>> SwipeEventListPool = new ObjectPool<List<SwipeEvent>>(
            () => new List<SwipeEvent>(DefaultListCapacity),
            list => ResetList(list));

        private static readonly ObjectPool<List<LongPressEvent>> LongPressEventListPool = new ObjectPool<List<LongPressEvent>>(
            () => new List<LongPressEvent>(DefaultListCapacity),
            list => ResetList(list));

        private static readonly ObjectPool<List<KeyPressEvent>> KeyEventListPool = new ObjectPool<List<KeyPressEvent>>(
            () => new List<KeyPressEvent>(DefaultListCapacity),
            list => ResetList(list));

        private static readonly ObjectPool<List<MouseButtonEvent>> MouseButtonEventListPool = new ObjectPool<List<MouseButtonEvent>>(
            () => new List<MouseButtonEvent>(DefaultListCapacity),
            list => ResetList(list));

        private static readonly ObjectPool<List<ScrollEvent>> ScrollEventListPool = new ObjectPool<List<ScrollEvent>>(
            () => new List<ScrollEvent>(DefaultListCapacity),
            list => ResetList(list));

        /// <summary>
        /// FrameCapture lists get extra handling in ResetList: each record goes back to
        /// ScreenshotRecordPool before the list is cleared.
        /// </summary>
        private static readonly ObjectPool<List<FrameCapture>> ScreenshotRecordListPool = new ObjectPool<List<FrameCapture>>(
            () => new List<FrameCapture>(DefaultListCapacity),
            list => ResetList(list));

        private static readonly ObjectPool<List<AttachmentRecord>> MediaFrameListPool = new ObjectPool<List<AttachmentRecord>>(
            () => new List<AttachmentRecord>(DefaultListCapacity),
            list => ResetList(list));

        private static readonly ObjectPool<RawFrame> RawFramePool = new ObjectPool<RawFrame>(
            () => new RawFrame(),
            item => Reset(item));

        private static readonly ObjectPool<EncodedFrame> EncodedFramePool = new ObjectPool<EncodedFrame>(
            () => new EncodedFrame(),
            item => Reset(item));

        private static readonly ObjectPool<FrameCapture> ScreenshotRecordPool = new ObjectPool<FrameCapture>(
            () => new FrameCapture(),
            item => Reset(item));

        private static readonly ObjectPool<BatchData> DetachedBatchDataPool = new ObjectPool<BatchData>(
            () => new BatchData(),
            item => Reset(item));

        private static readonly ObjectPool<JsonBuildParams> JsonBuildParamsPool = new ObjectPool<JsonBuildParams>(
            () => new JsonBuildParams(),
            item => Reset(item));

        private static readonly ObjectPool<CaptureSessionData> EventUploadRequestPool = new ObjectPool<CaptureSessionData>(
            () => new CaptureSessionData(),
            item => Reset(item));

        private static readonly ObjectPool<InputEvents> InputEventsPool = new ObjectPool<InputEvents>(
            () => new InputEvents(),
            item => Reset(item));

        private static readonly ObjectPool<MediaInfo> EventMediaPool = new ObjectPool<MediaInfo>(
            () => new MediaInfo(),
            item => Reset(item));

        private static readonly ObjectPool<PerformanceMetrics> EventMetadataPool = new ObjectPool<PerformanceMetrics>(
            () => new PerformanceMetrics(),
            item => Reset(item));

        internal static List<TapEvent> RentTapEventList() => TapEventListPool.Rent();
        internal static void ReturnTapEventList(List<TapEvent> list) => TapEventListPool.Return(list);
        internal static List<SwipeEvent> RentSwipeEventList() => SwipeEventListPool.Rent();
        internal static void ReturnSwipeEventList(List<SwipeEvent> list) => SwipeEventListPool.Return(list);
        internal static List<LongPressEvent> RentLongPressEventList() => LongPressEventListPool.Rent();
        internal static void ReturnLongPressEventList(List<LongPressEvent> list) => LongPressEventListPool.Return(list);
        internal static List<KeyPressEvent> RentKeyEventList() => KeyEventListPool.Rent();
        internal static void ReturnKeyEventList(List<KeyPressEvent> list) => KeyEventListPool.Return(list);
        internal static List<MouseButtonEvent> RentMouseButtonEventList() => MouseButtonEventListPool.Rent();
        internal static void ReturnMouseButtonEventList(List<MouseButtonEvent> list) => MouseButtonEventListPool.Return(list);
        internal static List<ScrollEvent> RentScrollEventList() => ScrollEventListPool.Rent();
        internal static void ReturnScrollEventList(List<ScrollEvent> list) => ScrollEventListPool.Return(list);
        internal static List<FrameCapture> RentScreenshotRecordList() => ScreenshotRecordListPool.Rent();
        internal static void ReturnScreenshotRecordList(List<FrameCapture> list) => ScreenshotRecordListPool.Return(list);
        internal static List<AttachmentRecord> RentMediaFrameList() => MediaFrameListPool.Rent();
        internal static void ReturnMediaFrameList(List<AttachmentRecord> list) => MediaFrameListPool.Return(list);

        internal static RawFrame RentRawFrame() => RawFramePool.Rent();
        internal static void ReturnRawFrame(RawFrame item) => RawFramePool.Return(item);
        internal static EncodedFrame RentEncodedFrame() => EncodedFramePool.Rent();
        internal static void ReturnEncodedFrame(EncodedFrame item) => EncodedFramePool.Return(item);
        internal static FrameCapture RentScreenshotRecord() => ScreenshotRecordPool.Rent();
        internal static void ReturnScreenshotRecord(FrameCapture item) => ScreenshotRecordPool.Return(item);
        internal static BatchData RentBatchData() => DetachedBatchDataPool.Rent();
        internal static void ReturnBatchData(BatchData item) => DetachedBatchDataPool.Return(item);
        internal static JsonBuildParams RentJsonBuildParams() => JsonBuildParamsPool.Rent();
        internal static void ReturnJsonBuildParams(JsonBuildParams item) => JsonBuildParamsPool.Return(item);
        /// <summary>
        /// Reset nulls inputEvents and media, so whenever either is missing it is rented here. The
        /// caller thus always gets a request with both present.
        /// </summary>
        internal static CaptureSessionData RentUploadRequest()
        {
            CaptureSessionData request = EventUploadRequestPool.Rent();
            if (request.inputEvents == null)
                request.inputEvents = RentInputEvents();
            if (request.media == null)
                request.media = RentEventMedia();
            return request;
        }
        /// <summary>
        /// Returning the request also sends its inputEvents and media, and through them their event
        /// lists, back to their pools.
        /// </summary>
        internal static void ReturnUploadRequest(CaptureSessionData item) => EventUploadRequestPool.Return(item);
        internal static InputEvents RentInputEvents() => InputEventsPool.Rent();
        internal static void ReturnInputEvents(InputEvents item) => InputEventsPool.Return(item);
        internal static MediaInfo RentEventMedia() => EventMediaPool.Rent();
        internal static void ReturnEventMedia(MediaInfo item) => EventMediaPool.Return(item);
        internal static PerformanceMetrics RentEventMetadata() => EventMetadataPool.Rent();
        internal static void ReturnEventMetadata(PerformanceMetrics item) => EventMetadataPool.Return(item);

        /// <summary>
        /// Shared reset for every list pool.
        /// </summary>
        private static void ResetList<T>(List<T> list)
        {
            if (list == null) return;
            // The type test picks out FrameCapture lists so their records return to their own
            // pool. Lists of other element types are only cleared.
            if (list is List<FrameCapture> frameRecords)
            {
                for (int i = 0; i < frameRecords.Count; i++)
                    ReturnScreenshotRecord(frameRecords[i]);
            }
            // Clear keeps the backing array for the next renter. For example, a list that grew to
            // capacity 512 is set back to 16, while one at 256 keeps its size.
            list.Clear();
            if (list.Capacity > MaxRetainedListCapacity)
                list.Capacity = DefaultListCapacity;
        }

        /// <summary>
        /// Returns each event list, the metrics object and the frame-record list to their pools,
        /// then nulls the fields. The next renter of this BatchData must rent fresh lists before
        /// adding to them.
        /// </summary>
        private static void Reset(BatchData batch)
        {
            if (batch == null) return;
            batch.sessionId = null;
            batch.timestamp = 0;
            batch.sequenceNumber = 0;
            batch.uploadCredentials = null;
            batch.inGameId = null;
            batch.developerPayload = null;
            ReturnTapEventList(batch.taps);
            ReturnSwipeEventList(batch.swipes);
            ReturnLongPressEventList(batch.longPresses);
            ReturnKeyEventList(batch.keyEvents);
            ReturnMouseButtonEventList(batch.mouseButtons);
            ReturnScrollEventList(batch.scrolls);
            batch.taps = null;
            batch.swipes = null;
            batch.longPresses = null;
            batch.keyEvents = null;
            batch.mouseButtons = null;
            batch.scrolls = null;
            ReturnEventMetadata(batch.metadata);
            batch.metadata = null;
            // Through ResetList this also returns every FrameCapture the list holds.
            ReturnScreenshotRecordList(batch.frameRecords);
            batch.frameRecords = null;
            batch.captureMode = null;
            batch.imageFormat = null;
        }

        /// <summary>
        /// Same cascade as the BatchData reset. Lists held here must therefore not also be held by
        /// another pooled object that gets returned.
        /// </summary>
        private static void Reset(JsonBuildParams args)
        {
            if (args == null) return;
            args.sessionId = null;
            args.timestamp = 0;
            args.sequenceNumber = 0;
            args.uploadCredentials = null;
            args.inGameId = null;
            args.developerPayload = null;
            ReturnTapEventList(args.taps);
            ReturnSwipeEventList(args.swipes);
            ReturnLongPressEventList(args.longPresses);
            ReturnKeyEventList(args.keyEvents);
            ReturnMouseButtonEventList(args.mouseButtons);
            ReturnScrollEventList(args.scrolls);
            args.taps = null;
            args.swipes = null;
            args.longPresses = null;
            args.keyEvents = null;
            args.mouseButtons = null;
            args.scrolls = null;
            ReturnEventMetadata(args.metadata);
            args.metadata = null;
            ReturnScreenshotRecordList(args.frameRecords);
            args.frameRecords = null;
            args.captureMode = null;
            args.imageFormat = null;
        }

        /// <summary>
        /// Returns inputEvents and media together with their lists. The metadata reference is only
        /// set to null and is not handed to EventMetadataPool here.
        /// </summary>
        private static void Reset(CaptureSessionData request)
        {
            if (request == null) return;
            request.timestamp = 0;
            request.sequenceNumber = 0;
            request.sessionId = null;
            request.inGameId = null;
            request.developerPayload = null;
            ReturnInputEvents(request.inputEvents);
            request.inputEvents = null;
            ReturnEventMedia(request.media);
            request.media = null;
            request.metadata = null;
        }

        /// <summary>
        /// Returns all six event lists and clears the fields; the InputEvents object itself is then
        /// stored by its own pool.
        /// </summary>
        private static void Reset(InputEvents inputEvents)
        {
            if (inputEvents == null) return;
            ReturnTapEventList(inputEvents.taps);
            ReturnSwipeEventList(inputEvents.swipes);
            ReturnLongPressEventList(inputEvents.longPresses);
            ReturnKeyEventList(inputEvents.keyEvents);
            ReturnMouseButtonEventList(inputEvents.mouseButtons);
            ReturnScrollEventList(inputEvents.scrolls);
            inputEvents.taps = null;
            inputEvents.swipes = null;
            inputEvents.longPresses = null;
            inputEvents.keyEvents = null;
            inputEvents.mouseButtons = null;
            inputEvents.scrolls = null;
        }

        /// <summary>
        /// Only the references are cleared; the frames list is not handed to MediaFrameListPool
        /// here.
        /// </summary>
        private static void Reset(MediaInfo media)
        {
            if (media == null) return;
            media.type = null;
            media.format = null;
            media.frames = null;
        }

        private static void Reset(PerformanceMetrics metrics)
        {
            if (metrics == null) return;
            metrics.memoryUsageMb = 0;
            metrics.cpuUsagePercent = 0;
            metrics.batteryLevel = 0;
            metrics.screenOrientation = null;
        }

        /// <summary>
        /// Clears every field to default without disposing pixels or nativePixels and without
        /// invoking releaseResources. Any release therefore has to happen before ReturnRawFrame.
        /// </summary>
        private static void Reset(RawFrame frame)
        {
            if (frame == null) return;
            frame.timestamp = 0;
            frame.captureDurationMs = 0;
            frame.mainThreadCaptureMs = 0;
            frame.width = 0;
            frame.height = 0;
            frame.pixels = null;
            frame.nativePixels = default;
            frame.pixelCount = 0;
            frame.pooledPixels = false;
            frame.ownsNativePixels = false;
            frame.requiresVerticalFlip = false;
            frame.enforceStorageLimit = false;
            frame.maxStorageDurationSecs = 0;
            frame.maxStorageSizeBytes = 0;
            frame.releaseResources = null;
        }

        /// <summary>
        /// Drops the references to jpgBytes, nativeJpgBytes and screenshotRecord. It neither
        /// disposes the native buffer nor returns the record, so the caller handles both first.
        /// </summary>
        private static void Reset(EncodedFrame frame)
        {
            if (frame == null) return;
            frame.timestamp = 0;
            frame.captureDurationMs = 0;
            frame.mainThreadCaptureMs = 0;
            frame.width = 0;
            frame.height = 0;
            frame.jpgBytes = null;
            frame.nativeJpgBytes = default;
            frame.screenshotRecord = null;
        }

        /// <summary>
        /// Clears the record, including countedInMemoryBudget and filePath. Any file at filePath is
        /// left where it is on disk.
        /// </summary>
        private static void Reset(FrameCapture record)
        {
            if (record == null) return;
            record.timestamp = 0;
            record.captureDurationMs = 0;
            record.mainThreadCaptureMs = 0;
            record.jpgBytes = null;
            record.countedInMemoryBudget = false;
            record.width = 0;
            record.height = 0;
            record.filePath = null;
            record.byteSize = 0;
        }
    }
}
