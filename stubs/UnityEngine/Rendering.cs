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
        private Color32[] _pixels;

        internal Texture(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }

        public int height { get; }

        // width * height pixels, row 0 = bottom; allocated (cleared) when first used after creation or a release,
        // pinned so raw-data views keep a fixed address.
        internal Color32[] Pixels => _pixels ??= GC.AllocateArray<Color32>(width * height, pinned: true);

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
        }

        public int width { get; }

        public int height { get; }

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
        public RenderTexture(RenderTextureDescriptor desc)
            : base(desc.width, desc.height)
        {
        }

        public static RenderTexture active { get; set; }

        // The pixels are allocated when first used.
        public bool Create()
        {
            return true;
        }

        public void Release()
        {
            FreePixels();
        }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
            : base(width, height)
        {
        }

        // Copies a rectangle of RenderTexture.active into this texture; rect y and destY count rows from the bottom.
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var target = Pixels;
            var active = RenderTexture.active;
            var sourcePixels = active.Pixels;
            for (var row = 0; row < (int)source.height; row++)
            {
                for (var column = 0; column < (int)source.width; column++)
                {
                    target[(destY + row) * width + destX + column] =
                        sourcePixels[((int)source.y + row) * active.width + (int)source.x + column];
                }
            }
        }

        // No GPU copy to upload.
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
        }

        // A view of the texture's own pixel memory (RGBA32, row 0 = bottom), valid while the texture lives; it is
        // not to be disposed.
        public unsafe NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            var pixels = Pixels;
            var pointer = Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(pixels));
            return NativeArray<T>.View(pointer, pixels.Length * 4 / Unsafe.SizeOf<T>());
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
            Sample(source.Pixels, source.width, source.height, dest.Pixels, dest.width, dest.height, scale, offset);
            RenderTexture.active = dest;
        }

        internal static void Sample(Color32[] source, int sourceWidth, int sourceHeight, Color32[] dest, int destWidth,
            int destHeight, Vector2 scale, Vector2 offset)
        {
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
            Graphics.Sample(Screen.Pixels, Screen.width, Screen.height, renderTexture.Pixels, renderTexture.width,
                renderTexture.height, new Vector2(1f, 1f), new Vector2(0f, 0f));
        }
    }

    // JPEG encoding through SkiaSharp; thread-safe. Input rows follow the texture convention (row 0 = bottom), so
    // the JPEG's top row is the input's last row. Alpha is ignored; rows are packed (rowBytes is not read).
    public static class ImageConversion
    {
        public static unsafe byte[] EncodeArrayToJPG(Array array, GraphicsFormat format, uint width, uint height,
            uint rowBytes, int quality)
        {
            var packedRow = (long)width * 4;
            // The pixels are read through a raw pointer: never past the end of the array.
            if (packedRow * height > (long)array.Length * Marshal.SizeOf(array.GetType().GetElementType()))
            {
                throw new ArgumentException("The input holds fewer pixels than width x height.");
            }
            var handle = GCHandle.Alloc(array, GCHandleType.Pinned);
            try
            {
                var pixels = (byte*)handle.AddrOfPinnedObject();
                var info = new SKImageInfo((int)width, (int)height, SKColorType.Rgba8888, SKAlphaType.Opaque);
                using (var bitmap = new SKBitmap(info))
                {
                    var target = (byte*)bitmap.GetPixels();
                    var targetStride = bitmap.RowBytes;
                    for (long y = 0; y < height; y++)
                    {
                        var sourceRow = pixels + (height - 1 - y) * packedRow;
                        Buffer.MemoryCopy(sourceRow, target + y * targetStride, targetStride, packedRow);
                    }
                    var options = new SKJpegEncoderOptions(Math.Clamp(quality, 1, 100), SKJpegEncoderDownsample.Downsample420,
                        SKJpegEncoderAlphaOption.Ignore);
                    using (var pixmap = bitmap.PeekPixels())
                    using (var data = pixmap.Encode(options))
                    {
                        return data.ToArray();
                    }
                }
            }
            finally
            {
                handle.Free();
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
        OpenGLES2 = 8,
        OpenGLES3 = 11,
        Vulkan = 21
    }

    // The stand-in's readback copies at the request and cannot fail.
    public struct AsyncGPUReadbackRequest
    {
        public bool hasError => false;
    }

    public static class AsyncGPUReadback
    {
        private static readonly List<(int ReadyFrame, Action<AsyncGPUReadbackRequest> Callback)> s_pending =
            new List<(int, Action<AsyncGPUReadbackRequest>)>();

        // Copies src's pixels (RGBA32, as stored) into output now (it must hold them all); the request completes and
        // the callback runs on a later frame.
        public static unsafe AsyncGPUReadbackRequest RequestIntoNativeArray<T>(ref NativeArray<T> output, Texture src,
            int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) where T : struct
        {
            var pixels = src.Pixels;
            fixed (Color32* source = pixels)
            {
                Buffer.MemoryCopy(source, output.Buffer, (long)output.Length * Unsafe.SizeOf<T>(), (long)pixels.Length * 4);
            }
            s_pending.Add((Engine.NextFrameIndex, callback));
            return new AsyncGPUReadbackRequest();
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
                try
                {
                    state.Callback(new AsyncGPUReadbackRequest());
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
