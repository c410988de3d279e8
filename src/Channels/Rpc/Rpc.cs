namespace Torritix.Asimov.ServiceModel.Channels.Rpc
{
    /// <summary>
    /// Constants shared by both the client and the server.
    /// </summary>
    public sealed class Rpc
    {
        public const string URI_SCHEME = "net.rpc";

        /// <summary>
        /// Upper bound, in bytes, for the encoder buffer when a message is written.
        /// </summary>
        public const int MAX_BUFFER_SIZE = 65536;
    }
}
