using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.FrameworkCore.Threading;

namespace Torritix.Asimov.ServiceModel.Channels.Rpc
{
    /// <summary>
    /// Server listener that starts the native server in its constructor and hands out a single
    /// reply channel.
    /// </summary>
    internal sealed class SecureRpcReplyChannelListener : ChannelListenerBase<IReplyChannel>
    {
        public readonly long MaxReceivedMessageSize;
        private readonly BufferManager _bufferManager;
        private readonly MessageEncoderFactory _encoderFactory;
        private readonly string _serviceName;
        private readonly RpcServerHost _rpcServerHost;
        private SecureRpcReplyChannel _replyChannel;

        public SecureRpcReplyChannelListener(SecureRpcBindingElement transportElement, BindingContext context) :
            base(context.Binding)
        {
            // The full base address text is the service name, so it must match exactly the string
            // clients pass to the native send.
            _serviceName = context.ListenUriBaseAddress.ToString();
            MaxReceivedMessageSize = transportElement.MaxReceivedMessageSize;

            // Removing the encoding element marks it as consumed by this transport, so later
            // binding elements do not process it again.
            var encodingElement = context.BindingParameters.Remove<MessageEncodingBindingElement>();

            _bufferManager = BufferManager.CreateBufferManager(transportElement.MaxBufferPoolSize,
                (int) Math.Min(MaxReceivedMessageSize, int.MaxValue));
            _encoderFactory = encodingElement.CreateMessageEncoderFactory();
            Uri = context.ListenUriBaseAddress;
            // The native server is started here instead of in OnOpen, so a failed start makes the
            // listener constructor throw.
            _rpcServerHost = new RpcServerHost(Uri.Host, Uri.OriginalString);
            _rpcServerHost.Start(transportElement.CapabilityName);
        }

        public sealed override Uri Uri { get; }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(obj => OnOpen(timeout), callback, state);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            TaskEx.End(result);
        }

        /// <summary>
        /// An accept returns a channel while no open one was handed out; every other accept
        /// returns null, which the service model takes to mean no more channels. Mono's dispatcher
        /// closes the channel after each request, so the next accept gives a new one.
        /// </summary>
        protected override IReplyChannel OnAcceptChannel(TimeSpan timeout)
        {
            var address = new EndpointAddress(Uri);
            if (_replyChannel == null || _replyChannel.State == CommunicationState.Closed)
            {
                _replyChannel = new SecureRpcReplyChannel(_rpcServerHost, _bufferManager, _encoderFactory, address, this);
                return _replyChannel;
            }
            return null;
        }

        protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(obj => OnAcceptChannel(timeout), callback, state);
        }

        protected override IReplyChannel OnEndAcceptChannel(IAsyncResult result)
        {
            return TaskEx.End<IReplyChannel>(result);
        }

        protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(obj => OnWaitForChannel(timeout), callback, state);
        }

        protected override bool OnEndWaitForChannel(IAsyncResult result)
        {
            return true;
        }

        protected override bool OnWaitForChannel(TimeSpan timeout)
        {
            return true;
        }

        protected override void OnAbort()
        {
            _rpcServerHost.Stop();
        }

        protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
        {
            return TaskEx.Begin(o => OnClose(timeout), callback, state);
        }

        protected override void OnClose(TimeSpan timeout)
        {
            // Stopping the native server ends every channel that shares this host; abort stops it
            // too.
            _rpcServerHost.Stop();
        }

        protected override void OnEndClose(IAsyncResult result)
        {
            TaskEx.End(result);
        }
    }
}
