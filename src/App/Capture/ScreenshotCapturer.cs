/*
 * Captures the rendered screen into a render texture, blits it (flipping vertically on GPU where
 * CanUseFastVerticalFlip allows) into a readback texture at the target size, and hands the pixels
 * to the SDK as a RawFrame. When the device supports async GPU readback, the request parameters
 * are parked in the _pending fields until OnAsyncReadbackComplete consumes them, and pixels land
 * in a pooled persistent NativeArray that the frame returns through ReturnAsyncNativeBuffer.
 * Otherwise ReadPixels fills a Texture2D whose data is copied into an ArrayPool array in the same
 * call. Only one async readback may be outstanding, and Dispose stops returned native buffers from
 * being pooled.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using DalneRen.SDK;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace App.Capture
{
    /// <summary>
    /// Internal screen capture pipeline.
    /// </summary>
    /// <remarks>
    /// Native async readback buffers always come from native persistent NativeArray storage. At most one
    /// buffer is retained for reuse, so native memory does not grow without bound. Sync readback copies the
    /// texture's raw pixel data into a pooled managed array.
    /// </remarks>
    internal sealed class ScreenshotCapturer
    {
        private const int MaxRetainedAsyncNativeBuffers = 1;
        /// <summary>
        /// The _pending fields below hold exactly one request, so raising this limit would let a
        /// second request overwrite the state the first callback still needs.
        /// </summary>
        private const int MaxAsyncReadbacksInFlight = 1;
        private RenderTexture _captureRt;
        private RenderTexture _readbackRt;
        private Texture2D _readTex;
        private readonly Action<AsyncGPUReadbackRequest> _asyncReadbackCallback;
        /// <summary>
        /// Changed with Interlocked and read with Volatile: incremented when an async request is
        /// issued, decremented in the callback's finally or when issuing fails.
        /// </summary>
        private int _asyncReadbacksInFlight;
        private IxdaRex _pendingSdk;
        private string _pendingSessionId;
        private long _pendingSessionLifecycleToken;
        private long _pendingCaptureStartTimestamp;
        private int _pendingMainThreadCaptureMs;
        private int _pendingTargetWidth;
        private int _pendingTargetHeight;
        private bool _pendingNeedsFlip;
        private NativeArray<Color32> _pendingReadbackPixels;
        private int _pendingReadbackPixelCount;
        private readonly object _asyncNativeBufferLock = new object();
        private readonly Stack<NativeArray<Color32>> _asyncNativeBufferPool = new Stack<NativeArray<Color32>>();
        /// <summary>
        /// Dispose sets this false so buffers handed back later are disposed rather than kept;
        /// RentAsyncNativeBuffer sets it true again.
        /// </summary>
        private bool _acceptReturnedAsyncNativeBuffers = true;

        public ScreenshotCapturer()
        {
            // Converting the method group once means each readback request reuses the same
            // delegate instead of allocating a new one.
            _asyncReadbackCallback = OnAsyncReadbackComplete;
        }

        public int AsyncReadbacksInFlight => Volatile.Read(ref _asyncReadbacksInFlight);
        public int RetainedAsyncNativeBufferCount
        {
            get
            {
                lock (_asyncNativeBufferLock)
                    return _asyncNativeBufferPool.Count;
            }
        }

        public void CaptureAndReadback(IxdaRex sdk, long sessionLifecycleToken, string sessionId, long captureStartTimestamp, int captureWidth, int captureHeight, int targetWidth, int targetHeight)
        {
            var timingEnabled = sdk?.IsMainThreadTimingLoggingEnabled == true;
            var methodStart = timingEnabled ? Stopwatch.GetTimestamp() : 0L;
            // True only on Android under OpenGL ES; the frame's requiresVerticalFlip is then set
            // to the opposite, so later stages flip only when the blit did not.
            var needsFlip = CanUseFastVerticalFlip();
            var async = CanUseAsyncGpuReadback();
            // This plain read rejects a capture early, before any texture or GPU work; the
            // Interlocked increment further down is the check that actually reserves the slot.
            if(async && AsyncReadbacksInFlight >= MaxAsyncReadbacksInFlight)
            {
                RecordMainThreadStage(sdk, "AsyncGPUReadback.SkipInFlight", methodStart);
                return;
            }
            EnsureTextures(captureWidth, captureHeight, targetWidth, targetHeight, async);

            // When timing is off the start is 0, which RecordMainThreadStage treats as "do not
            // record".
            var stageStart = timingEnabled ? Stopwatch.GetTimestamp() : 0L;
            ScreenCapture.CaptureScreenshotIntoRenderTexture(_captureRt);
            RecordMainThreadStage(sdk, "CaptureScreenshotIntoRenderTexture", stageStart);

            // Saved before the blit and restored after it, so the caller's active render target is
            // left as it was.
            var previousRt = RenderTexture.active;

            stageStart = timingEnabled ? Stopwatch.GetTimestamp() : 0L;
            if(needsFlip)
                Graphics.Blit(_captureRt, _readbackRt, new Vector2(1f, -1f), new Vector2(0f, 1f));
            else
                Graphics.Blit(_captureRt, _readbackRt);
            RecordMainThreadStage(sdk, "Graphics.Blit", stageStart);
            RenderTexture.active = previousRt;

            if(async)
            {
                stageStart = timingEnabled ? Stopwatch.GetTimestamp() : 0L;
                // Increment first, then compare: a second caller that slips past the earlier read
                // sees 2, undoes its increment and skips this frame.
                if(Interlocked.Increment(ref _asyncReadbacksInFlight) > MaxAsyncReadbacksInFlight)
                {
                    Interlocked.Decrement(ref _asyncReadbacksInFlight);
                    RecordMainThreadStage(sdk, "AsyncGPUReadback.SkipInFlight", stageStart);
                    return;
                }
                _pendingSdk = sdk;
                _pendingSessionLifecycleToken = sessionLifecycleToken;
                _pendingSessionId = sessionId;
                _pendingCaptureStartTimestamp = captureStartTimestamp;
                // Set again after the request is issued so the time passed to ProcessCapturedFrame
                // includes the request call's own main-thread cost.
                _pendingMainThreadCaptureMs = IxdaRex.ElapsedMilliseconds(captureStartTimestamp);
                _pendingTargetWidth = targetWidth;
                _pendingTargetHeight = targetHeight;
                _pendingNeedsFlip = needsFlip;
                try
                {
                    // Must equal the readback texture's pixel count, which EnsureTextures sized to
                    // targetWidth by targetHeight; for example 540 x 960 gives 518400 Color32
                    // values.
                    var requestedPixelCount = targetWidth * targetHeight;
                    _pendingReadbackPixels = RentAsyncNativeBuffer(requestedPixelCount);
                    _pendingReadbackPixelCount = requestedPixelCount;
                    AsyncGPUReadback.RequestIntoNativeArray(
                        ref _pendingReadbackPixels,
                        _readbackRt,
                        0,
                        TextureFormat.RGBA32,
                        _asyncReadbackCallback);
                }
                catch
                {
                    // On failure the buffer goes back to the pool, the parked state is cleared and
                    // the slot released before rethrowing, so later captures are not blocked.
                    ReleasePendingNativeBuffer();
                    ClearPendingReadbackState();
                    Interlocked.Decrement(ref _asyncReadbacksInFlight);
                    throw;
                }
                _pendingMainThreadCaptureMs = IxdaRex.ElapsedMilliseconds(captureStartTimestamp);
                RecordMainThreadStage(sdk, "AsyncGPUReadback.Request", stageStart);
                RecordMainThreadStage(sdk, "Capture.TotalUntilRequest", methodStart);
                return;
            }

            stageStart = timingEnabled ? Stopwatch.GetTimestamp() : 0L;
            // ReadPixels reads from the active render target, so the readback texture is made
            // active just for this copy.
            RenderTexture.active = _readbackRt;
            _readTex.ReadPixels(new Rect(0, 0, targetWidth, targetHeight), 0, 0);
            _readTex.Apply(false, false);
            RenderTexture.active = previousRt;
            RecordMainThreadStage(sdk, "ReadPixels+Apply", stageStart);

            stageStart = timingEnabled ? Stopwatch.GetTimestamp() : 0L;

            var totalMs = IxdaRex.ElapsedMilliseconds(captureStartTimestamp);
            var pixelCount = targetWidth * targetHeight;
            var nativePixels = _readTex.GetRawTextureData<Color32>();
            // ArrayPool may return a longer array, which is why pixelCount is stored on the frame
            // and only that many pixels are copied.
            var pooled = ArrayPool<Color32>.Shared.Rent(pixelCount);
            NativeArray<Color32>.Copy(nativePixels, pooled, pixelCount);
            var frame = ObjectPools.RentRawFrame();
            frame.captureDurationMs = totalMs;
            frame.width = targetWidth;
            frame.height = targetHeight;
            frame.pixelCount = pixelCount;
            frame.pixels = pooled;
            frame.pooledPixels = true;
            frame.requiresVerticalFlip = !needsFlip;
            // With an SDK the frame and its pooled array are passed on; without one both go
            // straight back to their pools.
            if(sdk != null)
                sdk.ProcessCapturedFrame(frame, sessionLifecycleToken, sessionId, totalMs);
            else
            {
                ArrayPool<Color32>.Shared.Return(pooled, clearArray: false);
                ObjectPools.ReturnRawFrame(frame);
            }
            RecordMainThreadStage(sdk, "SyncCallback", stageStart);
            RecordMainThreadStage(sdk, "Capture.Total", methodStart);
        }

        /// <summary>
        /// Reads the parked request into locals, then either drops the result or wraps the native
        /// buffer in a RawFrame for the SDK; the finally always clears the parked state and frees
        /// the in-flight slot, even if processing throws.
        /// </summary>
        private void OnAsyncReadbackComplete(AsyncGPUReadbackRequest request)
        {
            try
            {
                var sdk = _pendingSdk;
                var sessionLifecycleToken = _pendingSessionLifecycleToken;
                var sessionId = _pendingSessionId;
                var captureStartTimestamp = _pendingCaptureStartTimestamp;
                var totalMs = _pendingMainThreadCaptureMs;
                var targetWidth = _pendingTargetWidth;
                var targetHeight = _pendingTargetHeight;
                var needsFlip = _pendingNeedsFlip;
                var nativePixels = _pendingReadbackPixels;
                var actualPixelCount = _pendingReadbackPixelCount;
                // The frame is dropped when the readback failed, there is no buffer or pixel
                // count, no SDK, or the session that requested it is no longer active; the buffer
                // then returns to the pool.
                if(request.hasError || !nativePixels.IsCreated || actualPixelCount <= 0 || sdk == null ||
                   !sdk.IsSessionActive(sessionLifecycleToken, sessionId))
                {
                    ReleasePendingNativeBuffer();
                    return;
                }

                var timingEnabled = sdk.IsMainThreadTimingLoggingEnabled;
                var callbackWorkStart = timingEnabled ? Stopwatch.GetTimestamp() : 0L;
                var framePackageStart = timingEnabled ? Stopwatch.GetTimestamp() : 0L;
                var captureDurationMs = IxdaRex.ElapsedMilliseconds(captureStartTimestamp);
                var frame = ObjectPools.RentRawFrame();
                frame.captureDurationMs = captureDurationMs;
                frame.width = targetWidth;
                frame.height = targetHeight;
                frame.pixelCount = actualPixelCount;
                frame.nativePixels = nativePixels;
                frame.ownsNativePixels = true;
                frame.requiresVerticalFlip = !needsFlip;
                // The frame now owns the buffer and returns it through this callback when
                // released, and clearing the pending fields keeps a later
                // ReleasePendingNativeBuffer from returning it a second time.
                frame.releaseResources = ReturnAsyncNativeBuffer;
                _pendingReadbackPixels = default;
                _pendingReadbackPixelCount = 0;
                sdk.ProcessCapturedFrame(frame, sessionLifecycleToken, sessionId, totalMs);
                RecordMainThreadStage(sdk, "AsyncGPUReadback.OnFrameReady", framePackageStart);
                RecordMainThreadStage(sdk, "AsyncGPUReadback.CallbackWork", callbackWorkStart);
            }
            finally
            {
                ClearPendingReadbackState();
                Interlocked.Decrement(ref _asyncReadbacksInFlight);
            }
        }

        /// <summary>
        /// Does not touch _pendingReadbackPixels, so the buffer must already be released or handed
        /// to a frame before this runs.
        /// </summary>
        private void ClearPendingReadbackState()
        {
            _pendingSdk = null;
            _pendingSessionLifecycleToken = 0L;
            _pendingSessionId = null;
            _pendingCaptureStartTimestamp = 0L;
            _pendingMainThreadCaptureMs = 0;
            _pendingTargetWidth = 0;
            _pendingTargetHeight = 0;
            _pendingNeedsFlip = false;
            _pendingReadbackPixelCount = 0;
        }

        public void Dispose()
        {
            if(_captureRt != null)
            {
                _captureRt.Release();
                UnityEngine.Object.Destroy(_captureRt);
                _captureRt = null;
            }
            if(_readTex != null)
            {
                UnityEngine.Object.Destroy(_readTex);
                _readTex = null;
            }
            if(_readbackRt != null)
            {
                _readbackRt.Release();
                UnityEngine.Object.Destroy(_readbackRt);
                _readbackRt = null;
            }

            // Buffers still held by frames or a pending readback are disposed when they come back,
            // since accepting is off.
            lock(_asyncNativeBufferLock)
            {
                _acceptReturnedAsyncNativeBuffers = false;
                DisposeRetainedAsyncNativeBuffers();
            }
        }

        /// <summary>
        /// Each texture is recreated only when its size no longer matches. The capture target uses
        /// the capture size; the readback target and Texture2D use the read size, and the blit
        /// scales between them. In async mode the Texture2D is destroyed because only the readback
        /// render texture is read.
        /// </summary>
        private void EnsureTextures(int captureWidth, int captureHeight, int readWidth, int readHeight, bool async)
        {
            if(_captureRt != null && (_captureRt.width != captureWidth || _captureRt.height != captureHeight))
            {
                _captureRt.Release();
                UnityEngine.Object.Destroy(_captureRt);
                _captureRt = null;
            }
            if(async)
            {
                if(_readTex != null)
                {
                    UnityEngine.Object.Destroy(_readTex);
                    _readTex = null;
                }
            }
            else if(_readTex != null && (_readTex.width != readWidth || _readTex.height != readHeight))
            {
                UnityEngine.Object.Destroy(_readTex);
                _readTex = null;
            }
            if(_readbackRt != null && (_readbackRt.width != readWidth || _readbackRt.height != readHeight))
            {
                _readbackRt.Release();
                UnityEngine.Object.Destroy(_readbackRt);
                _readbackRt = null;
            }

            if(_captureRt == null)
            {
                _captureRt = new RenderTexture(BuildCaptureRenderTextureDescriptor(captureWidth, captureHeight));
                _captureRt.Create();
            }

            if(!async && _readTex == null)
                _readTex = new Texture2D(readWidth, readHeight, TextureFormat.RGBA32, mipChain: false);

            if(_readbackRt == null)
            {
                _readbackRt = new RenderTexture(BuildCaptureRenderTextureDescriptor(readWidth, readHeight));
                _readbackRt.Create();
            }
        }

        /// <summary>
        /// Every platform checked here returns false except Android running OpenGL ES 2 or 3; on
        /// false the blit does not flip, and the frame is marked for a later vertical flip instead.
        /// </summary>
        private static bool CanUseFastVerticalFlip()
        {
            if(Application.platform == RuntimePlatform.IPhonePlayer)
                return false;
            if(Application.platform == RuntimePlatform.OSXPlayer)
                return false;
            if(Application.platform == RuntimePlatform.WindowsPlayer)
                return false;
            if(Application.platform == RuntimePlatform.Android)
            {
                var graphicsDeviceType = SystemInfo.graphicsDeviceType;
                return graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLES2 ||
                       graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.OpenGLES3;
            }
            return false;
        }

        private static bool CanUseAsyncGpuReadback()
        {
            return SystemInfo.supportsAsyncGPUReadback;
        }

        /// <summary>
        /// Uses the project's active color space for both the source capture target and async
        /// readback target. Linear projects use an sRGB-tagged R8G8B8A8 attachment; gamma projects use
        /// R8G8B8A8_UNORM.
        /// </summary>
        private static RenderTextureDescriptor BuildCaptureRenderTextureDescriptor(int width, int height)
        {
            var useLinearProject = QualitySettings.activeColorSpace == ColorSpace.Linear;
            var format = useLinearProject
                ? UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_SRGB
                : UnityEngine.Experimental.Rendering.GraphicsFormat.R8G8B8A8_UNorm;

            // No depth buffer, a single MSAA sample and one mip level make each target a plain
            // colour surface that the blit writes and readback reads.
            return new RenderTextureDescriptor(width, height)
            {
                depthBufferBits     = 0,
                graphicsFormat      = format,
                msaaSamples         = 1,
                mipCount            = 1,
                sRGB                = useLinearProject,
                useMipMap           = false,
                autoGenerateMips    = false
            };
        }

        /// <summary>
        /// Reuses a retained buffer only if its length matches exactly and disposes any that do
        /// not; e.g. a retained 518400-pixel buffer serves 540 x 960, but after a switch to 720 x
        /// 1280 it is disposed and a 921600-pixel one allocated. Uninitialized memory is fine
        /// because the readback overwrites every pixel.
        /// </summary>
        private NativeArray<Color32> RentAsyncNativeBuffer(int pixelCount)
        {
            lock(_asyncNativeBufferLock)
            {
                _acceptReturnedAsyncNativeBuffers = true;
                while(_asyncNativeBufferPool.Count > 0)
                {
                    var retained = _asyncNativeBufferPool.Pop();
                    if(!retained.IsCreated)
                        continue;
                    if(retained.Length == pixelCount)
                        return retained;
                    retained.Dispose();
                }
            }

            return new NativeArray<Color32>(pixelCount, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
        }

        private void ReleasePendingNativeBuffer()
        {
            if(!_pendingReadbackPixels.IsCreated)
            {
                _pendingReadbackPixelCount = 0;
                return;
            }

            // ReturnAsyncNativeBuffer takes a RawFrame, so a pooled frame carries the buffer
            // briefly and is cleared before it goes back to the pool, leaving no stale buffer
            // reference in it.
            var frame = ObjectPools.RentRawFrame();
            frame.nativePixels = _pendingReadbackPixels;
            frame.ownsNativePixels = true;
            ReturnAsyncNativeBuffer(frame);
            frame.nativePixels = default;
            frame.ownsNativePixels = false;
            ObjectPools.ReturnRawFrame(frame);
            _pendingReadbackPixels = default;
            _pendingReadbackPixelCount = 0;
        }

        /// <summary>
        /// Keeps at most MaxRetainedAsyncNativeBuffers buffers and disposes the rest, or disposes
        /// every buffer once Dispose has run; shares the pool lock with RentAsyncNativeBuffer and
        /// Dispose.
        /// </summary>
        private void ReturnAsyncNativeBuffer(RawFrame frame)
        {
            if(frame == null || !frame.nativePixels.IsCreated)
                return;

            lock(_asyncNativeBufferLock)
            {
                if(!_acceptReturnedAsyncNativeBuffers || _asyncNativeBufferPool.Count >= MaxRetainedAsyncNativeBuffers)
                    frame.nativePixels.Dispose();
                else
                    _asyncNativeBufferPool.Push(frame.nativePixels);
            }
        }

        /// <summary>
        /// Called only from Dispose, which already holds _asyncNativeBufferLock.
        /// </summary>
        private void DisposeRetainedAsyncNativeBuffers()
        {
            while(_asyncNativeBufferPool.Count > 0)
            {
                var buffer = _asyncNativeBufferPool.Pop();
                if(buffer.IsCreated)
                    buffer.Dispose();
            }
        }

        private static void RecordMainThreadStage(IxdaRex sdk, string stageName, long stageStart)
        {
            // Nothing is recorded without an SDK, with timing disabled, or for a zero start
            // timestamp, which is what callers pass when timing is off.
            if(sdk == null || !sdk.IsMainThreadTimingLoggingEnabled || stageStart <= 0L)
                return;

            sdk.RecordMainThreadCaptureStage(stageName, IxdaRex.ElapsedMilliseconds(stageStart));
        }
    }
}
