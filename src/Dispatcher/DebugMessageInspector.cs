/*
 * Client message inspector that leaves every outgoing request and incoming reply unchanged and
 * returns null as correlation state.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Dispatcher;

namespace Torritix.Asimov.ServiceModel.Dispatcher
{
    public sealed class DebugMessageInspector : IClientMessageInspector
    {
        public object BeforeSendRequest(ref Message request, IClientChannel channel)
        {
            return null;
        }

        public void AfterReceiveReply(ref Message reply, object correlationState)
        {
        }
    }
}
