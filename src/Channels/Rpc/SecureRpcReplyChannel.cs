using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.FrameworkCore.Threading;

namespace Torritix.Asimov.ServiceModel.Channels.Rpc
{
    /// <summary>
    /// Server channel that turns each queued request into a request context whose replies go back
    /// through the shared host.
    /// </summary>
    internal sealed class SecureRpcReplyChannel : ChannelBase, IReplyChannel
    {
        private readonly BufferManager _bufferManager;
        private readonly MessageEncoderFactory _encoderFactory;
        private readonly RpcServerHost _rpcServerHost;
        private readonly object _readLock;

        public SecureRpcReplyChannel(RpcServerHost rpcServerHost, BufferManager bufferManager, MessageEncoderFactory encoderFactory, EndpointAddress address, SecureRpcReplyChannelListener parent)
            : base(parent)
        {
            _bufferManager = bufferManager;
            _encoderFactory = encoderFactory;
            LocalAddress = address;
            _readLock = new object();
            _rpcServerHost = rpcServerHost;
        }

        public RequestContext ReceiveRequest(TimeSpan timeout)
        {
            // Serializes readers so a single decode runs at a time on this channel.
            lock (_readLock)
            {
                // Null once the timeout passes or the host stops with no request.
                var message = ReadMessage(timeout);
                if (message != null)
                {
                    return new SecuredRpcRequestContext(message, this);
                }
                return null;
            }
        }

        public RequestContext ReceiveRequest()
        {
            return ReceiveRequest(DefaultReceiveTimeout);
        }

        public bool TryReceiveRequest(TimeSpan timeout, out RequestContext context)
        {
            context = ReceiveRequest(timeout);
            return context != null;
        }

        public IAsyncResult BeginTryReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(obj =>
            {
                RequestContext context;
                var result = TryReceiveRequest(timeout, out context);
                return new FlagResult<RequestContext>(result, context);
            }, callback, state);
        }

        public bool EndTryReceiveRequest(IAsyncResult result, out RequestContext context)
        {
            var flagResult = TaskEx.End<FlagResult<RequestContext>>(result);
            context = flagResult.Value;
            return flagResult.IsSucceeded;
        }

        public IAsyncResult BeginReceiveRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(obj => ReceiveRequest(timeout), callback, state);
        }

        public IAsyncResult BeginReceiveRequest(AsyncCallback callback, object state)
        {
            return TaskEx.Begin(obj => ReceiveRequest(), callback, state);
        }

        public RequestContext EndReceiveRequest(IAsyncResult result)
        {
            return TaskEx.End<RequestContext>(result);
        }

        /// <summary>
        /// Always reports a request as ready, so callers go straight to a blocking receive.
        /// </summary>
        public bool WaitForRequest(TimeSpan timeout)
        {
            return true;
        }

        public IAsyncResult BeginWaitForRequest(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(obj => WaitForRequest(timeout), callback, state);
        }

        public bool EndWaitForRequest(IAsyncResult asyncResult)
        {
            return TaskEx.End<bool>(asyncResult);
        }

        public EndpointAddress LocalAddress { get; }

        /// <summary>
        /// The listener's close timeout, as .NET Framework's ChannelBase gives it; Mono's ChannelBase
        /// leaves it unimplemented, and the request context closes with it.
        /// </summary>
        protected override TimeSpan DefaultCloseTimeout => ((IDefaultCommunicationTimeouts) Manager).CloseTimeout;

        private Message ReadMessage(TimeSpan timeout)
        {
            // A new session encoder is made for every message, so no encoder state is carried
            // between requests.
            var encoder = _encoderFactory.CreateSessionEncoder();
            var rawdata = _rpcServerHost.ReadMessage(timeout);
            if (rawdata == null)
                return null;
            var bytes = new ArraySegment<byte>(rawdata, 0, rawdata.Length);
            return encoder.ReadMessage(bytes, _bufferManager);
        }

        private void WriteMessage(Message message)
        {
            var encoder = _encoderFactory.CreateSessionEncoder();
            // What LocalAddress.ApplyTo does; Mono's WCF does not implement ApplyTo.
            message.Headers.To = LocalAddress.Uri;
            LocalAddress.Headers.AddHeadersTo(message);
            // Encodes into a pooled buffer of at most MAX_BUFFER_SIZE bytes; a larger message
            // makes the encoder throw.
            var bytes = encoder.WriteMessage(message, Rpc.MAX_BUFFER_SIZE, _bufferManager);
            // RelatesTo carries the request's id, which the client compares with its own MessageId
            // to match the reply.
            _rpcServerHost.SendReply(message.Headers.RelatesTo, bytes.Array, bytes.Count);
        }

        /// <summary>
        /// Per-request context; replies are refused once it is aborted, faulted or closed.
        /// </summary>
        private class SecuredRpcRequestContext : RequestContext
        {
            private bool _aborted;
            private readonly SecureRpcReplyChannel _parent;
            private CommunicationState _state;
            private readonly object _thisLock;
            private readonly object _writeLock;
            public event EventHandler MessageReplied;

            public SecuredRpcRequestContext(Message message, SecureRpcReplyChannel parent)
            {
                _aborted = false;
                RequestMessage = message;
                _parent = parent;
                _state = CommunicationState.Opened;
                _thisLock = new object();
                _writeLock = new object();
            }

            public override Message RequestMessage { get; }

            public override void Abort()
            {
                lock (_thisLock)
                {
                    // Abort is idempotent: a second call changes nothing.
                    if (_aborted)
                    {
                        return;
                    }
                    _aborted = true;
                    _state = CommunicationState.Faulted;
                }
            }

            public override void Close(TimeSpan timeout)
            {
                lock (_thisLock)
                {
                    _state = CommunicationState.Closed;
                }
            }

            public override void Close()
            {
                Close(_parent.DefaultCloseTimeout);
            }

            public override void Reply(Message message, TimeSpan timeout)
            {
                // The state check and the write use separate locks, so Abort or Close on another
                // thread does not wait for a send in progress.
                lock (_thisLock)
                {
                    if (_aborted)
                    {
                        throw new CommunicationObjectAbortedException();
                    }
                    if (_state == CommunicationState.Faulted)
                    {
                        throw new CommunicationObjectFaultedException();
                    }
                    if (_state == CommunicationState.Closed)
                    {
                        throw new ObjectDisposedException("this");
                    }
                }

                _parent.ThrowIfDisposedOrNotOpen();
                // Mono's dispatcher leaves RelatesTo unset on a fault reply (its own transports
                // set it), and the client matches the reply on it.
                if (message.Headers.RelatesTo == null)
                    message.Headers.RelatesTo = RequestMessage.Headers.MessageId;
                // The write lock keeps two replies on the same context from reaching the native
                // send at the same time.
                lock (_writeLock)
                {
                    _parent.WriteMessage(message);
                }
                // Raised only after the reply has been handed to the native layer.
                MessageReplied?.Invoke(this, new EventArgs());
            }

            public override void Reply(Message message)
            {
                Reply(message, _parent.DefaultSendTimeout);
            }

            public override IAsyncResult BeginReply(Message message, AsyncCallback callback, object state)
            {
                return TaskEx.Begin(obj => Reply(message), callback, state);
            }

            public override IAsyncResult BeginReply(Message message, TimeSpan timeout, AsyncCallback callback, object state)
            {
                return TaskEx.Begin(obj => Reply(message, timeout), callback, state);
            }

            public override void EndReply(IAsyncResult result)
            {
                TaskEx.End(result);
            }
        }

        protected override void OnAbort()
        {
        }

        protected override void OnClose(TimeSpan timeout)
        {
        }

        protected override void OnEndClose(IAsyncResult result)
        {
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(o => OnClose(timeout), callback, state);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(obj => OnOpen(timeout), callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            TaskEx.End(result);
        }
    }
}
