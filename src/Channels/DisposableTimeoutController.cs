/*
 * Runs timed work that disposes the given object once its timeout expires.
 */
using System;

namespace Torritix.Asimov.ServiceModel.Channels
{
	internal sealed class DisposableTimeoutController : TimeoutControllerBase
	{
		public DisposableTimeoutController(IDisposable disposable, TimeSpan timeout) : base(timeout)
		{
			TimeoutAction(disposable.Dispose);
		}
	}
}
