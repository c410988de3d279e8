/*
 * Contract behavior, placed on service interfaces, that applies one transfer mode to the transport
 * and sizes the message limits to match. On the client it adjusts the endpoint binding; on the
 * service it adjusts the binding element held by the channel listener. A private BindingProxy
 * hierarchy gives NetTcpBinding, NetNamedPipeBinding, ValidatedNamedPipeBinding and the validated
 * pipe listener's binding element the same three settable properties, so Update holds the sizing
 * rules once. Bindings and listeners of any other type get no proxy and are left unchanged.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe;

namespace Torritix.Asimov.ServiceModel.Description
{
	/// <summary>Controls the transfer mode of a ServiceHost.</summary>
	[AttributeUsage(AttributeTargets.Interface)]
	public sealed class TransferBehaviorAttribute : Attribute, IContractBehavior
	{
		/// <summary>Gets or sets the transfer mode of the ServiceHost.</summary>
		public TransferMode TransferMode { get; set; }

		/// <summary>Initializes a new instance of the <see cref="TransferBehaviorAttribute" /> class.</summary>
		/// <param name="transferMode">The transfer mode.</param>
		public TransferBehaviorAttribute(TransferMode transferMode)
		{
			TransferMode = transferMode;
		}

		/// <summary>Not implemented.</summary>
		/// <param name="contractDescription">The description of the contract.</param>
		/// <param name="endpoint">The service endpoint.</param>
		public void Validate(ContractDescription contractDescription, ServiceEndpoint endpoint)
		{
		}

		/// <summary>Adjusts the channel binding parameters based on the TransferBehavior attribute.</summary>
		/// <param name="contractDescription">The description of the contract.</param>
		/// <param name="endpoint">The service endpoint.</param>
		/// <param name="dispatchRuntime">The dispatch runtime for the service.</param>
		/// <remarks>This behavior configures MaxReceivedMessageSize and MaxBufferPoolSize according to the transfer mode. The default setting of 64KB is not sufficient for large messages.</remarks>
		public void ApplyDispatchBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, DispatchRuntime dispatchRuntime)
		{
			// Only a ValidatedNamedPipeChannelListener yields a proxy; any other listener gives
			// null and the call is skipped.
			var bindingProxy = BindingProxy.Create(dispatchRuntime.ChannelDispatcher.Listener);
			bindingProxy?.Update(TransferMode);
		}

		/// <summary>Configures MaxReceivedMessageSize and MaxBufferPoolSize to according to the transfer mode. The default setting of 64KB is not sufficient for large messages.</summary>
		/// <param name="contractDescription">The description of the contract.</param>
		/// <param name="endpoint">The service endpoint.</param>
		/// <param name="clientRuntime">The request/reply ClientRuntime.</param>
		public void ApplyClientBehavior(ContractDescription contractDescription, ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
			// Changes the endpoint's own Binding object. Unsupported binding types give null, and
			// nothing changes.
			var bindingProxy = BindingProxy.Create(endpoint.Binding);
			bindingProxy?.Update(TransferMode);
		}
		/// <summary>
		/// Adds no binding parameters; all settings are written straight onto the binding or
		/// binding element.
		/// </summary>
		public void AddBindingParameters(ContractDescription contractDescription, ServiceEndpoint endpoint, BindingParameterCollection bindingParameters) { }

		/// <summary>
		/// Adapter over the binding types that carry TransferMode, MaxBufferPoolSize and
		/// MaxReceivedMessageSize, with each subclass forwarding the three properties to the object
		/// it wraps.
		/// </summary>
		private abstract class BindingProxy
		{
			public abstract TransferMode TransferMode { get; set; }
			public abstract long MaxBufferPoolSize { get; set; }
			public abstract long MaxReceivedMessageSize { get; set; }

			/// <summary>
			/// Buffered mode pools 2 * 1024 * 1024 = 2,097,152 bytes and accepts messages up to a
			/// sixteenth of that, 131,072 bytes. The streamed modes pool nothing and accept up to
			/// int.MaxValue, 2,147,483,647 bytes.
			/// </summary>
			public void Update(TransferMode transferMode)
			{
				switch (transferMode)
				{
					case TransferMode.Buffered:
						MaxBufferPoolSize = 2 * 1024 * 1024;
						// Reads the pool size back through the proxy, so this line must stay after
						// the one that sets it.
						MaxReceivedMessageSize = MaxBufferPoolSize / 16;
						break;
					case TransferMode.Streamed:
					case TransferMode.StreamedRequest:
					case TransferMode.StreamedResponse:
						MaxBufferPoolSize = 0;
						MaxReceivedMessageSize = int.MaxValue;
						break;
					default:
						// Reached only by a value outside the four TransferMode members. It throws
						// before any property is touched, leaving the binding unchanged.
						throw new ArgumentOutOfRangeException();
				}
				TransferMode = transferMode;
			}

			/// <summary>
			/// Tests the binding's runtime type in turn, so a subclass of one of the three types
			/// matches its base type's proxy.
			/// </summary>
			[SuppressMessage("Style", "IDE0019:Use pattern matching")]
			public static BindingProxy Create(Binding binding)
			{
				if (binding is NetTcpBinding netTcpBinding)
					return new NetTcpBindingProxy(netTcpBinding);
				if (binding is NetNamedPipeBinding netNamedPipeBinding)
					return new NetNamedPipeBindingProxy(netNamedPipeBinding);
				if (binding is ValidatedNamedPipeBinding validatedNamedPipeBinding)
					return new ValidatedNamedPipeBindingProxy(validatedNamedPipeBinding);
				return null;
			}
			/// <summary>
			/// On the service side only the validated pipe listener is recognised; a listener built
			/// for NetTcpBinding or NetNamedPipeBinding gets no proxy.
			/// </summary>
			[SuppressMessage("Style", "IDE0019:Use pattern matching")]
			public static BindingProxy Create(IChannelListener listener)
			{
				if (listener is ValidatedNamedPipeChannelListener validatedNamedPipeChannelListener)
					return new ValidatedNamedPipeTransportBindingElementProxy(validatedNamedPipeChannelListener);
				return null;
			}
		}

		/// <summary>
		/// Each concrete proxy keeps the wrapped object read-only and reads and writes its three
		/// properties straight through, holding no values of its own.
		/// </summary>
		[SuppressMessage("Style", "IDE0019:Use pattern matching")]
		private sealed class NetTcpBindingProxy : BindingProxy
		{
			private readonly NetTcpBinding _Binding;

			public sealed override TransferMode TransferMode { get => _Binding.TransferMode; set => _Binding.TransferMode = value; }
			public sealed override long MaxBufferPoolSize { get => _Binding.MaxBufferPoolSize; set => _Binding.MaxBufferPoolSize = value; }
			public sealed override long MaxReceivedMessageSize { get => _Binding.MaxReceivedMessageSize; set => _Binding.MaxReceivedMessageSize = value; }

			public NetTcpBindingProxy(NetTcpBinding binding)
			{
				_Binding = binding;
			}
		}
		[SuppressMessage("Style", "IDE0019:Use pattern matching")]
		private sealed class NetNamedPipeBindingProxy : BindingProxy
		{
			private readonly NetNamedPipeBinding _Binding;

			public sealed override TransferMode TransferMode { get => _Binding.TransferMode; set => _Binding.TransferMode = value; }
			public sealed override long MaxBufferPoolSize { get => _Binding.MaxBufferPoolSize; set => _Binding.MaxBufferPoolSize = value; }
			public sealed override long MaxReceivedMessageSize { get => _Binding.MaxReceivedMessageSize; set => _Binding.MaxReceivedMessageSize = value; }

			public NetNamedPipeBindingProxy(NetNamedPipeBinding binding)
			{
				_Binding = binding;
			}
		}
		/// <summary>
		/// ValidatedNamedPipeBinding forwards these properties to its own transport binding
		/// element.
		/// </summary>
		[SuppressMessage("Style", "IDE0019:Use pattern matching")]
		private sealed class ValidatedNamedPipeBindingProxy : BindingProxy
		{
			private readonly ValidatedNamedPipeBinding _Binding;

			public sealed override TransferMode TransferMode { get => _Binding.TransferMode; set => _Binding.TransferMode = value; }
			public sealed override long MaxBufferPoolSize { get => _Binding.MaxBufferPoolSize; set => _Binding.MaxBufferPoolSize = value; }
			public sealed override long MaxReceivedMessageSize { get => _Binding.MaxReceivedMessageSize; set => _Binding.MaxReceivedMessageSize = value; }

			public ValidatedNamedPipeBindingProxy(ValidatedNamedPipeBinding binding)
			{
				_Binding = binding;
			}
		}
		[SuppressMessage("Style", "IDE0019:Use pattern matching")]
		private sealed class ValidatedNamedPipeTransportBindingElementProxy : BindingProxy
		{
			private readonly ValidatedNamedPipeTransportBindingElement _BindingElement;

			public sealed override TransferMode TransferMode { get => _BindingElement.TransferMode; set => _BindingElement.TransferMode = value; }
			public sealed override long MaxBufferPoolSize { get => _BindingElement.MaxBufferPoolSize; set => _BindingElement.MaxBufferPoolSize = value; }
			public sealed override long MaxReceivedMessageSize { get => _BindingElement.MaxReceivedMessageSize; set => _BindingElement.MaxReceivedMessageSize = value; }

			public ValidatedNamedPipeTransportBindingElementProxy(ValidatedNamedPipeChannelListener listener)
			{
				// Wraps the binding element exposed by the listener, so the change lands on the
				// listener's element rather than on an endpoint binding.
				_BindingElement = listener.BindingElement;
			}
			/// <summary>
			/// Wraps a binding element directly, without a listener.
			/// </summary>
			public ValidatedNamedPipeTransportBindingElementProxy(ValidatedNamedPipeTransportBindingElement bindingElement)
			{
				_BindingElement = bindingElement;
			}
		}
	}
}
