using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Torritix.Asimov.ServiceModel.Channels.Rpc
{
    /// <summary>
    /// Binding that pairs text encoding with the RPC transport, so messages go over the wire as
    /// text XML.
    /// </summary>
    public sealed class SecureRpcBinding : Binding
    {
        private readonly SecureRpcBindingElement _transportElement;
        private readonly MessageEncodingBindingElement _messageElement;

        public SecureRpcBinding(string capabilityName)
        {
            _messageElement = new TextMessageEncodingBindingElement();
            _transportElement = new SecureRpcBindingElement(capabilityName);
        }

        public override BindingElementCollection CreateBindingElements()
        {
            return new BindingElementCollection(new BindingElement[] { _messageElement, _transportElement });
        }

        public override string Scheme => _transportElement.Scheme;

        public TransferMode TransferMode { get; set; }

        public long MaxReceivedMessageSize { get => _transportElement.MaxReceivedMessageSize; set => _transportElement.MaxReceivedMessageSize = value; }
    }
}
