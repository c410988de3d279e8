using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.ServiceModel.Description;

namespace Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe
{
	/// <summary>Establishes a binding that enables a service to send messages using the <see cref="T:ValidatedNamedPipeChannel" />.</summary>
	public sealed class ValidatedNamedPipeBinding : Binding
	{
		/// <summary>
		/// All binding properties forward to the transport element, so they act on the element
		/// instance returned by CreateBindingElements.
		/// </summary>
		private readonly MessageEncodingBindingElement _EncodingBindingElement;
		private readonly ValidatedNamedPipeTransportBindingElement _TransportBindingElement;

		/// <summary>Gets the URI transport scheme for the channels and listeners that are configured with this binding.</summary>
		/// <returns>The URI transport scheme for the channels and listeners configured with this binding.</returns>
		public sealed override string Scheme => _TransportBindingElement.Scheme;

		/// <summary>Gets or sets the transfer mode for this binding that is used to determine whether the transfers are streamed, buffered, or either one for requests, responses, or both.</summary>
		/// <returns>One of the <see cref="T:TransferMode" /> values that indicates the transfer mode used in requests and responses.</returns>
		public TransferMode TransferMode { get => _TransportBindingElement.TransferMode; set => _TransportBindingElement.TransferMode = value; }

		/// <summary>Gets or sets the maximum amount of memory that is allocated for use by the manager of the message buffers that receive messages from the channel.</summary>
		/// <returns>The maximum amount of memory, in bytes, allocated for the buffers.</returns>
		public long MaxBufferPoolSize { get => _TransportBindingElement.MaxBufferPoolSize; set => _TransportBindingElement.MaxBufferPoolSize = value; }

		/// <summary>Gets or sets the maximum size, in bytes, for a buffered message that can be received on a channel configured with this binding.</summary>
		/// <returns>The maximum size, in bytes, of a buffered message that can be received.</returns>
		public long MaxReceivedMessageSize { get => _TransportBindingElement.MaxReceivedMessageSize; set => _TransportBindingElement.MaxReceivedMessageSize = value; }

		/// <summary>Gets or sets a value that determines whether the message stream must be tracked.</summary>
		public bool IsTraceEnabled { get => _TransportBindingElement.IsTraceEnabled; set => _TransportBindingElement.IsTraceEnabled = value; }

		/// <summary>Gets or sets a value that determines whether access to the named pipe is to be made with development mode privileges.</summary>
		public DevelopmentMode DevelopmentMode { get => _TransportBindingElement.DevelopmentMode; set => _TransportBindingElement.DevelopmentMode = value; }

		/// <summary>Initializes a new instance of the <see cref="T:ValidatedNamedPipeBinding" /> class that uses a binary message encoding.</summary>
		public ValidatedNamedPipeBinding()
		{
			// Binary encoding is the default. TransferBehaviorAttribute later changes TransferMode
			// and the size limits through the forwarding properties.
			_EncodingBindingElement = new BinaryMessageEncodingBindingElement();
			_TransportBindingElement = new ValidatedNamedPipeTransportBindingElement(false, new DevelopmentMode(true));
		}
		/// <summary>Returns an ordered collection of the binding elements contained in this binding.</summary>
		/// <returns>The collection of binding elements.</returns>
		public sealed override BindingElementCollection CreateBindingElements()
		{
			// The encoder comes first and the transport last, as WCF requires. Each call returns
			// these same two element instances.
			return new BindingElementCollection(new BindingElement[] {_EncodingBindingElement, _TransportBindingElement});
		}
	}
}
