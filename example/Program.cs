/*
 * Runs a calculator service and its client in one process over the binding the first argument
 * names, then prints the quotient of the two other arguments or the typed fault for a zero
 * divisor. The host and the client endpoint get the same behaviors from AddBehaviors, and the host
 * is opened before the client calls it. On the server, a zero divisor raises DivisionException,
 * which can turn itself into FaultException<DivisionFault>; the client catches that and prints it.
 * On Mono, a failed call is sent again as a raw message by RequestRaw, and the raw reply goes to
 * GlobalErrorHandler to get the typed fault.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Xml;
using Torritix.Asimov.ServiceModel;
using Torritix.Asimov.ServiceModel.Channels.Rpc;
using Torritix.Asimov.ServiceModel.Description;
using Torritix.Asimov.ServiceModel.Dispatcher;

namespace Example
{
    [ServiceContract]
    [TransferBehavior(TransferMode.Buffered)]
    public interface ICalculator
    {
        [OperationContract]
        int Divide(int dividend, int divisor);
    }

    /// <summary>
    /// The fault detail type; AddBehaviors registers it with KnownFaultContractBehavior on both the
    /// host and the client endpoint.
    /// </summary>
    [DataContract]
    public class DivisionFault
    {
        [DataMember]
        public int Dividend { get; set; }
    }

    /// <summary>Thrown for a zero divisor; turns itself into a typed fault.</summary>
    public class DivisionException : Exception, IFaultException
    {
        /// <summary>
        /// Kept so the fault detail can carry the dividend of the refused call.
        /// </summary>
        private readonly int _Dividend;

        public DivisionException(int dividend) : base("The divisor is zero")
        {
            _Dividend = dividend;
        }

        /// <summary>
        /// For Divide(7, 0) this gives a fault with detail Dividend 7 and the exception message
        /// "The divisor is zero" as its reason.
        /// </summary>
        public FaultException ToFaultException()
        {
            return new FaultException<DivisionFault>(new DivisionFault { Dividend = _Dividend }, new FaultReason(Message));
        }
    }

    public class Calculator : ICalculator
    {
        public int Divide(int dividend, int divisor)
        {
            // A zero divisor is reported as DivisionException, not as the runtime's
            // DivideByZeroException, so it can travel as a typed fault.
            if (divisor == 0)
                throw new DivisionException(dividend);
            // Integer division truncates toward zero: 7 / 2 is 3 and 7 / -2 is -3.
            return dividend / divisor;
        }
    }

    /// <summary>
    /// Registers GlobalErrorHandler where WCF takes it. On Mono it also adds the binding's encoding
    /// element to the binding parameters, which Mono's encoding element does not do itself.
    /// </summary>
    public class ErrorHandlerBehavior : IEndpointBehavior
    {
        /// <summary>
        /// Mono is recognised by its Mono.Runtime type; the lookup runs again on each access.
        /// </summary>
        public static bool IsMono => Type.GetType("Mono.Runtime") != null;

        /// <summary>
        /// One handler per behavior instance serves as the client's message inspector and the
        /// dispatcher's error handler; each AddBehaviors call creates a new behavior, so host and
        /// client hold separate handlers.
        /// </summary>
        private readonly GlobalErrorHandler _Handler = new GlobalErrorHandler();

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
            if (IsMono)
                bindingParameters.Add(endpoint.Binding.CreateBindingElements().Find<MessageEncodingBindingElement>());
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
            clientRuntime.MessageInspectors.Add(_Handler);
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            endpointDispatcher.ChannelDispatcher.ErrorHandlers.Add(_Handler);
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exactly three arguments are required; otherwise usage goes to stderr and the exit
            // code is 2.
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example.exe rpc|tcp|pipe DIVIDEND DIVISOR");
                return 2;
            }
            // int.Parse throws on text that is no 32-bit integer, before any host is created.
            int dividend = int.Parse(args[1]), divisor = int.Parse(args[2]);
            Endpoint endpoint = CreateEndpoint(args[0]);

            using (var host = new ServiceHost(typeof(Calculator)))
            {
                // Behaviors must be on the endpoint before Open, since the host applies them when
                // it opens.
                AddBehaviors(host.AddServiceEndpoint(typeof(ICalculator), endpoint.Binding, endpoint.AddressUri));
                host.Open();

                // The client uses the same binding and address as the host, so it calls the
                // service opened above.
                var factory = new ChannelFactory<ICalculator>(endpoint.Binding, new EndpointAddress(endpoint.AddressUri));
                AddBehaviors(factory.Endpoint);
                try
                {
                    // The channel is created for this single call.
                    Console.WriteLine("{0} / {1} = {2}", dividend, divisor, factory.CreateChannel().Divide(dividend, divisor));
                }
                catch (FaultException<DivisionFault> fault)
                {
                    PrintFault(fault);
                }
                catch (Exception) when (ErrorHandlerBehavior.IsMono)
                {
                    // Mono's proxy fails on a fault before any message inspector sees it: hand the
                    // raw reply to GlobalErrorHandler, as the proxy does on .NET Framework. A reply
                    // that is no typed fault leaves the proxy's exception to be thrown.
                    Message reply = RequestRaw(endpoint, dividend, divisor);
                    // A reply that GlobalErrorHandler turns into FaultException<DivisionFault> is
                    // printed and the program ends with 0.
                    try
                    {
                        new GlobalErrorHandler().AfterReceiveReply(ref reply, null);
                    }
                    catch (FaultException<DivisionFault> fault)
                    {
                        PrintFault(fault);
                        return 0;
                    }
                    // Rethrows the exception of the proxy call, whether the handler returned
                    // normally or threw another type.
                    throw;
                }
                // Reached after a printed quotient or a fault caught on the first catch; the Mono
                // fault path returns before this.
                factory.Close();
            }
            return 0;
        }

        /// <summary>
        /// "rpc" builds its binding and net.rpc URI here; "tcp" and "pipe" leave the address to
        /// EndpointFactory with the path "/Calculator".
        /// </summary>
        private static Endpoint CreateEndpoint(string bindingName)
        {
            switch (bindingName)
            {
                case "rpc":
                    return new Endpoint(new SecureRpcBinding("Calculator"), new Uri("net.rpc://localhost/Calculator"));
                case "tcp":
                    return EndpointFactory.Create(BindingMode.NetTcpBinding, "/Calculator");
                case "pipe":
                    return EndpointFactory.Create(BindingMode.ValidatedNamedPipeBinding, "/Calculator");
                default:
                    // An unknown name fails after the numbers are parsed and before any host
                    // exists.
                    throw new ArgumentException("Unknown binding '" + bindingName + "': use rpc, tcp or pipe");
            }
        }

        /// <summary>
        /// Applied to both host and client endpoint, so both sides resolve the same fault contract
        /// and data types.
        /// </summary>
        private static void AddBehaviors(ServiceEndpoint endpoint)
        {
            endpoint.EndpointBehaviors.Add(new KnownFaultContractBehavior(typeof(DivisionFault)));
            endpoint.EndpointBehaviors.Add(new GlobalDataContractResolverBehavior());
            endpoint.EndpointBehaviors.Add(new DevelopmentBehavior(false, new DevelopmentMode(shouldCheckSignature: true)));
            endpoint.EndpointBehaviors.Add(new ErrorHandlerBehavior());
            // Mono's contract description leaves out the contract type's IContractBehavior
            // attributes, which .NET Framework gathers itself: add those it does not hold.
            if (ErrorHandlerBehavior.IsMono)
                foreach (IContractBehavior behavior in endpoint.Contract.ContractType.GetCustomAttributes(typeof(IContractBehavior), true))
                    if (!endpoint.Contract.Behaviors.Contains(behavior.GetType()))
                        endpoint.Contract.Behaviors.Add(behavior);
        }

        /// <summary>
        /// Sends the call as a raw message and returns the raw reply: over an IRequestChannel, or
        /// over the duplex session channel that NetTcp builds instead.
        /// </summary>
        private static Message RequestRaw(Endpoint endpoint, int dividend, int divisor)
        {
            // Holds the binding's encoding element, as AddBindingParameters adds it on Mono.
            var parameters = new BindingParameterCollection { endpoint.Binding.CreateBindingElements().Find<MessageEncodingBindingElement>() };
            // The body follows the default contract naming: tempuri namespace, an element named
            // after the operation and one per parameter; for 7 and 0 it holds dividend 7 and
            // divisor 0.
            string body = string.Format("<Divide xmlns=\"http://tempuri.org/\"><dividend>{0}</dividend><divisor>{1}</divisor></Divide>", dividend, divisor);
            // This is the default action for Divide on ICalculator when the contract sets no
            // namespace.
            Message request = Message.CreateMessage(endpoint.Binding.MessageVersion, "http://tempuri.org/ICalculator/Divide", XmlReader.Create(new StringReader(body)));
            // A message id and an anonymous ReplyTo let the reply be correlated with this request.
            request.Headers.MessageId = new UniqueId();
            request.Headers.ReplyTo = new EndpointAddress(EndpointAddress.AnonymousUri);
            var address = new EndpointAddress(endpoint.AddressUri);

            // A request channel is used when the binding offers one; otherwise a duplex session is
            // assumed, which fails to build if the binding offers neither.
            if (endpoint.Binding.CanBuildChannelFactory<IRequestChannel>(parameters))
            {
                IChannelFactory<IRequestChannel> factory = endpoint.Binding.BuildChannelFactory<IRequestChannel>(parameters);
                factory.Open();
                IRequestChannel channel = factory.CreateChannel(address);
                channel.Open();
                return channel.Request(request);
            }
            IChannelFactory<IDuplexSessionChannel> sessionFactory = endpoint.Binding.BuildChannelFactory<IDuplexSessionChannel>(parameters);
            sessionFactory.Open();
            IDuplexSessionChannel session = sessionFactory.CreateChannel(address);
            session.Open();
            request.Headers.To = endpoint.AddressUri;
            session.Send(request);
            // The next message on the session is taken as the reply to this single request.
            return session.Receive();
        }

        private static void PrintFault(FaultException<DivisionFault> fault)
        {
            // For a zero divisor with dividend 7 this prints "FaultException<DivisionFault>: The
            // divisor is zero (detail: dividend 7)".
            Console.WriteLine("FaultException<{0}>: {1} (detail: dividend {2})", fault.Detail.GetType().Name, fault.Reason, fault.Detail.Dividend);
        }
    }
}
