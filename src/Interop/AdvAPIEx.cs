using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Torritix.Asimov.Interop
{
    /// <summary>
    /// Helpers over imports from advapi32.
    /// </summary>
    public static class AdvAPIEx
    {
        private const uint TOKEN_DUPLICATE = 0x0002;
        private const uint TOKEN_QUERY = 0x0008;

        /// <summary>
        /// The process's primary token, opened for query and duplicate; the caller closes it.
        /// </summary>
        public static IntPtr GetProcessPrimaryToken(IntPtr process)
        {
            if (!OpenProcessToken(process, TOKEN_QUERY | TOKEN_DUPLICATE, out IntPtr token))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return token;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr processHandle, uint desiredAccess, out IntPtr tokenHandle);
    }
}
