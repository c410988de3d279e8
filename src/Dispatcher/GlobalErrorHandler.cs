/*
 * Carries typed fault details across a SOAP 1.2 channel by tagging each fault with the
 * assembly-qualified name of its detail type. On the service side, ProvideFault turns errors that
 * implement IFaultException into a fault message and adds a header that names the type argument.
 * On the client side, AfterReceiveReply reads that header, deserializes the fault body with the
 * Fault schema class, and throws a FaultException of that detail type. The client half acts only
 * on faults that carry this header.
 */
using Torritix.Asimov.FrameworkCore;
using Torritix.Asimov.ServiceModel.Schema;
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;
using System.Xml;
using System.Xml.Serialization;

namespace Torritix.Asimov.ServiceModel.Dispatcher
{
    public sealed class GlobalErrorHandler : IErrorHandler, IClientMessageInspector
    {
        /// <summary>
        /// ProvideFault writes the header under this name and namespace, and AfterReceiveReply
        /// looks it up with the same pair, so both sides must agree on them.
        /// </summary>
        private const string DETAIL_TYPE_FULL_NAME_NAME = "DetailTypeFullName";

        private const string HEADER_NAMESPACE = "http://global.schema.org/globalerrorhandler";

        private const string FAULT_ACTION = "http://schemas.microsoft.com/net/2005/12/windowscommunicationfoundation/dispatcher/fault";

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
            // Any other envelope version throws below. Errors that are not IFaultException, or
            // whose converted exception is not generic with exactly one type argument, leave fault
            // as it was passed in.
            if (version.Envelope == MessageVersion.Soap12.Envelope)
            {
                IFaultException objFaultException = error as IFaultException;
                if (objFaultException != null)
                {
                    FaultException objFaultExceptionFromException = objFaultException.ToFaultException();
                    Type objFaultExceptionType = objFaultExceptionFromException.GetType();

                    if (objFaultExceptionType.IsGenericType)
                    {
                        Type[] arrayOfTypeArguments = objFaultExceptionType.GetGenericArguments();
                        if (arrayOfTypeArguments.Length == 1)
                        {
                            Type typeArgument = arrayOfTypeArguments[0];
                            MessageFault objMessageFault = objFaultExceptionFromException.CreateMessageFault();
                            fault = Message.CreateMessage(version, objMessageFault, FAULT_ACTION);
                            // The type argument's assembly-qualified name lets the client rebuild
                            // the exact detail type. For example, a FaultException<Foo> sends
                            // Foo's full name.
                            fault.Headers.Add(MessageHeader.CreateHeader(DETAIL_TYPE_FULL_NAME_NAME, HEADER_NAMESPACE, FrameworkCore.ObjectExtension.System_Type.GetAssemblyQualifiedNameCached(typeArgument)));
                        }
                    }
                }
            }
            else
            {
                throw new InvalidOperationException(string.Format("{0} ({1}) is not supported for providing a fault", nameof(MessageVersion), version));
            }
        }

        public bool HandleError(Exception error)
        {
            // Returning false leaves the error marked as not handled by this handler.
            return false;
        }

        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
            if (reply.IsFault)
            {
                MessageHeaders objHeaders = reply.Headers;
                int intDetailTypeFullNameIndex = objHeaders.FindHeader(DETAIL_TYPE_FULL_NAME_NAME, HEADER_NAMESPACE);
                // FindHeader returns -1 when the header is absent, so faults from other sources
                // are left to the client's normal fault handling.
                if (0 <= intDetailTypeFullNameIndex)
                {
                    using (XmlDictionaryReader readerDetailTypeFullName = objHeaders.GetReaderAtHeader(intDetailTypeFullNameIndex))
                    using (XmlDictionaryReader readerFault = reply.GetReaderAtBodyContents())
                    {
                        XmlSerializer objSerializerFault = new XmlSerializer(typeof(Fault));
                        Fault objFault = (Fault)objSerializerFault.Deserialize(readerFault);

                        // ToFaultException resolves the named type, deserializes the single detail
                        // element with DataContractSerializer and builds a FaultException<T>.
                        // Throwing it makes the client call fail with that typed exception instead
                        // of returning the reply.
                        FaultException objFaultException = objFault.ToFaultException(readerDetailTypeFullName.ReadString());
                        if (null != objFaultException)
                        {
                            throw objFaultException;
                        }

                        throw new InvalidOperationException("Unable to translate received fault exception into a concrete type");
                    }
                }
            }
        }
    }
}
