using System;
using System.ServiceModel.Channels;
using Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe;

namespace Torritix.Asimov.ServiceModel
{
    public sealed class Endpoint
    {
        public System.ServiceModel.Channels.Binding Binding { get; }

        public Uri AddressUri { get; }

        public Endpoint(Binding binding, string endpointPath)
        {
            Binding = binding;
            AddressUri = new UriBuilder(binding.Scheme, "localhost")
            {
                Path = endpointPath
            }.Uri;
        }

        public Endpoint(Binding binding, Uri addressUri)
        {
            Binding = binding;
            AddressUri = addressUri;
        }
    }
}
