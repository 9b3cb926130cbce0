using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace ERPConnect
{
    /// <summary>
    /// Owns one block of unmanaged memory, released by Dispose or, if Dispose is never called, by
    /// the finalizer.
    /// </summary>
    internal abstract class ByteBuffer :
        IDisposable
    {
        /// <summary>
        /// Set once disposal has run, so a second Dispose or a later finalizer run never frees the
        /// block twice.
        /// </summary>
        bool disposed;

        /// <summary>
        /// Null when the buffer was allocated with size zero, and again after disposal.
        /// </summary>
        internal unsafe byte* Start { get; private set; }

        internal static unsafe ByteBuffer Allocate(ulong size)
        {
            // A backslash separator is taken to mean Windows, which gets the process-heap
            // allocator; every other platform uses libc malloc.
            var result = '\\' != Path.DirectorySeparatorChar
                ? (ByteBuffer) new ByteBufferLibc()
                : new ByteBufferWin32();
            // A zero size makes no native call and leaves Start null, so disposal later has
            // nothing to free.
            if (0 != size)
            {
                result.Start = result.AllocateNative(size);
            }
            return result;
        }

        protected abstract unsafe byte* AllocateNative(ulong size);

        protected abstract unsafe void FreeNative(void* start);

        private unsafe void DisposeUnmanaged()
        {
            if (disposed) return;
            var start = Start;
            // Only a non-null block is freed, but the disposed flag is set either way.
            if (default(UIntPtr) != (UIntPtr) start)
            {
                FreeNative(start);
                /* Catch bad pointer accesses */
                Start = null;
            }
            disposed = true;
        }

        public void Dispose()
        {
            DisposeUnmanaged();
            // After an explicit release, the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        ~ByteBuffer()
        {
            DisposeUnmanaged();
        }
    }

    internal sealed class ByteBufferLibc :
            ByteBuffer
    {
        protected override unsafe byte* AllocateNative(ulong size)
        {
            var start = (byte*) ByteBufferNativeMethods
                    .malloc(new UIntPtr(size));
            // A null pointer from malloc means the request could not be met.
            if (default(UIntPtr) == (UIntPtr) start)
            {
                throw new ERPException("malloc failed");
            }
            return start;
        }

        protected override unsafe void FreeNative(void* start)
        {
            ByteBufferNativeMethods.free(start);
        }
    }

    internal sealed class ByteBufferWin32 :
            ByteBuffer
    {
        /// <summary>
        /// Fetched once and shared by every Win32 buffer, so each block is freed on the same heap
        /// that allocated it.
        /// </summary>
        static readonly IntPtr Heap = ByteBufferNativeMethods
            .GetProcessHeap();

        protected override unsafe byte* AllocateNative(ulong size)
        {
            var start = (byte*) ByteBufferNativeMethods
                .HeapAlloc(Heap, 0, new UIntPtr(size));
            if (default(UIntPtr) == (UIntPtr) start)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            return start;
        }

        protected override unsafe void FreeNative(void* start)
        {
            if (!ByteBufferNativeMethods.HeapFree(Heap, 0, start))
            {
                throw new ERPException("HeapFree failed");
            }
        }
    }
}
