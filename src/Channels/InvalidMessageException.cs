using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;

namespace Torritix.Asimov.ServiceModel.Channels
{
	/// <summary>The exception that is thrown when an invalid message is read from a stream.</summary>
	[ExcludeFromCodeCoverage]
	public sealed class InvalidMessageException : CommunicationException
	{
		/// <summary>Initializes a new instance of the <see cref="InvalidMessageException" /> class.</summary>
		public InvalidMessageException()
		{
		}
		/// <summary>Initializes a new instance of the <see cref="InvalidMessageException" /> class.</summary>
		/// <param name="message">The message.</param>
		public InvalidMessageException(string message) : base(message)
		{
		}
		/// <summary>Initializes a new instance of the <see cref="InvalidMessageException" /> class.</summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public InvalidMessageException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
