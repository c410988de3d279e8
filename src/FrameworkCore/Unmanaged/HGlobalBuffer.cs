/*
 * Wraps one block of unmanaged memory for its owner's lifetime.
 */
using System;
using System.Runtime.InteropServices;

namespace Torritix.Asimov.FrameworkCore.Unmanaged
{
    /// <summary>
    /// Unmanaged memory from Marshal.AllocHGlobal, freed on Dispose.
    /// </summary>
    public sealed class HGlobalBuffer : IDisposable
    {
        private IntPtr _Pointer;

        public HGlobalBuffer(int size)
        {
            _Pointer = Marshal.AllocHGlobal(size);
        }

        public void Dispose()
        {
            IntPtr pointer = _Pointer;
            // The field is cleared before the free, so a second Dispose frees nothing.
            _Pointer = IntPtr.Zero;
            if (pointer != IntPtr.Zero)
                Marshal.FreeHGlobal(pointer);
        }

        public static implicit operator IntPtr(HGlobalBuffer buffer)
        {
            // After Dispose this yields IntPtr.Zero.
            return buffer._Pointer;
        }
    }
}
