/*
 * Serves the client end of the pipe as a WCF request channel. Opening first checks whether a
 * global mutex named after the pipe exists, and fails with EndpointNotFoundException if it does
 * not; otherwise it connects the pipe stream. Each Request takes the synchronization lock, sends
 * the message, then waits for a response whose RelatesTo matches the request's MessageId. Send and
 * receive take their timeouts from one MultiPartTimeout built from the caller's timeout. The
 * Begin/End methods run the synchronous versions through TaskEx.
 */
using System;
using System.Diagnostics;
using System.IO.Pipes;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.FrameworkCore.Threading;
using Torritix.Asimov.FrameworkCore.Unmanaged;
using Torritix.Asimov.Interop;

namespace Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe
{
    internal sealed class ValidatedNamedPipeRequestChannel : ChannelBase, IRequestChannel
    {
        private readonly MessageSynchronizationContext _SynchronizationContext;
        private readonly ValidatedNamedPipeChannel<NamedPipeClientStream> _Channel;
        /// <summary>
        /// Pipe name that is also used, with a "Global\\" prefix, as the name of the mutex checked
        /// on open.
        /// </summary>
        private readonly string _PipeName;

        public EndpointAddress RemoteAddress { get; }

        public Uri Via { get; }

        private ValidatedNamedPipeChannelFactory ChannelFactory => ( ValidatedNamedPipeChannelFactory ) Manager;

        public ValidatedNamedPipeRequestChannel(ValidatedNamedPipeChannelFactory channelFactory,
            NamedPipeClientStream pipeStream, BufferManager bufferManager, MessageEncoder messageEncoder,
            EndpointAddress address, Uri via, string pipeName) : base(channelFactory)
        {
            _SynchronizationContext = new MessageSynchronizationContext();
            _Channel = new ValidatedNamedPipeChannel<NamedPipeClientStream>(channelFactory.BindingElement, pipeStream,
                bufferManager, messageEncoder);
            _PipeName = pipeName;

            RemoteAddress = address;
            Via = via;
        }

        protected override void OnAbort()
        {
            _Channel.Dispose();
            _SynchronizationContext.Dispose();

            Trace.WriteLineIf(ChannelFactory.BindingElement.IsTraceEnabled, GetType().Name + " is aborted for '" +
                                                                            RemoteAddress.Uri.OriginalString + "'");
        }


        protected override void OnClose(TimeSpan timeout)
        {
            _Channel.Dispose();
            _SynchronizationContext.Dispose();

            Trace.WriteLineIf(ChannelFactory.BindingElement.IsTraceEnabled, GetType().Name + " is closed for '" +
                                                                            RemoteAddress.Uri.OriginalString + "'");
        }


        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            void Action(object obj) { OnClose(timeout); }

            return TaskEx.Begin(Action, callback, state);
        }

        protected override void OnEndClose(IAsyncResult result) { TaskEx.End(result); }

        protected override void OnOpen(TimeSpan timeout)
        {
            // The "Global\\" prefix looks the mutex up in the session-wide kernel namespace. Only
            // its existence matters, so the handle is disposed at once.
            if ( Mutex.TryOpenExisting("Global\\" + _PipeName, out var mutex) )
            {
                mutex.Dispose();

                // TimeSpan.MaxValue connects with no limit. Other timeouts are given in
                // milliseconds, e.g. 30 s becomes 30000. A finite timeout above int.MaxValue
                // milliseconds makes Convert.ToInt32 throw OverflowException.
                if ( timeout != TimeSpan.MaxValue )
                    _Channel.PipeStream.Connect(Convert.ToInt32(timeout.TotalMilliseconds));
                else
                    _Channel.PipeStream.Connect();

                // The native pipe state is queried only for the trace line.
                if ( ChannelFactory.BindingElement.IsTraceEnabled )
                {
                    var result = new NativeResult(Kernel.GetNamedPipeHandleState(_Channel.PipeStream.SafePipeHandle
                        .DangerousGetHandle(), out var state, out var instanceCount));

                    Trace.WriteLine($"{GetType().Name} connection is opened for '{RemoteAddress.Uri.OriginalString}'" +
                                    $" (named pipe state result: {result}, state: {state}, instance count: {instanceCount})");
                }
            }
            else
            {
                throw new EndpointNotFoundException($"Unable to find listening named pipe port for '{RemoteAddress}' endpoint");
            }
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            void Action(object obj) { OnOpen(timeout); }

            return TaskEx.Begin(Action, callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result) { TaskEx.End(result); }

        public Message Request(Message message) { return Request(message, DefaultSendTimeout); }

        public Message Request(Message message, TimeSpan timeout)
        {
            ThrowIfDisposedOrNotOpen();

            var synchronizationReleaser = _SynchronizationContext.Lock();
            try
            {
                // Send and receive each draw their timeout from this one object, in that order.
                var timeoutParts = new MultiPartTimeout(timeout);
                _Channel.SendMessage(null, TransferDirection.Request, message, RemoteAddress.Uri, timeoutParts.Next());

                // Responses whose RelatesTo does not equal this request's MessageId fail the
                // predicate; the reply channel's fault messages set RelatesTo for this match.
                var result = _Channel.ReceiveMessage(synchronizationReleaser, TransferDirection.Response,
                    RemoteAddress.Uri,
                    timeoutParts.Next(), validateMessage => validateMessage.Headers.RelatesTo == message.Headers.MessageId);
                result.ThrowIfException();

                // On success the releaser is not disposed here; it was handed to ReceiveMessage.
                return result.Value;
            }
            catch
            {
                // On failure the lock is released so later requests on this channel can proceed.
                synchronizationReleaser.Dispose();
                throw;
            }
        }

        public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state)
        {
            Message Func(object obj) { return Request(message); }

            return TaskEx.Begin(Func, callback, state);
        }

        public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            Message Func(object obj) { return Request(message, timeout); }

            return TaskEx.Begin(Func, callback, state);
        }

        public Message EndRequest(IAsyncResult result) { return TaskEx.End<Message>(result); }
    }
}
