/*
 * Tests GlobalErrorHandler on both sides of a call. ProvideFault turns a service exception into a
 * fault message, and AfterReceiveReply turns that message back into a typed exception on the
 * client. An exception becomes a fault only if it implements IFaultException, which supplies the
 * FaultException to send.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Torritix.Asimov.ServiceModel.Dispatcher;
using Xunit;

namespace Torritix.Asimov.ServiceModel.Tests
{
    [DataContract]
    public class CalculationFault
    {
        [DataMember]
        public string Operation { get; set; }

        [DataMember]
        public int Code { get; set; }
    }

    /// <summary>
    /// Its fault carries detail, a reason and a code with a namespaced subcode, so the round trip
    /// can check every part.
    /// </summary>
    public class CalculationException : Exception, IFaultException
    {
        public FaultException ToFaultException()
        {
            return new FaultException<CalculationFault>(new CalculationFault { Operation = "Divide", Code = 7 },
                new FaultReason("Division by zero"), new FaultCode("Sender", new FaultCode("DivideByZero", "urn:calc")));
        }
    }

    public class GlobalErrorHandlerTests
    {
        /// <summary>
        /// xUnit builds a new test class instance for each test, so each test gets its own handler.
        /// </summary>
        private readonly GlobalErrorHandler _Handler = new GlobalErrorHandler();

        [Fact]
        public void TypedFaultCrossesTheWireAndIsRebuilt()
        {
            Message fault = null;
            _Handler.ProvideFault(new CalculationException(), MessageVersion.Soap12WSAddressing10, ref fault);

            // The same fault message is fed to the client side, which throws FaultException of the
            // detail type with the detail, reason and codes rebuilt.
            var error = Assert.Throws<FaultException<CalculationFault>>(() => _Handler.AfterReceiveReply(ref fault, null));
            Assert.Equal("Divide", error.Detail.Operation);
            Assert.Equal(7, error.Detail.Code);
            Assert.Equal("Division by zero", error.Reason.ToString());
            Assert.Equal("Sender", error.Code.Name);
            Assert.Equal("DivideByZero", error.Code.SubCode.Name);
            Assert.Equal("urn:calc", error.Code.SubCode.Namespace);
        }

        [Fact]
        public void Soap11IsNotSupported()
        {
            Message fault = null;
            Assert.Throws<InvalidOperationException>(() => _Handler.ProvideFault(new CalculationException(), MessageVersion.Soap11, ref fault));
        }

        [Fact]
        public void ErrorThatIsNoFaultExceptionLeavesTheFault()
        {
            Message fault = Message.CreateMessage(MessageVersion.Soap12WSAddressing10, "urn:original");
            Message original = fault;
            _Handler.ProvideFault(new InvalidOperationException(), MessageVersion.Soap12WSAddressing10, ref fault);
            // An exception without IFaultException leaves the reference as it was, so the message
            // passed in is kept.
            Assert.Same(original, fault);
        }

        [Fact]
        public void FaultWithoutDetailTypeHeaderPassesThrough()
        {
            Message reply = Message.CreateMessage(MessageVersion.Soap12WSAddressing10,
                MessageFault.CreateFault(new FaultCode("Receiver"), "plain"), "urn:fault");
            Message original = reply;
            // A fault that lacks the detail type header is neither thrown nor replaced.
            _Handler.AfterReceiveReply(ref reply, null);
            Assert.Same(original, reply);
        }
    }
}
