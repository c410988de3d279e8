using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Torritix.Asimov.Interop
{
    /// <summary>
    /// Imports from kernel32.
    /// </summary>
    public static class Kernel
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
        public static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder exeName, ref int size);

        /// <summary>
        /// The error that the last import marked SetLastError saved; a direct GetLastError import
        /// could see it overwritten by the runtime in between.
        /// </summary>
        public static uint GetLastError()
        {
            return (uint) Marshal.GetLastWin32Error();
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetNamedPipeHandleStateW")]
        public static extern bool GetNamedPipeHandleState(IntPtr pipe, out uint state, out uint curInstances,
            uint[] maxCollectionCount = null, uint[] collectDataTimeout = null, StringBuilder userName = null, int maxUserNameSize = 0);
    }
}
