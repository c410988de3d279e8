/*
 * Pushes one trace flag and one DevelopmentMode onto the validated named pipe transport of an
 * endpoint, on both the service side and the client side. On the service it reaches the listener's
 * binding element through the channel dispatcher; on the client it sets them on the endpoint's
 * binding itself. Endpoints that use any other transport are left untouched.
 */
using Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Torritix.Asimov.ServiceModel.Description
{
    public sealed class DevelopmentBehavior : IEndpointBehavior
    {
        private readonly bool _IsTraceEnabled;

        private readonly DevelopmentMode _DevelopmentMode;

        public DevelopmentBehavior(bool isTraceEnabled, DevelopmentMode developmentMode)
        {
            _IsTraceEnabled = isTraceEnabled;
            _DevelopmentMode = developmentMode;
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            // Only a listener of the validated named pipe type carries these settings, so any
            // other listener is skipped without error.
            if(endpointDispatcher.ChannelDispatcher.Listener is ValidatedNamedPipeChannelListener listener)
            {
                listener.BindingElement.IsTraceEnabled = _IsTraceEnabled;
                listener.BindingElement.DevelopmentMode = _DevelopmentMode;
            }
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            // The values are written onto the binding object, so every endpoint that shares this
            // binding instance sees them too.
            if (endpoint.Binding is ValidatedNamedPipeBinding binding)
            {
                binding.IsTraceEnabled = _IsTraceEnabled;
                binding.DevelopmentMode = _DevelopmentMode;
            }
        }
    }
}
