/*
 * Attaches one shared data contract resolver to every operation of an endpoint's contract, for
 * both service dispatch and client use. Each operation receives the resolver through its
 * DataContractSerializerOperationBehavior. That behavior is created and added when the operation
 * has none, so the serializer of each operation consults the resolver when it maps types.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Torritix.Asimov.FrameworkCore.Serialization;

namespace Torritix.Asimov.ServiceModel.Description
{
    public sealed class GlobalDataContractResolverBehavior : IEndpointBehavior
    {
        /// <summary>
        /// One instance is created per behavior and shared by all the operations it touches.
        /// </summary>
        private readonly GlobalDataContractResolver _Resolver;

        public GlobalDataContractResolverBehavior()
        {
            _Resolver = new GlobalDataContractResolver();
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            AddResolver(endpoint.Contract);
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            AddResolver(endpoint.Contract);
        }

        /// <summary>
        /// Count is used only to run TryAddResolver over each operation. The result is the number
        /// of non-null operations handled, and both callers discard it.
        /// </summary>
        private int AddResolver(ContractDescription contractDescription)
        {
            return contractDescription.Operations.Count(TryAddResolver);
        }

        private bool TryAddResolver(OperationDescription operationDescription)
        {
            if (operationDescription != null)
            {
                DataContractSerializerOperationBehavior operationBehavior = operationDescription.Behaviors.Find<DataContractSerializerOperationBehavior>();
                if (operationBehavior == null)
                {
                    // A new serializer behavior is added when none exists, so no operation is left
                    // without the resolver. An existing behavior is reused, and any resolver it
                    // already had is replaced.
                    operationDescription.Behaviors.Add(operationBehavior = new DataContractSerializerOperationBehavior(operationDescription));
                }
                operationBehavior.DataContractResolver = _Resolver;
                return true;
            }
            return false;
        }
    }
}
