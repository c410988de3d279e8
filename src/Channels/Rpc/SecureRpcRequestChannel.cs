using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.FrameworkCore.Threading;
using Torritix.Asimov.ServiceModel.Channels.Rpc;

namespace Torritix.Asimov.ServiceModel.Channels.Rpc
{
    /// <summary>
    /// Client channel: each request is sent synchronously through the native client under a
    /// timeout, and the reply is size-checked and matched to it.
    /// </summary>
    public sealed class SecureRpcRequestChannel : ChannelBase, IRequestChannel
    {
        private readonly SecureRpcRequestChannelFactory _channelFactory;
        private readonly MessageEncoderFactory _encoderFactory;
        private readonly BufferManager _bufferManager;

        public SecureRpcRequestChannel(BufferManager bufferManager, MessageEncoderFactory encoderFactory, EndpointAddress address, SecureRpcRequestChannelFactory parent, Uri via)
            : base(parent)
        {
            Via = via;
            _channelFactory = parent;
            _encoderFactory = encoderFactory;
            _bufferManager = bufferManager;
            RemoteAddress = address;
        }

        public Uri Via { get; }

        #region IRequestChannel Members

        public EndpointAddress RemoteAddress { get; private set; }

        public Message Request(Message message, TimeSpan timeout)
        {
            var encoder = _encoderFactory.CreateSessionEncoder();
            // What RemoteAddress.ApplyTo does; Mono's WCF does not implement ApplyTo.
            message.Headers.To = RemoteAddress.Uri;
            RemoteAddress.Headers.AddHeadersTo(message);

            // A fresh wrapper is made per call, so calls share no native client state.
            var rpc = new RpcClientWrapper();
            var result = new DisposableTimeoutController(rpc, timeout).Execute(token =>
            {
                var bytes = encoder.WriteMessage(message, Rpc.MAX_BUFFER_SIZE, _bufferManager);
                var data = rpc.Send(RemoteAddress.Uri.Host, RemoteAddress.Uri.OriginalString, message.Headers.MessageId, bytes.Array, bytes.Count);

                // The limit is checked before decoding, so an oversized reply is rejected without
                // allocating padded buffers for it.
                if (data.Length > _channelFactory.MaxReceivedMessageSize)
                {
                    throw new QuotaExceededException(string.Format("Message size {0} exceeds the maximum message size (MaxReceivedMessageSize: {1})", data.Length, _channelFactory.MaxReceivedMessageSize));
                }

                var actualSize = data.Length;
                // Rounds the buffer up to a power of two, e.g. 1000 bytes gives 1024. The segment
                // passed on still ends at actualSize. An empty reply gives a 1-byte buffer.
                var paddedSize = 1;
                while (paddedSize < data.Length)
                    paddedSize *= 2;
                var paddedData = new byte[paddedSize];
                Array.Copy(data, 0, paddedData, 0, actualSize);

                var msgBytes = new ArraySegment<byte>(paddedData, 0, actualSize);
                var messageReceived = encoder.ReadMessage(msgBytes, _bufferManager);

                // Rejects a reply whose RelatesTo is not this request's MessageId.
                if (message.Headers.MessageId != messageReceived.Headers.RelatesTo)
                {
                    throw new Exception("Message mismatch");
                }

                return new FlagResult<Message>(true, messageReceived);
            });
            // Rethrows whatever the delegate raised, including the native timeout and quota
            // errors.
            result.ThrowIfException();
            return result.Value;
        }

        public Message Request(Message message)
        {
            // Failures reach the caller as they do through the overload with a timeout.
            return Request(message, DefaultReceiveTimeout);
        }

        public IAsyncResult BeginRequest(Message message, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(obj => Request(message), callback, state);
        }

        public IAsyncResult BeginRequest(Message message, TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(obj => Request(message, timeout), callback, state);
        }

        public Message EndRequest(IAsyncResult result)
        {
            return TaskEx.End<Message>(result);
        }

        #endregion

        protected override void OnAbort()
        {
        }

        protected override void OnClose(TimeSpan timeout)
        {
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            TaskEx.End(result);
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
