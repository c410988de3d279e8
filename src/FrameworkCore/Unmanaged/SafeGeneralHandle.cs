/*
 * Owns one Win32 handle and closes it when the safe handle is released.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Torritix.Asimov.FrameworkCore.Unmanaged
{
    /// <summary>
    /// A Win32 handle that is closed with CloseHandle.
    /// </summary>
    public sealed class SafeGeneralHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Owning the handle makes the runtime call ReleaseHandle; the base class treats 0 and -1
        /// as invalid and skips release for them.
        /// </summary>
        public SafeGeneralHandle(IntPtr handle) : base(true)
        {
            SetHandle(handle);
        }

        protected override bool ReleaseHandle()
        {
            return CloseHandle(handle);
        }

        /// <summary>
        /// SetLastError keeps the close error readable through Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
