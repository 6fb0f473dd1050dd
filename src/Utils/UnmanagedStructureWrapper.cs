using System;
using System.Runtime.InteropServices;

namespace Mimerex.Service.Utils
{
    /// <summary>
    /// Owns one unmanaged memory block sized for T, hands out its address for native code to fill,
    /// and reads it back as a managed T.
    /// </summary>
    class UnmanagedStructureWrapper<T> : IDisposable
    {
        private readonly IntPtr Pointer;
        protected bool isDisposed = false;

        public UnmanagedStructureWrapper()
        {
            // The block is not zeroed, so its contents are undefined until something writes into
            // it.
            Pointer = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(T)));
        }

        public T GetValueFromMemory()
        {
            CheckDisposed();
            // Copies the block's current bytes into a new T, so call it after the native write.
            return (T)Marshal.PtrToStructure(Pointer, typeof(T));
        }

        public IntPtr GetPointer()
        {
            CheckDisposed();
            return Pointer;
        }

        protected void CheckDisposed()
        {
            if (isDisposed) throw new ObjectDisposedException("UnmanagedStructureWrapper");
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag ensures the block is freed only once, whether Dispose or the finalizer runs
            // first.
            if (!isDisposed)
            {
                Marshal.FreeHGlobal(Pointer);
                isDisposed = true;
            }
        }

        ~UnmanagedStructureWrapper()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
