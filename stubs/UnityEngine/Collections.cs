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
        Invalid = 0,
        None = 1,
        Temp = 2,
        TempJob = 3,
        Persistent = 4
    }

    public enum NativeArrayOptions
    {
        UninitializedMemory = 0,
        ClearMemory = 1
    }

    public unsafe struct NativeArray<T> : IDisposable where T : struct
    {
        private void* _buffer;
        private int _length;
        private Allocator _allocator;

        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            this = Allocate(length, allocator, options);
        }

        public NativeArray(T[] array, Allocator allocator)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            this = Allocate(array.Length, allocator, NativeArrayOptions.UninitializedMemory);
            array.AsSpan().CopyTo(AsSpan());
        }

        public bool IsCreated => _buffer != null;

        public int Length => _length;

        public T this[int index]
        {
            get
            {
                CheckIndex(index);
                return Unsafe.Read<T>(Unsafe.Add<T>(_buffer, index));
            }
            set
            {
                CheckIndex(index);
                Unsafe.Write(Unsafe.Add<T>(_buffer, index), value);
            }
        }

        internal void* Buffer => _buffer;

        // Copies Length elements into the start of array (as Unity players do; the array may be longer).
        public void CopyTo(T[] array)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            if (array.Length < _length)
            {
                throw new ArgumentException("The destination array is shorter than the NativeArray.", nameof(array));
            }
            AsSpan().CopyTo(array);
        }

        // Copies all of array into the start of this NativeArray (the array may be shorter).
        public void CopyFrom(T[] array)
        {
            if (array == null)
            {
                throw new ArgumentNullException(nameof(array));
            }
            if (array.Length > _length)
            {
                throw new ArgumentException("The source array is longer than the NativeArray.", nameof(array));
            }
            array.AsSpan().CopyTo(AsSpan());
        }

        public T[] ToArray()
        {
            return AsSpan().ToArray();
        }

        public void Dispose()
        {
            if (_buffer == null)
            {
                throw new ObjectDisposedException("NativeArray", "The NativeArray is not created or already disposed.");
            }
            if (_allocator == Allocator.None)
            {
                throw new InvalidOperationException(
                    "The NativeArray can not be Disposed because it was not allocated with a valid allocator.");
            }
            NativeAllocations.Free(_buffer);
            _buffer = null;
            _length = 0;
        }

        // A non-owning array over memory that belongs to something else (e.g. a texture's pixels).
        internal static NativeArray<T> View(void* pointer, int length)
        {
            return new NativeArray<T> { _buffer = pointer, _length = length, _allocator = Allocator.None };
        }

        private Span<T> AsSpan()
        {
            if (_buffer == null)
            {
                throw new ObjectDisposedException("NativeArray", "The NativeArray is not created or already disposed.");
            }
            return new Span<T>(_buffer, _length);
        }

        private void CheckIndex(int index)
        {
            if (_buffer == null)
            {
                throw new ObjectDisposedException("NativeArray", "The NativeArray is not created or already disposed.");
            }
            if ((uint)index >= (uint)_length)
            {
                throw new IndexOutOfRangeException("Index " + index + " is out of range of '" + _length + "' Length.");
            }
        }

        private static NativeArray<T> Allocate(int length, Allocator allocator, NativeArrayOptions options)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0.");
            }
            if (allocator <= Allocator.None)
            {
                throw new ArgumentException("Allocator must be Temp, TempJob or Persistent.", nameof(allocator));
            }
            if (RuntimeHelpers.IsReferenceOrContainsReferences<T>())
            {
                throw new InvalidOperationException(typeof(T) + " used in NativeArray must be unmanaged.");
            }
            var bytes = (nuint)length * (nuint)Unsafe.SizeOf<T>();
            var buffer = options == NativeArrayOptions.ClearMemory ? NativeMemory.AllocZeroed(bytes) : NativeMemory.Alloc(bytes);
            NativeAllocations.Register(buffer);
            return new NativeArray<T> { _buffer = buffer, _length = length, _allocator = allocator };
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

        public static void Free(void* buffer)
        {
            lock (s_gate)
            {
                if (!s_live.Remove((IntPtr)buffer))
                {
                    throw new ObjectDisposedException("NativeArray", "The NativeArray has already been disposed.");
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
        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct
        {
            return nativeArray.Buffer;
        }

        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct
        {
            return nativeArray.Buffer;
        }
    }
}
