/*
 * Runs a delegate with a CancellationToken that cancels after a fixed timeout, and optionally runs
 * a registered action when that happens. Each Execute makes a fresh source. The registration is
 * disposed when the delegate returns or throws, so the action stays tied to that one run.
 */
using System;
using System.Threading;
using Torritix.Asimov.FrameworkCore;

namespace Torritix.Asimov.ServiceModel.Channels
{
	internal class TimeoutControllerBase
	{
		private readonly TimeSpan _Timeout;
		private Action _TimeoutAction;

		protected TimeoutControllerBase(int timeoutMilliseconds) : this(TimeSpan.FromMilliseconds(timeoutMilliseconds))
		{
		}
		protected TimeoutControllerBase(TimeSpan timeout)
		{
			_Timeout = timeout;
		}

		protected TimeoutControllerBase TimeoutAction(Action action)
		{
			_TimeoutAction = action;
			return this;
		}
		public void Execute(Action<CancellationToken> action)
		{
			// TimeSpan.MaxValue means no timeout: the token never cancels on its own, which also
			// avoids the CancellationTokenSource constructor rejecting so long a delay.
			using (var cancellationSource = _Timeout == TimeSpan.MaxValue ? new CancellationTokenSource() : new CancellationTokenSource(_Timeout))
			{
				var cancellationToken = cancellationSource.Token;

				using (_TimeoutAction == null ? Disposable.Empty : cancellationToken.Register(_TimeoutAction))
				{
					action.Invoke(cancellationToken);
				}
			}
		}
		public TResult Execute<TResult>(Func<CancellationToken, TResult> action)
		{
			using (var cancellationSource = _Timeout == TimeSpan.MaxValue ? new CancellationTokenSource() : new CancellationTokenSource(_Timeout))
			{
				var cancellationToken = cancellationSource.Token;

				using (_TimeoutAction == null ? Disposable.Empty : cancellationToken.Register(_TimeoutAction))
				{
					return action.Invoke(cancellationToken);
				}
			}
		}
	}
}
