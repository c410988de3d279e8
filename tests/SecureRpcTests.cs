using System;
using System.ServiceModel;
using Torritix.Asimov.ServiceModel.Channels.Rpc;
using Xunit;

namespace Torritix.Asimov.ServiceModel.Tests
{
    public class SecureRpcTests
    {
        private static ICalculator CreateClient(ChannelFactory<ICalculator> factory)
        {
            factory.Endpoint.EndpointBehaviors.Add(new MonoEncodingBehavior());
            return factory.CreateChannel();
        }

        [Fact]
        public void ServiceHostAndClientExchangeCalls()
        {
            var address = new Uri("net.rpc://localhost/calculator-" + Guid.NewGuid().ToString("N"));
            var host = new ServiceHost(typeof(Calculator));
            host.AddServiceEndpoint(typeof(ICalculator), new SecureRpcBinding("calculator"), address)
                .EndpointBehaviors.Add(new MonoEncodingBehavior());
            host.Open();
            try
            {
                using (var factory = new ChannelFactory<ICalculator>(new SecureRpcBinding("calculator"), new EndpointAddress(address)))
                {
                    ICalculator client = CreateClient(factory);
                    Assert.Equal(42, client.Divide(84, 2));
                    Assert.Equal(3, client.Divide(9, 3));
                }
            }
            finally
            {
                host.Close(TimeSpan.FromSeconds(10));
            }
        }

        [Fact]
        public void CallToAServiceThatNothingHostsThrows()
        {
            var address = new EndpointAddress("net.rpc://localhost/nobody-" + Guid.NewGuid().ToString("N"));
            using (var factory = new ChannelFactory<ICalculator>(new SecureRpcBinding("calculator"), address))
            {
                ICalculator client = CreateClient(factory);
                var error = Assert.Throws<InvalidOperationException>(() => client.Divide(1, 1));
                Assert.Equal("NotConnected", error.Message);
            }
        }
    }
}
