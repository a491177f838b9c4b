using System;
using System.Buffers;
using System.Diagnostics;
using System.Threading;
using App.Capture;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace DalneRen.SDK
{
    public sealed partial class IxdaRex : MonoBehaviour
    {
        private PeriodicCapture CreateRunner()
        {
            var runner = gameObject.AddComponent<PeriodicCapture>();
            runner.SetOwner(this);
            return runner;
        }

        internal void CaptureFrame()
        {
            if (!_isCapturing || _capturePaused || _capturePipeline == null)
            {
                return;
            }
            UpdateMetadataSnapshot();
            if (_cpuThrottleActive)
            {
                LogDiagnostic($"capture skipped by CPU throttle cpuUsagePercent={_cachedMetadataCpuUsagePercent}");
                return;
            }
            var captureStart = Stopwatch.GetTimestamp();
            var captureWidth = Screen.width;
            var captureHeight = Screen.height;
            var resolution = _latestSession?.captureConfig?.resolution;
            var hasTargetSize = resolution != null && resolution.width > 0 && resolution.height > 0;
            _capturePipeline.CaptureAndReadback(this, CurrentSessionLifecycleToken, _latestSession?.sessionId, captureStart, captureWidth, captureHeight,
                hasTargetSize ? resolution.width : captureWidth, hasTargetSize ? resolution.height : captureHeight);
        }

        // Main thread: the metrics of the next batch, and the CPU throttle against
        // captureConfig.stopCaptureCpuUsagePercent where the platform reports CPU usage.
        private void UpdateMetadataSnapshot()
        {
            var cpuUsagePercent = PlatformBridge.TryGetAppCpuUsage(out var cpuUsage) ? (int)cpuUsage : -1;
            var threshold = _latestSession?.captureConfig?.stopCaptureCpuUsagePercent ?? 0;
            _cpuThrottleActive = threshold > 0 && cpuUsagePercent >= threshold;
            lock (_metadataSnapshotLock)
            {
                _cachedMetadataMemoryUsageMb = (int)(Environment.WorkingSet / (1024L * 1024L));
                _cachedMetadataCpuUsagePercent = cpuUsagePercent;
                _cachedMetadataBatteryLevel = SystemInfo.batteryLevel < 0f ? -1 : (int)(SystemInfo.batteryLevel * 100f);
                _cachedMetadataScreenOrientation = GetOrientationName();
            }
        }

        private PerformanceMetrics BuildMetricsSnapshot()
        {
            var metrics = ObjectPools.RentEventMetadata();
            lock (_metadataSnapshotLock)
            {
                metrics.memoryUsageMb = _cachedMetadataMemoryUsageMb;
                metrics.cpuUsagePercent = _cachedMetadataCpuUsagePercent;
                metrics.batteryLevel = _cachedMetadataBatteryLevel;
                metrics.screenOrientation = _cachedMetadataScreenOrientation;
            }
            return metrics;
        }

        internal void ProcessCapturedFrame(RawFrame frame, long sessionLifecycleToken, string sessionId, int mainThreadCaptureMs)
        {
            if (!IsSessionActive(sessionLifecycleToken, sessionId))
            {
                ReleaseRawFrame(frame);
                return;
            }
            if (Interlocked.Increment(ref _pendingFrameCount) > MaxPendingFrames)
            {
                Interlocked.Decrement(ref _pendingFrameCount);
                ReleaseRawFrame(frame);
                LogDiagnostic($"frame dropped because the encoder is behind. pendingFrames={MaxPendingFrames}");
                return;
            }
            frame.timestamp = CurrentTimeMs();
            frame.mainThreadCaptureMs = mainThreadCaptureMs;
            frame.enforceStorageLimit = HasStorageLimit();
            frame.maxStorageDurationSecs = CurrentMaxStorageDurationSecs;
            frame.maxStorageSizeBytes = CurrentMaxStorageSizeBytes;
            _pendingFrames.Enqueue(frame);
            lock (_pendingFrames)
            {
                if (_encodeThread == null)
                {
                    _encodeThread = new Thread(EncodeLoop) { IsBackground = true, Name = "IxdaRex.Encode" };
                    _encodeThread.Start();
                }
            }
            _encodeSignal.Set();
        }

        // Encodes queued frames off the main thread; ends once a stop was requested and the
        // queue is empty, and the next captured frame starts it again.
        private void EncodeLoop()
        {
            while (true)
            {
                _encodeSignal.WaitOne(100);
                while (_pendingFrames.TryDequeue(out var frame))
                {
                    try
                    {
                        EncodeFrame(frame);
                    }
                    catch (Exception ex)
                    {
                        LogWarning("frame encode failed - " + ex.Message);
                    }
                    finally
                    {
                        ReleaseRawFrame(frame);
                        Interlocked.Decrement(ref _pendingFrameCount);
                    }
                }
                lock (_pendingFrames)
                {
                    if (_encodeStopRequested && _pendingFrames.IsEmpty)
                    {
                        _encodeThread = null;
                        return;
                    }
                }
            }
        }

        private void EncodeFrame(RawFrame frame)
        {
            var pixelCount = frame.width * frame.height;
            var pixels = frame.pixels;
            var rented = pixels == null;
            if (rented)
            {
                pixels = ArrayPool<Color32>.Shared.Rent(pixelCount);
                NativeArray<Color32>.Copy(frame.nativePixels, pixels, pixelCount);
            }
            byte[] jpgBytes;
            try
            {
                if (frame.requiresVerticalFlip)
                {
                    FlipRows(pixels, frame.width, frame.height);
                }
                jpgBytes = ImageConversion.EncodeArrayToJPG(pixels, GraphicsFormat.R8G8B8A8_UNorm, (uint)frame.width, (uint)frame.height, 0, _jpegQuality);
            }
            finally
            {
                if (rented)
                {
                    ArrayPool<Color32>.Shared.Return(pixels);
                }
            }
            var encoded = ObjectPools.RentEncodedFrame();
            encoded.timestamp = frame.timestamp;
            encoded.captureDurationMs = frame.captureDurationMs;
            encoded.mainThreadCaptureMs = frame.mainThreadCaptureMs;
            encoded.width = frame.width;
            encoded.height = frame.height;
            encoded.jpgBytes = jpgBytes;
            var storageLimitReached = false;
            var writeFailed = false;
            var record = _offlineStore.TryPersistScreenshot(encoded, true, true, frame.enforceStorageLimit, frame.maxStorageDurationSecs, frame.maxStorageSizeBytes,
                () => storageLimitReached = true, () => writeFailed = true, _enableDebugLogs);
            if (record == null && writeFailed && Interlocked.Read(ref _inMemoryScreenshotBytes) + jpgBytes.Length <= DefaultMaxInMemoryScreenshotBytes)
            {
                record = ObjectPools.RentScreenshotRecord();
                record.timestamp = encoded.timestamp;
                record.captureDurationMs = encoded.captureDurationMs;
                record.mainThreadCaptureMs = encoded.mainThreadCaptureMs;
                record.width = encoded.width;
                record.height = encoded.height;
                record.jpgBytes = jpgBytes;
                record.byteSize = jpgBytes.Length;
                record.countedInMemoryBudget = true;
                Interlocked.Add(ref _inMemoryScreenshotBytes, jpgBytes.Length);
            }
            ObjectPools.ReturnEncodedFrame(encoded);
            if (record != null)
            {
                _readyScreenshotRecords.Enqueue(record);
            }
            else if (storageLimitReached)
            {
                RequestStopOnStorageLimit();
            }
            else if (writeFailed)
            {
                RequestStopOnPersistentStorageFailure();
            }
        }

        private static void FlipRows(Color32[] pixels, int width, int height)
        {
            var row = ArrayPool<Color32>.Shared.Rent(width);
            for (int top = 0, bottom = height - 1; top < bottom; top++, bottom--)
            {
                Array.Copy(pixels, top * width, row, 0, width);
                Array.Copy(pixels, bottom * width, pixels, top * width, width);
                Array.Copy(row, 0, pixels, bottom * width, width);
            }
            ArrayPool<Color32>.Shared.Return(row);
        }

        private static void ReleaseRawFrame(RawFrame frame)
        {
            if (frame.pooledPixels && frame.pixels != null)
            {
                ArrayPool<Color32>.Shared.Return(frame.pixels);
            }
            else if (frame.ownsNativePixels)
            {
                if (frame.releaseResources != null)
                {
                    frame.releaseResources(frame);
                }
                else if (frame.nativePixels.IsCreated)
                {
                    frame.nativePixels.Dispose();
                }
            }
            ObjectPools.ReturnRawFrame(frame);
        }

        // Moves the encoded frames into the current batch.
        private void DrainPendingFrames()
        {
            lock (_screenshotLock)
            {
                while (_readyScreenshotRecords.TryDequeue(out var record))
                {
                    _screenshots.Add(record);
                }
            }
        }

        // Discards the frames not yet in a batch: queued raw frames and encoded ones.
        private void FlushPendingFrames()
        {
            while (_pendingFrames.TryDequeue(out var frame))
            {
                ReleaseRawFrame(frame);
                Interlocked.Decrement(ref _pendingFrameCount);
            }
            var records = ObjectPools.RentScreenshotRecordList();
            while (_readyScreenshotRecords.TryDequeue(out var record))
            {
                records.Add(record);
            }
            _offlineStore.ReleaseScreenshots(records);
            ObjectPools.ReturnScreenshotRecordList(records);
        }

        private void ResetCapturePipeline()
        {
            _capturePipeline?.Dispose();
        }

        private bool HasPendingScreenshots()
        {
            DrainPendingFrames();
            lock (_screenshotLock)
            {
                return _screenshots.Count > 0;
            }
        }

        private void RestartMemoryDiagnosticsLoop()
        {
            if (_memoryDiagnosticsRoutine != null)
            {
                StopCoroutine(_memoryDiagnosticsRoutine);
            }
            _memoryDiagnosticsRoutine = StartCoroutine(MemoryDiagnosticsLoop());
        }

        private void LogMemoryDiagnostics()
        {
            LogDiagnostic($"memory workingSetMb={Environment.WorkingSet / 1048576L} managedMb={GC.GetTotalMemory(false) / 1048576L} " +
                          $"pendingFrames={Volatile.Read(ref _pendingFrameCount)} inMemoryScreenshotBytes={Interlocked.Read(ref _inMemoryScreenshotBytes)} " +
                          $"bufferedBytes={GetBufferedBytes()} activeEventZipFiles={Volatile.Read(ref _activeEventZipFileCount)}");
        }

        private void InitializeInputTracker()
        {
            _inputTracker = new InputTracker();
        }

        private void TryRecordInput()
        {
            var tracker = _inputTracker;
            if (tracker == null)
            {
                return;
            }
            lock (_screenshotLock)
            {
                tracker.DrainInto(_taps, _swipes, _longPresses, _keyEvents, _mouseButtons, _scrolls);
            }
        }

        private void Update()
        {
            if (!_isCapturing || _capturePaused || _inputTracker == null)
            {
                return;
            }
            _inputTracker.Poll();
            TryRecordInput();
        }
    }
}
