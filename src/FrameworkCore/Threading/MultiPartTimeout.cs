using System;
using System.Diagnostics;

namespace Torritix.Asimov.FrameworkCore.Threading
{
    /// <summary>
    /// Shares one timeout among several steps: each Next gives what is left of the whole.
    /// </summary>
    public sealed class MultiPartTimeout
    {
        private readonly TimeSpan _Timeout;
        private readonly Stopwatch _Stopwatch;

        public MultiPartTimeout(TimeSpan timeout)
        {
            _Timeout = timeout;
            _Stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// TimeSpan.MaxValue stays MaxValue; the time left is never negative.
        /// </summary>
        public TimeSpan Next()
        {
            if (_Timeout == TimeSpan.MaxValue)
                return TimeSpan.MaxValue;
            TimeSpan left = _Timeout - _Stopwatch.Elapsed;
            return left < TimeSpan.Zero ? TimeSpan.Zero : left;
        }
    }
}
