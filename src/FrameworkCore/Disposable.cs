using System;
using System.Threading;

namespace Torritix.Asimov.FrameworkCore
{
    public static class Disposable
    {
        /// <summary>
        /// A disposable that does nothing.
        /// </summary>
        public static IDisposable Empty { get; } = Create(() => { });

        /// <summary>
        /// Runs the action on the first Dispose only.
        /// </summary>
        public static IDisposable Create(Action dispose)
        {
            return new ActionDisposable(dispose);
        }

        private sealed class ActionDisposable : IDisposable
        {
            private Action _Dispose;

            public ActionDisposable(Action dispose)
            {
                _Dispose = dispose;
            }

            public void Dispose()
            {
                Interlocked.Exchange(ref _Dispose, null)?.Invoke();
            }
        }
    }
}
