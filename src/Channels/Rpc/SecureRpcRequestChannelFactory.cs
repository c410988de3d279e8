/*
 * Creates request channels for the secure RPC transport from a WCF binding context. The
 * constructor takes the size limit from the transport element and looks for an encoding element
 * among the binding parameters. It then builds one buffer manager and one encoder factory, which
 * every channel made by OnCreateChannel shares. Opening the factory does no work, and the async
 * open path only wraps the empty OnOpen.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.FrameworkCore.Threading;

namespace Torritix.Asimov.ServiceModel.Channels.Rpc
{
    public sealed class SecureRpcRequestChannelFactory : ChannelFactoryBase<IRequestChannel>
    {
        #region Fields

        /// <summary>
        /// Kept public and passed on as this factory, so channels can read the size limit from it.
        /// </summary>
        public readonly long MaxReceivedMessageSize;
        private readonly BufferManager _bufferManager;
        private readonly MessageEncoderFactory _encoderFactory;

        #endregion

        #region Constructors

        public SecureRpcRequestChannelFactory(SecureRpcBindingElement transportElement, BindingContext context) : base(context.Binding)
        {
            MessageEncodingBindingElement encodingElement = null;
            // The loop does not stop at the first match, so the last encoding element among the
            // parameters is used.
            foreach (object parameter in context.BindingParameters)
            {
                var element = parameter as MessageEncodingBindingElement;
                if (element != null)
                {
                    encodingElement = element;
                }
            }
            MaxReceivedMessageSize = transportElement.MaxReceivedMessageSize;
            // The second argument caps each pooled buffer at MaxReceivedMessageSize, and at
            // int.MaxValue for a larger size.
            _bufferManager = BufferManager.CreateBufferManager(256, (int)Math.Min(MaxReceivedMessageSize, int.MaxValue));
            // With no encoding element, _encoderFactory stays null and channels receive null.
            if (encodingElement != null)
                _encoderFactory = encodingElement.CreateMessageEncoderFactory();
        }

        #endregion

        #region Protected

        protected override IRequestChannel OnCreateChannel(EndpointAddress address, Uri via)
        {
            return new SecureRpcRequestChannel(_bufferManager, _encoderFactory, address, this, via);
        }

        protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
        {
            // Fits the synchronous OnOpen into the Begin/End pattern through TaskEx, and OnEndOpen
            // completes it.
            return TaskEx.Begin(obj => { OnOpen(timeout); }, callback, state);
        }

        protected override void OnEndOpen(IAsyncResult result)
        {
            TaskEx.End(result);
        }

        protected override void OnOpen(TimeSpan timeout)
        {
        }

        #endregion
    }
}
