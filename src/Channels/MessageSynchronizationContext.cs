/*
 * Serialises message streams on a one-slot semaphore: Lock blocks until the slot is free and hands
 * back a releaser that frees it on Dispose.
 */
using System;
using System.Threading;

namespace Torritix.Asimov.ServiceModel.Channels
{
	internal sealed class MessageSynchronizationContext : IDisposable
	{
		private readonly Semaphore _Semaphore;

		private int _Disposed;

		public MessageSynchronizationContext()
		{
			_Semaphore = new Semaphore(1, 1);
		}
		~MessageSynchronizationContext()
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
			if (disposing && Interlocked.Exchange(ref _Disposed, 1) == 0)
			{
				// Waits for any current holder to release before the semaphore is disposed.
				_Semaphore.WaitOne();
				_Semaphore.Dispose();
			}
		}

		public MessageSynchronizationReleaser Lock()
		{
			_Semaphore.WaitOne();
			return new MessageSynchronizationReleaser(_Semaphore);
		}
	}
}
