using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Torritix.Asimov.ServiceModel.Tests
{
    [ServiceContract]
    public interface ICalculator
    {
        [OperationContract]
        int Divide(int dividend, int divisor);
    }

    public class Calculator : ICalculator
    {
        public int Divide(int dividend, int divisor)
        {
            return dividend / divisor;
        }
    }

    /// <summary>
    /// Mono's encoding element does not add itself to the binding parameters, as .NET Framework's
    /// does; a host or client that runs a custom transport on Mono adds it (shared/gaps.md).
    /// </summary>
    public class MonoEncodingBehavior : IEndpointBehavior
    {
        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            if (Type.GetType("Mono.Runtime") != null)
                bindingParameters.Add(endpoint.Binding.CreateBindingElements().Find<MessageEncodingBindingElement>());
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime) { }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher) { }

        public void Validate(ServiceEndpoint endpoint) { }
    }
}
