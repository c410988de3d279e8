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

        [DllImport("kernel32.dll")]
        public static extern uint GetLastError();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "GetNamedPipeHandleStateW")]
        public static extern bool GetNamedPipeHandleState(IntPtr pipe, out uint state, out uint curInstances,
            uint[] maxCollectionCount = null, uint[] collectDataTimeout = null, StringBuilder userName = null, int maxUserNameSize = 0);
    }
}
