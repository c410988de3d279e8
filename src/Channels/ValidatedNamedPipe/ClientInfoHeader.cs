/*
 * Message header that carries the client's Windows user SID as a string, taken from ClientInfo on
 * first use and cached.
 */
using System.ServiceModel.Channels;
using System.Xml;

namespace Torritix.Asimov.ServiceModel.Channels.ValidatedNamedPipe
{
	internal sealed class ClientInfoHeader : MessageHeader
	{
		private readonly ClientInfo _ClientInfo;
		private string _SecurityIdentifier;

		public sealed override string Name => "SecurityID";
		public sealed override string Namespace => "http://global.schema.org/validatednamedpipechannel";
		/// <summary>
		/// A null User gives a null identifier. The header does not dispose the ClientInfo it
		/// reads.
		/// </summary>
		public string SecurityIdentifier => _SecurityIdentifier ?? (_SecurityIdentifier = _ClientInfo.Identity.User?.ToString());

		public ClientInfoHeader(ClientInfo clientInfo)
		{
			_ClientInfo = clientInfo;
		}

		protected sealed override void OnWriteHeaderContents(XmlDictionaryWriter writer, MessageVersion messageVersion)
		{
			writer.WriteValue(SecurityIdentifier);
		}
	}
}
