/*
 * Serves one connected server pipe stream as a WCF reply channel. The constructor checks the
 * connecting client process once and stores any failure instead of throwing it. Messages read from
 * the pipe, either by WaitForRequest or by the receive loop, get a client-info header and go into
 * a lock-guarded queue that PrivateReceiveRequest drains. Each receive takes the synchronization
 * lock first and passes its releaser to the returned request context, which frees it on close or
 * abort. If the client failed authorization, its first successful request is answered with a fault
 * and the channel is aborted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.FrameworkCore.ObjectExtension;
using Torritix.Asimov.FrameworkCore.Threading;
using Torritix.Asimov.Verification;

namespace Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe
{
    internal sealed class ValidatedNamedPipeReplyChannel : ChannelBase, IReplyChannel
    {
        /// <summary>
        /// Held from the start of a receive until the matching request context is closed or
        /// aborted, so request and reply stay paired on this pipe.
        /// </summary>
        private readonly MessageSynchronizationContext _SynchronizationContext;
        private readonly ValidatedNamedPipeTransportBindingElement _BindingElement;
        private readonly ValidatedNamedPipeChannel<NamedPipeServerStream> _Channel;
        private readonly ClientInfo _ClientInfo;
        /// <summary>
        /// Authorization failure recorded in the constructor; when it is non-null, a successful
        /// request is answered with a fault instead of being dispatched.
        /// </summary>
        private readonly Exception _Exception;
        /// <summary>
        /// Holds read results, failures included, so that WaitForRequest can read ahead and a later
        /// receive can consume what it read.
        /// </summary>
        private readonly SafeMessageQueue _MessageQueue;

        public EndpointAddress LocalAddress { get; }

        /// <summary>
        /// Manager is the listener passed to the base constructor.
        /// </summary>
        private ValidatedNamedPipeChannelListener ChannelListener => ( ValidatedNamedPipeChannelListener ) Manager;

        public ValidatedNamedPipeReplyChannel(ValidatedNamedPipeChannelListener channelListener,
            NamedPipeServerStream pipeStream, BufferManager bufferManager, MessageEncoder messageEncoder) :
            base(channelListener)
        {
            _SynchronizationContext = new MessageSynchronizationContext();
            _BindingElement = channelListener.BindingElement;
            _Channel = new ValidatedNamedPipeChannel<NamedPipeServerStream>(channelListener.BindingElement, pipeStream,
                bufferManager, messageEncoder);

            try
            {
                // Any exception while reading the client's info or checking its signature is
                // wrapped as an UnauthorizedClientException. Construction therefore never fails
                // for authorization reasons; the failure reaches the client with its first
                // request.
                _ClientInfo = new ClientInfo(pipeStream.SafePipeHandle.DangerousGetHandle());
                if ( !IsValidSignature() )
                    _Exception = new UnauthorizedClientException($"'{_ClientInfo.PathName}' client is not authorized");
            }
            catch ( Exception exc )
            {
                _Exception = new UnauthorizedClientException("Unable to execute client authorization", exc);
            }

            // The queue locks on ThisLock from the communication object, the same object that
            // guards this channel's state.
            _MessageQueue = new SafeMessageQueue(ThisLock);

            LocalAddress = new EndpointAddress(channelListener.Uri);
        }

        protected override void OnAbort()
        {
            // Abort and close do the same cleanup; queued messages that were never received are
            // dropped.
            _Channel.Dispose();
            _SynchronizationContext.Dispose();

            Trace.WriteLineIf(ChannelListener.BindingElement.IsTraceEnabled, GetType().Name + " is aborted for '" +
                                                                             LocalAddress.Uri.OriginalString + "'");
        }


        /// <summary>
        /// The timeout is ignored. Messages still queued are lost, and their number only shows up
        /// in the trace.
        /// </summary>
        protected override void OnClose(TimeSpan timeout)
        {
            _Channel.Dispose();
            _SynchronizationContext.Dispose();
            Trace.WriteLineIf(ChannelListener.BindingElement.IsTraceEnabled,
                $"{GetType().Name} is closed for '{LocalAddress.Uri.OriginalString}' with {_MessageQueue.Count} message(s) lost");
        }


        /// <summary>
        /// Each Begin/End pair runs the matching synchronous method through TaskEx.
        /// </summary>
        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            void Action(object obj) { OnClose(timeout); }

            return TaskEx.Begin(Action, callback, state);
        }

        protected override void OnEndClose(IAsyncResult result) { TaskEx.End(result); }

        protected override void OnOpen(TimeSpan timeout)
        {
            Trace.WriteLineIf(ChannelListener.BindingElement.IsTraceEnabled,
                GetType().Name + " is opened for '" + LocalAddress.Uri.OriginalString + "'");
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            void Action(object obj) { OnOpen(timeout); }

            return TaskEx.Begin(Action, callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result) { TaskEx.End(result); }

        public RequestContext ReceiveRequest() { return ReceiveRequest(DefaultReceiveTimeout); }

        public RequestContext ReceiveRequest(TimeSpan timeout)
        {
            ThrowIfDisposedOrNotOpen();

            // On success the lock stays held after this method returns; the returned
            // PrivateRequestContext releases it when closed or aborted.
            var synchronizationReleaser = _SynchronizationContext.Lock();
            try
            {
                var result = PrivateReceiveRequest(synchronizationReleaser, timeout);
                // Rethrows a stored failure such as a TimeoutException; only a successful result
                // reaches the return.
                result.ThrowIfException();

                // Can be null after an unauthorized client was faulted or after a communication
                // error; both of those paths abort the channel.
                return result.Value;
            }
            catch
            {
                // The releaser is disposed only on an exception, because on success the request
                // context owns it.
                synchronizationReleaser.Dispose();
                throw;
            }
        }

        public IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state)
        {
            RequestContext Func(object obj) { return ReceiveRequest(); }

            return TaskEx.Begin(Func, callback, state);
        }

        public IAsyncResult BeginReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            RequestContext Func(object obj) { return ReceiveRequest(timeout); }

            return TaskEx.Begin(Func, callback, state);
        }

        public RequestContext EndReceiveRequest(IAsyncResult result) { return TaskEx.End<RequestContext>(result); }

        public bool TryReceiveRequest(TimeSpan timeout, out RequestContext context)
        {
            ThrowIfDisposedOrNotOpen();

            var synchronizationReleaser = _SynchronizationContext.Lock();
            try
            {
                var result = PrivateReceiveRequest(synchronizationReleaser, timeout);
                // Only a timeout becomes false; every other outcome is handed back through
                // result.Value.
                if ( result.Is<TimeoutException>() )
                {
                    context = null;
                    return false;
                }

                context = result.Value;
                return true;
            }
            catch
            {
                synchronizationReleaser.Dispose();
                throw;
            }
        }

        public IAsyncResult BeginTryReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // Packs the bool and the out value into a FlagResult because an async result cannot
            // carry an out parameter.
            FlagResult<RequestContext> Func(object obj)
            {
                var isSucceeded = TryReceiveRequest(timeout, out var context);
                return new FlagResult<RequestContext>(isSucceeded, context);
            }

            return TaskEx.Begin(Func, callback, state);
        }

        public bool EndTryReceiveRequest(IAsyncResult result, out RequestContext context)
        {
            var flag = TaskEx.End<FlagResult<RequestContext>>(result);

            context = flag.Value;

            return flag.IsSucceeded;
        }

        /// <summary>
        /// Reads one message straight from the pipe, without taking the synchronization lock, and
        /// queues it so the next receive uses it without reading again. A timeout gives false. A
        /// message or a CommunicationException result is queued and gives true, so the error shows
        /// up at receive time, where it aborts the channel. Any other failure is thrown.
        /// </summary>
        public bool WaitForRequest(TimeSpan timeout)
        {
            ThrowIfDisposedOrNotOpen();

            var message = _Channel.ReceiveMessage(null, TransferDirection.Request, LocalAddress.Uri, timeout);
            if ( message.Is<TimeoutException>() ) return false;

            if ( message.IsValue || message.Is<CommunicationException>() )
            {
                var receivedMessage = message.Value;
                // The header is added before queuing so every dispatched request carries the
                // client's info; failed results have no message, hence the null check.
                receivedMessage?.Pipe(AppendClientInfo);

                _MessageQueue.Enqueue(message);
                return true;
            }

            throw message.Throw();
        }

        public IAsyncResult BeginWaitForRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            bool Func(object obj) { return WaitForRequest(timeout); }

            return TaskEx.Begin(Func, callback, state);
        }

        public bool EndWaitForRequest(IAsyncResult result) { return TaskEx.End<bool>(result); }

        private FlagResult<RequestContext> PrivateReceiveRequest(MessageSynchronizationReleaser synchronizationReleaser,
            TimeSpan timeout)
        {
            while ( true )
            {
                // The queue holds non-null items, so the null check only tests whether TryDequeue
                // filled the nullable out value.
                if ( _MessageQueue.TryDequeue(out var message) && message != null )
                {
                    Trace.WriteLineIf(ChannelListener.BindingElement.IsTraceEnabled,
                        GetType().Name + " received a request for '" + LocalAddress.Uri.OriginalString + "'");

                    if ( message.Value.IsValue )
                    {
                        var receivedMessage = message.Value.Value;

                        // An authorized request becomes a context that takes over the releaser.
                        if ( _Exception == null )
                        {
                            return new FlagResult<RequestContext>(true, new PrivateRequestContext(
                                synchronizationReleaser, this, receivedMessage, DefaultCloseTimeout,
                                DefaultSendTimeout));
                        }

                        // The fault carries the authorization exception's message. The caller's
                        // Request accepts only a response whose RelatesTo equals its MessageId,
                        // which is why RelatesTo is set below.
                        var detail = new ExceptionDetail(_Exception);
                        var fault = new FaultException<ExceptionDetail>(detail, new FaultReason(_Exception.Message),
                            new FaultCode("UpdateOperationFault"),
                            "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher/fault");

                        var faultMessage = Message.CreateMessage(MessageVersion.Default,
                            fault.CreateMessageFault(),
                            "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher/fault");

                        var requestMessageHeaders = receivedMessage.Headers;
                        faultMessage.Headers.RelatesTo = requestMessageHeaders.MessageId;

                        // A missing or anonymous ReplyTo sends to a null address, the same rule
                        // OnReply uses.
                        var replyEndpointAddress = requestMessageHeaders.ReplyTo;
                        var replyTo = replyEndpointAddress != null && !replyEndpointAddress.IsAnonymous
                            ? replyEndpointAddress.Uri
                            : null;
                        _Channel.SendMessage(synchronizationReleaser, TransferDirection.Response, faultMessage,
                            replyTo, timeout);

                        // After the fault is sent, the whole channel is aborted and a null context
                        // is returned, so this pipe serves no further requests.
                        Abort();
                        return new FlagResult<RequestContext>(true, null);
                    }

                    // A broken or failed connection ends the channel: the lock is released, the
                    // channel is aborted, and a null context is returned.
                    if ( message.Value.Is<CommunicationException>() )
                    {
                        synchronizationReleaser.Dispose();
                        Abort();

                        return new FlagResult<RequestContext>(true, null);
                    }

                    // Any other failure is returned as the exception, after the lock is released.
                    synchronizationReleaser.Dispose();
                    return new FlagResult<RequestContext>(message.Value.Exception);
                }

                // The queue is empty, so the loop reads from the pipe. A timeout returns at once
                // as an exception result, which TryReceiveRequest turns into false. Other results
                // are tagged and queued, and the next pass dequeues them.
                message = _Channel.ReceiveMessage(null, TransferDirection.Request, LocalAddress.Uri, timeout);
                // ReSharper disable once PossibleInvalidOperationException
                if ( message.Value.Is<TimeoutException>() )
                {
                    synchronizationReleaser.Dispose();
                    return new FlagResult<RequestContext>(message.Value.Exception);
                }

                message.Value.Value?.Pipe(AppendClientInfo);

                _MessageQueue.Enqueue(message.Value);
            }
        }

        private void AppendClientInfo(Message receivedMessage)
        {
            receivedMessage.Headers.Add(new ClientInfoHeader(_ClientInfo));
        }

        /// <summary>
        /// Passes when DevelopmentMode turns the signature check off, or when IsTorritixSigned,
        /// IsAllowedProcess or IsProtectedLocation holds for the client's PathName. The checks run
        /// left to right and stop at the first true one.
        /// </summary>
        private bool IsValidSignature()
        {
            return !_BindingElement.DevelopmentMode.ShouldCheckSignature ||
                   _ClientInfo.PathName.IsTorritixSigned() ||
                   _ClientInfo.PathName.IsAllowedProcess() ||
                   _ClientInfo.PathName.IsProtectedLocation();
        }

        /// <summary>
        /// Wraps a plain Queue, locking on the owning channel's lock object for enqueue and
        /// dequeue.
        /// </summary>
        private class SafeMessageQueue
        {
            private readonly object _ThisLock;
            private readonly Queue<FlagResult<Message>> _Queue;

            public int Count => _Queue.Count;
            
            public SafeMessageQueue(object thisLock)
            {
                _ThisLock = thisLock;
                _Queue = new Queue<FlagResult<Message>>();
            }

            public void Enqueue(FlagResult<Message> item)
            {
                lock ( _ThisLock ) _Queue.Enqueue(item);
            }

            /// <summary>
            /// When the queue is empty it returns false with a null value.
            /// </summary>
            public bool TryDequeue(out FlagResult<Message>? message)
            {
                lock ( _ThisLock )
                {
                    if ( _Queue.Count > 0 )
                    {
                        message = _Queue.Dequeue();
                        return true;
                    }

                    message = null;
                    return false;
                }
            }
        }

        /// <summary>
        /// Ties one received request to the synchronization releaser taken when it was received.
        /// Closing it frees the channel for the next request; aborting it also aborts the whole
        /// reply channel.
        /// </summary>
        private sealed class PrivateRequestContext : RequestContextBase
        {
            private readonly MessageSynchronizationReleaser _SynchronizationReleaser;
            private readonly ValidatedNamedPipeReplyChannel _ReplyChannel;

            public PrivateRequestContext(MessageSynchronizationReleaser synchronizationReleaser,
                ValidatedNamedPipeReplyChannel replyChannel, Message requestMessage, TimeSpan defaultCloseTimeout,
                TimeSpan defaultSendTimeout)
                : base(requestMessage, defaultCloseTimeout, defaultSendTimeout)
            {
                _SynchronizationReleaser = synchronizationReleaser;
                _ReplyChannel = replyChannel;
            }

            protected override void OnAbort()
            {
                Trace.WriteLineIf(_ReplyChannel.ChannelListener.BindingElement.IsTraceEnabled,
                    GetType().Name + " is aborted for '" +
                    _ReplyChannel.LocalAddress.Uri.OriginalString + "'");

                // The releaser is disposed before the channel abort.
                _SynchronizationReleaser.Dispose();
                _ReplyChannel.Abort();
            }

            protected override void OnClose(TimeSpan timeout)
            {
                // Close releases only the lock and leaves the channel open for further requests.
                _SynchronizationReleaser.Dispose();
                Trace.WriteLineIf(_ReplyChannel.ChannelListener.BindingElement.IsTraceEnabled,
                    GetType().Name + " is closed for '" +
                    _ReplyChannel.LocalAddress.Uri.OriginalString + "'");
            }

            protected override void OnReply(Message message, TimeSpan timeout)
            {
                // The reply goes to the request's ReplyTo URI; a missing or anonymous ReplyTo
                // gives a null address.
                var replyEndpointAddress = RequestMessage.Headers.ReplyTo;
                var replyTo = replyEndpointAddress != null && !replyEndpointAddress.IsAnonymous
                    ? replyEndpointAddress.Uri
                    : null;
                _ReplyChannel._Channel.SendMessage(_SynchronizationReleaser, TransferDirection.Response, message,
                    replyTo, timeout);
            }

            protected override IAsyncResult OnBeginReply(Message message, TimeSpan timeout, AsyncCallback callback,
                object state)
            {
                void Action(object obj) { OnReply(message, timeout); }

                return TaskEx.Begin(Action, callback, state);
            }

            protected override void OnEndReply(IAsyncResult result) { TaskEx.End(result); }
        }
    }
}
