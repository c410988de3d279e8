using System;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Torritix.Asimov.ServiceModel.Channels.Rpc
{
    /// <summary>
    /// Transport element for the net.rpc scheme; it builds only request channels on the client and
    /// reply channels on the server.
    /// </summary>
    public sealed class SecureRpcBindingElement : TransportBindingElement
    {
        public string CapabilityName { get; private set; }

        public override string Scheme => Rpc.URI_SCHEME;

        public SecureRpcBindingElement(string capabilityName)
        {
            CapabilityName = capabilityName;
        }

        /// <summary>
        /// The copy keeps CapabilityName and the base transport settings such as size limits.
        /// </summary>
        public SecureRpcBindingElement(SecureRpcBindingElement other) : base(other)
        {
            CapabilityName = other.CapabilityName;
        }

        public override BindingElement Clone()
        {
            return new SecureRpcBindingElement(this);
        }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IRequestChannel);
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IReplyChannel);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (!CanBuildChannelFactory<TChannel>(context))
            {
                throw new ArgumentException("Unsupported channel type: " + typeof(TChannel).Name + ".");
            }

            return (IChannelFactory<TChannel>) (object) new SecureRpcRequestChannelFactory(this, context);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            if (context == null)
            {
                throw new ArgumentNullException("context");
            }

            if (!CanBuildChannelListener<TChannel>(context))
            {
                throw new ArgumentException("Unsupported channel type: " + typeof(TChannel).Name + ".");
            }

            // The double cast is needed because the generic type check happens at run time;
            // CanBuildChannelListener has already ensured TChannel is IReplyChannel.
            return (IChannelListener<TChannel>) (IChannelListener<IReplyChannel>) new SecureRpcReplyChannelListener(this, context);
        }
    }
}
