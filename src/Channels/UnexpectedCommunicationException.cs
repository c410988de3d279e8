using System;
using System.Diagnostics.CodeAnalysis;
using System.ServiceModel;

namespace Torritix.Asimov.ServiceModel.Channels
{
	/// <summary>The exception that is thrown when an unexpected communications error occurs.</summary>
	[ExcludeFromCodeCoverage]
	public sealed class UnexpectedCommunicationException : CommunicationException
	{
		/// <summary>Initializes a new instance of the <see cref="UnexpectedCommunicationException" /> class.</summary>
		public UnexpectedCommunicationException()
		{
		}
		/// <summary>Initializes a new instance of the <see cref="UnexpectedCommunicationException" /> class.</summary>
		/// <param name="message">The message.</param>
		public UnexpectedCommunicationException(string message) : base(message)
		{
		}
		/// <summary>Initializes a new instance of the <see cref="UnexpectedCommunicationException" /> class.</summary>
		/// <param name="message">The message.</param>
		/// <param name="innerException">The inner exception.</param>
		public UnexpectedCommunicationException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
