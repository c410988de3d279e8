/*
 * Names the two directions of a transfer: request and response.
 */
namespace Torritix.Asimov.ServiceModel.Channels
{
    internal enum TransferDirection
    {
        Request,
        Response
    }
}
