using System.Runtime.InteropServices;

namespace Torritix.Asimov.FrameworkCore.Unmanaged
{
    /// <summary>
    /// A native call's result, with the last Win32 error when it failed.
    /// </summary>
    public sealed class NativeResult
    {
        private readonly bool _IsSucceeded;
        private readonly int _ErrorCode;

        public NativeResult(bool isSucceeded)
        {
            _IsSucceeded = isSucceeded;
            _ErrorCode = isSucceeded ? 0 : Marshal.GetLastWin32Error();
        }

        public override string ToString()
        {
            return _IsSucceeded ? "succeeded" : "failed with error " + _ErrorCode;
        }
    }
}
