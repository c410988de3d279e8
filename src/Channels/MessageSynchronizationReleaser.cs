/*
 * Gives back the semaphore slot taken by MessageSynchronizationContext.Lock when disposed.
 */
using System;
using System.Threading;

namespace Torritix.Asimov.ServiceModel.Channels
{
	internal sealed class MessageSynchronizationReleaser : IDisposable
	{
		private readonly Semaphore _Semaphore;

		private int _Disposed;

		public MessageSynchronizationReleaser(Semaphore semaphore)
		{
			_Semaphore = semaphore;
		}
		~MessageSynchronizationReleaser()
		{
			Dispose(false);
			GC.SuppressFinalize(this);
		}

		public void Dispose()
		{
			Dispose(true);
		}
		private void Dispose(bool disposing)
		{
			// The exchange lets only the first Dispose release, since releasing a one-slot
			// semaphore twice throws SemaphoreFullException.
			if (disposing && Interlocked.Exchange(ref _Disposed, 1) == 0)
				_Semaphore.Release();
		}
	}
}
