/*
 * Tests EndpointFactory, which turns a BindingMode and a path or full URI into a binding plus an
 * address. The theory checks the binding type, the localhost address scheme and the configure
 * callback for each mode. The last test hosts Calculator on the produced TCP endpoint and makes a
 * real call over loopback.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe;
using Xunit;

namespace Torritix.Asimov.ServiceModel.Tests
{
    public class EndpointFactoryTests
    {
        [Theory]
        [InlineData(BindingMode.NetTcpBinding, typeof(NetTcpBinding), "net.tcp")]
        [InlineData(BindingMode.NetNamedPipeBinding, typeof(NetNamedPipeBinding), "net.pipe")]
        [InlineData(BindingMode.ValidatedNamedPipeBinding, typeof(ValidatedNamedPipeBinding), "net.pipe")]
        public void EachModeGivesItsBindingAtALocalhostAddress(BindingMode mode, Type bindingType, string scheme)
        {
            Binding configured = null;
            // The callback receives the binding the factory builds, and the test keeps it to check
            // it is the same instance the endpoint carries.
            Endpoint endpoint = EndpointFactory.Create(mode, "/services/calculator", binding => configured = binding);

            Assert.IsType(bindingType, endpoint.Binding);
            Assert.Same(endpoint.Binding, configured);
            Assert.Equal(scheme + "://localhost/services/calculator", endpoint.AddressUri.ToString());
        }

        [Fact]
        public void UnknownModeThrows()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => EndpointFactory.Create((BindingMode) 42, "/calculator"));
        }

        [Fact]
        public void NetTcpEndpointCarriesACallOnLoopback()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped at once so
            // the service host can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint) listener.LocalEndpoint).Port;
            listener.Stop();

            Endpoint endpoint = EndpointFactory.Create(BindingMode.NetTcpBinding, new Uri("net.tcp://localhost:" + port + "/calculator"));
            Assert.Equal(SecurityMode.Transport, ((NetTcpBinding) endpoint.Binding).Security.Mode);
            var host = new ServiceHost(typeof(Calculator));
            host.AddServiceEndpoint(typeof(ICalculator), endpoint.Binding, endpoint.AddressUri);
            host.Open();
            try
            {
                using (var factory = new ChannelFactory<ICalculator>(endpoint.Binding, new EndpointAddress(endpoint.AddressUri)))
                {
                    // 35 / 7 = 5 comes back over a TCP connection with transport security, so host
                    // and client agree on the produced binding.
                    Assert.Equal(5, factory.CreateChannel().Divide(35, 7));
                }
            }
            finally
            {
                host.Close(TimeSpan.FromSeconds(10));
            }
        }
    }
}
