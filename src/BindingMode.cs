/*
 * Lists the three binding kinds a service endpoint can be configured with.
 */
namespace Torritix.Asimov.ServiceModel
{
    public enum BindingMode
    {
        NetTcpBinding,
        NetNamedPipeBinding,
        ValidatedNamedPipeBinding
    }
}
