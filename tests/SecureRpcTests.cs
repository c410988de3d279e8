/*
 * Tests the SecureRpcBinding transport with Calculator over net.rpc addresses. The cases are a
 * hosted call round trip, a call to an address nothing serves, a receive that times out, and
 * reopening an aborted listener's address. Each address carries a new GUID, so tests never meet
 * each other's listeners. MonoEncodingBehavior goes on both host and client endpoints; the raw
 * channel tests instead put the text encoding element straight into the binding parameters.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading.Tasks;
using System.Xml;
using Torritix.Asimov.ServiceModel.Channels.Rpc;
using Xunit;

namespace Torritix.Asimov.ServiceModel.Tests
{
    public class SecureRpcTests
    {
        private static ICalculator CreateClient(ChannelFactory<ICalculator> factory)
        {
            // Added before CreateChannel, because endpoint behaviors are applied when the factory
            // opens.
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
                    // A second call on the same channel must still get its own reply.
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
                // The transport's InvalidOperationException reaches the caller with the message
                // NotConnected, not as a WCF endpoint exception.
                Assert.Equal("NotConnected", error.Message);
            }

            // The overload without a timeout fails the same way.
            IChannelFactory<IRequestChannel> channelFactory = new SecureRpcBinding("calculator")
                .BuildChannelFactory<IRequestChannel>(new BindingParameterCollection { new TextMessageEncodingBindingElement() });
            // The factory is built by hand from the binding, so it gets its encoder from the
            // parameters above and must be opened before it creates channels.
            channelFactory.Open();
            IRequestChannel channel = channelFactory.CreateChannel(address);
            channel.Open();
            Message request = Message.CreateMessage(MessageVersion.Default, "urn:divide");
            request.Headers.MessageId = new UniqueId();
            Assert.Throws<InvalidOperationException>(() => channel.Request(request));
            channelFactory.Close();
        }

        [Fact]
        public void ReceiveWithNothingSentEndsAtItsTimeout()
        {
            IChannelListener<IReplyChannel> listener = new SecureRpcBinding("calculator").BuildChannelListener<IReplyChannel>(
                new Uri("net.rpc://localhost/idle-" + Guid.NewGuid().ToString("N")),
                new BindingParameterCollection { new TextMessageEncodingBindingElement() });
            listener.Open();
            IReplyChannel channel = listener.AcceptChannel();
            channel.Open();

            // The receive runs on another task so the test can cap its wait at 10 seconds; it must
            // end after about 200 ms by returning false, not by throwing.
            Task<bool> receiving = Task.Run(() => channel.TryReceiveRequest(TimeSpan.FromMilliseconds(200), out _));

            Assert.True(receiving.Wait(TimeSpan.FromSeconds(10)));
            Assert.False(receiving.Result);
            listener.Close();
        }

        [Fact]
        public void AbortedListenerFreesItsAddress()
        {
            var address = new Uri("net.rpc://localhost/calculator-" + Guid.NewGuid().ToString("N"));
            // The second pass opens the same address again, which succeeds only if Abort released
            // it.
            for (int attempt = 0; attempt < 2; attempt++)
            {
                IChannelListener<IReplyChannel> listener = new SecureRpcBinding("calculator").BuildChannelListener<IReplyChannel>(
                    address, new BindingParameterCollection { new TextMessageEncodingBindingElement() });
                listener.Open();
                listener.Abort();
            }
        }
    }
}
