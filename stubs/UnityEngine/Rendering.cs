// Stand-in for the Unity engine: rendering. The screen is a Color32 buffer the host paints; textures and render
// textures keep Color32 pixels in Unity's texture convention (array row 0 = bottom row). Screen capture, Blit,
// ReadPixels, raw texture data, async GPU readback and JPEG encoding (SkiaSharp) work on those buffers.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SkiaSharp;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.StandIn;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public class Texture : Object
    {
        private int _width;
        private int _height;
        private Color32[] _pixels;

        public virtual int width
        {
            get => _width;
            set
            {
                _width = value;
                _pixels = null;
            }
        }

        public virtual int height
        {
            get => _height;
            set
            {
                _height = value;
                _pixels = null;
            }
        }

        // width * height pixels, row 0 = bottom; allocated pinned so raw-data views keep a fixed address.
        internal Color32[] Pixels
        {
            get
            {
                if (_destroyed)
                {
                    throw new InvalidOperationException("The texture '" + name + "' has been destroyed.");
                }
                var count = Math.Max(0, _width) * Math.Max(0, _height);
                if (_pixels == null || _pixels.Length != count)
                {
                    _pixels = GC.AllocateArray<Color32>(count, pinned: true);
                }
                return _pixels;
            }
        }

        internal void FreePixels()
        {
            _pixels = null;
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height)
        {
            this.width = width;
            this.height = height;
            depthBufferBits = 0;
            graphicsFormat = GraphicsFormat.R8G8B8A8_UNorm;
            msaaSamples = 1;
            mipCount = -1;
            sRGB = false;
            useMipMap = false;
            autoGenerateMips = true;
        }

        public int width { get; set; }

        public int height { get; set; }

        public int depthBufferBits { get; set; }

        public GraphicsFormat graphicsFormat { get; set; }

        public int msaaSamples { get; set; }

        public int mipCount { get; set; }

        public bool sRGB { get; set; }

        public bool useMipMap { get; set; }

        public bool autoGenerateMips { get; set; }
    }

    public class RenderTexture : Texture
    {
        private readonly RenderTextureDescriptor _descriptor;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            if (desc.width <= 0 || desc.height <= 0)
            {
                throw new ArgumentException("RenderTexture width and height must be larger than 0.", nameof(desc));
            }
            _descriptor = desc;
            width = desc.width;
            height = desc.height;
        }

        public static RenderTexture active { get; set; }

        // Allocates the pixels now; a released texture allocates them again (cleared) when next used.
        public bool Create()
        {
            _ = Pixels;
            return true;
        }

        public void Release()
        {
            FreePixels();
        }
    }

    public class Texture2D : Texture
    {
        private bool _readable = true;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            if (textureFormat != TextureFormat.RGBA32)
            {
                throw new NotSupportedException("The stand-in supports only TextureFormat.RGBA32.");
            }
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("Texture2D width and height must be larger than 0.");
            }
            this.width = width;
            this.height = height;
        }

        // Copies a rectangle of RenderTexture.active (or of the screen when none is active) into this texture;
        // rect y and destY count rows from the bottom. Pixels outside either side are skipped.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            CheckReadable();
            var target = Pixels;
            var active = RenderTexture.active;
            var sourceWidth = active != null ? active.width : Screen.width;
            var sourceHeight = active != null ? active.height : Screen.height;
            var sourcePixels = active != null ? active.Pixels : Screen.Pixels;
            var x0 = (int)source.x;
            var y0 = (int)source.y;
            var w = (int)source.width;
            var h = (int)source.height;
            for (var row = 0; row < h; row++)
            {
                var sy = y0 + row;
                var dy = destY + row;
                if (sy < 0 || sy >= sourceHeight || dy < 0 || dy >= height)
                {
                    continue;
                }
                // The screen buffer keeps its top row first.
                var sourceRow = active != null ? sy : sourceHeight - 1 - sy;
                for (var column = 0; column < w; column++)
                {
                    var sx = x0 + column;
                    var dx = destX + column;
                    if (sx < 0 || sx >= sourceWidth || dx < 0 || dx >= width)
                    {
                        continue;
                    }
                    target[dy * width + dx] = sourcePixels[sourceRow * sourceWidth + sx];
                }
            }
        }

        // No GPU copy to upload; makeNoLongerReadable takes the CPU copy away as in Unity.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            CheckReadable();
            if (makeNoLongerReadable)
            {
                _readable = false;
            }
        }

        // A view of the texture's own pixel memory (RGBA32, row 0 = bottom), valid while the texture lives; it is
        // not to be disposed.
        public unsafe NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            CheckReadable();
            var pixels = Pixels;
            var byteCount = pixels.Length * 4;
            var elementSize = Unsafe.SizeOf<T>();
            if (byteCount % elementSize != 0)
            {
                throw new ArgumentException("The texture data size is not a multiple of the element size.");
            }
            var pointer = Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(pixels));
            return NativeArray<T>.View(pointer, byteCount / elementSize);
        }

        private void CheckReadable()
        {
            if (!_readable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            }
        }
    }

    public static class Graphics
    {
        // Nearest-neighbour copy resized to dest; dest becomes RenderTexture.active, as in Unity.
        public static void Blit(Texture source, RenderTexture dest)
        {
            Blit(source, dest, new Vector2(1f, 1f), new Vector2(0f, 0f));
        }

        // Samples source at uv = uvDest * scale + offset (scale (1,-1) with offset (0,1) flips vertically).
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            if (source == null)
            {
                throw new ArgumentNullException(nameof(source));
            }
            if (dest == null)
            {
                throw new ArgumentNullException(nameof(dest), "The stand-in cannot blit to the screen.");
            }
            Sample(source.Pixels, source.width, source.height, dest.Pixels, dest.width, dest.height, scale, offset);
            RenderTexture.active = dest;
        }

        internal static void Sample(Color32[] source, int sourceWidth, int sourceHeight, Color32[] dest, int destWidth,
            int destHeight, Vector2 scale, Vector2 offset)
        {
            if (sourceWidth <= 0 || sourceHeight <= 0)
            {
                return;
            }
            for (var row = 0; row < destHeight; row++)
            {
                var v = (row + 0.5) / destHeight * scale.y + offset.y;
                var sy = Math.Clamp((int)Math.Floor(v * sourceHeight), 0, sourceHeight - 1);
                for (var column = 0; column < destWidth; column++)
                {
                    var u = (column + 0.5) / destWidth * scale.x + offset.x;
                    var sx = Math.Clamp((int)Math.Floor(u * sourceWidth), 0, sourceWidth - 1);
                    dest[row * destWidth + column] = source[sy * sourceWidth + sx];
                }
            }
        }
    }

    public static class ScreenCapture
    {
        // Copies the screen, scaled to the texture's size, in the order Unity gives where UV starts at the top:
        // array row 0 = top screen row (vertically flipped relative to the texture convention).
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture)
        {
            if (renderTexture == null)
            {
                throw new ArgumentNullException(nameof(renderTexture));
            }
            Graphics.Sample(Screen.Pixels, Screen.width, Screen.height, renderTexture.Pixels, renderTexture.width,
                renderTexture.height, new Vector2(1f, 1f), new Vector2(0f, 0f));
        }
    }

    // JPEG encoding through SkiaSharp; thread-safe. Input rows follow the texture convention (row 0 = bottom), so
    // the JPEG's top row is the input's last row. Alpha is ignored.
    public static class ImageConversion
    {
        public static unsafe byte[] EncodeArrayToJPG(Array array, GraphicsFormat format, uint width, uint height,
            uint rowBytes = 0, int quality = 75)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            var elementType = array.GetType().GetElementType();
            if (array.Rank != 1 || elementType == null || !elementType.IsValueType)
            {
                throw new ArgumentException("The array must be a one-dimensional array of plain values.", nameof(array));
            }
            var byteLength = (long)array.Length * Marshal.SizeOf(elementType);
            // Pinning fails (ArgumentException) for elements that hold references.
            var handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                return Encode((byte*)handle.AddrOfPinnedObject(), byteLength, format, width, height, rowBytes, quality);
            }
            finally
            {
                handle.Free();
            }
        }

        // The result is allocated Persistent; the caller disposes it.
        public static unsafe NativeArray<byte> EncodeNativeArrayToJPG<T>(NativeArray<T> input, GraphicsFormat format,
            uint width, uint height, uint rowBytes = 0, int quality = 75) where T : struct
        {
            if (!input.IsCreated)
            {
                throw new ArgumentException("The input NativeArray is not created.", nameof(input));
            }
            var byteLength = (long)input.Length * Unsafe.SizeOf<T>();
            var jpeg = Encode((byte*)input.Buffer, byteLength, format, width, height, rowBytes, quality);
            return new NativeArray<byte>(jpeg, Allocator.Persistent);
        }

        private static unsafe byte[] Encode(byte* pixels, long byteLength, GraphicsFormat format, uint width,
            uint height, uint rowBytes, int quality)
        {
            if (format != GraphicsFormat.R8G8B8A8_SRGB && format != GraphicsFormat.R8G8B8A8_UNorm)
            {
                throw new NotSupportedException("The stand-in encodes only R8G8B8A8 formats, not " + format + ".");
            }
            if (width == 0 || height == 0 || width > int.MaxValue / 4 || height > int.MaxValue)
            {
                throw new ArgumentException("The image size is invalid.");
            }
            var packedRow = (long)width * 4;
            var stride = rowBytes == 0 ? packedRow : rowBytes;
            if (stride < packedRow)
            {
                throw new ArgumentException("rowBytes is smaller than one row of pixels.", nameof(rowBytes));
            }
            if (stride * (height - 1) + packedRow > byteLength)
            {
                throw new ArgumentException("The input holds fewer pixels than width x height.");
            }
            var info = new SKImageInfo((int)width, (int)height, SKColorType.Rgba8888, SKAlphaType.Opaque);
            using (var bitmap = new SKBitmap(info))
            {
                var target = (byte*)bitmap.GetPixels();
                var targetStride = bitmap.RowBytes;
                for (long y = 0; y < height; y++)
                {
                    var sourceRow = pixels + (height - 1 - y) * stride;
                    Buffer.MemoryCopy(sourceRow, target + y * targetStride, targetStride, packedRow);
                }
                var options = new SKJpegEncoderOptions(Math.Clamp(quality, 1, 100), SKJpegEncoderDownsample.Downsample420,
                    SKJpegEncoderAlphaOption.Ignore);
                using (var pixmap = bitmap.PeekPixels())
                using (var data = pixmap?.Encode(options))
                {
                    if (data == null)
                    {
                        throw new InvalidOperationException("JPEG encoding failed.");
                    }
                    return data.ToArray();
                }
            }
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        R8G8B8A8_SRGB = 4,
        R8G8B8A8_UNorm = 8
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        OpenGLES2 = 8,
        OpenGLES3 = 11,
        Metal = 16,
        Vulkan = 21
    }

    public struct AsyncGPUReadbackRequest
    {
        private readonly ReadbackState _state;

        internal AsyncGPUReadbackRequest(ReadbackState state)
        {
            _state = state;
        }

        public bool hasError => _state == null || _state.HasError;

        public bool done => _state != null && _state.Done;

        public int width => _state?.Width ?? 0;

        public int height => _state?.Height ?? 0;

        internal sealed class ReadbackState
        {
            public bool HasError;
            public bool Done;
            public int Width;
            public int Height;
            public int ReadyFrame;
            public Action<AsyncGPUReadbackRequest> Callback;
        }
    }

    public static class AsyncGPUReadback
    {
        private static readonly List<AsyncGPUReadbackRequest.ReadbackState> s_pending =
            new List<AsyncGPUReadbackRequest.ReadbackState>();

        // Copies src's pixels (RGBA32, as stored) into output now; the request completes and the callback runs on a
        // later frame. An output too small for the pixels gives a request with hasError.
        public static unsafe AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref NativeArray<T> output, Texture src,
            int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) where T : struct
        {
            if (src == null)
            {
                throw new ArgumentNullException(nameof(src));
            }
            var state = new AsyncGPUReadbackRequest.ReadbackState
            {
                Width = src.width,
                Height = src.height,
                ReadyFrame = Engine.NextFrameIndex,
                Callback = callback
            };
            var pixels = src.Pixels;
            var byteCount = (long)pixels.Length * 4;
            var outputBytes = output.IsCreated ? (long)output.Length * Unsafe.SizeOf<T>() : 0L;
            if (mipIndex != 0 || dstFormat != TextureFormat.RGBA32 || !output.IsCreated || outputBytes < byteCount)
            {
                state.HasError = true;
            }
            else
            {
                fixed (Color32* source = pixels)
                {
                    Buffer.MemoryCopy(source, output.Buffer, outputBytes, byteCount);
                }
            }
            s_pending.Add(state);
            return new AsyncGPUReadbackRequest(state);
        }

        internal static void CompletePending()
        {
            if (s_pending.Count == 0)
            {
                return;
            }
            var ready = s_pending.FindAll(s => s.ReadyFrame <= Engine.FrameCount);
            s_pending.RemoveAll(s => s.ReadyFrame <= Engine.FrameCount);
            foreach (var state in ready)
            {
                state.Done = true;
                try
                {
                    state.Callback?.Invoke(new AsyncGPUReadbackRequest(state));
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        internal static void ResetPending()
        {
            s_pending.Clear();
        }
    }
}
