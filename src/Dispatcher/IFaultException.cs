/*
 * Lets an exception type convert itself into a WCF FaultException.
 */
using System.ServiceModel;

namespace Torritix.Asimov.ServiceModel.Dispatcher
{
    public interface IFaultException
    {
        FaultException ToFaultException();
    }
}
