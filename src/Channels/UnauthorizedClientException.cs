using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;

namespace Torritix.Asimov.ServiceModel.Channels
{
	/// <summary>The exception that is thrown when a client is not authorized to connect.</summary>
	[ExcludeFromCodeCoverage]
	public sealed class UnauthorizedClientException : CommunicationException
	{
		/// <summary>Initializes a new instance of the <see cref="UnauthorizedClientException" /> class.</summary>
		public UnauthorizedClientException()
		{
		}
		/// <summary>Initializes a new instance of the <see cref="UnauthorizedClientException" /> class.</summary>
		/// <param name="message">The message.</param>
		public UnauthorizedClientException(string message) : base(message)
		{
		}
		/// <summary>Initializes a new instance of the <see cref="UnauthorizedClientException" /> class.</summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public UnauthorizedClientException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
