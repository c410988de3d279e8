/*
 * Transport binding element for the net.pipe scheme. It builds a ValidatedNamedPipeChannelFactory
 * only for IRequestChannel and a ValidatedNamedPipeChannelListener only for IReplyChannel, and
 * rejects other channel shapes with ArgumentException. It carries the trace flag, the transfer
 * mode and the DevelopmentMode that the reply channel reads to decide whether to check client
 * signatures.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.ServiceModel.Description;

namespace Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe
{
    public sealed class ValidatedNamedPipeTransportBindingElement : TransportBindingElement
    {
        /// <summary>
        /// Uri.UriSchemeNetPipe is "net.pipe".
        /// </summary>
        public override string Scheme => Uri.UriSchemeNetPipe;

        public TransferMode TransferMode { get; set; }

        public bool IsTraceEnabled { get; set; }

        public DevelopmentMode DevelopmentMode { get; set; }

        public ValidatedNamedPipeTransportBindingElement(bool isTraceEnabled, DevelopmentMode developmentMode)
        {
            IsTraceEnabled = isTraceEnabled;
            DevelopmentMode = developmentMode;
        }

        /// <summary>
        /// The base copy constructor brings over the transport settings, including the buffer sizes
        /// read by the channel manager. DevelopmentMode is copied into a new instance, so a clone
        /// and its source do not share one DevelopmentMode object.
        /// </summary>
        public ValidatedNamedPipeTransportBindingElement(ValidatedNamedPipeTransportBindingElement other)
            : base(other)
        {
            TransferMode = other.TransferMode;
            IsTraceEnabled = other.IsTraceEnabled;
            DevelopmentMode = new DevelopmentMode(other.DevelopmentMode);
        }

        public override BindingElement Clone() { return new ValidatedNamedPipeTransportBindingElement(this); }

        public override bool CanBuildChannelFactory<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IRequestChannel);
        }

        public override IChannelFactory<TChannel> BuildChannelFactory<TChannel>(BindingContext context)
        {
            if ( context == null )
                throw new ArgumentNullException(nameof(context));

            if ( !CanBuildChannelFactory<TChannel>(context) )
                throw new ArgumentException("Unsupported channel type: " + typeof(TChannel).FullName);

            // The cast through object is needed because the generic type cannot be converted
            // directly; it relies on the check above having limited TChannel to IRequestChannel.
            return ( IChannelFactory<TChannel> ) ( object ) new ValidatedNamedPipeChannelFactory(this, context);
        }

        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IReplyChannel);
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            if ( context == null )
                throw new ArgumentNullException(nameof(context));

            if ( !CanBuildChannelListener<TChannel>(context) )
                throw new ArgumentException("Unsupported channel type: " + typeof(TChannel).FullName);

            // The same cast pattern as the factory, relying on TChannel having been limited to
            // IReplyChannel.
            return ( IChannelListener<TChannel> ) ( object ) new ValidatedNamedPipeChannelListener(this, context);
        }
    }
}
