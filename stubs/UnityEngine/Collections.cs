// Stand-in for the Unity engine: Unity.Collections' NativeArray over unmanaged memory (NativeMemory), its enums,
// and NativeArrayUnsafeUtility. A struct copy shares the buffer, as in Unity; disposing a buffer twice (through two
// copies) throws ObjectDisposedException instead of freeing it twice.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Unity.Collections
{
    public enum Allocator
    {
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0
    }

    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        private void* _buffer;
        private int _length;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options)
        {
            _buffer = NativeMemory.Alloc((nuint)length * (nuint)Unsafe.SizeOf<T>());
            _length = length;
            NativeAllocations.Register(_buffer);
        }

        public bool IsCreated => _buffer != null;

        public int Length => _length;

        internal void* Buffer => _buffer;

        public static void Copy(NativeArray<T> src, T[] dst, int length)
        {
            new Span<T>(src._buffer, length).CopyTo(dst);
        }

        public void Dispose()
        {
            NativeAllocations.Free(_buffer);
            _buffer = null;
            _length = 0;
        }

        // A non-owning array over memory that belongs to something else (e.g. a texture's pixels).
        internal static NativeArray<T> View(void* pointer, int length)
        {
            return new NativeArray<T> { _buffer = pointer, _length = length };
        }
    }

    internal static unsafe class NativeAllocations
    {
        private static readonly object s_gate = new object();
        private static readonly HashSet<IntPtr> s_live = new HashSet<IntPtr>();

        public static void Register(void* buffer)
        {
            lock (s_gate)
            {
                s_live.Add((IntPtr)buffer);
            }
        }

        // Frees only a live allocation of a NativeArray: a second Dispose, or one of a view, throws.
        public static void Free(void* buffer)
        {
            lock (s_gate)
            {
                if (!s_live.Remove((IntPtr)buffer))
                {
                    throw new ObjectDisposedException("NativeArray", "The NativeArray is not created or already disposed.");
                }
            }
            NativeMemory.Free(buffer);
        }
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct
        {
            return nativeArray.Buffer;
        }
    }
}
