/*
 * Tests ValidatedNamedPipeChannel and its binding over real named pipes. The constructor connects
 * a fresh server and client pipe under a random name. Each test sends through a channel around the
 * client end and receives through one around the server end, using the text encoder with signature
 * checking on. Later tests cover how a pipe name is derived from an address, and a request channel
 * from the binary binding talking to a server the test runs itself. Receive failures come back as
 * a FlagResult whose error type is checked, not as exceptions.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.ServiceModel.Channels;
using Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe;
using Torritix.Asimov.ServiceModel.Description;
using Xunit;

namespace Torritix.Asimov.ServiceModel.Tests
{
    public class ValidatedNamedPipeTests : IDisposable
    {
        private static readonly Uri Address = new Uri("net.pipe://localhost/calculator");
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        // The channel takes any encoder. Mono's binary encoder has no buffered read or write, so
        // the channel is tried with the text encoder, and the binding's own (binary) only streamed.
        private readonly MessageEncoder _Encoder = new TextMessageEncodingBindingElement().CreateMessageEncoderFactory().Encoder;
        private readonly MessageEncoder _BinaryEncoder = new BinaryMessageEncodingBindingElement().CreateMessageEncoderFactory().Encoder;
        /// <summary>
        /// A pool size of 0 keeps no buffers between uses, and the int.MaxValue limit lets any size
        /// be taken.
        /// </summary>
        private readonly BufferManager _BufferManager = BufferManager.CreateBufferManager(0, int.MaxValue);
        private readonly NamedPipeServerStream _Server;
        private readonly NamedPipeClientStream _Client;

        public ValidatedNamedPipeTests()
        {
            // A random name keeps each test's pipes apart; the server waits on another task
            // because WaitForConnection blocks until the client's Connect, allowed 10 seconds,
            // succeeds.
            string name = Guid.NewGuid().ToString("N");
            _Server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            _Client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            Task connecting = Task.Run(() => _Server.WaitForConnection());
            _Client.Connect(10000);
            connecting.Wait();
        }

        /// <summary>
        /// xUnit disposes the class after each test, closing both pipe ends.
        /// </summary>
        public void Dispose()
        {
            _Client.Dispose();
            _Server.Dispose();
        }

        private ValidatedNamedPipeChannel<TPipeStream> Channel<TPipeStream>(TPipeStream pipe, TransferMode mode, long maxReceivedMessageSize = 65536)
            where TPipeStream : PipeStream
        {
            // Signature checking is on and the size limit defaults to 65536 bytes; tests pass a
            // smaller limit to force quota errors.
            var element = new ValidatedNamedPipeTransportBindingElement(false, new DevelopmentMode(true))
            {
                TransferMode = mode,
                MaxReceivedMessageSize = maxReceivedMessageSize
            };
            return new ValidatedNamedPipeChannel<TPipeStream>(element, pipe, _BufferManager, _Encoder);
        }

        private static Message CreateMessage(string text, UniqueId relatesTo = null)
        {
            Message message = Message.CreateMessage(MessageVersion.Default, "urn:divide", text);
            message.Headers.MessageId = new UniqueId();
            message.Headers.RelatesTo = relatesTo;
            return message;
        }

        private void Send(TransferMode mode, Message message)
        {
            // Each send uses a new client-side channel over the same pipe with no message lock, so
            // messages queue on the pipe in order.
            Channel(_Client, mode).SendMessage(null, TransferDirection.Request, message, Address, Timeout);
        }

        [Theory]
        [InlineData(TransferMode.Buffered)]
        [InlineData(TransferMode.Streamed)]
        public void MessageArrivesWhole(TransferMode mode)
        {
            string text = new string('x', 6000);
            Send(mode, CreateMessage(text));

            // The receive succeeds only when the whole 6000-character body is read back, in either
            // transfer mode.
            FlagResult<Message> result = Channel(_Server, mode).ReceiveMessage(null, TransferDirection.Request, Address, Timeout);

            Assert.True(result.IsSucceeded);
            Assert.Equal("urn:divide", result.Value.Headers.Action);
            Assert.Equal(text, result.Value.GetBody<string>());
        }

        [Theory]
        [InlineData(TransferMode.Buffered)]
        [InlineData(TransferMode.Streamed)]
        public async Task PredicateSkipsAReplyThatRelatesToAnotherRequest(TransferMode mode)
        {
            var wanted = new UniqueId();
            // The receive starts first so the 20000-character message has a reader draining the
            // pipe while it is written; the predicate rejects it by its RelatesTo, and the channel
            // reads on to the second message.
            Task<FlagResult<Message>> receiving = Task.Run(() => Channel(_Server, mode).ReceiveMessage(null, TransferDirection.Request, Address, Timeout,
                message => message.Headers.RelatesTo == wanted));
            Send(mode, CreateMessage(new string('o', 20000), new UniqueId()));
            Send(mode, CreateMessage("wanted", wanted));

            Assert.Equal("wanted", (await receiving).Value.GetBody<string>());
        }

        [Fact]
        public void LengthOverTheLimitIsAQuotaError()
        {
            Send(TransferMode.Buffered, CreateMessage(new string('x', 5000)));

            // The sender allows 65536 bytes but the receiver only 1000, so the 5000-character
            // message fails on receive as a quota error inside the result.
            FlagResult<Message> result = Channel(_Server, TransferMode.Buffered, 1000).ReceiveMessage(null, TransferDirection.Request, Address, Timeout);

            Assert.True(result.Is<QuotaExceededException>());
        }

        [Fact]
        public void FailedBufferedSendFreesTheMessageLock()
        {
            // The lock is taken and passed into the send; the 5000-character message exceeds the
            // sender's 1000-byte limit, so the send throws.
            var context = new MessageSynchronizationContext();

            Assert.ThrowsAny<CommunicationException>(() => Channel(_Client, TransferMode.Buffered, 1000)
                .SendMessage(context.Lock(), TransferDirection.Response, CreateMessage(new string('x', 5000)), null, Timeout));

            // Taking the lock again on another task within 10 seconds shows the failed send
            // released it.
            Assert.True(Task.Run(() => context.Lock()).Wait(Timeout));
        }

        [Fact]
        public void FrameCutShortIsAnInvalidMessage()
        {
            // An int of 100 and ten zero bytes are written, then disposing the writer closes the
            // client end, so the server reads a frame that ends too soon.
            using (var writer = new BinaryWriter(_Client))
            {
                writer.Write(100);
                writer.Write(new byte[10]);
            }

            FlagResult<Message> result = Channel(_Server, TransferMode.Buffered).ReceiveMessage(null, TransferDirection.Request, Address, Timeout);

            Assert.True(result.Is<InvalidMessageException>());
        }

        [Fact]
        public void NothingSentIsATimeout()
        {
            // With nothing sent, the 200 ms limit ends the receive as a TimeoutException result.
            FlagResult<Message> result = Channel(_Server, TransferMode.Buffered).ReceiveMessage(null, TransferDirection.Request, Address, TimeSpan.FromMilliseconds(200));

            Assert.True(result.Is<TimeoutException>());
        }

        private static string PipeName(Uri address)
        {
            // A channel manager is built only to call GeneratePipeName; its context needs an
            // encoder element in the parameters.
            var binding = new ValidatedNamedPipeBinding();
            var context = new BindingContext(new CustomBinding(binding), new BindingParameterCollection { new BinaryMessageEncodingBindingElement() });
            var manager = new ValidatedNamedPipeChannelManager(binding.CreateBindingElements().Find<ValidatedNamedPipeTransportBindingElement>(), context);
            return manager.GeneratePipeName(address);
        }

        [Fact]
        public void PipeNameIsAHashOfThePathAlone()
        {
            string name = PipeName(new Uri("net.pipe://localhost/services/calculator"));

            // The name is 64 lowercase hex digits. The second URI differs in scheme, host and port
            // but shares the path, and it gives the same name; a different path does not.
            Assert.Matches("^[0-9a-f]{64}$", name);
            Assert.Equal(name, PipeName(new Uri("net.tcp://otherhost:1234/services/calculator")));
            Assert.NotEqual(name, PipeName(new Uri("net.pipe://localhost/services/other")));
        }

        private static IChannelFactory<IRequestChannel> CreateFactory()
        {
            var binding = new ValidatedNamedPipeBinding { TransferMode = TransferMode.Streamed };
            var factory = binding.BuildChannelFactory<IRequestChannel>(new BindingParameterCollection { new BinaryMessageEncodingBindingElement() });
            factory.Open();
            return factory;
        }

        [Fact]
        public async Task RequestChannelGetsItsReplyFromAServerUnderTheDerivedPipeName()
        {
            var address = new Uri("net.pipe://localhost/calculator-" + Guid.NewGuid().ToString("N"));
            string pipeName = PipeName(address);
            // The test itself plays the listener: it holds a mutex in the Global namespace and a
            // server pipe, both under the derived name, and answers one request.
            using (new Mutex(false, "Global\\" + pipeName))
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                Task serving = Task.Run(() =>
                {
                    server.WaitForConnection();
                    Message request = _BinaryEncoder.ReadMessage(new InputMessageStream(null, server, true), 65536);
                    // The reply relates to the request's MessageId so the request channel can pair
                    // it with its call.
                    Message reply = CreateMessage("reply to " + request.GetBody<string>(), request.Headers.MessageId);
                    using (var output = new OutputMessageStream(null, server, true))
                    {
                        _BinaryEncoder.WriteMessage(reply, output);
                    }
                });

                IChannelFactory<IRequestChannel> factory = CreateFactory();
                IRequestChannel channel = factory.CreateChannel(new EndpointAddress(address));
                channel.Open();
                // The request goes out as framed binary data under the derived name, and the body
                // of the server's reply comes back.
                Message answer = channel.Request(CreateMessage("9 / 3"), Timeout);

                Assert.Equal("reply to 9 / 3", answer.GetBody<string>());
                await serving;
                // The factory stays open: the channel's message lock is held until the reply's
                // stream is closed, which Mono's streamed message does not do, so a close would wait.
            }
        }

        [Fact]
        public void RequestChannelWithNoListenerIsNotFound()
        {
            IChannelFactory<IRequestChannel> factory = CreateFactory();
            IRequestChannel channel = factory.CreateChannel(new EndpointAddress("net.pipe://localhost/nobody-" + Guid.NewGuid().ToString("N")));

            // With no server under the derived name, Open fails with EndpointNotFoundException,
            // and the factory is then aborted, not closed.
            Assert.Throws<EndpointNotFoundException>(() => channel.Open());
            factory.Abort();
        }
    }
}
