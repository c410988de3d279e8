/*
 * Timeout controller whose caller sets the action to run when the timeout expires; the setter
 * returns the controller for chaining.
 */
using System;

namespace Torritix.Asimov.ServiceModel.Channels
{
	internal sealed class TimeoutController : TimeoutControllerBase
	{
		public TimeoutController(int timeoutMilliseconds) : base(timeoutMilliseconds)
		{
		}
		public TimeoutController(TimeSpan timeout) : base(timeout)
		{
		}
		public new TimeoutControllerBase TimeoutAction(Action action)
		{
			return base.TimeoutAction(action);
		}
	}
}
