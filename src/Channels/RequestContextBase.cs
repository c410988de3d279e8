/*
 * Guards a request context so it leaves the opened state once, to closed on Close or faulted on
 * Abort, and sends at most one reply. A lock guards the state and the reply flag; the sealed
 * public methods check them and pass the work to the abstract On methods. Overloads without a
 * timeout use the close and send timeouts given to the constructor.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Torritix.Asimov.ServiceModel.Channels
{
	/// <summary>
	/// A request context that allows one reply, and none once it is closed or aborted; the
	/// transport work is left to the On methods.
	/// </summary>
	internal abstract class RequestContextBase : RequestContext
	{
		private readonly TimeSpan _DefaultCloseTimeout;
		private readonly TimeSpan _DefaultSendTimeout;
		private readonly object _ThisLock = new object();
		/// <summary>
		/// Starts opened; ChangeState moves it once to Closed or Faulted and never back.
		/// </summary>
		private CommunicationState _State = CommunicationState.Opened;
		/// <summary>
		/// Set before OnReply runs, so a reply whose transport call throws still counts as sent.
		/// </summary>
		private bool _Replied;

		public sealed override Message RequestMessage { get; }

		protected RequestContextBase(Message request, TimeSpan defaultCloseTimeout, TimeSpan defaultSendTimeout)
		{
			RequestMessage = request;
			_DefaultCloseTimeout = defaultCloseTimeout;
			_DefaultSendTimeout = defaultSendTimeout;
		}

		/// <summary>
		/// OnAbort runs only when the context was still opened; an Abort after Close, or a second
		/// Abort, does nothing.
		/// </summary>
		public sealed override void Abort()
		{
			if (ChangeState(CommunicationState.Faulted))
				OnAbort();
		}
		public sealed override void Close()
		{
			Close(_DefaultCloseTimeout);
		}
		public sealed override void Close(TimeSpan timeout)
		{
			// A Close after Abort or a second Close does nothing, and OnClose is not called.
			if (ChangeState(CommunicationState.Closed))
				OnClose(timeout);
		}
		public sealed override void Reply(Message message)
		{
			Reply(message, _DefaultSendTimeout);
		}
		public sealed override void Reply(Message message, TimeSpan timeout)
		{
			// The state and reply checks run before any transport work, so a refused reply sends
			// nothing.
			BeginReplying();
			OnReply(message, timeout);
		}
		public sealed override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state)
		{
			return BeginReply(message, _DefaultSendTimeout, callback, state);
		}
		public sealed override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state)
		{
			BeginReplying();
			return OnBeginReply(message, timeout, callback, state);
		}
		/// <summary>
		/// EndReply checks no state; it only completes what OnBeginReply started.
		/// </summary>
		public sealed override void EndReply(IAsyncResult result)
		{
			OnEndReply(result);
		}

		protected abstract void OnAbort();
		protected abstract void OnClose(TimeSpan timeout);
		protected abstract void OnReply(Message message, TimeSpan timeout);
		protected abstract IAsyncResult OnBeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state);
		protected abstract void OnEndReply(IAsyncResult result);

		/// <summary>
		/// Leaves the opened state once; false when it was left before.
		/// </summary>
		private bool ChangeState(CommunicationState state)
		{
			// The lock ensures that of concurrent Close and Abort calls only one runs its On
			// method.
			lock (_ThisLock)
			{
				if (_State != CommunicationState.Opened)
					return false;
				_State = state;
				return true;
			}
		}
		private void BeginReplying()
		{
			lock (_ThisLock)
			{
				// An aborted context reports abortion, a closed one reports disposal, and only an
				// open one reports a second reply.
				if (_State == CommunicationState.Faulted)
					throw new CommunicationObjectAbortedException("The request context is aborted");
				if (_State == CommunicationState.Closed)
					throw new ObjectDisposedException(GetType().Name);
				if (_Replied)
					throw new InvalidOperationException("A reply was already sent for this request");
				_Replied = true;
			}
		}
	}
}
